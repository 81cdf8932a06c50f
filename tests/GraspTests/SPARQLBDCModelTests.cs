/*
 * Tests the SPARQL connector for Business Connectivity Services against a live SPARQL endpoint on
 * a fresh test farm. It covers typed row reading by SPARQLResultEntityService, the external list
 * built from an imported model, the CreateSPARQLBDCModel.aspx page that proposes column types and
 * writes or creates a model, the feature that deploys the base model, and the endpoint check.
 * xUnit makes one instance per test, so each test gets its own farm site from a field initializer,
 * and Dispose restores GRASP_SETUP_PATH after activateFeature changes it. Mappings read
 * "variable=Type,…", and slots are numbered per type in mapping order (Text1, Text2, URL1, URL2).
 */
extern alias app;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using app::GraspServiceApplication.Layouts.GraspServiceApplication;
using app::GraspServiceApplication.SPARQLBDCModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.Administration.Client;
using Xunit;

namespace GraspTests
{
    /// <summary>SPARQL results in Business Connectivity Services: the connector, its feature and the endpoint check, on Virtuoso.</summary>
    public class SPARQLBDCModelTests : IDisposable
    {
        /// <summary>
        /// The feature's id, used both to add and to remove the feature on the content service.
        /// </summary>
        private static readonly Guid FeatureId = new Guid("f1f53d60-78f8-482c-976d-a3e1020e4829");
        /// <summary>
        /// Read when the test starts, so Dispose can put it back.
        /// </summary>
        private readonly string setupPath = Environment.GetEnvironmentVariable("GRASP_SETUP_PATH");
        private readonly SPSite site = TestFarm.NewFarm();

        /// <summary>One row with a value of every kind; ?unbound is unbound.</summary>
        private const string Query = @"PREFIX xsd: <http://www.w3.org/2001/XMLSchema#>
SELECT ?text ?note ?integer ?number ?boolean ?date ?uri ?anyuri ?unbound WHERE {
  BIND(""a|b"" AS ?text) BIND(""line 1\nline 2"" AS ?note) BIND(42 AS ?integer) BIND(""1.5""^^xsd:double AS ?number)
  BIND(STRDT(""true"", xsd:boolean) AS ?boolean) BIND(""2013-05-01T10:20:30""^^xsd:dateTime AS ?date)
  BIND(<http://example.org/x> AS ?uri) BIND(""http://example.org/y""^^xsd:anyURI AS ?anyuri)
  OPTIONAL { <urn:grasp:none> <urn:grasp:none> ?unbound } }";

        /// <summary>
        /// If the variable was unset, setting it to null removes it again.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GRASP_SETUP_PATH", setupPath);
        }

        /// <summary>The feature laid out in a setup folder of the test's own (as ./grasp lays it out) and activated on the farm.</summary>
        private static void activateFeature()
        {
            // A new folder for each activation, so activations never share files.
            string setup = Path.Combine(Path.GetTempPath(), "grasp-setup-" + Guid.NewGuid().ToString("N"));
            string feature = Path.Combine(setup, "TEMPLATE/FEATURES/GraspServiceApplication_SPARQLBDCModel");
            Directory.CreateDirectory(feature);
            foreach (string file in new[] { "Feature.xml", "SPARQLBDCModel.bdcm" })
            {
                File.Copy(Path.Combine(Shell.Root, "002_GraspServiceApplication/src/Features/SPARQLBDCModel", file), Path.Combine(feature, file));
            }
            // Points the setup path at the folder just laid out, before the feature is added.
            Environment.SetEnvironmentVariable("GRASP_SETUP_PATH", setup);
            SPWebService.ContentService.Features.Add(FeatureId, true);
        }

        private static string adminUrl
        {
            // The first site of the administration web application: a second site, distinct from
            // the portal, used as the other deployment target.
            get { return SPWebService.AdministrationService.WebApplications.First().Sites[0].Url; }
        }

        [Fact]
        public void ReadListConvertsEachColumnToItsType()
        {
            // ?unbound is the second Text column, so it lands in Text2; uri and anyuri fill URL1
            // and URL2 in that order.
            SPARQLBDCEntity row = SPARQLResultEntityService.ReadList(Query,
                "text=Text,note=Note,integer=Integer,number=Number,boolean=Boolean,date=DateTime,uri=URL,anyuri=URL,unbound=Text", TestFarm.SparqlUrl).Single();

            Assert.Equal("a|b", row.Text1);
            Assert.Equal("line 1\nline 2", row.Note1);
            Assert.Equal(42, row.Integer1);
            Assert.Equal(1.5, row.Number1);
            Assert.True(row.Boolean1);
            Assert.Equal(new DateTime(2013, 5, 1, 10, 20, 30), row.DateTime1);
            Assert.Equal("http://example.org/x", row.URL1);
            Assert.Equal("http://example.org/y", row.URL2);
            Assert.Null(row.Text2);
            // Slots are written as Name=value joined by "|", with a "|" inside a value
            // percent-encoded (a|b becomes a%7Cb) so the separator stays unambiguous; the newline
            // is kept raw.
            Assert.StartsWith("Text1=a%7Cb|Note1=line 1\nline 2|Integer1=42|", row.SparqlResultContent);

            // a number's point is its decimal point, where the server writes a comma too
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma; "1.5" must still read as 1.5, and the
            // finally restores the culture for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(1.5, SPARQLResultEntityService.ReadList(Query, "number=Number", TestFarm.SparqlUrl).Single().Number1); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void ValuesOfAnotherKindLeaveTheSlotEmpty()
        {
            SPARQLBDCEntity row = SPARQLResultEntityService.ReadList(Query,
                "text=Integer,note=URL,uri=Boolean,integer=Text,boolean=Number,number=DateTime", TestFarm.SparqlUrl).Single();

            // Each value meets a type it does not fit: "a|b" as Integer gives 0, a note as URL
            // gives null, a URI as Boolean gives false, a boolean as Number gives 0 and a double
            // as DateTime gives the default; only Text takes another kind, here "42".
            Assert.Equal(0, row.Integer1);
            Assert.Null(row.URL1);
            Assert.False(row.Boolean1);
            Assert.Equal("42", row.Text1);
            Assert.Equal(0, row.Number1);
            Assert.Equal(default(DateTime), row.DateTime1);
            // Reading the row back from its content string gives the same empty slots.
            SPARQLBDCEntity item = SPARQLResultEntityService.ReadItem(row.SparqlResultContent);
            Assert.Equal(new object[] { 0, false, "42", 0.0, default(DateTime) },
                new object[] { item.Integer1, item.Boolean1, item.Text1, item.Number1, item.DateTime1 });
        }

        [Fact]
        public void ExternalListReadsRowsThroughReadListAndEachRowBackThroughReadItem()
        {
            activateFeature();
            // a model file as CreateSPARQLBDCModel.aspx writes it (the column count typed Number), on this machine's endpoint
            string model = File.ReadAllText(Path.Combine(Shell.DataFolder, "SPARQL_connector.bdcm")).Replace("http://127.0.0.1:8890/sparql", TestFarm.SparqlUrl);
            // The first Entity element in the model supplies the namespace and name used to open
            // the external list.
            XElement entity = XElement.Parse(model).Descendants().First(e => e.Name.LocalName == "Entity");
            AdministrationMetadataCatalog catalog = AdministrationMetadataCatalog.GetCatalog(site.Url);
            catalog.ImportModel(model);
            ExternalEntity list = new ExternalEntity(catalog, (string)entity.Attribute("Namespace"), (string)entity.Attribute("Name"));

            List<Dictionary<string, object>> rows = list.FindFiltered();

            Assert.Equal(new object[] { "Ann", "Bob|Ben" }, rows.Select(r => r["Text1"]));
            // The model types the count as Number, so values come back as doubles 3.0 and 5.0.
            Assert.Equal(new object[] { 3.0, 5.0 }, rows.Select(r => r["Number1"]));
            Assert.Equal(new object[] { "http://example.org/ann", "http://example.org/bob" }, rows.Select(r => r["URL1"]));
            foreach (Dictionary<string, object> row in rows)
            {
                // A row's SparqlResultContent serves as its identifier: looking it up must give
                // back an equal row.
                Assert.Equal(row, list.FindSpecific(row["SparqlResultContent"]));
            }
        }

        /// <summary>Two rows of a name (with a pipe), a count, a date and a page.</summary>
        public const string PeopleQuery = @"PREFIX xsd: <http://www.w3.org/2001/XMLSchema#>
SELECT ?name ?count ?when ?page WHERE {
  VALUES (?name ?count ?when ?page) {
    (""Ann"" 3 ""2013-05-01T10:20:30""^^xsd:dateTime <http://example.org/ann>)
    (""Bob|Ben"" 5 ""2014-06-02T11:00:00""^^xsd:dateTime <http://example.org/bob>)
  }
}";

        /// <summary>The page's column type selections: the column's name and its chosen type, in order.</summary>
        private static List<string[]> columnTypes(string html)
        {
            // Captures, per column, the name in its span, the select's form name and the selected
            // option's value; Singleline lets .*? cross the lines between the select and its
            // selected option.
            return Regex.Matches(html, @"<span>(\w+)</span></td><td><select name=""([^""]+)""[^>]*>.*?<option selected=""selected"" value=""(\w+)""", RegexOptions.Singleline)
                .Cast<Match>().Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value }).ToList();
        }

        [Fact]
        public void PageShowsTheResultsWithProposedTypesAndWritesTheModelWithTheChosenOnes()
        {
            string url = TestFarm.PortalUrl + "_layouts/GraspServiceApplication/CreateSPARQLBDCModel.aspx";
            string html = WebHost.Get(url);
            // Form names are found by the ending of the field's name in the page.
            Dictionary<string, string> query = new Dictionary<string, string> {
                { WebHost.Name(html, "bdc_endpoint_type"), "virtuoso" }, { WebHost.Name(html, "bdc_endpoint_url"), TestFarm.SparqlUrl },
                { WebHost.Name(html, "bdc_sparqlquery"), PeopleQuery } };

            string results = WebHost.PostBack(url, html, "bdc_send_query", query).Content.ReadAsStringAsync().Result;

            Assert.Contains("(2 results)", results);
            Assert.Contains("<td>Bob|Ben</td>", results);
            Assert.Contains("&lt;uri&gt;http://example.org/bob&lt;/uri&gt;", results);
            // Types are proposed from each value's kind: plain string Text, integer Integer,
            // dateTime DateTime, URI URL.
            Assert.Equal(new[] { "name=Text", "count=Integer", "when=DateTime", "page=URL" }, columnTypes(results).Select(t => t[0] + "=" + t[2]));

            // all results (the query sent again), then a type changed and the model file asked for,
            // the form's other fields posted as a browser posts them
            string all = WebHost.PostBack(url, results, "bdc_show_all_results", query).Content.ReadAsStringAsync().Result;
            // Maps each select's form name to its chosen type, so the post carries every column's
            // choice.
            Dictionary<string, string> model = columnTypes(all).ToDictionary(t => t[1], t => t[2]);
            // The second column, count, is switched from Integer to Number.
            model[columnTypes(all)[1][1]] = "Number";
            model[WebHost.Name(all, "bdc_modelName")] = "People list";
            // A checked box is posted as "on", as a browser posts it.
            model[WebHost.Name(all, "bdc_show_all_results")] = "on";
            HttpResponseMessage file = WebHost.PostBack(url, all, "bdc_createBDCFile", query.Concat(model).ToDictionary(f => f.Key, f => f.Value));

            // The space in the model name becomes an underscore in the file name; the header is
            // looked for on the content first, then on the message.
            Assert.Contains("filename=People_list.bdcm", file.Content.Headers.ContentDisposition?.ToString() ?? file.Headers.ToString());
            XElement root = XElement.Parse(file.Content.ReadAsStringAsync().Result);
            XNamespace bdc = root.Name.Namespace;
            Assert.Equal("People list", (string)root.Attribute("Name"));
            Assert.Equal(new[] { "SPARQLBDCModel" }, root.Descendants(bdc + "LobSystem").Select(l => (string)l.Attribute("Name")));
            XElement element = root.Descendants(bdc + "TypeDescriptor").Single(t => (string)t.Attribute("Name") == "ReadListElement");
            // Changing count to Number turns it into Number1 of System.Double; SparqlResultContent
            // ends the list with an empty display name.
            Assert.Equal(new[] { "Text1 System.String name", "Number1 System.Double count", "DateTime1 System.DateTime when", "URL1 System.String page", "SparqlResultContent System.String " },
                element.Element(bdc + "TypeDescriptors").Elements().Select(t => t.Attribute("Name").Value + " " + t.Attribute("TypeName").Value + " " + (string)t.Attribute("DefaultDisplayName")));
            // The default values carry query, mapping and endpoint; carriage returns are removed
            // so line endings do not matter.
            Assert.Equal(new[] { PeopleQuery.Replace("\r", ""), "name=Text,count=Number,when=DateTime,page=URL", TestFarm.SparqlUrl },
                root.Descendants(bdc + "DefaultValue").Select(v => v.Value.Replace("\r", "")));
        }

        [Fact]
        public void PageCreatesTheModelInTheBDCCatalog()
        {
            string url = TestFarm.PortalUrl + "_layouts/GraspServiceApplication/CreateSPARQLBDCModel.aspx";
            string html = WebHost.Get(url);
            Dictionary<string, string> query = new Dictionary<string, string> {
                { WebHost.Name(html, "bdc_endpoint_url"), TestFarm.SparqlUrl }, { WebHost.Name(html, "bdc_sparqlquery"), PeopleQuery } };
            string results = WebHost.PostBack(url, html, "bdc_send_query", query).Content.ReadAsStringAsync().Result;
            // A random suffix keeps the model name unique in the catalog.
            string name = "People " + Guid.NewGuid().ToString("N").Substring(0, 6);

            HttpResponseMessage answer = WebHost.PostBack(url, results, "bdc_createModel", new Dictionary<string, string> { { WebHost.Name(results, "bdc_modelName"), name } });

            Assert.True(answer.IsSuccessStatusCode, answer.Content.ReadAsStringAsync().Result);
            SPSite host = WebHost.Farm();
            Entity entity = AdministrationMetadataCatalog.GetCatalog(host.Url).GetModel(name).Entities.Single();
            Assert.Equal(name, entity.Name);
            // Validate finds nothing wrong with the created entity.
            Assert.Empty(entity.Validate());
        }

        [Fact]
        public void FeatureDeploysTheBaseModelToTheFarmPropertysSiteElseToThePortal()
        {
            activateFeature();
            Assert.Equal(new[] { "SPARQLBDCModel" }, AdministrationMetadataCatalog.GetCatalog(site.Url).GetModel("SPARQLBDCModel").AllReferencedLobSystems.Select(l => l.Name));
            // With no farm property set, the model goes to the test's site and not to the
            // administration site.
            Assert.Empty(AdministrationMetadataCatalog.GetCatalog(adminUrl).GetModels("SPARQLBDCModel"));

            // Removing the feature removes the model too.
            SPWebService.ContentService.Features.Remove(FeatureId);
            Assert.Empty(AdministrationMetadataCatalog.GetCatalog(site.Url).GetModels("SPARQLBDCModel"));

            // The farm property names the site to deploy to, and Update stores it on the farm
            // before the feature is activated again.
            SPFarm.Local.Properties["BCSDefaultDeploymentUrl"] = adminUrl;
            SPFarm.Local.Update();
            activateFeature();
            Assert.Single(AdministrationMetadataCatalog.GetCatalog(adminUrl).GetModels("SPARQLBDCModel"));
            Assert.Empty(AdministrationMetadataCatalog.GetCatalog(site.Url).GetModels("SPARQLBDCModel"));
        }

        [Fact]
        public void ModelMadeByCreateModelReadsTheSameRowsAsTheDownloadedOne()
        {
            activateFeature();
            // createModel is found by type name and called as a static method with model name,
            // endpoint, query and mapping.
            typeof(SPARQLBDCEntity).Assembly.GetType("GraspServiceApplication.SPARQLBDCModel.SPARQLContentTypeCreator").GetMethod("createModel")
                .Invoke(null, new object[] { "People", TestFarm.SparqlUrl, PeopleQuery, "name=Text,count=Number,when=DateTime,page=URL" });
            AdministrationMetadataCatalog catalog = AdministrationMetadataCatalog.GetCatalog(site.Url);
            catalog.ImportModel(File.ReadAllText(Path.Combine(Shell.DataFolder, "SPARQL_connector.bdcm")).Replace("http://127.0.0.1:8890/sparql", TestFarm.SparqlUrl));
            // The created entity lives in the connector's namespace under the model name.
            ExternalEntity created = new ExternalEntity(catalog, "GraspServiceApplication.SPARQLBDCModel", "People");

            List<Dictionary<string, object>> rows = created.FindFiltered();

            // Both models must read equal rows from the endpoint.
            Assert.Equal(new ExternalEntity(catalog, "http://127.0.0.1:8080", "SPARQL connector").FindFiltered(), rows);
            Assert.Equal(rows[1], created.FindSpecific(rows[1]["SparqlResultContent"]));
        }

        [Fact]
        public void EndpointCheckAnswersWhetherTheEndpointAnswers()
        {
            // Only an answering endpoint gives true; a missing path on a live server and text that
            // is no address both give false instead of throwing.
            Assert.True(CreateSPARQLBDCAjax.checkIfEndpointIsValid(TestFarm.SparqlUrl));
            Assert.False(CreateSPARQLBDCAjax.checkIfEndpointIsValid(TestFarm.SparqlUrl + "-nothere"));
            Assert.False(CreateSPARQLBDCAjax.checkIfEndpointIsValid("no address"));
        }
    }
}
