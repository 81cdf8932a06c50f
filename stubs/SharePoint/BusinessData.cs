// Stand-in for SharePoint 2010's Business Connectivity Services (see README): the BDC catalog of
// a site's web application (kept in the farm), the administration client object model that
// SPARQLContentTypeCreator calls, the model import that a BDC feature's receiver inherits
// (ImportModelReceiver) and that the cmdlet Import-SPBusinessDataCatalogModel runs, and the
// runtime that reads a model of the catalog (imported or created) and calls its entity's Finder
// and SpecificFinder in the LobSystem's assembly, as an external list does. Also the web
// applications of a farm feature's parent (SPWebService), as the SPARQLBDCModel receiver reads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.Administration.Client;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.BusinessData.MetadataModel
{
    /// <summary>
    /// Only In and Return exist here, unlike BCS, which also has Out and InOut; importing a model
    /// with such a parameter throws at Enum.Parse.
    /// </summary>
    public enum DirectionType { In, Return }

    /// <summary>
    /// Only these two instance types exist here, unlike BCS, which also has IdEnumerator, Creator,
    /// Updater, Deleter and others; a model that uses one of them fails to import at Enum.Parse.
    /// </summary>
    public enum MethodInstanceType { Finder, SpecificFinder }

    [Flags]
    public enum TypeDescriptorFlags { None = 0, IsCollection = 1 }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPWebApplicationCollection : List<SPWebApplication>
    {
        internal SPWebApplicationCollection(IEnumerable<SPWebApplication> webApplications) : base(webApplications) { }
    }

    public partial class SPWebService
    {
        public SPFarm Farm { get { return SPFarm.Local; } }
    }
}

namespace Microsoft.SharePoint.Client
{
    public class ListDataSource { }
}

namespace Microsoft.SharePoint.BusinessData.Administration.Client
{
    /// <summary>
    /// The BDC metadata catalog of a web application: its models, each imported from a model file
    /// or made through this object model, and the assembly of each LobSystem that the imports named.
    /// </summary>
    public class AdministrationMetadataCatalog : SPPersistedObject
    {
        private List<Model> models = new List<Model>();
        private Dictionary<string, string> assemblies = new Dictionary<string, string>();
        private uint lastId;

        private AdministrationMetadataCatalog(SPWebApplication webApplication) : base("BDC", webApplication) { }

        /// <summary>The catalog of the web application of the site at siteUrl (one of the farm's sites).</summary>
        /// <summary>
        /// The catalog of the web application of the site at siteUrl; an address that leads to no
        /// site of the farm is taken to mean the site that the setting GRASP_BDC_CATALOG_URL names
        /// (default: the portal).
        /// </summary>
        public static AdministrationMetadataCatalog GetCatalog(string siteUrl)
        {
            SPSite site;
            try
            {
                site = new SPSite(siteUrl);
            }
            catch (FileNotFoundException)
            {
                site = new SPSite(SPFarm.Setting("GRASP_BDC_CATALOG_URL", SPFarm.Setting("GRASP_PORTAL_URL", "http://127.0.0.1:8080/")));
            }
            SPWebApplication webApplication = site.WebApplication;
            AdministrationMetadataCatalog catalog = SPFarm.Local.Objects.OfType<AdministrationMetadataCatalog>().FirstOrDefault(c => c.Parent == webApplication);
            if (catalog == null)
            {
                catalog = new AdministrationMetadataCatalog(webApplication);
                catalog.Update();
            }
            return catalog;
        }

        /// <summary>The models of that name; "*": all.</summary>
        public IEnumerable<Model> GetModels(string name)
        {
            // Only "*" on its own works as a wildcard here; any other name, even one that contains
            // *, matches only a model of exactly that name, whereas BCS matches the name as a
            // wildcard pattern.
            return models.Where(m => name == "*" || m.Name == name).ToList();
        }

        public Model GetModel(string name)
        {
            Model model = models.FirstOrDefault(m => m.Name == name);
            if (model == null) throw new ArgumentException("The BDC catalog has no model named '" + name + "'.");
            return model;
        }

        /// <summary>
        /// Imports a model file (.bdcm), in place of a model of its name: its LobSystems and their
        /// entities with their properties, identifiers, methods, parameters, type descriptors
        /// (with their default values) and method instances.
        /// </summary>
        public Model ImportModel(string xml)
        {
            XElement root = XElement.Parse(xml);
            XNamespace bdc = root.Name.Namespace;
            models.RemoveAll(m => m.Name == (string)root.Attribute("Name"));
            Model model = Model.Create((string)root.Attribute("Name"), true, this);
            // LobSystemInstances, associations, filter descriptors, actions and access control
            // lists in the file are not read here, whereas BCS keeps them with the imported model.
            foreach (XElement system in root.Descendants(bdc + "LobSystem"))
            {
                LobSystem lobSystem = new LobSystem((string)system.Attribute("Name"));
                model.lobSystems.Add(lobSystem);
                foreach (XElement e in system.Descendants(bdc + "Entity"))
                {
                    Entity entity = Entity.Create((string)e.Attribute("Name"), (string)e.Attribute("Namespace"), true, new Version((string)e.Attribute("Version")), 0, 0, lobSystem, model, this);
                    foreach (XElement property in e.Elements(bdc + "Properties").Elements()) entity.Properties[(string)property.Attribute("Name")] = property.Value;
                    foreach (XElement identifier in e.Descendants(bdc + "Identifier")) entity.Identifiers.Create((string)identifier.Attribute("Name"), true, (string)identifier.Attribute("TypeName"));
                    foreach (XElement m in e.Descendants(bdc + "Method")) importMethod(m, entity);
                }
            }
            return model;
        }

        private void importMethod(XElement m, Entity entity)
        {
            XNamespace bdc = m.Name.Namespace;
            // The method's LobName is set to its Name, and a LobName attribute in the file is
            // ignored here, whereas BCS calls the method that LobName names.
            Method method = entity.Methods.Create((string)m.Attribute("Name"), true, (string)m.Attribute("IsStatic") == "true", (string)m.Attribute("Name"));
            Dictionary<XElement, TypeDescriptor> descriptors = new Dictionary<XElement, TypeDescriptor>();
            foreach (XElement p in m.Descendants(bdc + "Parameter"))
            {
                Parameter parameter = method.Parameters.Create((string)p.Attribute("Name"), true, (DirectionType)Enum.Parse(typeof(DirectionType), (string)p.Attribute("Direction")));
                foreach (XElement t in p.Descendants(bdc + "TypeDescriptor"))
                {
                    string name = (string)t.Attribute("Name");
                    IdentifierReference reference = t.Attribute("IdentifierName") == null ? null
                        : new IdentifierReference((string)t.Attribute("IdentifierName"), new EntityReference(entity.Namespace, entity.Name, this), this);
                    TypeDescriptorFlags flags = (string)t.Attribute("IsCollection") == "true" ? TypeDescriptorFlags.IsCollection : TypeDescriptorFlags.None;
                    descriptors[t] = t.Parent == p ? parameter.CreateRootTypeDescriptor(name, true, (string)t.Attribute("TypeName"), name, reference, null, flags, null, this)
                        : descriptors[t.Parent.Parent].ChildTypeDescriptors.Create(name, true, (string)t.Attribute("TypeName"), name, reference, null, flags, null);
                }
            }
            foreach (XElement i in m.Descendants(bdc + "MethodInstance"))
            {
                XElement returned = m.Descendants(bdc + "Parameter").First(p => (string)p.Attribute("Name") == (string)i.Attribute("ReturnParameterName")).Element(bdc + "TypeDescriptor");
                MethodInstance instance = method.MethodInstances.Create((string)i.Attribute("Name"), true, descriptors[returned],
                    (MethodInstanceType)Enum.Parse(typeof(MethodInstanceType), (string)i.Attribute("Type")), (string)i.Attribute("Default") == "true");
                foreach (XElement value in m.Descendants(bdc + "DefaultValue").Where(v => (string)v.Attribute("MethodInstanceName") == (string)i.Attribute("Name")))
                {
                    descriptors[value.Parent.Parent].SetDefaultValue(instance.Id, value.Value);
                }
            }
        }

        /// <summary>The assembly that a LobSystem's types ("Type, LobSystemName") come from.</summary>
        internal void SetLobSystemAssembly(string lobSystem, string assemblyName)
        {
            assemblies[lobSystem] = assemblyName;
            Update();
        }

        /// <summary>A type of a model: "Type, LobSystemName" from the LobSystem's assembly, else by its assembly-qualified name.</summary>
        internal Type LoadType(string typeName)
        {
            int comma = typeName.IndexOf(',');
            string lobSystem = comma < 0 ? "" : typeName.Substring(comma + 1).Trim();
            if (!assemblies.ContainsKey(lobSystem)) return Type.GetType(typeName, true);
            return Assembly.Load(assemblies[lobSystem]).GetType(typeName.Substring(0, comma).Trim(), true);
        }

        internal List<Model> Models { get { return models; } }
        internal uint NextId() { return ++lastId; }
    }

    public class Model
    {
        private AdministrationMetadataCatalog catalog;
        private string name;
        internal List<LobSystem> lobSystems = new List<LobSystem>();
        internal List<Entity> entities = new List<Entity>();

        private Model(AdministrationMetadataCatalog catalog, string name)
        {
            this.catalog = catalog;
            this.name = name;
        }

        /// <summary>A new, empty model in the catalog; its name must be new there.</summary>
        public static Model Create(string name, bool isCached, AdministrationMetadataCatalog metadataCatalog)
        {
            if (metadataCatalog.Models.Any(m => m.name == name)) throw new ArgumentException("The BDC catalog already has a model named '" + name + "'.");
            Model model = new Model(metadataCatalog, name);
            metadataCatalog.Models.Add(model);
            metadataCatalog.Update();
            return model;
        }

        public string Name { get { return name; } }

        public IEnumerable<LobSystem> AllReferencedLobSystems
        {
            get { return lobSystems.Concat(entities.Select(e => e.LobSystem)).Distinct().ToList(); }
        }

        public IEnumerable<Entity> Entities { get { return entities.ToList(); } }

        public void Delete()
        {
            catalog.Models.Remove(this);
            catalog.Update();
        }
    }

    public class LobSystem
    {
        private string name;

        internal LobSystem(string name)
        {
            this.name = name;
        }

        public string Name { get { return name; } }
    }

    public class Entity
    {
        private string name;
        private string @namespace;
        private string version;
        private LobSystem lobSystem;
        private Dictionary<string, object> properties = new Dictionary<string, object>();
        private MethodCollection methods;
        private IdentifierCollection identifiers;

        public static Entity Create(string name, string @namespace, bool isCached, Version version, int estimatedInstanceCount, int cacheUsage,
            LobSystem lobSystem, Model model, AdministrationMetadataCatalog metadataCatalog)
        {
            // estimatedInstanceCount and cacheUsage are ignored here and not kept on the entity,
            // unlike in BCS.
            Entity entity = new Entity { name = name, @namespace = @namespace, version = version.ToString(), lobSystem = lobSystem };
            entity.methods = new MethodCollection(entity, metadataCatalog);
            entity.identifiers = new IdentifierCollection(entity, metadataCatalog);
            model.entities.Add(entity);
            metadataCatalog.Update();
            return entity;
        }

        public string Name { get { return name; } }
        public string Namespace { get { return @namespace; } }
        internal LobSystem LobSystem { get { return lobSystem; } }
        public IDictionary<string, object> Properties { get { return properties; } }
        public MethodCollection Methods { get { return methods; } }
        public IdentifierCollection Identifiers { get { return identifiers; } }

        /// <summary>What keeps the entity from being read: no identifier, no Finder or no SpecificFinder.</summary>
        public string[] Validate()
        {
            List<string> errors = new List<string>();
            if (identifiers.items.Count == 0) errors.Add("The entity '" + name + "' has no identifier.");
            foreach (MethodInstanceType type in new[] { MethodInstanceType.Finder, MethodInstanceType.SpecificFinder })
            {
                if (!methods.items.SelectMany(m => m.MethodInstances.items).Any(i => i.Type == type)) errors.Add("The entity '" + name + "' has no " + type + ".");
            }
            return errors.ToArray();
        }
    }

    public class IdentifierCollection
    {
        private Entity entity;
        private AdministrationMetadataCatalog metadataCatalog;
        internal List<Identifier> items = new List<Identifier>();

        internal IdentifierCollection(Entity entity, AdministrationMetadataCatalog metadataCatalog)
        {
            this.entity = entity;
            this.metadataCatalog = metadataCatalog;
        }

        public Identifier Create(string name, bool isCached, string typeName)
        {
            Identifier identifier = new Identifier(entity, name, typeName);
            items.Add(identifier);
            metadataCatalog.Update();
            return identifier;
        }
    }

    public class Identifier
    {
        private Entity entity;
        private string name;
        private string typeName;

        internal Identifier(Entity entity, string name, string typeName)
        {
            this.entity = entity;
            this.name = name;
            this.typeName = typeName;
        }

        public Entity Entity { get { return entity; } }
        public string Name { get { return name; } }
    }

    public class MethodCollection
    {
        private Entity entity;
        private AdministrationMetadataCatalog metadataCatalog;
        internal List<Method> items = new List<Method>();

        internal MethodCollection(Entity entity, AdministrationMetadataCatalog metadataCatalog)
        {
            this.entity = entity;
            this.metadataCatalog = metadataCatalog;
        }

        public Method Create(string name, bool isCached, bool isStatic, string lobName)
        {
            Method method = new Method(name, lobName, isStatic, metadataCatalog);
            items.Add(method);
            metadataCatalog.Update();
            return method;
        }
    }

    public class Method
    {
        private string name;
        private string lobName;
        private bool isStatic;
        private Dictionary<string, object> properties = new Dictionary<string, object>();
        private ParameterCollection parameters;
        private MethodInstanceCollection methodInstances;

        internal Method(string name, string lobName, bool isStatic, AdministrationMetadataCatalog metadataCatalog)
        {
            this.name = name;
            this.lobName = lobName;
            this.isStatic = isStatic;
            parameters = new ParameterCollection(metadataCatalog);
            methodInstances = new MethodInstanceCollection(metadataCatalog);
        }

        public string Name { get { return name; } }
        internal string LobName { get { return lobName; } }
        public IDictionary<string, object> Properties { get { return properties; } }
        public ParameterCollection Parameters { get { return parameters; } }
        public MethodInstanceCollection MethodInstances { get { return methodInstances; } }
    }

    public class ParameterCollection
    {
        private AdministrationMetadataCatalog metadataCatalog;
        internal List<Parameter> items = new List<Parameter>();

        internal ParameterCollection(AdministrationMetadataCatalog metadataCatalog)
        {
            this.metadataCatalog = metadataCatalog;
        }

        public Parameter Create(string name, bool isCached, DirectionType direction)
        {
            Parameter parameter = new Parameter(name, direction);
            items.Add(parameter);
            metadataCatalog.Update();
            return parameter;
        }
    }

    public class Parameter
    {
        private string name;
        private DirectionType direction;
        private TypeDescriptor rootTypeDescriptor;

        internal Parameter(string name, DirectionType direction)
        {
            this.name = name;
            this.direction = direction;
        }

        internal DirectionType Direction { get { return direction; } }
        public TypeDescriptor RootTypeDescriptor { get { return rootTypeDescriptor; } }

        public TypeDescriptor CreateRootTypeDescriptor(string name, bool isCached, string typeName, string lobName, IdentifierReference identifierReference,
            FilterDescriptor filterDescriptor, TypeDescriptorFlags flags, AssociationReference associationReference, AdministrationMetadataCatalog metadataCatalog)
        {
            // filterDescriptor and associationReference are ignored here, as they are in the child
            // descriptors' Create; BCS keeps them on the descriptor.
            rootTypeDescriptor = new TypeDescriptor(name, typeName, lobName, identifierReference, flags, metadataCatalog);
            metadataCatalog.Update();
            return rootTypeDescriptor;
        }
    }

    public class TypeDescriptorCollection
    {
        private AdministrationMetadataCatalog metadataCatalog;
        internal List<TypeDescriptor> items = new List<TypeDescriptor>();

        internal TypeDescriptorCollection(AdministrationMetadataCatalog metadataCatalog)
        {
            this.metadataCatalog = metadataCatalog;
        }

        public TypeDescriptor Create(string name, bool isCached, string typeName, string lobName, IdentifierReference identifierReference,
            FilterDescriptor filterDescriptor, TypeDescriptorFlags flags, AssociationReference associationReference)
        {
            TypeDescriptor typeDescriptor = new TypeDescriptor(name, typeName, lobName, identifierReference, flags, metadataCatalog);
            items.Add(typeDescriptor);
            metadataCatalog.Update();
            return typeDescriptor;
        }
    }

    public class TypeDescriptor
    {
        private AdministrationMetadataCatalog metadataCatalog;
        private string name;
        private string typeName;
        private string lobName;
        private IdentifierReference identifierReference;
        private TypeDescriptorFlags flags;
        private TypeDescriptorCollection childTypeDescriptors;
        private Dictionary<uint, object> defaultValues = new Dictionary<uint, object>();

        internal TypeDescriptor(string name, string typeName, string lobName, IdentifierReference identifierReference, TypeDescriptorFlags flags, AdministrationMetadataCatalog metadataCatalog)
        {
            this.name = name;
            this.typeName = typeName;
            this.lobName = lobName;
            this.identifierReference = identifierReference;
            this.flags = flags;
            this.metadataCatalog = metadataCatalog;
            childTypeDescriptors = new TypeDescriptorCollection(metadataCatalog);
        }

        internal string Name { get { return name; } }
        internal string TypeName { get { return typeName; } }
        internal bool IsIdentifier { get { return identifierReference != null; } }
        public TypeDescriptorCollection ChildTypeDescriptors { get { return childTypeDescriptors; } }

        internal object DefaultValue(uint methodInstanceId)
        {
            object value;
            return defaultValues.TryGetValue(methodInstanceId, out value) ? value : null;
        }

        /// <summary>The value that the method instance of that id passes for this descriptor.</summary>
        public void SetDefaultValue(uint methodInstanceId, object value)
        {
            defaultValues[methodInstanceId] = value;
            metadataCatalog.Update();
        }
    }

    public class MethodInstanceCollection
    {
        private AdministrationMetadataCatalog metadataCatalog;
        internal List<MethodInstance> items = new List<MethodInstance>();

        internal MethodInstanceCollection(AdministrationMetadataCatalog metadataCatalog)
        {
            this.metadataCatalog = metadataCatalog;
        }

        public MethodInstance Create(string name, bool isCached, TypeDescriptor returnTypeDescriptor, MethodInstanceType type, bool isDefault)
        {
            MethodInstance instance = new MethodInstance(metadataCatalog.NextId(), name, type, returnTypeDescriptor, isDefault);
            items.Add(instance);
            metadataCatalog.Update();
            return instance;
        }
    }

    public class MethodInstance
    {
        private uint id;
        private string name;
        private MethodInstanceType type;
        private TypeDescriptor returnTypeDescriptor;
        private bool isDefault;

        internal MethodInstance(uint id, string name, MethodInstanceType type, TypeDescriptor returnTypeDescriptor, bool isDefault)
        {
            this.id = id;
            this.name = name;
            this.type = type;
            this.returnTypeDescriptor = returnTypeDescriptor;
            this.isDefault = isDefault;
        }

        public uint Id { get { return id; } }
        internal MethodInstanceType Type { get { return type; } }
        internal TypeDescriptor ReturnTypeDescriptor { get { return returnTypeDescriptor; } }
        internal bool IsDefault { get { return isDefault; } }
    }

    public class EntityReference
    {
        private string @namespace;
        private string name;

        public EntityReference(string @namespace, string name, AdministrationMetadataCatalog metadataCatalog)
        {
            this.@namespace = @namespace;
            this.name = name;
        }
    }

    public class IdentifierReference
    {
        private string identifierName;
        private EntityReference entityReference;

        public IdentifierReference(string identifierName, EntityReference entityReference, AdministrationMetadataCatalog metadataCatalog)
        {
            this.identifierName = identifierName;
            this.entityReference = entityReference;
        }
    }

    public class FilterDescriptor { }

    public class AssociationReference { }
}

namespace Microsoft.Office.SharePoint.ClientExtensions.Deployment
{
    /// <summary>
    /// The receiver of a BDC model feature. Activation imports the model file that the feature
    /// property ModelFileName names (below the feature's folder) into the BDC catalog of the site
    /// that the property SiteUrl names, and gives each of the model's LobSystems the assembly that
    /// the property of its name names; deactivation deletes the model.
    /// </summary>
    public class ImportModelReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPFeaturePropertyCollection settings = properties.Definition.Properties;
            AdministrationMetadataCatalog catalog = AdministrationMetadataCatalog.GetCatalog(settings["SiteUrl"].Value);
            Model model = catalog.ImportModel(File.ReadAllText(modelFile(properties)));
            foreach (LobSystem lobSystem in model.AllReferencedLobSystems)
            {
                SPFeatureProperty assembly = settings[lobSystem.Name];
                if (assembly != null) catalog.SetLobSystemAssembly(lobSystem.Name, Path.GetFileNameWithoutExtension(assembly.Value.Replace('\\', '/')));
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            AdministrationMetadataCatalog catalog = AdministrationMetadataCatalog.GetCatalog(properties.Definition.Properties["SiteUrl"].Value);
            string name = (string)XElement.Load(modelFile(properties)).Attribute("Name");
            foreach (Model model in catalog.GetModels(name))
            {
                model.Delete();
            }
        }

        private static string modelFile(SPFeatureReceiverProperties properties)
        {
            return SPUtility.GetGenericSetupPath("TEMPLATE\\FEATURES\\" + properties.Definition.DisplayName + "\\" + properties.Definition.Properties["ModelFileName"].Value);
        }
    }
}

namespace Microsoft.BusinessData.Runtime
{
    /// <summary>
    /// An entity of a model in a BDC catalog, read as an external list reads it: the rows of its
    /// Finder and one row by its identifier (SpecificFinder), each row the entity's fields by their
    /// type descriptors' names, as values of the descriptors' types. The methods (by their
    /// LobName) are those of the class that the entity's property Class names; the in parameters,
    /// in their order, take the identifier (the parameter whose descriptor refers to it) or the
    /// method instance's default values.
    /// </summary>
    public class ExternalEntity
    {
        private readonly AdministrationMetadataCatalog catalog;
        private readonly Entity entity;

        public ExternalEntity(AdministrationMetadataCatalog catalog, string @namespace, string name)
        {
            this.catalog = catalog;
            entity = catalog.Models.SelectMany(m => m.Entities).FirstOrDefault(e => e.Namespace == @namespace && e.Name == name);
            if (entity == null) throw new ArgumentException("The BDC catalog has no entity " + @namespace + "/" + name + ".");
        }

        /// <summary>The rows of the default Finder.</summary>
        public List<Dictionary<string, object>> FindFiltered()
        {
            MethodInstance instance = methodInstance(MethodInstanceType.Finder);
            return ((IEnumerable)call(instance, null)).Cast<object>().Select(item => row(element(instance), item)).ToList();
        }

        /// <summary>The rows' field that holds their identifier.</summary>
        public string IdentifierField
        {
            get { return element(methodInstance(MethodInstanceType.Finder)).ChildTypeDescriptors.items.First(d => d.IsIdentifier).Name; }
        }

        /// <summary>The descriptor of the Finder's rows.</summary>
        private static TypeDescriptor element(MethodInstance finder)
        {
            return finder.ReturnTypeDescriptor.ChildTypeDescriptors.items.Single();
        }

        /// <summary>The row of the default SpecificFinder for the identifier.</summary>
        public Dictionary<string, object> FindSpecific(object identifier)
        {
            MethodInstance instance = methodInstance(MethodInstanceType.SpecificFinder);
            return row(instance.ReturnTypeDescriptor, call(instance, identifier));
        }

        private MethodInstance methodInstance(MethodInstanceType type)
        {
            MethodInstance instance = entity.Methods.items.SelectMany(m => m.MethodInstances.items).Where(i => i.Type == type)
                .OrderByDescending(i => i.IsDefault).FirstOrDefault();
            if (instance == null) throw new InvalidOperationException("The entity " + entity.Name + " has no " + type + ".");
            return instance;
        }

        private object call(MethodInstance instance, object identifier)
        {
            Method method = entity.Methods.items.First(m => m.MethodInstances.items.Contains(instance));
            Type type = catalog.LoadType((string)entity.Properties["Class"]);
            // Unlike an external list, no filters or LobSystemInstance are passed: every in
            // parameter whose descriptor does not refer to the identifier gets the instance's
            // default value, or null when it has none.
            object[] arguments = method.Parameters.items.Where(p => p.Direction == DirectionType.In).Select(p => p.RootTypeDescriptor)
                .Select(d => typed(d, d.IsIdentifier ? identifier : d.DefaultValue(instance.Id))).ToArray();
            MethodInfo info = type.GetMethod(method.LobName);
            return info.Invoke(info.IsStatic ? null : Activator.CreateInstance(type), arguments);
        }

        /// <summary>The item's fields and properties that the descriptor's children name.</summary>
        private Dictionary<string, object> row(TypeDescriptor descriptor, object item)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            foreach (TypeDescriptor field in descriptor.ChildTypeDescriptors.items)
            {
                PropertyInfo property = item.GetType().GetProperty(field.Name);
                row[field.Name] = typed(field, property != null ? property.GetValue(item, null) : item.GetType().GetField(field.Name).GetValue(item));
            }
            return row;
        }

        /// <summary>The value as a value of the descriptor's type.</summary>
        private object typed(TypeDescriptor descriptor, object value)
        {
            return value == null ? null : Convert.ChangeType(value, catalog.LoadType(descriptor.TypeName), CultureInfo.InvariantCulture);
        }
    }
}

namespace Microsoft.SharePoint.PowerShell
{
    using System.Management.Automation;

    /// <summary>Import-SPBusinessDataCatalogModel -Path model.bdcm -Identity site: imports a model file
    /// into the BDC catalog; the site's URL stands for the catalog (SharePoint's metadata store object).</summary>
    [Cmdlet("Import", "SPBusinessDataCatalogModel")]
    public class SPCmdletImportBusinessDataCatalogModel : PSCmdlet
    {
        /// <summary>
        /// Of the real cmdlet's parameters, only these two exist here, so -Force, -ModelsIncluded,
        /// -PermissionsIncluded and the like are rejected by the shell's binder as unknown
        /// parameter names.
        /// </summary>
        [Parameter(Mandatory = true)]
        public string Path { get; set; }

        [Parameter(Mandatory = true)]
        public string Identity { get; set; }

        protected override void ProcessRecord()
        {
            AdministrationMetadataCatalog.GetCatalog(Identity).ImportModel(File.ReadAllText(Path));
        }
    }
}
