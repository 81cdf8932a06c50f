/*
 * Shows on a layouts page the debug text that the service client returns for the current service
 * context, or the exception text if that call fails.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Label = System.Web.UI.WebControls.Label;

using Grasp.ServiceLibrary.Client;

namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public class Debug : LayoutsPageBase
    {
        protected Label DebugLabel;

        [SharePointPermission(System.Security.Permissions.SecurityAction.Demand, ObjectModel = true)]
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            SPServiceContext serviceContext = SPServiceContext.Current;
            string debug = null;

            // Creating the client and calling it share one try block, so a failure in either step
            // ends up in the label.
            try
            {
                GraspClient client = new GraspClient(serviceContext);
                debug = client.GetServiceDebug();
            }
            catch (Exception ex)
            {
                // The full exception text, with stack trace, is shown instead of an error page.
                debug = ex.ToString();
            }

            DebugLabel.Text = debug;
        }
    }
}
