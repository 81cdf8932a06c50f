using System;
using System.Linq;
using Microsoft.SharePoint;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Services.NowShare;
using Grasp.ServiceLibrary.Tools;

namespace Grasp.ServiceLibrary.Maintenance
{
    /// <summary>
    /// The ontology library: made in a site (initializeDatamodel), and its items brought back into
    /// the triple store and the term store they were deployed to (syncAllOntologies).
    /// </summary>
    public static class Initialize
    {
        public const string ContentTypeName = "OntologyMetadata";

        /// <summary>
        /// Makes the document library of that name in the site's root web, with the site content
        /// type OntologyMetadata (the Grasp feature brings it, with its fields); an existing
        /// library gets the content type. Returns the message for the user.
        /// </summary>
        public static string initializeDatamodel(SPSite site, string libraryName)
        {
            SPWeb web = site.RootWeb;
            SPContentType contentType = web.ContentTypes[ContentTypeName];
            if (contentType == null)
                throw new InvalidOperationException("The site " + site.Url + " has no content type " + ContentTypeName + ": activate the Grasp feature there.");
            SPList list = web.Lists.TryGetList(libraryName);
            if (list != null && list.ContentTypes[ContentTypeName] != null)
                return "The ontology library \"" + libraryName + "\" exists already in " + web.Url + ".";
            bool created = list == null;
            if (created) list = web.Lists[web.Lists.Add(libraryName, "Ontologies for Grasp: the triple store and the term store", SPListTemplateType.DocumentLibrary)];
            list.ContentTypesEnabled = true;
            list.ContentTypes.Add(contentType);
            list.Update();
            return "The ontology library \"" + libraryName + "\" was " + (created ? "created" : "set up") + " in " + web.Url + ".";
        }

        /// <summary>
        /// Brings every item of the ontology libraries (of the portal sites) back into the triple
        /// store (those uploaded there: their graph is replaced) and into the term store and group
        /// they were deployed to (updated with every option on, as Push-GraspUpdateOntologyInTermStore
        /// does). Each step is reported through log; an item that fails is reported and skipped.
        /// </summary>
        public static void syncAllOntologies(Action<string> log)
        {
            int items = 0, failed = 0;
            foreach (SPSite site in GraspTools.getAllSites(true))
            {
                foreach (SPList list in site.AllWebs.SelectMany(w => w.Lists).Where(l => l.ContentTypes[ContentTypeName] != null).ToList())
                {
                    foreach (SPListItem item in list.Items.Where(i => i.File != null))
                    {
                        items++;
                        string name = list.ParentWeb.Url + "/" + item.File.Url;
                        try
                        {
                            syncTriplestore(site, item, name, log);
                            syncTermstore(site, item, name, log);
                        }
                        catch (Exception e)
                        {
                            failed++;
                            log("Error: " + name + ": " + e.Message);
                            Logger.error("Cannot sync " + name, e);
                        }
                    }
                }
            }
            log("Synchronized " + (items - failed) + " of " + items + " ontologies.");
        }

        private static void syncTriplestore(SPSite site, SPListItem item, string name, Action<string> log)
        {
            if ((string)item["UploadStatus"] != "uploaded") return;
            GraspServiceApplication application = GraspServiceApplication.reachedFrom(SPServiceContext.GetContext(site));
            if (application == null) throw new InvalidOperationException("No Grasp service application is connected to " + site.Url + ".");
            NowShareService service = new NowShareService(application);
            string id = (string)item["OntologyID"];
            Uri graph = string.IsNullOrEmpty(id) ? NowShareService.graphFor(item.File) : new Uri(id);
            service.Sparqlupdate("DROP SILENT GRAPH <" + graph.AbsoluteUri + ">");
            service.LoadOntology(item.File, graph);
            log(name + ": loaded into the triple store graph <" + graph.AbsoluteUri + ">.");
        }

        private static void syncTermstore(SPSite site, SPListItem item, string name, Action<string> log)
        {
            string termStore = (string)item["DeployedToTermstore"], group = (string)item["DeployedToGroup"];
            if (string.IsNullOrEmpty(termStore) || string.IsNullOrEmpty(group)) return;
            string extension = System.IO.Path.GetExtension(item.File.Name).ToLowerInvariant();
            TermImporter importer = extension == ".tbx" || extension == ".xml" && TBXImporter.isTBXformat(item.File)
                ? (TermImporter)new TBXImporter(termStore, group) : new SkosImporter(termStore, group);
            importer.updateTaxonomy(site, item, true, true, true, true, true);
            log(name + ": updated in the term store \"" + termStore + "\", group \"" + group + "\""
                + (importer.ErrorMessages.Count == 0 ? "." : ", with " + importer.ErrorMessages.Count + " errors: " + string.Join(" ", importer.ErrorMessages.Take(5))));
        }
    }
}
