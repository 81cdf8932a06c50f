// Stand-in for SharePoint 2010's list item events (Microsoft.SharePoint): the item event receivers
// that the activated site features bind to lists in their element manifests (Receivers with a
// ListTemplateId), run when a file is added to or replaced in a list (SPFileCollection.Add): the
// "-ing" events before, where a receiver may cancel (with an error, or in a web request with a
// redirect to its RedirectUrl), the "-ed" events after, in the same thread (see README). Also the
// item and web members that the receivers call.
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverType { ItemAdding = 1, ItemUpdating = 2, ItemAdded = 10001, ItemUpdated = 10002 }

    public enum SPEventReceiverStatus { Continue, CancelWithError, CancelWithRedirectUrl }

    public class SPItemEventReceiver
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdating(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
        public virtual void ItemDeleting(SPItemEventProperties properties) { }
        public virtual void ItemCheckingIn(SPItemEventProperties properties) { }
        public virtual void ItemCheckingOut(SPItemEventProperties properties) { }
        public virtual void ItemUncheckingOut(SPItemEventProperties properties) { }
    }

    public class SPItemEventProperties
    {
        private readonly SPListItem item;

        internal SPItemEventProperties(SPList list, SPListItem item, string url)
        {
            List = list;
            this.item = item;
            BeforeUrl = url;
            Status = SPEventReceiverStatus.Continue;
        }

        public SPList List { get; private set; }
        public string ListTitle { get { return List.Title; } }
        /// <summary>The item's id; 0 before it is added.</summary>
        public int ListItemId { get { return item == null ? 0 : item.ID; } }
        /// <summary>The file's address below the web.</summary>
        public string BeforeUrl { get; private set; }
        /// <summary>The web's server-relative address without its last '/' ("" for a root web).</summary>
        public string RelativeWebUrl { get { return new Uri(List.ParentWeb.Url).AbsolutePath.TrimEnd('/'); } }
        public bool Cancel { get; set; }
        public SPEventReceiverStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public string RedirectUrl { get; set; }

        public SPWeb OpenWeb()
        {
            return List.ParentWeb;
        }
    }

    /// <summary>Finds the receivers bound to a list and runs them.</summary>
    internal static class SPEventReceivers
    {
        private static readonly XNamespace Sp = "http://schemas.microsoft.com/sharepoint/";

        internal static void Fire(SPList list, SPEventReceiverType type, SPListItem item, string url)
        {
            SPSite site = list.ParentWeb.Site;
            var receivers = SPFeatureDefinition.All.Where(d => site.Features[d.Id] != null).SelectMany(d => d.Elements("Receivers"))
                .Where(r => (string)r.Attribute("ListTemplateId") == ((int)list.BaseTemplate).ToString())
                .SelectMany(r => r.Elements(Sp + "Receiver"))
                .Where(r => (string)r.Element(Sp + "Type") == type.ToString())
                .OrderBy(r => (int?)r.Element(Sp + "SequenceNumber") ?? 10000).ToList();
            foreach (XElement receiver in receivers)
            {
                Type receiverType = Type.GetType((string)receiver.Element(Sp + "Class") + ", " + (string)receiver.Element(Sp + "Assembly"), true);
                SPItemEventReceiver instance = (SPItemEventReceiver)Activator.CreateInstance(receiverType);
                SPItemEventProperties properties = new SPItemEventProperties(list, item, url);
                typeof(SPItemEventReceiver).GetMethod(type.ToString()).Invoke(instance, new object[] { properties });
                if (!properties.Cancel || (int)type > 10000) continue;
                if (properties.Status == SPEventReceiverStatus.CancelWithRedirectUrl && HttpContext.Current != null)
                    HttpContext.Current.Response.Redirect(properties.RedirectUrl);
                throw new SPException(properties.ErrorMessage ?? "An event receiver has canceled the request.");
            }
        }
    }

    public partial class SPFeatureDefinition
    {
        /// <summary>The elements of that name in the feature's element manifests.</summary>
        internal System.Collections.Generic.IEnumerable<XElement> Elements(string name)
        {
            return xml.Descendants(Sp + "ElementManifest")
                .SelectMany(m => XDocument.Load(System.IO.Path.Combine(folder, ((string)m.Attribute("Location")).Replace('\\', '/'))).Root.Elements(Sp + name));
        }
    }

    public partial class SPListItem
    {
        private Hashtable properties;

        /// <summary>The item's property bag.</summary>
        public Hashtable Properties { get { return properties ?? (properties = new Hashtable()); } }

        /// <summary>The item's fields and values as XML (a z:row as SharePoint writes it).</summary>
        public string Xml
        {
            get
            {
                XNamespace z = "#RowsetSchema";
                return new XElement(z + "row", new XAttribute("ows_ID", ID),
                    Fields.Where(f => this[f.InternalName] != null).Select(f => new XAttribute("ows_" + f.InternalName, this[f.InternalName]))).ToString();
            }
        }

        /// <summary>Saves the item without a new version or a change of its editor.</summary>
        public void SystemUpdate(bool incrementListItemVersion)
        {
            Update();
        }
    }

    public partial class SPWeb
    {
        /// <summary>Whether changes may be made in a GET request; every change may here.</summary>
        public bool AllowUnsafeUpdates { get; set; }
    }
}

// a namespace that UploadDocument imports without using anything from it
namespace Microsoft.SharePoint.Workflow
{
    internal class NamespaceOnly { }
}
