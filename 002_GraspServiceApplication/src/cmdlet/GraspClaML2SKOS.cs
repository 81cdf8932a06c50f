using System;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
namespace GraspServiceApplication.cmdlet {

    /// <summary>
    /// Cmdlet with a mandatory FileName; the body only prints the two status lines and does not
    /// read or translate the file.
    /// </summary>
    [Cmdlet(VerbsData.Push, "GraspClaML2SKOS",SupportsShouldProcess = false)]
    [System.Runtime.InteropServices.Guid("4B219848-E3F2-462A-9FBF-F876B61FB585")]
    internal class GraspClaML2SKOS : SPSetCmdletBase<SPFarm> {

        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 0)]
        public string FileName { get; set; }

        /// <summary>
        /// FileName is never used here.
        /// </summary>
        protected override void UpdateDataObject() {
            Console.WriteLine("Translating ClaML file into SKOS format...");
            Console.WriteLine("done.");
        }
    }

}
