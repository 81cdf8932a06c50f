/*
 * Exposes the synchronization of all ontologies as a farm cmdlet. Initialize.syncAllOntologies
 * does the work and passes each progress message to the callback, which writes it to the console.
 */
using Grasp.ServiceLibrary.Maintenance;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using System;
using System.Management.Automation;
namespace GraspServiceApplication.cmdlet {
    [Cmdlet(VerbsData.Push, "GraspSyncAll", SupportsShouldProcess = false)]
    [System.Runtime.InteropServices.Guid("9c420065-dae8-49d4-9e2a-bc00fcd6cf2b")]
    internal class GraspSyncAll : SPSetCmdletBase<SPFarm> {
        protected override void UpdateDataObject() {
            Initialize.syncAllOntologies(x => Console.WriteLine(x));
        }
    }
}
