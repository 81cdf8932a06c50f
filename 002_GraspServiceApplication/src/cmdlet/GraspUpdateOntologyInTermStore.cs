/*
 * Updates an ontology in the term store and group named on its own list item. The item is opened
 * by URL with the system account, and its DeployedToTermstore and DeployedToGroup fields select
 * the target. SkosImporter.updateTaxonomy then applies the update with every option switched on.
 * When either field is empty, an error line is printed and nothing is updated, though "done." is
 * still written.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;

namespace GraspServiceApplication.cmdlet {
    [Cmdlet(VerbsData.Push, "GraspUpdateOntologyInTermStore", SupportsShouldProcess = false)]
    [System.Runtime.InteropServices.Guid("23f4e129-038b-40de-98c7-7a65db0b5b42")]
    internal class GraspUpdateOntologyInTermStore : SPSetCmdletBase<SPFarm> {
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 0)]
        public string Url { get; set; }

        protected override void UpdateDataObject() {
            Console.WriteLine("Updating ontology in termstore...");
            SPListItem item = null;
            using (SPSite site = new SPSite(Url, SPUserToken.SystemAccount)) {
                SPWeb web = site.OpenWeb();
                item = web.GetListItem(new Uri(Url).AbsolutePath);
                // Both casts expect string field values, and null and the empty string are both
                // treated as unset.
                string termstore = (string)item["DeployedToTermstore"];
                string group = (string)item["DeployedToGroup"];
                // The termstore is checked first, so an item with neither field reports only the
                // missing termstore.
                if (termstore != null && !"".Equals(termstore)) {
                    Console.WriteLine("\ttermstore=" + termstore);
                    if (group != null && !"".Equals(group)) {
                        // Every update option is switched on: constraints are ignored, terms are
                        // moved, and obsolete terms, manually created terms and obsolete labels deleted.
                        bool ignoreConstraints = true,
                            moveTerms = true,
                            deleteObsoleteTerms = true,
                            deleteManuallyCreatedTerms = true,
                            deleteObsoleteLabels = true;
                        Console.WriteLine("\tgroup=" + group);
                        Console.WriteLine("\tUrl=" + Url);
                        SkosImporter importer = new SkosImporter(termstore, group);
                        importer.updateTaxonomy(site, item, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
                    }
                    else {
                        Console.WriteLine("Error: ontology-item does not have an associated Group.");
                    }
                }
                else {
                    Console.WriteLine("Error: ontology-item does not have an associated Termstore.");
                }
                web.Dispose();
            }
            Console.WriteLine("done.");
        }
    }

}
