// Stand-in for SharePoint 2010's web-part host (Microsoft.SharePoint.WebPartPages) and for the
// ASP.NET web-part types that Mono's System.Web lacks or leaves unimplemented (WebPartManager, the
// connection attributes, connection points that work): the members the project calls (see README).
// Parts sit in zones; the manager connects them through the connection points they declare, shows
// a part's tool parts in its tool pane, and keeps the values of their WebPartStorage properties in
// the farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

namespace System.Web.UI.WebControls.WebParts
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionProviderAttribute : Attribute
    {
        public ConnectionProviderAttribute(string displayName, string id)
        {
            DisplayName = displayName;
            ID = id;
            AllowsMultipleConnections = true;
        }

        public string DisplayName { get; private set; }
        public string ID { get; private set; }
        public bool AllowsMultipleConnections { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName, string id)
        {
            DisplayName = displayName;
            ID = id;
        }

        public string DisplayName { get; private set; }
        public string ID { get; private set; }
        public bool AllowsMultipleConnections { get; set; }
    }

    public class WebPartDisplayMode
    {
        internal WebPartDisplayMode(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class WebPartCollection : ReadOnlyCollectionBase
    {
        internal WebPartCollection(IEnumerable<WebPart> webParts)
        {
            InnerList.AddRange(webParts.ToList());
        }

        public WebPart this[int index] { get { return (WebPart)InnerList[index]; } }
    }

    public class ProviderConnectionPointCollection : ReadOnlyCollectionBase
    {
        internal ProviderConnectionPointCollection(IEnumerable<ProviderConnectionPoint> points)
        {
            InnerList.AddRange(points.ToList());
        }

        /// <summary>The point of that id; null when the part declares none.</summary>
        public ProviderConnectionPoint this[string id] { get { return InnerList.Cast<ProviderConnectionPoint>().FirstOrDefault(p => p.ID == id); } }
    }

    public class ConsumerConnectionPointCollection : ReadOnlyCollectionBase
    {
        internal ConsumerConnectionPointCollection(IEnumerable<ConsumerConnectionPoint> points)
        {
            InnerList.AddRange(points.ToList());
        }

        /// <summary>The point of that id; null when the part declares none.</summary>
        public ConsumerConnectionPoint this[string id] { get { return InnerList.Cast<ConsumerConnectionPoint>().FirstOrDefault(p => p.ID == id); } }
    }

    /// <summary>A provider's point: its method returns the object that consumers get (Mono's GetObject is unimplemented).</summary>
    internal class MethodProviderConnectionPoint : ProviderConnectionPoint
    {
        private readonly MethodInfo method;

        internal MethodProviderConnectionPoint(MethodInfo method, Type controlType, ConnectionProviderAttribute attribute)
            : base(method, method.ReturnType, controlType, attribute.DisplayName, attribute.ID, attribute.AllowsMultipleConnections)
        {
            this.method = method;
        }

        public override object GetObject(Control control)
        {
            return method.Invoke(control, null);
        }
    }

    /// <summary>A consumer's point: its method takes the provider's object (Mono's SetObject is unimplemented).</summary>
    internal class MethodConsumerConnectionPoint : ConsumerConnectionPoint
    {
        private readonly MethodInfo method;

        internal MethodConsumerConnectionPoint(MethodInfo method, Type controlType, ConnectionConsumerAttribute attribute)
            : base(method, method.GetParameters()[0].ParameterType, controlType, attribute.DisplayName, attribute.ID, attribute.AllowsMultipleConnections)
        {
            this.method = method;
        }

        public override void SetObject(Control control, object data)
        {
            method.Invoke(control, new[] { data });
        }
    }

    /// <summary>
    /// The page's web-part manager: finds the parts of the page's zones and connects them. A
    /// connection is made when the page has loaded (its posted values are in place): the consumer's
    /// method gets the provider's object.
    /// </summary>
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");

        private readonly List<Action> connections = new List<Action>();
        private bool loaded;

        public WebPartManager()
        {
            DisplayMode = BrowseDisplayMode;
        }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        public WebPartDisplayMode DisplayMode { get; protected set; }

        /// <summary>The parts of the page's zones, in the order of the page.</summary>
        public WebPartCollection WebParts
        {
            get { return new WebPartCollection(zones(Page).SelectMany(z => z.Controls.OfType<WebPart>())); }
        }

        private static IEnumerable<Microsoft.SharePoint.WebPartPages.WebPartZone> zones(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is Microsoft.SharePoint.WebPartPages.WebPartZone) yield return (Microsoft.SharePoint.WebPartPages.WebPartZone)child;
                else foreach (var zone in zones(child)) yield return zone;
            }
        }

        public ProviderConnectionPointCollection GetProviderConnectionPoints(WebPart webPart)
        {
            Type type = webPart.GetType();
            return new ProviderConnectionPointCollection(type.GetMethods()
                .Where(m => m.GetCustomAttribute<ConnectionProviderAttribute>() != null)
                .Select(m => new MethodProviderConnectionPoint(m, type, m.GetCustomAttribute<ConnectionProviderAttribute>())));
        }

        public ConsumerConnectionPointCollection GetConsumerConnectionPoints(WebPart webPart)
        {
            Type type = webPart.GetType();
            return new ConsumerConnectionPointCollection(type.GetMethods()
                .Where(m => m.GetCustomAttribute<ConnectionConsumerAttribute>() != null)
                .Select(m => new MethodConsumerConnectionPoint(m, type, m.GetCustomAttribute<ConnectionConsumerAttribute>())));
        }

        /// <summary>Two different parts whose points are given and whose interfaces match.</summary>
        public bool CanConnectWebParts(WebPart provider, ProviderConnectionPoint providerConnectionPoint, WebPart consumer, ConsumerConnectionPoint consumerConnectionPoint)
        {
            return provider != null && consumer != null && provider != consumer && providerConnectionPoint != null && consumerConnectionPoint != null
                && consumerConnectionPoint.InterfaceType.IsAssignableFrom(providerConnectionPoint.InterfaceType);
        }

        public void ConnectWebParts(WebPart provider, ProviderConnectionPoint providerConnectionPoint, WebPart consumer, ConsumerConnectionPoint consumerConnectionPoint)
        {
            if (!CanConnectWebParts(provider, providerConnectionPoint, consumer, consumerConnectionPoint))
                throw new InvalidOperationException("The web parts " + provider.ID + " and " + consumer.ID + " cannot be connected.");
            Action connect = () => consumerConnectionPoint.SetObject(consumer, providerConnectionPoint.GetObject(provider));
            if (loaded) connect();
            else connections.Add(connect);
        }

        /// <summary>A part from a .webpart file (schema v3): its type and its properties.</summary>
        public WebPart ImportWebPart(XmlReader reader, out string errorMessage)
        {
            XNamespace v3 = "http://schemas.microsoft.com/WebPart/v3";
            XElement webPart = XDocument.Load(reader).Descendants(v3 + "webPart").First();
            XElement metaData = webPart.Element(v3 + "metaData");
            errorMessage = (string)metaData.Element(v3 + "importErrorMessage") ?? "Cannot import this Web Part.";
            Type type = Type.GetType((string)metaData.Element(v3 + "type").Attribute("name"), false);
            if (type == null) return null;
            WebPart part = (WebPart)Activator.CreateInstance(type);
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(part);
            foreach (XElement property in webPart.Descendants(v3 + "property"))
            {
                PropertyDescriptor descriptor = properties[(string)property.Attribute("name")];
                if (descriptor != null) descriptor.SetValue(part, descriptor.Converter.ConvertFromInvariantString(property.Value));
            }
            errorMessage = null;
            return part;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
            Page.LoadComplete += delegate { OnPageLoadComplete(); };
        }

        /// <summary>The page has loaded: the connections are made.</summary>
        internal virtual void OnPageLoadComplete()
        {
            loaded = true;
            foreach (Action connect in connections) connect();
            connections.Clear();
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage { None, Personal, Shared }

    /// <summary>A property whose value the host keeps for the part (here: in the farm).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage)
        {
            Storage = storage;
        }

        public Storage Storage { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string friendlyName)
        {
            FriendlyName = friendlyName;
        }

        public string FriendlyName { get; private set; }
    }

    /// <summary>
    /// A SharePoint web part. When it joins the page it gets its kept values, then makes its child
    /// controls, so that they take part in the whole request (posted values, load).
    /// </summary>
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public WebPart()
        {
            // Mono's Part keeps its children in a collection of its own, which the page's lifecycle
            // (init, load, render) never sees: it becomes the control's own collection
            typeof(Control).GetField("_controls", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, base.Controls);
        }

        /// <summary>The part's width and height as CSS lengths ("300px"); empty for the zone's.</summary>
        public new string Width { get; set; }
        public new string Height { get; set; }

        /// <summary>Mono's WebPart leaves this unimplemented.</summary>
        public override ContentDirection Direction { get { return ContentDirection.NotSet; } set { } }

        public virtual ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new WebPartToolPart(), new CustomPropertyToolPart() };
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPWebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page) as SPWebPartManager;
            if (manager != null) manager.Personalize(this);
            EnsureChildControls();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            RenderChildren(writer);
        }
    }

    /// <summary>A part of a web part's tool pane: it shows the part's settings and applies them.</summary>
    public class ToolPart : Control
    {
        public string Title { get; set; }

        public ToolPane ParentToolPane { get { return Parent as ToolPane; } }

        public virtual void ApplyChanges() { }

        public virtual void SyncChanges() { }

        public virtual void CancelChanges() { }

        protected virtual void RenderToolPart(HtmlTextWriter output) { }

        protected override void Render(HtmlTextWriter writer)
        {
            RenderToolPart(writer);
        }
    }

    /// <summary>The host's tool part for the part's title.</summary>
    public class WebPartToolPart : ToolPart
    {
        public WebPartToolPart()
        {
            Title = "Appearance";
        }

        public override void ApplyChanges()
        {
            ParentToolPane.SelectedWebPart.Title = Page.Request.Form[UniqueID + "title"];
        }

        protected override void RenderToolPart(HtmlTextWriter output)
        {
            output.Write("Title<br /><input type=\"text\" name=\"" + UniqueID + "title\" value=\""
                + HttpUtility.HtmlAttributeEncode(ParentToolPane.SelectedWebPart.Title) + "\" style=\"width: 100%\" />");
        }
    }

    /// <summary>The host's tool part for browsable custom properties; the project's have none
    /// (they are all Browsable(false) and edited by the parts' own tool parts), so it shows nothing.</summary>
    public class CustomPropertyToolPart : ToolPart
    {
        public CustomPropertyToolPart()
        {
            Title = "Miscellaneous";
        }
    }

    /// <summary>The pane of the part being edited: its tool parts, and OK, Apply and Cancel.</summary>
    public class ToolPane : Control
    {
        internal const string ButtonField = "MSOTlPn_Button";

        public WebPart SelectedWebPart { get; internal set; }

        internal IEnumerable<ToolPart> ToolParts { get { return Controls.OfType<ToolPart>(); } }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-ToolPane\" style=\"float: right; width: 320px; margin-left: 10px; padding: 8px; border: 1px solid #ccc; background: #f5f5f5\">");
            writer.Write("<h3>" + HttpUtility.HtmlEncode(SelectedWebPart.Title) + "</h3>");
            foreach (ToolPart toolPart in ToolParts)
            {
                StringWriter html = new StringWriter();
                toolPart.RenderControl(new HtmlTextWriter(html));
                if (html.ToString().Length == 0) continue;
                writer.Write("<fieldset><legend>" + HttpUtility.HtmlEncode(toolPart.Title) + "</legend>" + html + "</fieldset>");
            }
            foreach (string button in new[] { "OK", "Apply", "Cancel" })
            {
                writer.Write("<input type=\"submit\" name=\"" + ButtonField + "\" value=\"" + button + "\" /> ");
            }
            writer.Write("</div>");
        }
    }

    /// <summary>
    /// A zone of web parts: the parts of its ZoneTemplate, or added to it, each under its title
    /// with an "Edit Web Part" link (unless personalization is off), which opens the tool pane.
    /// </summary>
    [ParseChildren(true), PersistChildren(false)]
    public class WebPartZone : Control
    {
        public WebPartZone()
        {
            AllowPersonalization = true;
        }

        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate ZoneTemplate { get; set; }

        public string Title { get; set; }

        public bool AllowPersonalization { get; set; }

        protected override void OnInit(EventArgs e)
        {
            if (ZoneTemplate != null) ZoneTemplate.InstantiateIn(this);
            base.OnInit(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            SPWebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page) as SPWebPartManager;
            writer.Write("<div class=\"ms-WPZone\" id=\"" + ClientID + "\" style=\"overflow: hidden\">");
            foreach (System.Web.UI.WebControls.WebParts.WebPart part in Controls.OfType<System.Web.UI.WebControls.WebParts.WebPart>())
            {
                writer.Write("<div class=\"ms-WPHeader\"><span class=\"ms-WPTitle\">" + HttpUtility.HtmlEncode(part.Title) + "</span>");
                if (AllowPersonalization && manager != null)
                    writer.Write(" <a class=\"ms-WPEdit\" href=\"" + HttpUtility.HtmlAttributeEncode(manager.EditLink(part)) + "\">Edit Web Part</a>");
                writer.Write("</div><div class=\"ms-WPBody\">");
                part.RenderControl(writer);
                writer.Write("</div>");
            }
            writer.Write("</div>");
        }
    }

    /// <summary>The values of a part's kept properties, for one page.</summary>
    internal class StoredWebPart
    {
        internal string page;
        internal string id;
        internal string type;
        internal Dictionary<string, string> values = new Dictionary<string, string>();
    }

    /// <summary>
    /// SharePoint's web-part manager (the master page's). The part being edited is the posted
    /// MSOTlPn_SelectedWpId (an "Edit Web Part" link sets it); while it is, the page is in edit
    /// mode and the manager shows its tool pane. OK and Apply run the tool parts' ApplyChanges and
    /// SyncChanges and keep the part's WebPartStorage properties and title in the farm, for the
    /// page and the part's ID; as SharePoint's serializer does, a value equal to the property's
    /// DefaultValue is not kept. OK and Cancel close the pane.
    /// </summary>
    public class SPWebPartManager : WebPartManager, IPostBackEventHandler
    {
        private const string ModeField = "MSOSPWebPartManager_DisplayModeName";
        private const string SelectedField = "MSOTlPn_SelectedWpId";

        private string selectedId;
        private ToolPane toolPane;

        public void SPConnectWebParts(System.Web.UI.WebControls.WebParts.WebPart provider, ProviderConnectionPoint providerConnectionPoint,
            System.Web.UI.WebControls.WebParts.WebPart consumer, ConsumerConnectionPoint consumerConnectionPoint)
        {
            ConnectWebParts(provider, providerConnectionPoint, consumer, consumerConnectionPoint);
        }

        internal string EditLink(System.Web.UI.WebControls.WebParts.WebPart part)
        {
            return "javascript:__doPostBack('" + UniqueID + "','" + part.ID + "')";
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            // read in OnInit already, so that the tool pane is there for the whole request
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            selectedId = Page.Request.Form[SelectedField];
            if (Page.Request.Form["__EVENTTARGET"] == UniqueID) selectedId = Page.Request.Form["__EVENTARGUMENT"];
            Page.InitComplete += delegate { openToolPane(); };
        }

        private void openToolPane()
        {
            WebPart part = WebParts.OfType<WebPart>().FirstOrDefault(p => p.ID == selectedId);
            if (part == null)
            {
                selectedId = null;
                return;
            }
            DisplayMode = EditDisplayMode;
            toolPane = new ToolPane { ID = "ToolPane", SelectedWebPart = part };
            Controls.Add(toolPane);
            ToolPart[] toolParts = part.GetToolParts();
            for (int i = 0; i < toolParts.Length; i++)
            {
                toolParts[i].ID = "ToolPart" + i;
                toolPane.Controls.Add(toolParts[i]);
            }
        }

        internal override void OnPageLoadComplete()
        {
            string button = toolPane == null ? null : Page.Request.Form[ToolPane.ButtonField];
            if (button == "OK" || button == "Apply")
            {
                foreach (ToolPart toolPart in toolPane.ToolParts) toolPart.ApplyChanges();
                foreach (ToolPart toolPart in toolPane.ToolParts) toolPart.SyncChanges();
                Save(toolPane.SelectedWebPart);
            }
            if (button == "Cancel")
            {
                foreach (ToolPart toolPart in toolPane.ToolParts) toolPart.CancelChanges();
            }
            if (button == "OK" || button == "Cancel")
            {
                Controls.Remove(toolPane);
                toolPane = null;
                selectedId = null;
                DisplayMode = BrowseDisplayMode;
            }
            base.OnPageLoadComplete();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.GetPostBackEventReference(this, "");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"hidden\" name=\"" + ModeField + "\" value=\"" + DisplayMode.Name + "\" />");
            // as SharePoint's pages post it: empty in browse mode, "1" while a part is edited
            writer.Write("<input type=\"hidden\" name=\"MSOLayout_InDesignMode\" value=\"" + (DisplayMode == EditDisplayMode ? "1" : "") + "\" />");
            writer.Write("<input type=\"hidden\" name=\"" + SelectedField + "\" value=\"" + HttpUtility.HtmlAttributeEncode(selectedId) + "\" />");
            base.Render(writer);
        }

        /// <summary>Gives the part the values kept for it on this page.</summary>
        internal void Personalize(WebPart part)
        {
            StoredWebPart stored = find(part, false);
            if (stored == null) return;
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(part);
            foreach (KeyValuePair<string, string> value in stored.values)
            {
                PropertyDescriptor property = properties[value.Key];
                if (property != null) property.SetValue(part, value.Value == null ? null : property.Converter.ConvertFromInvariantString(value.Value));
            }
        }

        internal void Save(WebPart part)
        {
            StoredWebPart stored = find(part, true);
            stored.values.Clear();
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(part))
            {
                WebPartStorageAttribute storage = (WebPartStorageAttribute)property.Attributes[typeof(WebPartStorageAttribute)];
                if (property.Name != "Title" && (storage == null || storage.Storage == Storage.None)) continue;
                object value = property.GetValue(part);
                DefaultValueAttribute defaultValue = (DefaultValueAttribute)property.Attributes[typeof(DefaultValueAttribute)];
                if (defaultValue != null && Equals(defaultValue.Value, value)) continue;
                stored.values[property.Name] = value == null ? null : property.Converter.ConvertToInvariantString(value);
            }
            SPFarm.Save();
        }

        private StoredWebPart find(WebPart part, bool create)
        {
            SPWeb web = SPContext.Current.Web;
            string page = Page.AppRelativeVirtualPath.ToLowerInvariant();
            StoredWebPart stored = web.WebParts.FirstOrDefault(p => p.page == page && p.id == part.ID && p.type == part.GetType().FullName);
            if (stored == null && create)
            {
                stored = new StoredWebPart { page = page, id = part.ID, type = part.GetType().FullName };
                web.WebParts.Add(stored);
            }
            return stored;
        }
    }

    /// <summary>The parts kept for a page of a web, outside a request.</summary>
    public class SPLimitedWebPartManager : IDisposable
    {
        private readonly SPWeb web;
        private readonly string page;

        internal SPLimitedWebPartManager(SPWeb web, string page)
        {
            this.web = web;
            this.page = page;
        }

        public System.Web.UI.WebControls.WebParts.WebPartCollection WebParts
        {
            get
            {
                return new System.Web.UI.WebControls.WebParts.WebPartCollection(web.WebParts.Where(p => p.page == page).Select(p =>
                {
                    System.Web.UI.WebControls.WebParts.WebPart part = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(
                        AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(p.type)).First(t => t != null));
                    part.ID = p.id;
                    string title;
                    if (p.values.TryGetValue("Title", out title)) part.Title = title;
                    return part;
                }));
            }
        }

        public void DeleteWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            web.WebParts.RemoveAll(p => p.page == page && p.id == webPart.ID);
            SPFarm.Save();
        }

        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPWeb
    {
        private List<StoredWebPart> webParts;

        /// <summary>The values kept for the web parts of the web's pages.</summary>
        internal List<StoredWebPart> WebParts { get { return webParts ?? (webParts = new List<StoredWebPart>()); } }

        /// <summary>The parts kept for a page (its URL: absolute, or below the web).</summary>
        public SPLimitedWebPartManager GetLimitedWebPartManager(string pageUrl, PersonalizationScope scope)
        {
            string page = pageUrl.StartsWith(Url, StringComparison.OrdinalIgnoreCase) ? pageUrl.Substring(Url.Length) : pageUrl;
            return new SPLimitedWebPartManager(this, "~/" + page.TrimStart('~', '/').ToLowerInvariant());
        }

        public void Update()
        {
            SPFarm.Save();
        }
    }
}

// a namespace that the web parts' files import without using anything from it
namespace Microsoft.SharePoint.Administration.Claims
{
    internal class NamespaceOnly { }
}
