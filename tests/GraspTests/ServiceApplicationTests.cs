/*
 * Exercises the service application's back end directly, without pages. It covers settings kept in
 * the farm, the connection test against Virtuoso, graph listing, the memcached cache and repeated
 * provisioning by the start script. Each test gets a new farm through the site field, and
 * GraspClient reaches the service through that site's service context. Tests that touch the triple
 * store or memcached need them running at TestFarm.SparqlUrl and TestFarm.MemcachedPort.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Grasp.ServiceLibrary;
using Grasp.ServiceLibrary.Client;
using Grasp.ServiceLibrary.Drivers;
using Grasp.ServiceLibrary.Memcached;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using VDS.RDF;
using VDS.RDF.Query;
using Xunit;

namespace GraspTests
{
    /// <summary>The service application, its settings, the triple store (Virtuoso), memcached and the start's features.</summary>
    public class ServiceApplicationTests
    {
        /// <summary>
        /// A field initializer, so each test starts on a fresh farm; xUnit builds a new instance
        /// for every test.
        /// </summary>
        private readonly SPSite site = TestFarm.NewFarm();

        private GraspClient client()
        {
            return new GraspClient(SPServiceContext.GetContext(site));
        }

        [Fact]
        public void SettingsAreReadBackFromTheFarmFile()
        {
            GraspServiceApplication application = TestFarm.NewServiceApplication("Grasp");
            SPARQLSettingsStorage.storeSettings(application, TestFarm.SparqlUrl, "virtuoso", "dba");
            SPARQLSettingsStorage.storePasswordForTS(application, "secret");
            SPARQLSettingsStorage.storeMemcachedData(application, "127.0.0.1", 11211);

            // as another process sees it: the farm read from (a copy of) its file
            string copy = SPFarm.FilePath + ".copy.json";
            // Pointing GRASP_FARM_FILE at a copy makes the next lookup load the farm from that
            // file. The reload thus proves the settings were written out, not only held in memory.
            File.Copy(SPFarm.FilePath, copy);
            Environment.SetEnvironmentVariable("GRASP_FARM_FILE", copy);
            GraspServiceApplication reloaded = SPFarm.Local.GetObject(application.Id) as GraspServiceApplication;

            // A different instance shows the object was really read back rather than handed out
            // from memory.
            Assert.NotSame(application, reloaded);
            Assert.Equal(new[] { TestFarm.SparqlUrl, "virtuoso", "dba", "secret", "127.0.0.1" }, new[] {
                SPARQLSettingsStorage.getTriplestoreURL(reloaded), SPARQLSettingsStorage.getTriplestoreType(reloaded),
                SPARQLSettingsStorage.getTriplestoreUser(reloaded), SPARQLSettingsStorage.getTriplestorePass(reloaded),
                SPARQLSettingsStorage.getMemcachedHost(reloaded) });
            Assert.Equal(11211, SPARQLSettingsStorage.getMemcachedPort(reloaded));
            // The client reports the id of the application the settings were stored on.
            Assert.Equal(application.Id.ToString(), client().GetGraspSAGUID());
        }

        [Fact]
        public void ConnectionTestPassesForVirtuosoAndFailsForAWrongUrl()
        {
            Assert.True(client().IsReady(TestFarm.SparqlUrl, "virtuoso", "dba", TestFarm.Password));
            Assert.False(client().IsReady(TestFarm.SparqlUrl + "-wrong", "virtuoso", "dba", TestFarm.Password));
        }

        [Fact]
        public void ListGraphsShowsALoadedGraph()
        {
            GraspServiceApplication application = TestFarm.NewServiceApplication("Grasp");
            SPARQLSettingsStorage.storeSettings(application, TestFarm.SparqlUrl, "virtuoso", "dba");
            SPARQLSettingsStorage.storePasswordForTS(application, TestFarm.Password);
            // A random URN keeps the graph name apart from earlier runs, so the first
            // DoesNotContain holds.
            Uri name = new Uri("urn:grasp-test:" + Guid.NewGuid().ToString("N"));
            Graph graph = new Graph();
            graph.LoadFromFile(Path.Combine(Shell.DataFolder, "sample.ttl"));
            graph.BaseUri = name;
            Assert.DoesNotContain(name, client().ListGraphs());

            using (GenericManager store = GenericManager.getStorage("virtuoso", TestFarm.SparqlUrl, "dba", TestFarm.Password))
            {
                store.SaveGraph(graph);
                try
                {
                    Assert.Contains(name, client().ListGraphs());
                }
                finally
                {
                    // SILENT lets the drop succeed even if the graph is already gone. It runs in
                    // finally, so a failed assertion still leaves the store clean.
                    store.Update("DROP SILENT GRAPH <" + name + ">");
                }
            }
        }

        [Fact]
        public void MemcachedKeepsAResultUntilItIsInvalidated()
        {
            Assert.True(MemcachedManager.isAccessible("127.0.0.1", TestFarm.MemcachedPort));
            // Nothing answers as memcached on port 1, so the check must report false.
            Assert.False(MemcachedManager.isAccessible("127.0.0.1", 1));
            GraspServiceApplication application = TestFarm.NewServiceApplication("Grasp");
            SPARQLSettingsStorage.storeMemcachedData(application, "127.0.0.1", TestFarm.MemcachedPort);
            MemcachedManager cache = new MemcachedManager(application);
            // The GUID comment makes the query text unique, so no cached result from an earlier
            // run can satisfy the first null check.
            string query = "SELECT ?x WHERE { ?x ?p ?o } # " + Guid.NewGuid();
            // The non-ASCII value checks that text survives the round trip through the cache.
            SparqlResultSet results = new SparqlResultSet(new[] {
                new SparqlResult(new[] { new KeyValuePair<string, INode>("x", new LiteralNode("Café", false)) }) });

            Assert.Null(cache.getSparqlXMLQueryResult(query));
            cache.storeSparqlXMLResult(query, results);
            Assert.Equal("Café", ((ILiteralNode)cache.getSparqlXMLQueryResult(query).Results.Single()["x"]).Value);
            // After invalidation the same query must miss again.
            cache.invalidate(query);
            Assert.Null(cache.getSparqlXMLQueryResult(query));
        }

        [Fact]
        public void TwoStartsLeaveOneServiceInstance()
        {
            // the features as ./grasp start activates them, twice
            ProcessStartInfo start = new ProcessStartInfo("bash", "-c \"source ./grasp; settings; provision; provision\"") { WorkingDirectory = Shell.Root, UseShellExecute = false };
            // The start script reads the setup path from this variable.
            start.EnvironmentVariables["GRASP_SETUP_PATH"] = PageHost.Setup;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            // Provisioning twice must not leave a second instance.
            Assert.Single(SPServer.Local.ServiceInstances.OfType<GraspServiceInstance>());
        }
    }
}
