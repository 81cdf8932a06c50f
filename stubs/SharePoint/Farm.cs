// Stand-in for SharePoint 2010's farm object model (Microsoft.SharePoint.Administration): the
// members the project calls, held in memory and saved to one file (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Microsoft.SharePoint.Taxonomy;

namespace Microsoft.SharePoint.Administration
{
    public class SPPersistedObject
    {
        private Guid id = Guid.NewGuid();
        private string name;
        private SPPersistedObject parent;
        private Hashtable properties = new Hashtable();
        private SPObjectStatus status = SPObjectStatus.Disabled;

        protected SPPersistedObject() { }

        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
            this.name = name;
            this.parent = parent;
        }

        protected SPPersistedObject(string name, SPPersistedObject parent, Guid id) : this(name, parent)
        {
            this.id = id;
        }

        public Guid Id { get { return id; } set { id = value; } }
        public virtual string Name { get { return name; } set { name = value; } }
        public virtual string DisplayName { get { return name; } }
        public SPPersistedObject Parent { get { return parent; } }
        public SPFarm Farm { get { return SPFarm.Local; } }
        public Hashtable Properties { get { return properties; } }
        public SPObjectStatus Status { get { return status; } set { status = value; } }

        /// <summary>Stores the object in the farm (the first time, it joins the farm's objects).</summary>
        public virtual void Update()
        {
            // Saves the whole farm to the JSON file that FilePath names, where SharePoint writes
            // the object to the farm's configuration database.
            if (this != SPFarm.Local && SPFarm.Local.GetObject(id) == null) SPFarm.Local.Objects.Add(this);
            SPFarm.Save();
        }

        public virtual void Update(bool ensure)
        {
            Update();
        }

        public virtual void Provision()
        {
            status = SPObjectStatus.Online;
            Update();
        }

        public virtual void Unprovision()
        {
            status = SPObjectStatus.Disabled;
            Update();
        }

        /// <summary>Removes the object from the farm's objects.</summary>
        public virtual void Delete()
        {
            SPFarm.Local.Objects.RemoveAll(o => o.id == id);
            SPFarm.Save();
        }
    }

    public enum SPObjectStatus { Online, Disabled }

    /// <summary>The farm's objects of one kind, as a view on them.</summary>
    public class SPPersistedObjectCollection<T> : IEnumerable<T> where T : SPPersistedObject
    {
        private readonly Func<IEnumerable<T>> items;

        internal SPPersistedObjectCollection(Func<IEnumerable<T>> items)
        {
            this.items = items;
        }

        public V GetValue<V>() where V : T
        {
            return items().OfType<V>().FirstOrDefault();
        }

        public void Remove(Guid id)
        {
            SPPersistedObject item = items().FirstOrDefault(o => o.Id == id);
            if (item != null) item.Delete();
        }

        public IEnumerator<T> GetEnumerator() { return items().ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPDatabase : SPPersistedObject
    {
        private string connectionString;

        public SPDatabase(string name, SPPersistedObject parent, string connectionString) : base(name, parent)
        {
            this.connectionString = connectionString;
        }

        public string DatabaseConnectionString { get { return connectionString; } }
    }

    public class SPServiceInstance : SPPersistedObject
    {
        private SPService service;
        private SPServer server;

        public SPServiceInstance(string name, SPService service) : base(name, service)
        {
            this.service = service;
        }

        protected SPServiceInstance(string name, SPServer server, SPService service) : base(name, server)
        {
            this.service = service;
            this.server = server;
        }

        public SPService Service { get { return service; } }
        public SPServer Server { get { return server; } }
    }

    public class SPDatabaseServiceInstance : SPServiceInstance
    {
        private List<SPDatabase> databases = new List<SPDatabase>();

        public SPDatabaseServiceInstance(string name, SPService service) : base(name, service) { }

        public List<SPDatabase> Databases { get { return databases; } }
    }

    public class SPService : SPPersistedObject
    {
        private List<SPServiceInstance> instances = new List<SPServiceInstance>();

        protected SPService() { }

        public SPService(string name, SPFarm farm) : base(name, farm) { }

        public List<SPServiceInstance> Instances { get { return instances; } }

        public SPPersistedObjectCollection<SPServiceApplication> Applications
        {
            get { return new SPPersistedObjectCollection<SPServiceApplication>(() => Farm.Objects.OfType<SPServiceApplication>().Where(a => a.Service == this)); }
        }

        /// <summary>The page that creates an application of this service (Central Administration's "New" menu).</summary>
        public virtual SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            return null;
        }
    }

    public class SPDatabaseService : SPService
    {
        public SPDatabaseService(string name, SPFarm farm) : base(name, farm) { }
    }

    public partial class SPWebApplication : SPPersistedObject
    {
        private List<SPSite> sites = new List<SPSite>();
        private bool isAdministrationWebApplication;

        public SPWebApplication(string name, SPFarm farm, bool isAdministrationWebApplication) : base(name, farm)
        {
            this.isAdministrationWebApplication = isAdministrationWebApplication;
        }

        public List<SPSite> Sites { get { return sites; } }
        public bool IsAdministrationWebApplication { get { return isAdministrationWebApplication; } }
    }

    /// <summary>The web applications of the farm: content (the portal) and administration.</summary>
    public partial class SPWebService
    {
        private readonly bool administration;

        private SPWebService(bool administration)
        {
            this.administration = administration;
        }

        /// <summary>
        /// Each call builds a new wrapper that filters the farm's web applications by their
        /// administration flag, unlike SharePoint, where ContentService and AdministrationService
        /// are the farm's persisted web service objects.
        /// </summary>
        public static SPWebService ContentService { get { return new SPWebService(false); } }
        public static SPWebService AdministrationService { get { return new SPWebService(true); } }

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(SPFarm.Local.WebApplications.Where(w => w.IsAdministrationWebApplication == administration)); }
        }
    }

    /// <summary>
    /// The farm. Its state is kept in the file that the setting GRASP_FARM_FILE names; every
    /// update saves it there, and every access reloads it when another process has changed it.
    /// </summary>
    public partial class SPFarm : SPPersistedObject
    {
        private List<SPPersistedObject> objects = new List<SPPersistedObject>();
        private List<SPWebApplication> webApplications = new List<SPWebApplication>();
        private List<TermStore> termStores = new List<TermStore>();

        private static SPFarm local;
        private static string loadedFile;
        private static string loadedStamp;

        private SPFarm() : base("Farm", null) { }

        /// <summary>The persisted objects: services, their instances, applications and proxies.</summary>
        internal List<SPPersistedObject> Objects { get { return objects; } }
        public SPPersistedObjectCollection<SPService> Services
        {
            get { return new SPPersistedObjectCollection<SPService>(() => objects.OfType<SPService>()); }
        }
        public SPPersistedObjectCollection<SPServiceProxy> ServiceProxies
        {
            get { return new SPPersistedObjectCollection<SPServiceProxy>(() => objects.OfType<SPServiceProxy>()); }
        }

        public SPPersistedObject GetObject(Guid id)
        {
            return objects.FirstOrDefault(o => o.Id == id);
        }
        internal List<SPWebApplication> WebApplications { get { return webApplications; } }
        internal List<TermStore> TermStores { get { return termStores; } }

        public static string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("GRASP_FARM_FILE")
                    ?? Path.Combine(Path.GetTempPath(), "grasp-farm.json");
            }
        }

        internal static string Setting(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(name) ?? defaultValue;
        }

        /// <summary>
        /// When the file is missing, this stub provisions a new farm and saves it at once, where
        /// SharePoint's SPFarm.Local is null on a machine that has joined no farm. The farm is read
        /// again whenever the file's last write time or length changes.
        /// </summary>
        public static SPFarm Local
        {
            get
            {
                lock (typeof(SPFarm))
                {
                    string file = FilePath;
                    string stamp = Stamp(file);
                    if (local == null || file != loadedFile || stamp != loadedStamp)
                    {
                        local = stamp == null ? Provision() : Read(file);
                        loadedFile = file;
                        loadedStamp = stamp;
                        if (stamp == null) Save();
                    }
                    return local;
                }
            }
        }

        internal static void Save()
        {
            lock (typeof(SPFarm))
            {
                if (local == null) return;
                string file = FilePath;
                string dir = Path.GetDirectoryName(Path.GetFullPath(file));
                Directory.CreateDirectory(dir);
                string temp = file + "." + Guid.NewGuid().ToString("N");
                File.WriteAllText(temp, JsonConvert.SerializeObject(local, Settings));
                if (File.Exists(file)) File.Delete(file);
                File.Move(temp, file);
                loadedFile = file;
                loadedStamp = Stamp(file);
            }
        }

        private static string Stamp(string file)
        {
            FileInfo info = new FileInfo(file);
            return info.Exists ? info.LastWriteTimeUtc.Ticks + "/" + info.Length : null;
        }

        private static SPFarm Read(string file)
        {
            return JsonConvert.DeserializeObject<SPFarm>(File.ReadAllText(file), Settings);
        }

        /// <summary>A new farm: the portal and Central Administration web applications, each
        /// with its root site (titled "Portal", "Central Administration"), and the managed
        /// metadata service with its term store and database.</summary>
        private static SPFarm Provision()
        {
            SPFarm farm = new SPFarm();
            SPWebApplication portal = new SPWebApplication("SharePoint - 80", farm, false);
            portal.Sites.Add(new SPSite(portal, Setting("GRASP_PORTAL_URL", "http://127.0.0.1:8080/")));
            portal.Sites[0].RootWeb.Title = "Portal";
            SPWebApplication admin = new SPWebApplication("SharePoint Central Administration v4", farm, true);
            admin.Sites.Add(new SPSite(admin, Setting("GRASP_CA_URL", "http://127.0.0.1:8081/")));
            admin.Sites[0].RootWeb.Title = "Central Administration";
            farm.webApplications.Add(portal);
            farm.webApplications.Add(admin);

            string storeName = "Managed Metadata Service";
            farm.termStores.Add(new TermStore(storeName, 1033));
            SPDatabaseService databaseService = new SPDatabaseService("MSSQL", farm);
            SPDatabaseServiceInstance instance = new SPDatabaseServiceInstance("MSSQLSERVER", databaseService);
            string databaseName = storeName + "_" + Guid.NewGuid().ToString("N");
            instance.Databases.Add(new SPDatabase(databaseName, instance, string.Format(
                Setting("GRASP_SQL_CONNECTION", "Data Source=127.0.0.1;Initial Catalog={0};Integrated Security=True;Connect Timeout=5"),
                databaseName)));
            databaseService.Instances.Add(instance);
            farm.objects.Add(databaseService);
            return farm;
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            MaxDepth = 1000,
        };

        /// <summary>Saves the fields of the host's and the project's objects, whatever their
        /// visibility, and creates them without running a constructor.</summary>
        private class FieldResolver : DefaultContractResolver
        {
            private static bool isFramework(Type type)
            {
                return type.Namespace == null || type.Namespace.StartsWith("System") || type.Assembly == typeof(object).Assembly;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (!isFramework(objectType) && !objectType.IsAbstract)
                {
                    contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
                    contract.DefaultCreatorNonPublic = false;
                }
                return contract;
            }

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                if (isFramework(objectType)) return base.GetSerializableMembers(objectType);
                List<MemberInfo> members = new List<MemberInfo>();
                for (Type type = objectType; type != null && !isFramework(type); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType)) members.Add(field);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (member is FieldInfo && !isFramework(member.DeclaringType))
                {
                    property.PropertyName = member.DeclaringType.Name + "." + member.Name;
                    property.Readable = true;
                    property.Writable = true;
                }
                return property;
            }
        }
    }
}
