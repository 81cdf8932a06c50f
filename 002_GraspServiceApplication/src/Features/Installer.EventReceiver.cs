/*
 * Installs and removes the Grasp service application at farm level. Activation creates the farm
 * service and proxy only when none exist, but registers a service instance on the local server
 * every time. It then applies application content to this server and replaces the sync timer job.
 * Deactivation and uninstallation share one teardown that removes every local instance, then the
 * proxy, then the service, then the job.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Grasp.ServiceLibrary;
using Grasp.ServiceLibrary.Client;
using Grasp.ServiceLibrary.TimerJobs;

namespace GraspServiceApplication.Features
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation and uninstallation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("a90190e1-1262-490f-a06d-674dd3bd1318")]
    public class InstallerEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPFarm farm = SPFarm.Local;
            SPServer localserver = SPServer.Local;

            // deploy service application
            GraspService service = farm.Services.GetValue<GraspService>();
            if (service == null)
            {
                service = new GraspService(farm);
                service.Status = SPObjectStatus.Online;
                service.Update();
            }
            // Created without checking for an existing instance on this server; the teardown loop
            // removes however many there are.
            GraspServiceInstance serviceInstance = new GraspServiceInstance(localserver, service);
            serviceInstance.Update(true);

            // deploy service proxy
            GraspServiceProxy proxy = farm.ServiceProxies.GetValue<GraspServiceProxy>();
            if (proxy == null)
            {
                proxy = new GraspServiceProxy(farm);
                proxy.Update(true);
            }

            // Runs after the service and proxy are stored, so the content applied to this server
            // covers them.
            SPWebService.AdministrationService.ApplyApplicationContentToLocalServer();
  
            // add job definitions
            addJobDefinitions(properties);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            uninstallServiceApplication(properties);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            uninstallServiceApplication(properties);
        }

        private void uninstallServiceApplication(SPFeatureReceiverProperties properties)
        {
            SPFarm farm = SPFarm.Local;
            SPServer localserver = SPServer.Local;

            // GetValue returns one instance at a time, so the loop queries again after each
            // removal until none is left.
            GraspServiceInstance serviceInstance = localserver.ServiceInstances.GetValue<GraspServiceInstance>();
            while (serviceInstance != null)
            {
                localserver.ServiceInstances.Remove(serviceInstance.Id);
                serviceInstance = localserver.ServiceInstances.GetValue<GraspServiceInstance>();
            }

            // The proxy and service are removed after their instances, and each may be absent, so
            // a partly installed farm is still cleared.
            GraspServiceProxy serviceProxy = farm.ServiceProxies.GetValue<GraspServiceProxy>();
            if (serviceProxy != null)
            {
                farm.ServiceProxies.Remove(serviceProxy.Id);
            }

            GraspService service = farm.Services.GetValue<GraspService>();
            if (service != null)
            {
                farm.Services.Remove(service.Id);
            }
            deleteJobDefinitions(properties);
        }

        private void addJobDefinitions(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = SPAdministrationWebApplication.Local;

            // Jobs named GraspSyncAllJob are deleted first, so activating twice does not leave an
            // older definition behind.
            deleteJobDefinitions(properties);

            GraspSyncAllTimerJob job = new GraspSyncAllTimerJob();
            // A one-time schedule set to the current time makes the job run once, as soon as the
            // timer service picks it up.
            job.Schedule = new SPOneTimeSchedule(DateTime.Now);
            job.Update();
        }

        /// <summary>
        /// Matches jobs on the Central Administration web application by exact name and deletes
        /// every match.
        /// </summary>
        private void deleteJobDefinitions(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = SPAdministrationWebApplication.Local;
            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                if (job.Name == "GraspSyncAllJob")
                {
                    job.Delete();
                }
            }
        }
    }
}
