/*
 * Provides the PowerShell cmdlet Push-GraspImportTBXFileIntoTermStore, which imports a TBX file
 * into a term store group through TBXImporter. UpdateDataObject fills in defaults for a missing
 * term store or group and picks the first site from GraspTools.getAllSites(true). It then prints
 * the chosen values and runs the import.
 */
using System;
using System.Management.Automation;
using System.Runtime.InteropServices;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Tools;
using System.Linq;

namespace GraspServiceApplication.cmdlet
{
    [Guid("85010c0d-54b5-404a-a927-c23aca20a366")]
    [Cmdlet(VerbsData.Push, "GraspImportTBXFileIntoTermStore", SupportsShouldProcess = false)]
    class GraspImportTBXFileIntoTermStore : Microsoft.SharePoint.PowerShell.SPSetCmdletBase<Microsoft.SharePoint.Administration.SPFarm>
    {

        private string mFile;
        private string mTermStore;
        private string mGroup;
        

        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 0)]
        public String File { get { return this.mFile; } set { this.mFile = value; } }

        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 1)]
        public String TermStore { get { return this.mTermStore; } set { this.mTermStore = value; } }
        
        [Parameter(Mandatory = false, ValueFromPipeline = false, Position = 2)]
        public String Group { get { return this.mGroup; } set { this.mGroup = value; } }

        protected override void UpdateDataObject()
        {
            // Falls back to the term store named "Managed Metadata Service" when no name was
            // given.
            if (this.mTermStore == null || "".Equals(this.mTermStore))
            {
                this.mTermStore = "Managed Metadata Service"; 
            }

            if (this.mGroup == null || "".Equals(this.mGroup))
            {
                // A missing group gets a name built from the first five hex digits of a fresh
                // Guid, for example "New Group-3f9a2", so each run without Group uses a different
                // group name.
                this.mGroup = "New Group-" + Guid.NewGuid().ToString("N").Substring(0, 5);
            }

            // Always true here, and passed to importTaxonomy as its ignoreConstraints argument.
            bool ignoreConstraints = true;
            // First throws an InvalidOperationException when no site is returned, before anything
            // is printed or imported.
            var site = Grasp.ServiceLibrary.Tools.GraspTools.getAllSites(true).First();

            Console.WriteLine("Importing ontology file into termstore...");
            Console.WriteLine("\tTermstore=" + this.mTermStore);
            Console.WriteLine("\tGroup    =" + this.mGroup);
            Console.WriteLine("\tSite     =" + site);
			Console.WriteLine("\tFile     =" + this.mFile);

			TBXImporter importer = new TBXImporter(this.mTermStore, this.mGroup);
			// The term store and group are fixed by the importer's constructor, while the site and
			// file are given with this call.
			importer.importTaxonomy(site, this.mFile, ignoreConstraints);

            Console.WriteLine("done.");
        }

    }
}
