// Stand-in for SharePoint 2010's features (Microsoft.SharePoint): the project's features are the
// folders under the setup folder's TEMPLATE/FEATURES, each with its Feature.xml (Id, Scope,
// receiver class, properties) and element manifests. Activating one puts its modules' files into
// their lists (the web-part gallery) and runs its receiver's FeatureActivated; deactivating runs
// FeatureDeactivating (the files stay, as in SharePoint). Site features are kept with their site,
// farm features with the farm (see README). Also the web-part gallery and the content-type usages
// that the Grasp feature's receiver calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    public class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeature feature)
        {
            Feature = feature;
            Definition = feature.Definition;
        }

        public SPFeature Feature { get; private set; }
        /// <summary>The feature's definition, one object for the receiver's call: what the receiver changes in it, it reads back.</summary>
        public SPFeatureDefinition Definition { get; private set; }
    }

    public class SPFeatureProperty
    {
        private string name;
        private string value;

        public SPFeatureProperty(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public string Name { get { return name; } }
        public string Value { get { return value; } set { this.value = value; } }
    }

    public class SPFeaturePropertyCollection : IEnumerable<SPFeatureProperty>
    {
        private readonly List<SPFeatureProperty> properties;

        internal SPFeaturePropertyCollection(List<SPFeatureProperty> properties)
        {
            this.properties = properties;
        }

        /// <summary>The property of that name; null when there is none.</summary>
        public SPFeatureProperty this[string name] { get { return properties.FirstOrDefault(p => p.Name == name); } }

        public void Add(SPFeatureProperty property)
        {
            properties.Add(property);
        }

        public void Update()
        {
            SPFarm.Save();
        }

        public IEnumerator<SPFeatureProperty> GetEnumerator() { return properties.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public enum SPFeatureScope { Farm, WebApplication, Site, Web }

    /// <summary>A feature folder under TEMPLATE/FEATURES, read from its Feature.xml.</summary>
    public partial class SPFeatureDefinition
    {
        private static readonly XNamespace Sp = "http://schemas.microsoft.com/sharepoint/";
        private readonly string folder;
        private readonly XElement xml;

        private SPFeatureDefinition(string folder)
        {
            this.folder = folder;
            xml = XDocument.Load(Path.Combine(folder, "Feature.xml")).Root;
            Properties = new SPFeaturePropertyCollection(xml.Descendants(Sp + "Property")
                .Select(p => new SPFeatureProperty((string)p.Attribute("Key"), (string)p.Attribute("Value"))).ToList());
        }

        public Guid Id { get { return new Guid((string)xml.Attribute("Id")); } }
        public string DisplayName { get { return Path.GetFileName(folder); } }
        public SPFeatureScope Scope { get { return (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), (string)xml.Attribute("Scope"), true); } }
        public SPFeaturePropertyCollection Properties { get; private set; }

        /// <summary>The installed features (the folders with a Feature.xml).</summary>
        internal static IEnumerable<SPFeatureDefinition> All
        {
            get
            {
                string features = SPUtility.GetGenericSetupPath("TEMPLATE\\FEATURES");
                if (!Directory.Exists(features)) return new SPFeatureDefinition[0];
                return Directory.GetDirectories(features).Where(d => File.Exists(Path.Combine(d, "Feature.xml"))).Select(d => new SPFeatureDefinition(d)).ToList();
            }
        }

        /// <summary>The installed feature of that id or folder name.</summary>
        internal static SPFeatureDefinition Get(string identity)
        {
            SPFeatureDefinition definition = All.FirstOrDefault(d => d.Id.ToString() == identity.Trim('{', '}').ToLowerInvariant()
                || string.Equals(d.DisplayName, identity, StringComparison.OrdinalIgnoreCase));
            if (definition == null) throw new SPException("Feature '" + identity + "' is not installed in this farm.");
            return definition;
        }

        internal SPFeatureReceiver CreateReceiver()
        {
            string receiverClass = (string)xml.Attribute("ReceiverClass");
            if (string.IsNullOrEmpty(receiverClass)) return null;
            return (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(receiverClass + ", " + (string)xml.Attribute("ReceiverAssembly"), true));
        }

        /// <summary>Puts the files of the element manifests' modules into their lists of the web.</summary>
        internal void ProvisionFiles(SPWeb web)
        {
            foreach (XElement manifest in xml.Descendants(Sp + "ElementManifest"))
            {
                string manifestPath = Path.Combine(folder, ((string)manifest.Attribute("Location")).Replace('\\', '/'));
                foreach (XElement module in XDocument.Load(manifestPath).Root.Elements(Sp + "Module"))
                {
                    SPList list = (string)module.Attribute("List") == "113" ? web.GetCatalog(SPListTemplateType.WebPartCatalog) : web.GetList((string)module.Attribute("Url"));
                    foreach (XElement file in module.Elements(Sp + "File"))
                    {
                        // paths are below the feature's folder (and the module's Path)
                        string path = Path.Combine(folder, ((string)module.Attribute("Path") ?? "").Replace('\\', '/'), ((string)file.Attribute("Path")).Replace('\\', '/'));
                        list.RootFolder.Files.Add((string)file.Attribute("Url") ?? Path.GetFileName(path), File.ReadAllBytes(path), true);
                    }
                }
            }
        }
    }

    /// <summary>An activated feature.</summary>
    public class SPFeature
    {
        private Guid definitionId;
        private List<SPFeatureProperty> properties;
        [NonSerialized] internal object parent;

        internal SPFeature(SPFeatureDefinition definition)
        {
            definitionId = definition.Id;
            properties = definition.Properties.Select(p => new SPFeatureProperty(p.Name, p.Value)).ToList();
        }

        public Guid DefinitionId { get { return definitionId; } }
        public SPFeatureDefinition Definition { get { return SPFeatureDefinition.Get(definitionId.ToString()); } }
        /// <summary>The site (site features) or the content web service (farm features).</summary>
        public object Parent { get { return parent; } }
        public SPFeaturePropertyCollection Properties { get { return new SPFeaturePropertyCollection(properties); } }
    }

    /// <summary>The features activated at a scope: a site collection or the farm.</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly List<SPFeature> features;
        private readonly object parent;

        internal SPFeatureCollection(List<SPFeature> features, object parent)
        {
            this.features = features;
            this.parent = parent;
            foreach (SPFeature feature in features) feature.parent = parent;
        }

        public int Count { get { return features.Count; } }

        /// <summary>The activated feature of that definition; null when it is not activated.</summary>
        public SPFeature this[Guid featureId] { get { return features.FirstOrDefault(f => f.DefinitionId == featureId); } }

        public SPFeature Add(Guid featureId)
        {
            return Add(featureId, false);
        }

        /// <summary>Activates the feature: its modules' files, then its receiver's FeatureActivated.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            SPFeatureDefinition definition = SPFeatureDefinition.Get(featureId.ToString());
            SPFeature feature = this[featureId];
            if (feature != null && !force)
                throw new SPException("Feature '" + definition.DisplayName + "' (ID: " + featureId + ") is already activated at scope '" + scopeName + "'.");
            if (feature == null)
            {
                feature = new SPFeature(definition) { parent = parent };
                features.Add(feature);
            }
            if (parent is SPSite) definition.ProvisionFiles(((SPSite)parent).RootWeb);
            if (parent is SPSite) definition.ProvisionContentTypes(((SPSite)parent).RootWeb);
            SPFarm.Save();
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null) receiver.FeatureActivated(new SPFeatureReceiverProperties(feature));
            return feature;
        }

        public void Remove(Guid featureId)
        {
            Remove(featureId, false);
        }

        /// <summary>Deactivates the feature: its receiver's FeatureDeactivating, then it is gone.</summary>
        public void Remove(Guid featureId, bool force)
        {
            SPFeature feature = this[featureId];
            if (feature == null) throw new SPException("Feature with Id '" + featureId + "' is not activated at scope '" + scopeName + "'.");
            SPFeatureReceiver receiver = feature.Definition.CreateReceiver();
            if (receiver != null) receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature));
            features.Remove(feature);
            SPFarm.Save();
        }

        private string scopeName { get { return parent is SPSite ? ((SPSite)parent).Url : "Farm"; } }

        public IEnumerator<SPFeature> GetEnumerator() { return features.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPSite
    {
        private List<SPFeature> features;

        /// <summary>The site collection's activated features (kept with the farm's site).</summary>
        public SPFeatureCollection Features
        {
            get
            {
                SPSite stored = SPFarm.Local.WebApplications.SelectMany(w => w.Sites).First(s => s.ID == ID);
                return new SPFeatureCollection(stored.features ?? (stored.features = new List<SPFeature>()), this);
            }
        }
    }

    public partial class SPWeb
    {
        /// <summary>The web's gallery of that kind (the web-part gallery holds the .webpart files); made when first asked for.</summary>
        public SPList GetCatalog(SPListTemplateType typeCatalog)
        {
            SPList list = lists.FirstOrDefault(l => l.BaseTemplate == typeCatalog);
            return list ?? Lists[Lists.Add("Web Part Gallery", "", typeCatalog)];
        }
    }

    /// <summary>Where a content type is used: the lists of the farm's webs that hold one of its name.</summary>
    public class SPContentTypeUsage
    {
        private SPContentTypeUsage(string url)
        {
            Url = url;
        }

        public bool IsUrlToList { get { return true; } }
        public string Url { get; private set; }

        public static IList<SPContentTypeUsage> GetUsages(SPContentType contentType)
        {
            return SPFarm.Local.WebApplications.SelectMany(w => w.Sites).SelectMany(s => s.AllWebs).SelectMany(w => w.lists)
                .Where(l => l.contentTypes.Any(c => c.Name == contentType.Name))
                .Select(l => new SPContentTypeUsage(l.RelativeUrl)).ToList();
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPFarm
    {
        private List<SPFeature> features;

        internal List<SPFeature> Features { get { return features ?? (features = new List<SPFeature>()); } }
    }

    public partial class SPWebService
    {
        /// <summary>The farm's activated features.</summary>
        public SPFeatureCollection Features { get { return new SPFeatureCollection(SPFarm.Local.Features, this); } }
    }
}

namespace Microsoft.SharePoint.PowerShell
{
    using System.Management.Automation;

    /// <summary>Enable-SPFeature -Identity name-or-id [-Url site] [-Force]: activates a feature at
    /// the site of the URL, or in the farm (a farm feature).</summary>
    [Cmdlet("Enable", "SPFeature")]
    public class SPCmdletEnableFeature : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        [Parameter]
        public string Url { get; set; }

        [Parameter]
        public SwitchParameter Force { get; set; }

        protected override void ProcessRecord()
        {
            SPFeatureDefinition definition = SPFeatureDefinition.Get(Identity);
            SPFeatureCollection features = definition.Scope == SPFeatureScope.Farm ? SPWebService.ContentService.Features : new SPSite(Url).Features;
            features.Add(definition.Id, Force);
        }
    }

    /// <summary>Disable-SPFeature -Identity name-or-id [-Url site] [-Confirm:$false] [-Force].</summary>
    [Cmdlet("Disable", "SPFeature")]
    public class SPCmdletDisableFeature : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        [Parameter]
        public string Url { get; set; }

        [Parameter]
        public SwitchParameter Force { get; set; }

        [Parameter]
        public SwitchParameter Confirm { get; set; }

        protected override void ProcessRecord()
        {
            SPFeatureDefinition definition = SPFeatureDefinition.Get(Identity);
            SPFeatureCollection features = definition.Scope == SPFeatureScope.Farm ? SPWebService.ContentService.Features : new SPSite(Url).Features;
            features.Remove(definition.Id, Force);
        }
    }
}
