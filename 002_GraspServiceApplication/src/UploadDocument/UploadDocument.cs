/*
 * A SharePoint list item event receiver that keeps ontology files, their item metadata and the
 * stored RDF graphs in step, but only in lists that have the "OntologyMetadata" content type.
 * While an item is being added or updated, the file posted in the current HTTP request is parsed
 * with OntologyMetadata, and a parse error cancels the event with a redirect to an error page.
 * After an item is added, its stored file is parsed and the counts and descriptive fields are
 * written onto the item. On update, the old and new ontology IRIs decide whether the graph in the
 * store is dropped and reloaded, refused or left alone. All request access goes through the HTTP
 * context captured when the receiver is constructed.
 */
extern alias rdf;
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Grasp.ServiceLibrary.Client;
using Grasp.ServiceLibrary.Services.NowShare;
using Grasp.ServiceLibrary.Tools;
using rdf::VDS.RDF;
using rdf::VDS.RDF.Parsing;
using System.IO;
using System.Text;
using Microsoft.SharePoint.Administration;
using System.Web;

namespace GraspServiceApplication.UploadDocument
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class UploadDocument : SPItemEventReceiver
    {
        /// <summary>
        /// The request context, or null when the receiver runs with no HTTP request; then
        /// checkForValidOntology accepts the file unchecked and readFile returns null.
        /// </summary>
        private HttpContext _context;

        public UploadDocument() 
        {
            // HttpContext.Current is read once here and kept for every event this instance
            // handles.
            this._context = HttpContext.Current;
        }

        /// <summary>
        /// An item is being added.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            base.ItemAdding(properties);
            // The return value is ignored; on a parse failure checkForValidOntology has already
            // cancelled the event itself.
            this.checkForValidOntology(properties);
        }

        /// <summary>
        /// Uses the OntologyMetadata constructor as a validator on the posted file whose name
        /// matches the item. It returns false when the list lacks the content type or when parsing
        /// throws, and true otherwise, including when no posted file matches.
        /// </summary>
        private Boolean checkForValidOntology(SPItemEventProperties properties)
        {
            // Returning false here also makes ItemUpdating stop early for such lists.
            if (properties.List.ContentTypes["OntologyMetadata"] == null)
            {
                return false;
            }

            try
            {
                //find file
                String item_file_name = Path.GetFileName(properties.BeforeUrl);
                if (_context == null) return true;
                HttpFileCollection files = _context.Request.Files;
                // The posted name may carry a client path, so only its last segment is compared,
                // ignoring case; for example "C:\docs\Pizza.OWL" matches an item URL ending in
                // "pizza.owl".
                for (int i = 0; i < files.Count; i++)
                {
                    HttpPostedFile file = files[i];

                    if (item_file_name.Equals(Path.GetFileName(file.FileName),
                                              StringComparison.OrdinalIgnoreCase))
                    {
                        Stream fileStream = file.InputStream;
                        // read from beginning
                        fileStream.Position = 0;

                        byte[] binary = new Byte[file.ContentLength];
                        // Lowercased so that ".TBX" and ".tbx" are treated alike.
                        string ext = MimeTypesHelper.GetTrueFileExtension(file.FileName).ToLower();
                        bool isTbx = false;
                        if (ext.Equals(".tbx"))
                        {
                            isTbx = true;
                        }
                        if (!isTbx)
                        {
                            // The object is discarded; only the exception that a failed parse
                            // throws matters here.
                            new OntologyMetadata(fileStream);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Cancels the add and sends the user to the error page, with the exception message
                // URL-encoded so it fits in the query string.
                properties.Cancel = true;
                properties.Status = SPEventReceiverStatus.CancelWithRedirectUrl;
                string errorText = SPEncode.UrlEncode(ex.Message);
                properties.RedirectUrl = string.Format("{0}/_layouts/GraspServiceApplication/UploadOntologyErrorHandler.aspx?errorText={1}", properties.RelativeWebUrl, errorText);
                return false;
            }
        }

        /// <summary>
        /// An item was added.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);

            // Lists without the content type get no metadata written.
            if (properties.List.ContentTypes["OntologyMetadata"] == null)
            {
                return;
            }

            using (SPWeb web = properties.OpenWeb())
            {
                try
                {
                    SPList list = web.Lists[properties.ListTitle];
                    SPListItem listItem = list.GetItemById(properties.ListItemId);

                    // The add has completed, so the item's stored file now holds the uploaded
                    // content.
                    Stream fileStream = listItem.File.OpenBinaryStream();

                    Logger.debug("==================================================");
                    Logger.debug("Item:      " + listItem.ToString());
                    Logger.debug("Fields:    " + listItem.Fields);
                    Logger.debug("Properties:" + listItem.Properties);
                    Logger.debug("XML:       " + listItem.Xml);

                    OntologyMetadata ontologyMetadata;
                    // The stream is disposed as soon as parsing ends, before any field is written.
                    using (fileStream) ontologyMetadata = new OntologyMetadata(fileStream);
                    
                    // Allows the item to be saved from within this request; it is switched off
                    // again after SystemUpdate.
                    web.AllowUnsafeUpdates = true;

                    // Null strings are stored as "", while the numeric counts are passed through
                    // as they are.
                    string ontologyId = ontologyMetadata.uri == null ? "" : ontologyMetadata.uri;
                    setProperty(listItem, "OntologyID", ontologyId);
                    setProperty(listItem, "NumberOfClasses", ontologyMetadata.classes);
                    setProperty(listItem, "NumberOfAnnotationProperties", ontologyMetadata.annot_properties);
                    setProperty(listItem, "NumberOfDatatypeProperties", ontologyMetadata.data_properties);
                    setProperty(listItem, "NumberOfIndividuals", ontologyMetadata.individuals);
                    setProperty(listItem, "NumberOfObjectProperties", ontologyMetadata.obj_properties);
                    setProperty(listItem, "NumberOfProperties", ontologyMetadata.properties);
                    setProperty(listItem, "NumberOfTriples", ontologyMetadata.triples);
                    string documentation = ontologyMetadata.documentation == null ? "" : ontologyMetadata.documentation;
                    setProperty(listItem, "Documentation", documentation);
                    string ontologySyntax = ontologyMetadata.syntax == null ? "" : ontologyMetadata.syntax;
                    setProperty(listItem, "OntologySyntax", ontologySyntax);
                    string title = ontologyMetadata.title == null ? "" : ontologyMetadata.title;
                    setProperty(listItem, "Title", title);
                    string ontologyVersion = ontologyMetadata.version == null ? "" : ontologyMetadata.version;
                    setProperty(listItem, "OntologyVersion", ontologyVersion);
                    // ItemUpdating later treats only the exact value "uploaded" as meaning a graph
                    // exists in the store.
                    setProperty(listItem, "UploadStatus", "not uploaded");
                    // SystemUpdate(false) saves the fields without creating a new version and
                    // without changing the Modified and Editor values.
                    listItem.SystemUpdate(false);
                    web.AllowUnsafeUpdates = false;
                }
                catch (Exception ex)
                {
                    // The item is added already, so the cancel cannot undo it: the log keeps why
                    // it has no metadata.
                    Logger.error("Cannot read the metadata of the ontology " + properties.ListItemId + ".", ex);
                    properties.Cancel = true;
                    properties.Status = SPEventReceiverStatus.CancelWithError;
                    properties.ErrorMessage = ex.Message;
                }
            }
        }

        /// <summary>
        /// Each field is set on its own, so a missing column or a bad value is only logged and does
        /// not stop the other fields from being written.
        /// </summary>
        private static void setProperty(SPListItem item, string property, object value)
        {
            try
            {
                item[property] = value;
            }
            catch (Exception ex)
            {
                Logger.error("Cannot set property '" + property + "'.", ex);
            }
        }

        /// <summary>
        /// An item is being updated.
        /// </summary>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            base.ItemUpdating(properties);

            // A failed parse has already set Cancel and the redirect, so it ends the method here
            // (as does a list without the content type); a valid file, or no HTTP context, goes on
            // to the graph handling below. A TBX file (not checked) is no RDF and has no graph.
            if (!checkForValidOntology(properties)) 
            {
                return;
            }
            // TBX files pass the check unparsed and have no graph to replace.
            if (MimeTypesHelper.GetTrueFileExtension(properties.BeforeUrl).ToLower().Equals(".tbx")) return;

            if (properties.List.ContentTypes["OntologyMetadata"] == null)
            {
                return;
            }
            using (SPWeb web = properties.OpenWeb())
            {
                //get current file
                SPList list = web.Lists[properties.ListTitle];
                SPListItem listItem = list.GetItemById(properties.ListItemId);
                SPFile file = listItem.File;
                //get new file from properties, update current file if new.
                Stream updatedStream = readFile(properties);
                // When the request carries no matching file, for example an edit of properties
                // only, there is no new content to compare.
                if (updatedStream == null) return;
                // During ItemUpdating the stored file still holds the content from before the
                // update, so this gives the old IRI.
                Stream oldStream = file.OpenBinaryStream();
                OntologyMetadata oldMeta = new OntologyMetadata(oldStream);
                oldStream.Close();

                // The new content is kept as a string, so it can be parsed here and later fed
                // again to the store as a fresh stream.
                StreamReader reader = new StreamReader(updatedStream);
                string newContent = reader.ReadToEnd();
                OntologyMetadata newMeta = new OntologyMetadata(new StringBuilder(newContent));
                reader.Close();
                // The Grasp service application is looked up in the farm by the GUID the client
                // reports, and is wrapped for SPARQL and graph loading.
                var context = SPServiceContext.Current;
                var graspClient = new GraspClient(context);
                string id = graspClient.GetGraspSAGUID();
                Guid guid = new Guid(id);
                var serviceApp = SPFarm.Local.GetObject(guid);

                INowShareService nowShareService;
                nowShareService = new NowShareService(serviceApp as Grasp.ServiceLibrary.GraspServiceApplication);
                // as on upload, an ontology without IRI stands under its file's address
                string oldUri = oldMeta.uri ?? NowShareService.graphFor(file).AbsoluteUri;
                string newUri = newMeta.uri ?? NowShareService.graphFor(file).AbsoluteUri;
                //if uri is the same: replace graph (drop,load)
                if (oldUri.Equals(newUri))
                {
                    // With the same IRI the graph is dropped and reloaded whatever the upload
                    // status. SILENT keeps the drop from failing when the graph is absent, and
                    // EscapeIri keeps the IRI inside the angle brackets.
                    nowShareService.Sparqlupdate("DROP SILENT GRAPH <" + EscapeIri(oldUri) + ">");
                    using (Stream stream = GenerateStreamFromString(newContent))
                        nowShareService.LoadGraphFromStream(new StreamReader(stream), new Uri(newUri));
                }
                //else: check if other uri is used. update meta data
                else
                {
                    // Membership is tested by Uri equality against every graph held in the store.
                    List<Uri> loadedOntologies = graspClient.ListGraphs();
                    bool namespaceAlreadyUsed = loadedOntologies.Contains(new Uri(newUri));
                    // A null or any other value in UploadStatus counts as not uploaded.
                    bool isUploaded = listItem["UploadStatus"] != null && listItem["UploadStatus"].Equals("uploaded");
                    // The graph is replaced only when the item was already uploaded and the new ID
                    // is not already held by some other stored graph. If the load fails to parse
                    // after the old graph has been dropped, the update is cancelled and the old
                    // graph is loaded again from the stored file, which still holds the old content.
                    if ((isUploaded) && (!namespaceAlreadyUsed))
                    {
                        try
                        {
                            nowShareService.Sparqlupdate("DROP SILENT GRAPH <" + EscapeIri(oldUri) + ">");
                            using (Stream stream = GenerateStreamFromString(newContent))
                                nowShareService.LoadGraphFromStream(new StreamReader(stream), new Uri(newUri));
                            listItem["OntologyID"] = newMeta.uri ?? "";
                            listItem.SystemUpdate(false);
                        }
                        catch (RdfParseException ex)
                        {
                            // The old graph is loaded again from the stored file, which has not
                            // been replaced yet.
                            nowShareService.LoadOntology(file, new Uri(oldUri));
                            properties.ErrorMessage = "Error during parsing: " + ex.Message;
                            properties.Status = SPEventReceiverStatus.CancelWithError;
                            properties.Cancel = true;
                        }
                    }
                    // The new IRI already names a stored graph, so the update is refused and both
                    // the file and the graph stay as they are.
                    if ((isUploaded) && (namespaceAlreadyUsed))
                    {
                        properties.ErrorMessage = "Cannot upload this ontology. An ontology with its ID '" + newMeta.uri + "' is already uploaded.";
                        properties.Status = SPEventReceiverStatus.CancelWithError;
                        properties.Cancel = true;
                    }
                    // Nothing is in the store yet, so only the item's OntologyID follows the new
                    // file.
                    if (!isUploaded)
                    {
                        listItem["OntologyID"] = newMeta.uri ?? "";
                        listItem.SystemUpdate(false);
                    }
                }
            }
        }

        /// <summary>
        /// An item is being deleted.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            base.ItemDeleting(properties);
        }

        /// <summary>
        /// An item is being checked in.
        /// </summary>
        public override void ItemCheckingIn(SPItemEventProperties properties)
        {
            base.ItemCheckingIn(properties);
        }

        /// <summary>
        /// An item is being checked out.
        /// </summary>
        public override void ItemCheckingOut(SPItemEventProperties properties)
        {
            base.ItemCheckingOut(properties);
        }

        /// <summary>
        /// An item is being unchecked out.
        /// </summary>
        public override void ItemUncheckingOut(SPItemEventProperties properties)
        {
            base.ItemUncheckingOut(properties);
        }

        /// <summary>
        /// Finds the posted file by the same name comparison as checkForValidOntology. The first
        /// match wins, and its request stream is returned rewound to position 0; the result is null
        /// when there is no context or no match.
        /// </summary>
        private Stream readFile(SPItemEventProperties properties)
        {
            if (_context == null) return null;
                //find file
            String item_file_name = Path.GetFileName(properties.BeforeUrl);
            HttpFileCollection files = _context.Request.Files;
            for (int i = 0; i < files.Count; i++)
            {
                HttpPostedFile file = files[i];
                if (item_file_name.Equals(Path.GetFileName(file.FileName),
                                          StringComparison.OrdinalIgnoreCase))
                {
                    Stream fileStream = file.InputStream;
                    // read from beginning
                    fileStream.Position = 0;
                    return fileStream;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the string with StreamWriter's default UTF-8 encoding and flushes it before
        /// rewinding. The writer is never disposed, so the returned MemoryStream stays open for the
        /// caller.
        /// </summary>
        private Stream GenerateStreamFromString(String s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter outputWriter = new StreamWriter(stream);
            outputWriter.Write(s);
            outputWriter.Flush();
            stream.Position = 0;
            return stream;
        }

        internal static string EscapeIri(string uri)
        {
            if (uri == null) return uri;
            StringBuilder escaped = new StringBuilder();
            foreach (char c in uri)
            {
                if (c <= ' ' || "<>\"{}|^`\\".IndexOf(c) >= 0)
                {
                    escaped.Append(Uri.EscapeDataString(c.ToString()));
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }
    }
}
