/*
 * Supplies the tests' settings from environment variables, with defaults, and builds a fresh farm
 * for each call by pointing GRASP_FARM_FILE at a new temporary file before opening the portal
 * site. NewTermSet builds on NewStore, which builds on NewFarm, so each helper starts from a new
 * farm. NewServiceApplication reuses the farm's Grasp service and proxy when they exist and
 * otherwise creates them, then provisions an application and its proxy. The assembly attribute
 * runs tests one at a time, which a farm-file setting shared by the whole process needs.
 */
using System;
using System.IO;
using Grasp.ServiceLibrary;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GraspTests
{
    /// <summary>A new, empty farm for each test, in a file of its own.</summary>
    public static class TestFarm
    {
        /// <summary>
        /// Unlike the readonly fields below, which read their variables once when the type is first
        /// used, this property reads its variable on every access.
        /// </summary>
        public static string PortalUrl
        {
            get { return Environment.GetEnvironmentVariable("GRASP_PORTAL_URL") ?? "http://127.0.0.1:8080/"; }
        }

        public static readonly string SparqlUrl = Environment.GetEnvironmentVariable("GRASP_SPARQL_URL") ?? "http://127.0.0.1:8890/sparql";
        public static readonly string Password = Environment.GetEnvironmentVariable("GRASP_VIRTUOSO_PASSWORD") ?? "dba";
        /// <summary>
        /// int.Parse throws if the variable is set to something that is not a number, which makes
        /// the type's initialization fail.
        /// </summary>
        public static readonly int MemcachedPort = int.Parse(Environment.GetEnvironmentVariable("GRASP_MEMCACHED_PORT") ?? "11211");

        /// <summary>A service application named name with its proxy in the default group, as
        /// Default.aspx makes them, under the farm's service and proxy (made, as the Installer
        /// feature makes them, when the farm has none).</summary>
        public static GraspServiceApplication NewServiceApplication(string name)
        {
            SPFarm farm = SPFarm.Local;
            // GetValue gives null when the farm has no such service, and a new one is made.
            GraspService service = farm.Services.GetValue<GraspService>() ?? new GraspService(farm);
            service.Update();
            GraspServiceProxy serviceProxy = farm.ServiceProxies.GetValue<GraspServiceProxy>() ?? new GraspServiceProxy(farm);
            serviceProxy.Update(true);
            GraspServiceApplication application = new GraspServiceApplication(name, service, new SPIisWebServiceApplicationPool("Grasp"));
            application.Update(true);
            // The application is provisioned before the proxy is made, since the proxy is built
            // from application.Uri.
            application.Provision();
            GraspServiceApplicationProxy proxy = new GraspServiceApplicationProxy(name + " Service Proxy", serviceProxy, application.Uri);
            proxy.Provision();
            SPServiceApplicationProxyGroup.Default.Add(proxy);
            // Adding the proxy to the default group is only stored once the group is updated.
            SPServiceApplicationProxyGroup.Default.Update();
            return application;
        }

        public static SPSite NewFarm()
        {
            // The N format gives 32 hex digits without hyphens, so each call uses a new file name;
            // the variable is set before the site is opened.
            Environment.SetEnvironmentVariable("GRASP_FARM_FILE", Path.Combine(Path.GetTempPath(), "grasp-test-" + Guid.NewGuid().ToString("N") + ".json"));
            return new SPSite(PortalUrl);
        }

        public static TermStore NewStore()
        {
            return new TaxonomySession(NewFarm()).TermStores[0];
        }

        public static TermSet NewTermSet()
        {
            // The set's title S is what TreeNodeToolsTests expects in its JSON.
            return NewStore().CreateGroup("G").CreateTermSet("S");
        }
    }
}
