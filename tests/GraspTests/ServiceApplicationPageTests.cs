/*
 * Drives the service application's Central Administration pages over HTTP on the running web host
 * and checks the farm objects they leave behind. Each test makes or finds a service application
 * and fetches a page with WebHost.Get. It then posts a postback with WebHost.PostBack, naming the
 * button and the fields to fill. The result is read from the response HTML, from the redirect
 * target, or from the farm reloaded by id. WebHost.Farm() is called before farm lookups so that
 * SPFarm.Local is the host's farm. Tests that create an application remove it, with its proxy, in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Grasp.ServiceLibrary;
using Grasp.ServiceLibrary.Client;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace GraspTests
{
    /// <summary>The service application's pages in Central Administration, on the started web host.</summary>
    public class ServiceApplicationPageTests
    {
        /// <summary>
        /// Must end with a slash, because Layouts and "_admin/..." paths are appended straight to
        /// it.
        /// </summary>
        private static readonly string CentralAdministration = Environment.GetEnvironmentVariable("GRASP_CA_URL") ?? "http://127.0.0.1:8081/";
        private const string Layouts = "_layouts/GraspServiceApplication/";

        /// <summary>An application with its proxy in the default group, in the host's farm (whose
        /// service and proxy the Installer feature made), as Default.aspx makes them.</summary>
        private static GraspServiceApplication newApplication()
        {
            // Selects the host's farm before creating, so the application lands where the pages
            // will look for it. Six hex characters from a fresh GUID keep names apart across tests
            // and runs.
            WebHost.Farm();
            return TestFarm.NewServiceApplication("Grasp " + Guid.NewGuid().ToString("N").Substring(0, 6));
        }

        /// <summary>Removes the application and its proxy from the host's farm.</summary>
        private static void remove(GraspServiceApplication application)
        {
            // Proxies are matched by endpoint URI, not by name, and are deleted before the
            // application they point to.
            WebHost.Farm();
            foreach (SPServiceApplicationProxy proxy in SPServiceApplicationProxyGroup.Default.Proxies.OfType<GraspServiceApplicationProxy>()
                .Where(p => p.ServiceEndpointUri == application.Uri)) proxy.Delete();
            SPFarm.Local.GetObject(application.Id).Delete();
        }

        /// <summary>
        /// Fetches the application again by id, so assertions see what the page stored in the farm
        /// rather than the test's own object.
        /// </summary>
        private static GraspServiceApplication reloaded(GraspServiceApplication application)
        {
            WebHost.Farm();
            return (GraspServiceApplication)SPFarm.Local.GetObject(application.Id);
        }

        private static string manageUrl(GraspServiceApplication application)
        {
            return CentralAdministration + Layouts + "Manage.aspx?ApplicationId=" + application.Id;
        }

        /// <summary>The label's text and its color.</summary>
        private static string label(string html, string id)
        {
            // Matches a span whose id ends in "_" plus the given id, with an optional inline
            // color. For <span id="ctl00_gm_ConnectionTestLabel" style="color:Green;">Successfully
            // connected.</span> and id "gm_ConnectionTestLabel", the result is "Green:
            // Successfully connected.". Without a style it is ": text", and with no match at all
            // it is ": ".
            Match m = Regex.Match(html, "<span id=\"[^\"]*_" + id + "\"(?: style=\"color:(\\w+);\")?>(.*?)</span>");
            return m.Groups[1].Value + ": " + m.Groups[2].Value;
        }

        [Fact]
        public void DefaultCreatesAServiceApplicationWithItsProxyAndInstance()
        {
            string url = CentralAdministration + Layouts + "Default.aspx";
            string name = "Created " + Guid.NewGuid().ToString("N").Substring(0, 6);
            string html = WebHost.Get(url);
            // WebHost.Name maps a control id to the form field name the page posts under. Choosing
            // "createNewPool" makes the page also create a pool named from newPoolName.
            HttpResponseMessage response = WebHost.PostBack(url, html, "OkButton", new Dictionary<string, string> {
                { WebHost.Name(html, "serviceNameInput"), name },
                { WebHost.Name(html, "pool"), "createNewPool" },
                { WebHost.Name(html, "newPoolName"), name + " Pool" } });

            // The page's success answer is recognized by "commitPopup" in its body.
            Assert.Contains("commitPopup", response.Content.ReadAsStringAsync().Result);
            WebHost.Farm();
            // Single fails the test if the name matched no application or more than one.
            GraspServiceApplication application = SPFarm.Local.Services.GetValue<GraspService>().Applications.OfType<GraspServiceApplication>().Single(a => a.Name == name);
            try
            {
                Assert.Equal(SPObjectStatus.Online, application.Status);
                Assert.Equal(name + " Pool", application.ApplicationPool.Name);
                Assert.Contains(SPServiceApplicationProxyGroup.Default.Proxies, p => p is GraspServiceApplicationProxy && ((GraspServiceApplicationProxy)p).ServiceEndpointUri == application.Uri);
                Assert.Equal(SPObjectStatus.Online, SPServer.Local.ServiceInstances.GetValue<GraspServiceInstance>().Status);
                // The application's manage link must appear on the farm's service application list
                // page.
                Assert.Contains(application.ManageLink.Url, WebHost.Get(CentralAdministration + "_admin/ServiceApplications.aspx"));
            }
            finally
            {
                remove(application);
                // The pool was created by the page, so it is deleted here too, after the
                // application that uses it.
                SPFarm.Local.GetObject(application.ApplicationPool.Id).Delete();
            }
        }

        [Fact]
        public void ManageSavesTheSettingsAndTheBcsSiteAndRedirects()
        {
            GraspServiceApplication application = newApplication();
            // Cleared first, so the last assertion can only pass if the page wrote the site
            // itself.
            SPFarm.Local.Properties["BCSDefaultDeploymentUrl"] = "";
            SPFarm.Local.Update();
            try
            {
                string html = WebHost.Get(manageUrl(application));
                string site = TestFarm.PortalUrl.TrimEnd('/');
                HttpResponseMessage response = WebHost.PostBack(manageUrl(application), html, "btnSubmit", new Dictionary<string, string> {
                    { WebHost.Name(html, "gm_triplestore_type"), "virtuoso" },
                    { WebHost.Name(html, "gm_triplestore_url"), TestFarm.SparqlUrl },
                    { WebHost.Name(html, "gm_triplestore_user"), "dba" },
                    { WebHost.Name(html, "gm_triplestore_password"), TestFarm.Password },
                    { WebHost.Name(html, "gm_memcached_url"), "127.0.0.1:11211" },
                    { WebHost.Name(html, "bdc_sparql_site"), site } });

                // HttpClient follows the redirect, so the final request URI shows where the page
                // sent the browser.
                Assert.Equal(CentralAdministration + "_admin/ServiceApplications.aspx", response.RequestMessage.RequestUri.ToString());
                GraspServiceApplication saved = reloaded(application);
                Assert.Equal(new[] { TestFarm.SparqlUrl, "virtuoso", "dba", TestFarm.Password, "127.0.0.1" }, new[] {
                    SPARQLSettingsStorage.getTriplestoreURL(saved), SPARQLSettingsStorage.getTriplestoreType(saved),
                    SPARQLSettingsStorage.getTriplestoreUser(saved), SPARQLSettingsStorage.getTriplestorePass(saved),
                    SPARQLSettingsStorage.getMemcachedHost(saved) });
                Assert.Equal(11211, SPARQLSettingsStorage.getMemcachedPort(saved));
                Assert.Equal(site, SPFarm.Local.Properties["BCSDefaultDeploymentUrl"]);
            }
            finally
            {
                remove(application);
            }
        }

        [Fact]
        public void ManagesConnectionTestIsGreenForVirtuosoAndRedForAWrongUrl()
        {
            GraspServiceApplication application = newApplication();
            try
            {
                string html = WebHost.Get(manageUrl(application));
                // Posts the connection test with one endpoint and returns the label as "color:
                // text". The same fetched page HTML is reused for both posts.
                Func<string, string> test = endpoint => label(WebHost.PostBack(manageUrl(application), html, "btnConnectionTest", new Dictionary<string, string> {
                    { WebHost.Name(html, "gm_triplestore_type"), "virtuoso" },
                    { WebHost.Name(html, "gm_triplestore_url"), endpoint },
                    { WebHost.Name(html, "gm_triplestore_user"), "dba" },
                    { WebHost.Name(html, "gm_triplestore_password"), TestFarm.Password } }).Content.ReadAsStringAsync().Result, "gm_ConnectionTestLabel");

                Assert.Equal("Green: Successfully connected.", test(TestFarm.SparqlUrl));
                // Appending "-wrong" makes only the endpoint URL fail while all other fields stay
                // valid.
                Assert.Equal("Red: Connection failed.", test(TestFarm.SparqlUrl + "-wrong"));
            }
            finally
            {
                remove(application);
            }
        }

        [Fact]
        public void ManageRefusesAnUploadedLicence()
        {
            GraspServiceApplication application = newApplication();
            string licence = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N") + ".xml");
            // A temp file with a random name, deleted again in the finally block.
            File.WriteAllText(licence, "<License><Product>Grasp-1.0</Product></License>");
            try
            {
                string html = WebHost.Get(manageUrl(application));
                // No other fields are filled; the last two arguments post the file through the
                // upload control.
                HttpResponseMessage response = WebHost.PostBack(manageUrl(application), html, "btnSubmit", new Dictionary<string, string>(),
                    "gm_uploadlicensepath", licence);

                Assert.Equal("Red: The licence cannot be verified: no public key is configured.",
                    label(response.Content.ReadAsStringAsync().Result, "gm_LicenseTestLabel"));
                // A refused licence leaves no licence text property on the application.
                Assert.Null(reloaded(application).Properties["Grasp.LicenseText"]);
            }
            finally
            {
                File.Delete(licence);
                remove(application);
            }
        }

        [Fact]
        public void DebugShowsTheServicesDebugText()
        {
            GraspServiceApplication application = newApplication();
            try
            {
                // The expected text is taken straight from the service through the client, and
                // must then appear verbatim in the page.
                string expected = new GraspClient(SPServiceContext.GetContext(WebHost.Farm())).GetServiceDebug();

                Assert.StartsWith("Service application: ", expected);
                Assert.Contains(expected, WebHost.Get(CentralAdministration + Layouts + "Debug.aspx"));
            }
            finally
            {
                remove(application);
            }
        }
    }
}
