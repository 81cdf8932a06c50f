// Stand-in for SharePoint 2010's service application model (Microsoft.SharePoint.Administration,
// SPServiceContext): services, their instances on the server, service applications, their proxies
// and the proxy group, as the project calls them; kept in the farm (see README). The host's
// service-call plumbing is not rebuilt: a client reaches its service application in process.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The one server of the farm.</summary>
    public class SPServer : SPPersistedObject
    {
        private SPServer(string name, SPFarm farm) : base(name, farm) { }

        public static SPServer Local
        {
            get
            {
                SPFarm farm = SPFarm.Local;
                SPServer server = farm.Objects.OfType<SPServer>().FirstOrDefault();
                if (server == null)
                {
                    server = new SPServer(Environment.MachineName, farm);
                    farm.Objects.Add(server);
                }
                return server;
            }
        }

        public SPPersistedObjectCollection<SPServiceInstance> ServiceInstances
        {
            get { return new SPPersistedObjectCollection<SPServiceInstance>(() => Farm.Objects.OfType<SPServiceInstance>().Where(i => i.Server == this)); }
        }
    }

    public partial class SPWebService
    {
        /// <summary>Copies the application pages to the server's web root; here the build lays
        /// them out (./grasp start), so there is nothing left to copy.</summary>
        public void ApplyApplicationContentToLocalServer() { }
    }

    public class SPAdministrationLink
    {
        private readonly string url;

        public SPAdministrationLink(string url)
        {
            this.url = url;
        }

        public string Url { get { return url; } }
    }

    public class SPIisWebService : SPService
    {
        protected SPIisWebService(SPFarm farm) : base(null, farm)
        {
            Name = GetType().Name;
        }
    }

    public class SPIisWebServiceInstance : SPServiceInstance
    {
        protected SPIisWebServiceInstance(SPServer server, SPIisWebService service) : base(service.Name, server, service) { }
    }

    public class SPServiceProxy : SPPersistedObject
    {
        protected SPServiceProxy(SPFarm farm) : base(null, farm)
        {
            Name = GetType().Name;
        }
    }

    public class SPIisWebServiceProxy : SPServiceProxy
    {
        protected SPIisWebServiceProxy(SPFarm farm) : base(farm) { }
    }

    public class SPIisWebServiceApplicationPool : SPPersistedObject
    {
        public SPIisWebServiceApplicationPool(string name) : base(name, SPFarm.Local) { }
    }

    public class SPServiceApplication : SPPersistedObject
    {
        private SPService service;

        protected SPServiceApplication(string name, SPService service) : base(name, service)
        {
            this.service = service;
        }

        public SPService Service { get { return service; } }

        /// <summary>The application's management page (Central Administration's "Manage").</summary>
        public virtual SPAdministrationLink ManageLink { get { return null; } }
    }

    public class SPIisWebServiceApplication : SPServiceApplication
    {
        private SPIisWebServiceApplicationPool applicationPool;

        protected SPIisWebServiceApplication(string name, SPIisWebService service, SPIisWebServiceApplicationPool applicationPool)
            : base(name, service)
        {
            this.applicationPool = applicationPool;
        }

        public SPIisWebServiceApplicationPool ApplicationPool { get { return applicationPool; } }

        /// <summary>The address by which the application's proxies reach it.</summary>
        public Uri Uri { get { return new Uri("urn:schemas-microsoft-com:sharepoint:service:" + Id.ToString("N")); } }
    }

    public class SPServiceApplicationProxy : SPPersistedObject
    {
        protected SPServiceApplicationProxy(string name, SPServiceProxy serviceProxy) : base(name, serviceProxy) { }
    }

    public class SPIisWebServiceApplicationProxy : SPServiceApplicationProxy
    {
        private Uri serviceEndpointUri;

        protected SPIisWebServiceApplicationProxy(string name, SPIisWebServiceProxy serviceProxy, Uri serviceEndpointUri)
            : base(name, serviceProxy)
        {
            this.serviceEndpointUri = serviceEndpointUri;
        }

        public Uri ServiceEndpointUri { get { return serviceEndpointUri; } }
    }

    /// <summary>The proxies that the web applications use; the stand-in has the default group only.</summary>
    public class SPServiceApplicationProxyGroup : SPPersistedObject
    {
        private List<SPServiceApplicationProxy> proxies = new List<SPServiceApplicationProxy>();

        private SPServiceApplicationProxyGroup(SPFarm farm) : base("", farm) { }

        public static SPServiceApplicationProxyGroup Default
        {
            get
            {
                SPFarm farm = SPFarm.Local;
                SPServiceApplicationProxyGroup group = farm.Objects.OfType<SPServiceApplicationProxyGroup>().FirstOrDefault();
                if (group == null)
                {
                    group = new SPServiceApplicationProxyGroup(farm);
                    farm.Objects.Add(group);
                }
                return group;
            }
        }

        /// <summary>The proxies of the group that are still in the farm.</summary>
        public IEnumerable<SPServiceApplicationProxy> Proxies
        {
            get { return proxies.Where(p => Farm.GetObject(p.Id) != null).ToList(); }
        }

        public void Add(SPServiceApplicationProxy proxy)
        {
            if (!proxies.Contains(proxy)) proxies.Add(proxy);
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The service applications that a site reaches: those of its proxy group.</summary>
    public sealed class SPServiceContext
    {
        private SPServiceContext() { }

        /// <summary>The context of the current request's site; null outside a request.</summary>
        public static SPServiceContext Current
        {
            get { return SPContext.Current == null ? null : GetContext(SPContext.Current.Site); }
        }

        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext();
        }

        public SPServiceApplicationProxy GetDefaultProxy(Type serviceApplicationProxyType)
        {
            return SPServiceApplicationProxyGroup.Default.Proxies.FirstOrDefault(serviceApplicationProxyType.IsInstanceOfType);
        }
    }
}
