/*
 * Backs the dialog that creates a Grasp service application in the farm. OnInit attaches
 * OkButton_Click to the OK button of the dialog master page. On a valid page, that handler checks
 * that the service and its proxy are installed. Then, inside one long operation, it creates and
 * provisions the application, its proxy and, when needed, the local service instance, and finally
 * closes the dialog.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.Web.UI.WebControls;
using System.Web;
using System.Configuration;
using Grasp.ServiceLibrary;
using Grasp.ServiceLibrary.Tools;
using Grasp.ServiceLibrary.Maintenance;
using Grasp.ServiceLibrary.Client;
using System.Diagnostics;
using System.Security.Permissions;


namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public class Default : LayoutsPageBase
    {
        /// <summary>
        /// Controls bound by name to the markup: applicationPoolSection is read as an
        /// IisWebServiceApplicationPoolSection, and serviceNameInput supplies the new application's
        /// name.
        /// </summary>
        protected System.Web.UI.UserControl applicationPoolSection;
        protected System.Web.UI.UserControl serviceSettings;
        protected System.Web.UI.UserControl serviceSettingsName;
        protected System.Web.UI.WebControls.TextBox serviceNameInput;
        protected FormDigest FormDigest1;

        [SharePointPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, ObjectModel = true),
        System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnInit(EventArgs e)
        {
            // The base call runs first so the page is set up before the master's OK button is
            // wired. The cast throws if the page runs under a master page other than DialogMaster.
            base.OnInit(e);
            ((DialogMaster)this.Page.Master).OkButton.Click += new EventHandler(OkButton_Click);
        }

        protected void OkButton_Click(object sender, EventArgs e)
        {
            if (Page.IsValid)
            {
                // Any failure is written to the debug output and rethrown, so SendResponseForPopUI
                // is skipped and the error reaches the page.
                try
                {
                    // Each lookup returns null when no object of that type is registered in the
                    // local farm, and either miss stops the handler before anything is created.
                    var graspService = SPFarm.Local.Services.GetValue<GraspService>();
                    if (graspService == null)
                        throw new InvalidOperationException("The service is not installed.");

                    var graspServiceProxy = SPFarm.Local.ServiceProxies.GetValue<GraspServiceProxy>();
                    if (graspServiceProxy == null)
                        throw new InvalidOperationException("The service proxy is not installed.");

                    var appPoolSection = applicationPoolSection as IisWebServiceApplicationPoolSection;

                    using (var longop = new SPLongOperation(this.Page))
                    {
                        // Begin shows a wait page to the browser while the provisioning steps
                        // below run.
                        longop.Begin();

                        SPIisWebServiceApplicationPool pool = null;
                        // Returns the pool selected or described in the section, and a null pool
                        // stops the run with a configuration error.
                        pool = appPoolSection.GetOrCreateApplicationPool();
                        if (pool == null)
                            throw new ConfigurationErrorsException("Could not find an application pool to use!!!");

                        var graspServiceApp = new Grasp.ServiceLibrary.GraspServiceApplication(serviceNameInput.Text, graspService, pool);
                        // The proxy below is built from this application's Name and Uri, so the
                        // application is saved and provisioned before it. A name of "Search" gives
                        // a proxy named "Search Service Proxy".
                        graspServiceApp.Update(true);
                        graspServiceApp.Provision();

                        // create proxy for service app
                        GraspServiceApplicationProxy proxy = new GraspServiceApplicationProxy(graspServiceApp.Name + " Service Proxy", graspServiceProxy, graspServiceApp.Uri);
                        proxy.Provision();

                        // add to default group
                        SPServiceApplicationProxyGroup.Default.Add(proxy);
                        // Adding the proxy changes the group object, and Update then saves the
                        // group.
                        SPServiceApplicationProxyGroup.Default.Update();

                        // create service instance
                        var server = SPServer.Local;
                        // Only the local server is handled: an existing instance is reused, and a
                        // new one is saved with Update(true) before provisioning.
                        var serviceInstance = server.ServiceInstances.GetValue<GraspServiceInstance>();
                        if (serviceInstance == null)
                        {
                            serviceInstance = new GraspServiceInstance(server, graspService);
                            serviceInstance.Update(true);
                        }
                        // provision      
                        if (serviceInstance != null)
                        {
                            if (serviceInstance.Status != SPObjectStatus.Online)
                            {
                                // Provisioning runs only when the instance is not Online, so
                                // running the dialog again does not provision a running instance a
                                // second time.
                                serviceInstance.Provision();
                            }
                        }
                    }
                    // Closes the popup once the long operation block has finished.
                    base.SendResponseForPopUI();
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.ToString()); throw; }
            }
        }
    }
}
