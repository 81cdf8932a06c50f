/*
 * Handles postbacks raised by this link button on a document library page, reading the event
 * target and a comma-separated argument from the request during OnLoad. For the two ontology
 * targets it resolves the list item and its file. It then either loads the file into the
 * triplestore through NowShareService or drops its named graph with a SPARQL update, and records
 * the outcome in the item's UploadStatus field. For the term target it parses import options from
 * the argument and, under elevated privileges, runs a TBX or SKOS term importer against the named
 * term store. Results and caught errors are shown by adding an SPPageStatusSetter to this
 * control's children.
 */
extern alias rdf;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Grasp.ServiceLibrary;
using Grasp.ServiceLibrary.Client;


namespace GraspServiceApplication
{
    class DeployOntologyHandler: Microsoft.SharePoint.WebControls.SPLinkButton
    {

        /// <summary>
        /// Runs on every load of the control. It acts only when __EVENTTARGET names one of the
        /// three handled targets; on any other request it only calls the base implementation.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (this.Page.Request["__EVENTTARGET"]=="LoadOntologyIntoTriplestore" || this.Page.Request["__EVENTTARGET"] == "UnloadOntologyIntoTriplestore")
            {

                String parameters = this.Page.Request["__EVENTARGUMENT"];

                // The argument for both ontology targets is "operation,itemId,listGuid". For
                // example, "load,7," followed by the list GUID yields operation "load" and item 7.
                // Fewer than three parts throws IndexOutOfRangeException and a non-numeric id
                // throws FormatException, both outside the try below.
                String[] parts = parameters.Split(new char[] { ',' });
                String operation = parts[0];
                int itemId = System.Convert.ToInt32(parts[1]);
                String libraryId = parts[2];


                // The list, item and file are resolved before the try, so an unknown list GUID or
                // item id propagates out of OnLoad instead of becoming a status message.
                Microsoft.SharePoint.SPWeb web = Microsoft.SharePoint.SPContext.Current.Web;
                Microsoft.SharePoint.SPList library = web.Lists.GetList(new Guid(libraryId), true);
                Microsoft.SharePoint.SPListItem item = library.GetItemById(itemId);
                Microsoft.SharePoint.SPFile spFile = item.File;

                try
                {
                    Microsoft.SharePoint.SPServiceContext context = Microsoft.SharePoint.SPServiceContext.Current;
                    GraspClient graspClient = new GraspClient(context);
                    // The client only supplies the service application's id as a string; the
                    // application object itself is then fetched from the local farm by that GUID.
                    string sagUid = graspClient.GetGraspSAGUID();
                    Guid sagGuid = new Guid(sagUid);

                    Grasp.ServiceLibrary.GraspServiceApplication graspSA = Microsoft.SharePoint.Administration.SPFarm.Local.GetObject(sagGuid) as Grasp.ServiceLibrary.GraspServiceApplication;
                    Grasp.ServiceLibrary.Services.NowShare.INowShareService nowShareService = new Grasp.ServiceLibrary.Services.NowShare.NowShareService(graspSA);
                    // The inner try singles out RDF parse errors. Any other exception from the
                    // service, the item update or the client lookup falls to the outer catch, and
                    // both report under the same "Ontology import failed" text.
                    try
                    {
                        // Operation matching is exact and case-sensitive. Any other value, such as
                        // "Load", does nothing and adds no status.
                        if (operation.Equals("load"))
                        {
                            // An empty or missing "Ontology ID" column passes null as the graph. A
                            // non-empty value that is not an absolute URI throws
                            // UriFormatException, which the outer catch reports.
                            System.Uri graphUri = (String.IsNullOrEmpty((String)item["Ontology ID"]) ? null : new Uri((String)item["Ontology ID"]));
                            nowShareService.LoadOntology(spFile, graphUri);
                            // UploadStatus is written only after LoadOntology returns, so a failed
                            // load leaves the previous status in place.
                            item["UploadStatus"] = "uploaded";
                            item.Update();
                            var statusSetter = new Microsoft.SharePoint.WebControls.SPPageStatusSetter();
                            String message = "Ontology successfully uploaded!";
                            statusSetter.AddStatus("Grasp", message, Microsoft.SharePoint.WebControls.SPPageStatusColor.Success);
                            this.Controls.Add(statusSetter);
                        }
                        else if (operation.Equals("unload"))
                        {
                            System.Uri graphUri = (String.IsNullOrEmpty((String)item["Ontology ID"]) ? null : new Uri((String)item["Ontology ID"]));

                            // The graph to drop is the item's Ontology ID when set, otherwise the
                            // one NowShareService.graphFor returns for the file. Under SPARQL 1.1
                            // Update rules, SILENT suppresses the error for a graph that does not
                            // exist.
                            nowShareService.Sparqlupdate("DROP SILENT GRAPH <" + (graphUri ?? Grasp.ServiceLibrary.Services.NowShare.NowShareService.graphFor(spFile)).AbsoluteUri + ">");
                            item["UploadStatus"] = "not uploaded";
                            item.Update();
                            var statusSetter = new Microsoft.SharePoint.WebControls.SPPageStatusSetter();
                            String message = "Ontology successfully unloaded!";
                            statusSetter.AddStatus("Grasp", message, Microsoft.SharePoint.WebControls.SPPageStatusColor.Success);
                            this.Controls.Add(statusSetter);
                        }
                    }
                    catch (rdf::VDS.RDF.Parsing.RdfParseException rdfe)
                    {
                        var statusSetter = new Microsoft.SharePoint.WebControls.SPPageStatusSetter();
                        // HTML-encoding keeps markup characters in the parser message from being
                        // rendered by the status bar.
                        String message = "Ontology import failed: " + SPEncode.HtmlEncode(rdfe.Message);
                        statusSetter.AddStatus("Grasp", message, Microsoft.SharePoint.WebControls.SPPageStatusColor.Error);
                        this.Controls.Add(statusSetter);
                    }

                }
                catch (Exception ex)
                {

                    var statusSetter = new Microsoft.SharePoint.WebControls.SPPageStatusSetter();
                    String message = "Ontology import failed: " + SPEncode.HtmlEncode(ex.Message);
                    statusSetter.AddStatus("Grasp", message, Microsoft.SharePoint.WebControls.SPPageStatusColor.Error);
                    this.Controls.Add(statusSetter);
                }                                
            }
            else if (this.Page.Request["__EVENTTARGET"] == "LoadTermsIntoTriplestore")
            {
                Microsoft.SharePoint.SPSecurity.CodeToRunElevated cre = null;
                bool ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels;
                string termStoreName;
                Microsoft.SharePoint.SPListItem item;
                string termStoreGroupName;

                String parameters = this.Page.Request["__EVENTARGUMENT"];

                // The term argument carries ten comma-separated parts: operation, item id, list
                // GUID, five booleans (ignoreConstraints, moveTerms, deleteObsoleteTerms,
                // deleteManuallyCreatedTerms, deleteObsoleteLabels), then the term store name and
                // the group name.
                String[] parts = parameters.Split(new char[] { ',' });
                String operation = parts[0];
                int itemId = System.Convert.ToInt32(parts[1]);
                String libraryId = parts[2];
                // bool.Parse accepts only "true" or "false" in any letter case; anything else
                // throws FormatException, which nothing in this branch catches.
                ignoreConstraints = bool.Parse(parts[3]);
                moveTerms = bool.Parse(parts[4]);
                deleteObsoleteTerms = bool.Parse(parts[5]);
                deleteManuallyCreatedTerms = bool.Parse(parts[6]);
                deleteObsoleteLabels = bool.Parse(parts[7]);
                termStoreName = parts[8];

                Microsoft.SharePoint.SPWeb web = Microsoft.SharePoint.SPContext.Current.Web;
                Microsoft.SharePoint.SPList library = web.Lists.GetList(new Guid(libraryId), true);
                item = library.GetItemById(itemId);
                String itemTitle = (String)item["Title"];

                // The marker "__createnew__" becomes an empty group name for the importer; any
                // other value is passed through as the group to use.
                termStoreGroupName = parts[9].Equals("__createnew__")?"":parts[9];
                // Only "load" is acted on here. Any other operation parses the arguments and
                // returns without a status.
                if (operation.Equals("load"))
                {
                    try
                    {
                        if (cre == null)
                            cre = delegate()
                             {
                                 // The site is reopened by id and zone inside the elevated
                                 // delegate so that it carries the elevated identity. The item
                                 // handed to the importer was fetched earlier under the current
                                 // user.
                                 using (Microsoft.SharePoint.SPSite sps = new Microsoft.SharePoint.SPSite(Microsoft.SharePoint.SPContext.Current.Site.ID, Microsoft.SharePoint.SPContext.Current.Site.Zone))
                                 {
                                     
                                     // Exceptions from format detection, importer construction or
                                     // the import itself are caught here and shown as status. Only
                                     // failures from opening the site or from the elevation call
                                     // leave the delegate, and of those just
                                     // UnauthorizedAccessException and ArgumentException are
                                     // turned into messages below.
                                     try
                                     {
                                         bool isTBX = false;
                                         // The format is chosen from the lower-cased extension, so
                                         // "Terms.TTL" counts as ".ttl". ".tbx" selects TBX, the
                                         // listed RDF extensions select SKOS, and any other
                                         // extension falls back to TBXImporter.isTBXformat
                                         // inspecting the file.
                                         string fileExtension = rdf::VDS.RDF.MimeTypesHelper.GetTrueFileExtension(item.File.Name).ToLower();

                                         if(fileExtension.Equals(".tbx"))
                                         {
                                             isTBX = true;
                                         }
                                         else if (fileExtension.Equals(".rdf") ||
                                             fileExtension.Equals(".rdfs") ||
                                             fileExtension.Equals(".skos") ||
                                             fileExtension.Equals(".owl") ||
                                             fileExtension.Equals(".nt") ||
                                             fileExtension.Equals(".n3") ||
                                             fileExtension.Equals(".trix") ||
                                             fileExtension.Equals(".trig") ||
                                             fileExtension.Equals(".ttl"))
                                         {
                                             isTBX = false;
                                         }
                                         else
                                         {
                                             isTBX = Grasp.ServiceLibrary.Data.TBXImporter.isTBXformat(item.File);
                                         }

                                         Grasp.ServiceLibrary.Data.TermImporter importer;
                                         if (isTBX)
                                         {
                                             importer = new Grasp.ServiceLibrary.Data.TBXImporter(termStoreName, termStoreGroupName);
                                         }
                                        else
                                        {
                                            importer = new Grasp.ServiceLibrary.Data.SkosImporter(termStoreName, termStoreGroupName);
                                        }
                                         // Both importers share the TermImporter base, so the five
                                         // flags from the argument reach the import the same way
                                         // whichever format was detected.
                                         importer.updateTaxonomy(
                                             sps,
                                             item,
                                             ignoreConstraints,moveTerms,deleteObsoleteTerms,deleteManuallyCreatedTerms,deleteObsoleteLabels);

                                         var statusSetter = new Microsoft.SharePoint.WebControls.SPPageStatusSetter();
                                         String message;
                                         // An empty ErrorMessages collection after updateTaxonomy
                                         // is the only test for success.
                                         if (importer.ErrorMessages.Count == 0)
                                         {
                                             message = "Terms successfully imported!";
                                             statusSetter.AddStatus("Grasp", message, Microsoft.SharePoint.WebControls.SPPageStatusColor.Success);
                                         }
                                         else
                                         {
                                             string[] errors;
                                             // At most five messages are shown. With eight errors,
                                             // the first five are HTML-encoded and joined by line
                                             // breaks, followed by "8 errors occured in total".
                                             if (importer.ErrorMessages.Count > 5)
                                             {
                                                 errors = new string[5];
                                                 Array.Copy(importer.ErrorMessages.ToArray(), errors, 5);
                                             }
                                             else
                                             {
                                                 errors = importer.ErrorMessages.ToArray();
                                             }
                                             message = "Error: " + String.Join("<br>\n", errors.Select(m => SPEncode.HtmlEncode(m))) + "<br>\n" + importer.ErrorMessages.Count + " errors occured in total. Please take a look in the log for details.";
                                             statusSetter.AddStatus("Grasp", message, Microsoft.SharePoint.WebControls.SPPageStatusColor.Error);
                                         }

                                         this.Controls.Add(statusSetter);
                                     }
                                     catch (Exception ex)
                                     {
                                         var statusSetter = new Microsoft.SharePoint.WebControls.SPPageStatusSetter();

                                         String message = "Error: " + SPEncode.HtmlEncode(ex.Message);
                                         statusSetter.AddStatus("Grasp", message, Microsoft.SharePoint.WebControls.SPPageStatusColor.Error);
                                         this.Controls.Add(statusSetter);
                                     }

                                 }
                             };
                        // RunWithElevatedPrivileges runs the delegate synchronously before
                        // returning, so the status setters it adds render on this same page.
                        Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(cre);
                    }
                    catch (UnauthorizedAccessException uae)
                    {
                        
                        var statusSetter = new Microsoft.SharePoint.WebControls.SPPageStatusSetter();
                        // Access failures escaping the delegate are reported with a pointer to
                        // term store permissions in Central Administration, plus the encoded
                        // exception text.
                        String message = "Error: You don't have access to the global term store. Please configure accordingly in Central Administration. " + SPEncode.HtmlEncode(uae.Message);
                        statusSetter.AddStatus("Grasp", message, Microsoft.SharePoint.WebControls.SPPageStatusColor.Error);
                        this.Controls.Add(statusSetter);
                    }
                    catch (ArgumentException ae)
                    {
                        var statusSetter = new Microsoft.SharePoint.WebControls.SPPageStatusSetter();
                        String message = "Error: " + SPEncode.HtmlEncode(ae.Message);
                        statusSetter.AddStatus("Grasp", message, Microsoft.SharePoint.WebControls.SPPageStatusColor.Error);
                        this.Controls.Add(statusSetter);
                    }


                }
            }
        }
    }
}
