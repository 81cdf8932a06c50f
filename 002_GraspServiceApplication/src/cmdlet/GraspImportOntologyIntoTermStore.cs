/*
 * Imports an ontology stored as a list item into a term store group. The item named by Url is
 * opened with the system account and passed to SkosImporter.importTaxonomy with force set to true.
 * Group is optional and is passed on as given, possibly null.
 */
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Management.Automation;
using System.Web;


namespace GraspServiceApplication.cmdlet { 
    [Cmdlet(VerbsData.Push, "GraspImportOntologyIntoTermStore", SupportsShouldProcess = false)]
    [System.Runtime.InteropServices.Guid("d772b7e2-251c-44d4-badd-4b39e316a4b5")]
    internal class GraspImportOntologyIntoTermStore : SPSetCmdletBase<SPFarm> {
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 0)]
        public string Url { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 1)]
        public string TermStore { get; set; }

        [Parameter(Mandatory = false, ValueFromPipeline = false, Position = 2)]
        public string Group { get; set; }

        protected override void UpdateDataObject() {
            Console.WriteLine("Importing ontology into termstore...");
            Console.WriteLine("\tTermstore=" + TermStore);
            Console.WriteLine("\tGroup=" + Group);
            Console.WriteLine("\tUrl=" + Url);
            SPListItem item = null;
            // The site is opened with SPUserToken.SystemAccount, so the item is read as the system
            // account. OpenWeb() without arguments opens the web that the Url points into.
            using (SPSite site = new SPSite(Url, SPUserToken.SystemAccount)) {
                SPWeb web = site.OpenWeb();
                // The item is found by the Url's server-relative path, e.g.
                // /sites/a/Ontologies/x.rdf.
                item = web.GetListItem(new Uri(Url).AbsolutePath);
                bool force = true;
                SkosImporter importer = new SkosImporter(TermStore, Group);
                importer.importTaxonomy(site, item, force);
                web.Dispose();
            }
            Console.WriteLine("done.");
        }
    }
}
