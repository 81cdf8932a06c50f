/*
 * Imports an ontology file into a term store group from PowerShell. Missing parameters are filled
 * with defaults, the first site returned by GraspTools.getAllSites(true) provides the context, and
 * SkosImporter.importTaxonomy performs the import with force set to true.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Microsoft.SharePoint.Utilities;
using Grasp.ServiceLibrary.Tools;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;
namespace GraspServiceApplication.cmdlet {
    [Cmdlet(VerbsData.Push, "GraspImportOntologyFileIntoTermStore",SupportsShouldProcess = false)]
    [System.Runtime.InteropServices.Guid("f965d185-bb34-47da-8e7b-1df72d886dda")]
    internal class GraspImportOntologyFileIntoTermStore : SPSetCmdletBase<SPFarm> {
        private const string ICD_10_FILE = "TEMPLATE\\FEATURES\\ICD10_ICD10\\ICD10Content\\icd10_2013_skos.rdf";

        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 0)]
        public string File { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 1)]
        public string TermStore { get; set; }

        [Parameter(Mandatory = false, ValueFromPipeline = false, Position = 2)]
        public string Group { get; set; }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Feature { get; set; }

        protected override void UpdateDataObject() {
            // With -Feature, File is taken relative to TEMPLATE\FEATURES under the SharePoint
            // setup path, e.g. ICD10_ICD10\ICD10Content\icd10_2013_skos.rdf.
            if (Feature) {
                File = SPUtility.GetGenericSetupPath("TEMPLATE\\FEATURES\\" + File);
            }
            // TermStore is mandatory but may be passed as an empty string; then the name Managed
            // Metadata Service is used.
            if (TermStore == null || "".Equals(TermStore)) {
                TermStore = "Managed Metadata Service";
            }
            if (Group == null || "".Equals(Group)) {
                // Without a group, a name is built from the first five hex digits of a new GUID,
                // e.g. New Group-3fa2c. Each such run therefore imports into a different group.
                Group = "New Group-" + (Guid.NewGuid().ToString("N")).Substring(0,5);
            }
            bool force = true;
            // First throws if getAllSites returns no site.
            SPSite site = GraspTools.getAllSites(true).First();
            Console.WriteLine("Importing ontology file into termstore...");
            Console.WriteLine("\tTermstore=" + TermStore);
            Console.WriteLine("\tGroup    =" + Group);
            Console.WriteLine("\tSite     =" + site);
            Console.WriteLine("\tFile     =" + File);
            Console.WriteLine("\tFeature ==" + Feature);
            SkosImporter importer = new SkosImporter(TermStore, Group);
            importer.importTaxonomy(site, File, force);
            Console.WriteLine("done.");
        }
    }
}
