/*
 * Checks the additions to the term store manager page: that the page loads the script, and that
 * the script's page method answers in Central Administration. It also checks that the head control
 * appears only where the feature is active. The first test runs against the web host's farm, while
 * the second renders pages through PageHost on a fresh farm.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    /// <summary>The term store manager's head control and script (AdditionalHeadCA, termstore_manage_ca.js).</summary>
    public class TermStoreManagerTests
    {
        private static readonly string CentralAdministration = Environment.GetEnvironmentVariable("GRASP_CA_URL") ?? "http://127.0.0.1:8081/";

        [Fact]
        public void TermStoreManagerLoadsItsScriptWhosePageMethodsAnswerOnCentralAdministration()
        {
            SPSite site = WebHost.Farm();
            // A random group name, so repeated runs do not meet an older import in the host's
            // farm.
            string name = "Manager " + Guid.NewGuid().ToString("N").Substring(0, 6);
            new SkosImporter("Managed Metadata Service", name).importTaxonomy(site, SkosImporterTests.Sample, false);
            TermStore store = new TaxonomySession(site).TermStores[0];
            Term dog = store.Groups[name].TermSets["Animals"].GetTerms("Dog", false).Single();

            string html = WebHost.Get(CentralAdministration + "_layouts/termstoremanager.aspx?node=" + dog.Id);
            // The captured path leaves out the leading slash, since CentralAdministration already
            // ends in one.
            string script = Regex.Match(html, "src=\"/([^\"]*/termstore_manage_ca\\.js)\"").Groups[1].Value;
            Assert.Contains("getParentTerms", WebHost.Get(CentralAdministration + script));

            // The page method takes the term store id and term id as a JSON body.
            string body = "{\"termStoreId\":\"" + store.Id + "\",\"termId\":\"" + dog.Id + "\"}";
            HttpResponseMessage answer = WebHost.Client.PostAsync(CentralAdministration + "_layouts/GraspServiceApplication/GraspAjax.aspx/getParentTerms",
                new StringContent(body, Encoding.UTF8, "application/json")).Result;
            string parents = answer.Content.ReadAsStringAsync().Result;
            // In the sample, Dog's parents are Mammal, its server parent, and Pet, its extra one.
            Assert.Contains("Mammal", parents);
            Assert.Contains("Pet", parents);
        }

        [Fact]
        public void HeadControlsLoadOnlyWhereTheGraspFeatureIsActive()
        {
            SPSite site = TestFarm.NewFarm();
            // PageHost reads the setup path from this variable.
            Environment.SetEnvironmentVariable("GRASP_SETUP_PATH", PageHost.Setup);
            Assert.DoesNotContain("termstore_manage_ca.js", PageHost.Get("_layouts/termstoremanager.aspx"));

            // Activating this site feature is what must add the script to the page.
            site.Features.Add(new Guid("f56916c7-dbef-4a47-b605-5b66a2c6d08b"));

            Assert.Contains("termstore_manage_ca.js", PageHost.Get("_layouts/termstoremanager.aspx"));
        }
    }
}
