using System;
using Microsoft.SharePoint.Administration;
using Grasp.ServiceLibrary.Maintenance;
using Grasp.ServiceLibrary.Tools;

namespace Grasp.ServiceLibrary.TimerJobs
{
    /// <summary>
    /// The timer job that synchronizes every ontology library item with the triple store and the
    /// term store (Initialize.syncAllOntologies). It belongs to Central Administration's web
    /// application and is named GraspSyncAllJob, so that the Installer feature finds it again.
    /// </summary>
    public class GraspSyncAllTimerJob : SPJobDefinition
    {
        public const string JobName = "GraspSyncAllJob";

        public GraspSyncAllTimerJob()
            : base(JobName, SPAdministrationWebApplication.Local, null, SPJobLockType.Job)
        {
            Title = "Grasp: synchronize all ontologies";
        }

        public override void Execute(Guid targetInstanceId)
        {
            Initialize.syncAllOntologies(Logger.log);
        }
    }
}
