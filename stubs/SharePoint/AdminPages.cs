// Stand-in for SharePoint 2010's parts of the application pages that create a service application
// (Microsoft.SharePoint, .Security, .WebControls): the dialog master page, the application-pool
// section, the form digest and the long operation, as the project calls them (see README).
using System;
using System.Linq;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>The master page of the dialogs (_layouts/dialog.master), with their OK button.</summary>
    public class DialogMaster : MasterPage
    {
        public Button OkButton;
    }

    /// <summary>
    /// The section of the create pages that picks the application pool of a new service
    /// application: one of the farm's pools, or a new one by name (_admin/IisWebServiceApplicationPoolSection.ascx).
    /// </summary>
    public class IisWebServiceApplicationPoolSection : UserControl
    {
        protected RadioButton useExistingPool;
        protected DropDownList existingPools;
        protected RadioButton createNewPool;
        protected TextBox newPoolName;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (IsPostBack) return;
            foreach (SPIisWebServiceApplicationPool pool in pools())
            {
                existingPools.Items.Add(new ListItem(pool.Name, pool.Id.ToString()));
            }
            useExistingPool.Checked = existingPools.Items.Count > 0;
            createNewPool.Checked = !useExistingPool.Checked;
        }

        private static System.Collections.Generic.IEnumerable<SPIisWebServiceApplicationPool> pools()
        {
            return SPFarm.Local.Objects.OfType<SPIisWebServiceApplicationPool>();
        }

        /// <summary>The chosen pool, or the new pool (stored in the farm); null when none is given.</summary>
        public SPIisWebServiceApplicationPool GetOrCreateApplicationPool()
        {
            if (useExistingPool.Checked) return pools().FirstOrDefault(p => p.Id.ToString() == existingPools.SelectedValue);
            if (newPoolName.Text.Trim() == "") return null;
            SPIisWebServiceApplicationPool created = new SPIisWebServiceApplicationPool(newPoolName.Text.Trim());
            created.Update();
            return created;
        }
    }

    /// <summary>The form's request digest; the stand-in does not check requests against one.</summary>
    public class FormDigest : Control
    {
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>A long operation of a page; here the work runs in the request and no wait page is shown.</summary>
    public sealed class SPLongOperation : IDisposable
    {
        public SPLongOperation(Page parentPage) { }

        public void Begin() { }

        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint.Security
{
    /// <summary>Demands rights on SharePoint's object model; here every caller has them (as with SPSecurity).</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class SharePointPermissionAttribute : Attribute
    {
        public SharePointPermissionAttribute(SecurityAction action) { }

        public bool ObjectModel { get; set; }
    }
}
