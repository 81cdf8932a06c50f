/*
 * Drives the SPARQL query web part, the document list and their connected parts through the
 * in-process page host, and checks the rendered HTML against a Virtuoso graph that each test
 * instance fills itself. The constructor resets the farm, inserts two cities into a graph named
 * with a new GUID and enables the Grasp feature; Dispose drops that graph again. Tests configure a
 * part by opening its tool pane with edit, filling it in and pressing OK with setUp, then read a
 * fresh GET back through result and error. Some tests first register a service application with
 * newApplication so the part queries its store, one gives the endpoint in the tool pane instead,
 * and the taxonomy tests add tagged documents with tagDocuments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Grasp.ServiceLibrary;
using Grasp.ServiceLibrary.Drivers;
using Grasp.ServiceLibrary.Memcached;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    /// <summary>
    /// The SPARQL query web part and the document list on the host's web-part page, served in
    /// this process, querying Virtuoso (two cities in a graph of the test's own).
    /// </summary>
    public class SPARQLWebPartTests : IDisposable
    {
        /// <summary>
        /// Put in front of queries so rdfs: and ex: resolve; the trailing space keeps the
        /// concatenated SELECT or CONSTRUCT a separate token.
        /// </summary>
        private const string Prefixes = "PREFIX rdfs: <http://www.w3.org/2000/01/rdf-schema#> PREFIX ex: <http://ex.org/> ";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own graph, and Dispose drops
        /// exactly this one.
        /// </summary>
        private readonly string graph = "urn:grasp-sq-test:" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Filled in the constructor: every city's URI, label, population and coordinates, ordered
        /// by label so Berlin comes before Paris, which the list and chart expectations depend on.
        /// </summary>
        private readonly string cities;

        public SPARQLWebPartTests()
        {
            // The farm is reset first, so the data insert and the feature activation below land in
            // the new farm.
            TestFarm.NewFarm();
            // Berlin gets 3600000 at 52.5/13.4 and Paris 2100000 at 48.9/2.4; these are the
            // numbers the printer assertions look for.
            update("INSERT DATA { GRAPH <" + graph + "> { "
                + "<http://ex.org/berlin> <http://www.w3.org/2000/01/rdf-schema#label> \"Berlin\" ; <http://ex.org/population> 3600000 ; <http://ex.org/lat> 52.5 ; <http://ex.org/long> 13.4 . "
                + "<http://ex.org/paris> <http://www.w3.org/2000/01/rdf-schema#label> \"Paris\" ; <http://ex.org/population> 2100000 ; <http://ex.org/lat> 48.9 ; <http://ex.org/long> 2.4 . } }");
            cities = Prefixes + "SELECT ?c ?label ?population ?lat ?long WHERE { GRAPH <" + graph + "> { ?c rdfs:label ?label ; ex:population ?population ; ex:lat ?lat ; ex:long ?long } } ORDER BY ?label";
            // Set in this process before the feature is enabled below.
            Environment.SetEnvironmentVariable("GRASP_SETUP_PATH", PageHost.Setup);
            string output;
            // A non-zero exit code fails the constructor, with the shell's output as the failure
            // message.
            Assert.True(Shell.Run(out output, "Enable-SPFeature", "GraspServiceApplication_Grasp", "-Url", TestFarm.PortalUrl) == 0, output);
        }

        public void Dispose()
        {
            // SILENT makes the drop succeed even when the graph does not exist, so cleanup cannot
            // fail a test.
            update("DROP SILENT GRAPH <" + graph + ">");
        }

        /// <summary>
        /// Opens a Virtuoso store as dba for one update, and the using block disposes it right
        /// afterwards.
        /// </summary>
        private static void update(string sparql)
        {
            using (GenericManager store = GenericManager.getStorage("virtuoso", TestFarm.SparqlUrl, "dba", TestFarm.Password))
            {
                store.Update(sparql);
            }
        }

        /// <summary>A service application (its proxy in the default group) whose settings name Virtuoso and, when asked, memcached.</summary>
        private static GraspServiceApplication newApplication(bool memcached)
        {
            // The settings name Virtuoso at the farm's endpoint with the dba account, and the
            // password is stored separately.
            GraspServiceApplication application = TestFarm.NewServiceApplication("Grasp");
            SPARQLSettingsStorage.storeSettings(application, TestFarm.SparqlUrl, "virtuoso", "dba");
            SPARQLSettingsStorage.storePasswordForTS(application, TestFarm.Password);
            // The memcached host and port are stored only when a test asks for caching.
            if (memcached) SPARQLSettingsStorage.storeMemcachedData(application, "127.0.0.1", TestFarm.MemcachedPort);
            return application;
        }

        /// <summary>The page with the part's tool pane open ("Edit Web Part").</summary>
        private static string edit(string page, string part)
        {
            // Posts back the form of a fresh GET, with the page's "ctl00$m" target and the part's
            // id as the event argument; the returned HTML has that part's tool pane open.
            return PageHost.PostBack(page, PageHost.Get(page), new Dictionary<string, string> { { "__EVENTTARGET", "ctl00$m" }, { "__EVENTARGUMENT", part } });
        }

        /// <summary>The SPARQL part's tool pane filled in (its fields by name: message, endpointURL, qprinter, ...) and OK'd.</summary>
        private static string setUp(string page, string part, Dictionary<string, string> settings)
        {
            string html = edit(page, part);
            // The pane's field names share one generated prefix, so cutting "endpointURL" from the
            // endpoint field's name gives it, e.g. "…$ToolPart2endpointURL" becomes "…$ToolPart2".
            string prefix = PageHost.Name(html, "$ToolPart2endpointURL").Replace("endpointURL", "");
            // The table printer is the default; because the settings are written afterwards
            // through the indexer, a "qprinter" setting replaces it instead of adding a duplicate
            // key.
            Dictionary<string, string> fields = new Dictionary<string, string> { { "MSOTlPn_Button", "OK" }, { prefix + "qprinter", "table" } };
            foreach (KeyValuePair<string, string> setting in settings) fields[prefix + setting.Key] = setting.Value;
            return PageHost.PostBack(page, html, fields);
        }

        private static string result(string html)
        {
            // Takes the PanelResult div's content up to the first "</div>" followed by whitespace
            // and a second "</div>"; Singleline lets it span lines, and with no match
            // Groups[1].Value is empty, so Contains assertions fail rather than throw.
            return Regex.Match(html, "<div id=\"[^\"]*PanelResult\"[^>]*>(.*?)</div>\\s*</div>", RegexOptions.Singleline).Groups[1].Value;
        }

        private static string error(string html)
        {
            // Returns the decoded text of the error span, or null when the page has none, so tests
            // can compare plain text or assert null.
            Match match = Regex.Match(html, "class=\"grasp_sparql_webpart_error_message\">(.*?)</span>", RegexOptions.Singleline);
            return match.Success ? HttpUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        [Fact]
        public void QueryOnTheServiceTripleStoreIsShownByEachPrinter()
        {
            newApplication(false);
            const string page = "_layouts/webpartpage.aspx?parts=SPARQLQueryWebPart";
            // Each printer maps to its options text, a marker of that printer's markup and a data
            // fragment; charts print numbers as doubles, e.g. population 3600000 appears as
            // 3600000.0.
            Dictionary<string, string[]> printers = new Dictionary<string, string[]> {
                { "table", new[] { "", "<table class=\"grasp_qp_table\">", "<td>Berlin</td><td>3600000</td>" } },
                { "list", new[] { "", "<ul class=\"grasp_qp_list\">", "<li><a href=\"http://ex.org/berlin\" target=\"_blank\">http://ex.org/berlin</a>, Berlin, 3600000" } },
                { "piechart", new[] { "Label=label\nValues=population", "new google.visualization.PieChart(", "[\"Berlin\",3600000.0]" } },
                { "barchart", new[] { "Label=label\nValues=population", "new google.visualization.BarChart(", "[\"Paris\",2100000.0]" } },
                { "linechart", new[] { "Label=label\nValues=population", "new google.visualization.LineChart(", "[\"Paris\",2100000.0]" } },
                { "columnchart", new[] { "Label=label\nValues=population", "new google.visualization.ColumnChart(", "[\"Paris\",2100000.0]" } },
                { "areachart", new[] { "Label=label\nValues=population", "new google.visualization.AreaChart(", "[\"Paris\",2100000.0]" } },
                { "scatterchart", new[] { "Label=lat\nValues=long", "new google.visualization.ScatterChart(", "[52.5,13.4]" } },
                { "geochart", new[] { "Region=label\nValue=population", "new google.visualization.GeoChart(", "[\"Berlin\",3600000.0]" } },
                { "maps", new[] { "MapsApiKey=test-key\nDescription=label", "new google.visualization.Map(", "[52.5,13.4,\"Berlin\"]" } },
                { "graph", new[] { "Subject=c\nPredicate=label\nObject=population", "class=\"grasp_qp_graph\"", "3600000" } },
                { "documentlist", new[] { "", "<div class=\"grasp_qp_documentlist\">", "Berlin" } },
            };
            // One part is reconfigured for every printer in turn, and each configuration is
            // checked with a new GET.
            foreach (KeyValuePair<string, string[]> printer in printers)
            {
                setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> { { "message", cities }, { "qprinter", printer.Key }, { "qprinteroptions", printer.Value[0] } });

                string html = PageHost.Get(page);
                Assert.True(error(html) == null, printer.Key + ": " + error(html));
                Assert.Contains(printer.Value[1], result(html));
                Assert.Contains(printer.Value[2], result(html));
                // A key ending in "chart" matches piechart through geochart and scatterchart;
                // these and maps must pull in the charts loader script.
                if (printer.Key.EndsWith("chart") || printer.Key == "maps")
                    Assert.Contains("src=\"https://www.gstatic.com/charts/loader.js\"", html);
            }
        }

        [Fact]
        public void QueryOnAnExternalEndpointGivesResultsAndGraphs()
        {
            // no service application: only the endpoint given in the tool pane answers
            const string page = "_layouts/webpartpage.aspx?parts=SPARQLQueryWebPart";
            // No service application exists here, so the endpoint URL and type typed into the pane
            // are all the part has to query with.
            setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> { { "message", cities }, { "endpointURL", TestFarm.SparqlUrl }, { "endpointType", "generic" } });
            string html = PageHost.Get(page);
            Assert.Null(error(html));
            Assert.Contains("<td>Paris</td><td>2100000</td>", result(html));

            // A CONSTRUCT against the same endpoint, typed virtuoso this time, is rendered by the
            // graph printer.
            setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> {
                { "message", Prefixes + "CONSTRUCT { ?c rdfs:label ?label } WHERE { GRAPH <" + graph + "> { ?c rdfs:label ?label } }" },
                { "endpointURL", TestFarm.SparqlUrl }, { "endpointType", "virtuoso" }, { "qprinter", "graph" } });
            html = PageHost.Get(page);
            Assert.Null(error(html));
            Assert.Contains("class=\"grasp_qp_graph\"", result(html));
            Assert.Contains("Paris", result(html));

            // the tool pane shows what is kept
            html = edit(page, "SPARQLQueryWebPart_0");
            // Reopening the pane must show the kept URL, the selected endpoint type and the
            // checked box for a custom endpoint.
            Assert.Equal(TestFarm.SparqlUrl, PageHost.Value(html, "grasp_sparql_endpoint_url"));
            Assert.Contains("<option name=\"virtuoso\" value=\"virtuoso\" selected=\"true\">", html);
            Assert.Contains("id='grasp_sparql_use_other_endpoint' checked=\"checked\"", html);
        }

        [Fact]
        public void ConstructOnTheServiceTripleStoreIsShownByTheGraphPrinter()
        {
            newApplication(false);
            const string page = "_layouts/webpartpage.aspx?parts=SPARQLQueryWebPart";
            setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> {
                { "message", Prefixes + "CONSTRUCT { ?c rdfs:label ?label } WHERE { GRAPH <" + graph + "> { ?c rdfs:label ?label } }" }, { "qprinter", "graph" } });

            string html = PageHost.Get(page);
            Assert.Null(error(html));
            Assert.Contains("class=\"grasp_qp_graph\"", result(html));
            Assert.Contains("Paris", result(html));
        }

        [Fact]
        public void RefusedQueryShowsTheEndpointsReason()
        {
            newApplication(false);
            const string page = "_layouts/webpartpage.aspx?parts=SPARQLQueryWebPart";
            setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> { { "message", "SELECT WHERE" } });

            // The malformed query is sent to the store, and the endpoint's compiler message
            // appears in the part's error span.
            Assert.Contains("SP030: SPARQL compiler", error(PageHost.Get(page)));

            // the tool pane's preview, GraspAjax's page method on the started host
            string body = "{\"queryText\":\"SELECT WHERE\",\"queryPrinter\":\"table\",\"endpointURL\":\"" + TestFarm.SparqlUrl
                + "\",\"endpointType\":\"virtuoso\",\"options\":\"\",\"variableDecoration\":\"\"}";
            // Posts the pane's preview request as JSON to the page method and blocks on .Result;
            // the reply body must carry the same endpoint message.
            Assert.Contains("SP030: SPARQL compiler", WebHost.Client.PostAsync(TestFarm.PortalUrl + "_layouts/GraspServiceApplication/GraspAjax.aspx/query",
                new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ToolPaneCheckMarksAreGreenAndRed()
        {
            foreach (string mark in new[] { "green", "red" })
            {
                byte[] png = WebHost.Client.GetByteArrayAsync(TestFarm.PortalUrl + "_layouts/GraspServiceApplication/Css/Images/check_mark_" + mark + ".png").Result;
                using (Bitmap image = new Bitmap(new MemoryStream(png)))
                {
                    // Scans every pixel row by row: index i maps to x = i % Width and y = i /
                    // Width, e.g. width 16 and i = 35 give (3, 2); at least one pixel must be
                    // mostly opaque, with green above twice red for the green mark and red above
                    // twice green for the red one.
                    Assert.Contains(Enumerable.Range(0, image.Width * image.Height).Select(i => image.GetPixel(i % image.Width, i / image.Width)),
                        c => c.A > 128 && (mark == "green" ? c.G > 2 * c.R : c.R > 2 * c.G));
                }
            }
        }

        [Fact]
        public void ToolPaneKeepsOptionsAndHiddenSentAndShownVariables()
        {
            newApplication(false);
            const string page = "_layouts/webpartpage.aspx?parts=SPARQLQueryWebPart";
            // Hides population, lat and long, sends c under the name "city", and shows label under
            // the heading "Name".
            string mappings = "[{\"variable\":\"population\",\"action\":\"hide\",\"value\":\"\"},{\"variable\":\"lat\",\"action\":\"hide\",\"value\":\"\"},"
                + "{\"variable\":\"long\",\"action\":\"hide\",\"value\":\"\"},{\"variable\":\"c\",\"action\":\"send\",\"value\":\"city\"},"
                + "{\"variable\":\"label\",\"action\":\"show\",\"value\":\"Name\"}]";
            setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> {
                { "message", cities }, { "variableMapping", mappings }, { "qprinter", "list" }, { "qprinteroptions", "Separator= / " } });

            string html = result(PageHost.Get(page));
            // Population is hidden, so its number must not appear anywhere in the result.
            Assert.DoesNotContain("3600000", html);
            // The sent URI becomes a link carrying the variable name and value, and the assertion
            // expects the two shown values joined by a bare "/" although the option reads " / ".
            Assert.Contains("<li><a href=\"#\" class=\"grasp_qp_send\" data-grasp-variable=\"city\" data-grasp-value=\"http://ex.org/berlin\">http://ex.org/berlin</a>/Berlin</li>", html);

            html = edit(page, "SPARQLQueryWebPart_0");
            // The pane hands back the mapping JSON unchanged, as well as the options text and the
            // selected list printer.
            Assert.Equal(mappings, PageHost.Value(html, "grasp_sparql_variable_mapping_json"));
            Assert.Contains("id='grasp_sparql_additionaloptions'>Separator= / </textarea>", html);
            Assert.Contains("<option name=\"List\" value=\"list\" selected=\"true\"", html);

            // the shown name heads the table's column
            setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> { { "message", cities }, { "variableMapping", mappings } });
            Assert.Contains("<thead><tr><th>c</th><th>Name</th></tr></thead>", result(PageHost.Get(page)));
        }

        /// <summary>Terms Berlin (uri http://ex.org/berlin) with the child Mitte, and Paris; a library with a Topic field tagging berlin.docx, mitte.docx and paris.docx.</summary>
        private void tagDocuments()
        {
            // the farm as the shell left it (it activated the Grasp feature)
            SPSite site = new SPSite(TestFarm.PortalUrl);
            // The farm's first term store holds one group "Places" with the set "Cities"; 1033 is
            // the English (United States) locale id.
            TermStore store = new TaxonomySession(site).TermStores[0];
            TermSet set = store.CreateGroup("Places").CreateTermSet("Cities");
            Term berlin = set.CreateTerm("Berlin", 1033);
            // Berlin and Paris carry a "uri" property naming their resource in the graph, while
            // Mitte gets none.
            berlin.SetCustomProperty("uri", "http://ex.org/berlin");
            Term mitte = berlin.CreateTerm("Mitte", 1033);
            Term paris = set.CreateTerm("Paris", 1033);
            paris.SetCustomProperty("uri", "http://ex.org/paris");
            // Terms are committed before the library is tagged, so the term ids used below already
            // exist in the store.
            store.CommitAll();
            SPWeb web = site.RootWeb;
            // Lists.Add returns the new list's id, which the indexer then resolves to the list
            // itself.
            SPList library = web.Lists[web.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
            library.Fields.Add(new TaxonomyField(library.Fields, "TaxonomyFieldType", "Topic"));
            foreach (Term term in new[] { berlin, mitte, paris })
            {
                // Each file is named after its term in lower case, e.g. "mitte.docx", with a
                // one-byte body; true overwrites any file of the same name.
                SPListItem item = library.RootFolder.Files.Add(term.Name.ToLowerInvariant() + ".docx", new byte[] { 1 }, true).Item;
                // The Topic value links the document to its term through the term's GUID, with the
                // term name as label.
                item["Topic"] = new TaxonomyFieldValue(library.Fields["Topic"]) { Label = term.Name, TermGuid = term.Id.ToString() };
                item.Update();
            }
        }

        private static string link(string name)
        {
            // Trimming the trailing slash of the portal URL keeps a single slash before "/Docs/",
            // matching the link a document printer writes.
            return "<li><a href=\"" + TestFarm.PortalUrl.TrimEnd('/') + "/Docs/" + name + "\">" + name + "</a></li>";
        }

        private Term term(string name)
        {
            // Each Single() throws unless exactly one group, one term set and one matching term
            // exist, which holds only while the store has just what tagDocuments created.
            return new TaxonomySession(new SPSite(TestFarm.PortalUrl)).TermStores[0].Groups.Single().TermSets.Single().GetTerms(name, false).Single();
        }

        [Fact]
        public void DocumentDecoratedVariableShowsTheTaggedDocuments()
        {
            newApplication(false);
            tagDocuments();
            const string page = "_layouts/webpartpage.aspx?parts=SPARQLQueryWebPart";
            // link_to_doc makes the document list printer show, for each city URI, the documents
            // tagged with the term that carries that uri.
            string mappings = "[{\"variable\":\"c\",\"action\":\"link_to_doc\",\"value\":\"\"}]";
            setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> {
                { "message", Prefixes + "SELECT ?c ?label WHERE { GRAPH <" + graph + "> { ?c rdfs:label ?label } } ORDER BY ?label" },
                { "variableMapping", mappings }, { "qprinter", "documentlist" }, { "qprinteroptions", "IncludeSubterms=true" } });

            string html = PageHost.Get(page);
            Assert.Null(error(html));
            // IncludeSubterms adds Mitte's document under Berlin, since Mitte is a child of the
            // Berlin term; Paris has no children, so only its own document is listed.
            Assert.Contains("<ul class=\"grasp_qp_documents\">" + link("berlin.docx") + link("mitte.docx") + "</ul><span class=\"grasp_qp_documentlist_value\">Berlin</span>", result(html));
            Assert.Contains("<ul class=\"grasp_qp_documents\">" + link("paris.docx") + "</ul><span class=\"grasp_qp_documentlist_value\">Paris</span>", result(html));
            // The tool pane must keep the link_to_doc mapping unchanged.
            Assert.Equal(mappings, PageHost.Value(edit(page, "SPARQLQueryWebPart_0"), "grasp_sparql_variable_mapping_json"));
        }

        [Fact]
        public void SentValuePostedBackFillsTheConnectedPartsQuery()
        {
            newApplication(false);
            // The query string lists two parts and connects the first to the second, so part 0's
            // sent values can reach part 1.
            const string page = "_layouts/webpartpage.aspx?parts=SPARQLQueryWebPart,SPARQLQueryWebPart&connect=0>1";
            setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> {
                { "message", cities }, { "variableMapping", "[{\"variable\":\"c\",\"action\":\"send\",\"value\":\"city\"}]" } });
            setUp(page, "SPARQLQueryWebPart_1", new Dictionary<string, string> {
                { "message", Prefixes + "SELECT ?population WHERE { GRAPH <" + graph + "> { <{{$city}}> ex:population ?population } }" } });

            string html = PageHost.Get(page);
            Assert.Contains("data-grasp-variable=\"city\" data-grasp-value=\"http://ex.org/paris\"", html);
            // Before anything is sent, the receiving part's placeholder stays unfilled and its
            // error names it.
            Assert.Equal("Query needs to be parametrized: {{$city}}", error(html));

            // sparql_webpart.js answers a click on Paris so
            html = PageHost.PostBack(page, html, new Dictionary<string, string> {
                { "ctl00$PlaceHolderMain$SPARQLQueryWebPart_0$ctl00$sparql_webpart_send_data", "city;http://ex.org/paris" } });
            Assert.Null(error(html));
            // Paris' population shows up in the receiving part once the placeholder is filled.
            Assert.Contains("<td>2100000</td>", html);
            // the sending part still shows its result
            Assert.Contains("data-grasp-variable=\"city\" data-grasp-value=\"http://ex.org/berlin\"", html);
        }

        [Fact]
        public void TermPickedInTheTreeFillsTheQueryParameter()
        {
            newApplication(false);
            tagDocuments();
            const string page = "_layouts/webpartpage.aspx?parts=TermTreeView,SPARQLQueryWebPart&connect=0>1";
            setUp(page, "SPARQLQueryWebPart_1", new Dictionary<string, string> {
                { "message", Prefixes + "SELECT ?label ?population WHERE { GRAPH <" + graph + "> { <{{$TermNode.URI}}> rdfs:label ?label ; ex:population ?population } }" } });

            string html = PageHost.Get(page);
            // Posts the picked term's GUID under the tree's hidden field; Paris' uri property is
            // what fills {{$TermNode.URI}} in the query.
            html = PageHost.PostBack(page, html, new Dictionary<string, string> { { PageHost.Name(html, "grasp_term_tree_view_guid"), term("Paris").Id.ToString() } });

            Assert.Null(error(html));
            Assert.Contains("<td>Paris</td><td>2100000</td>", result(html));
        }

        [Fact]
        public void FilterValueFillsTheQueryParameter()
        {
            newApplication(false);
            const string page = "_layouts/webpartpage.aspx?parts=TextFilter,SPARQLQueryWebPart&connect=0>1";
            // The text filter's pane is opened and its name set to "city", so its value fills the
            // {{$city}} placeholder of the connected part.
            string html = edit(page, "TextFilter_0");
            PageHost.PostBack(page, html, new Dictionary<string, string> { { PageHost.Name(html, "$ToolPart1name"), "city" }, { "MSOTlPn_Button", "OK" } });
            setUp(page, "SPARQLQueryWebPart_1", new Dictionary<string, string> {
                { "message", Prefixes + "SELECT ?population WHERE { GRAPH <" + graph + "> { ?c rdfs:label \"{{$city}}\" ; ex:population ?population } }" } });

            html = PageHost.Get(page);
            // Typing Berlin into the filter and posting back runs the connected query with that
            // label.
            html = PageHost.PostBack(page, html, new Dictionary<string, string> { { PageHost.Name(html, "TextFilter_0$value"), "Berlin" } });

            Assert.Null(error(html));
            Assert.Contains("<td>3600000</td>", result(html));

            // a value with quotes stays one string of the query
            update(Prefixes + "INSERT DATA { GRAPH <" + graph + "> { ex:x rdfs:label \"Berlin \\\"Mitte\\\"\" ; ex:population 380000 } }");
            // The quoted value has to match that label as one literal, without breaking the query
            // string around it.
            html = PageHost.PostBack(page, html, new Dictionary<string, string> { { PageHost.Name(html, "TextFilter_0$value"), "Berlin \"Mitte\"" } });
            Assert.Null(error(html));
            Assert.Contains("<td>380000</td>", result(html));
        }

        [Fact]
        public void ResultIsServedFromMemcachedUntilThePartIsEdited()
        {
            GraspServiceApplication application = newApplication(true);
            const string page = "_layouts/webpartpage.aspx?parts=SPARQLQueryWebPart";
            string query = Prefixes + "SELECT ?label WHERE { GRAPH <" + graph + "> { ?c rdfs:label ?label } } ORDER BY ?label";
            setUp(page, "SPARQLQueryWebPart_0", new Dictionary<string, string> { { "message", query } });
            Assert.Contains("<td>Paris</td>", result(PageHost.Get(page)));
            // After the first render the SPARQL XML result is cached under the query text.
            Assert.NotNull(new MemcachedManager(application).getSparqlXMLQueryResult(query));

            update("INSERT DATA { GRAPH <" + graph + "> { <http://ex.org/rome> <http://www.w3.org/2000/01/rdf-schema#label> \"Rome\" } }");
            // Rome is now in the graph, but the page still shows the cached result, which does not
            // hold it.
            Assert.DoesNotContain("Rome", result(PageHost.Get(page)));

            // opening the tool pane drops the cached result
            edit(page, "SPARQLQueryWebPart_0");
            // Opening the pane is enough to remove the cache entry; the next GET queries the store
            // again and shows Rome.
            Assert.Null(new MemcachedManager(application).getSparqlXMLQueryResult(query));
            Assert.Contains("<td>Rome</td>", result(PageHost.Get(page)));
        }

        [Fact]
        public void DocumentListShowsTheDocumentsOfTheTermPickedInTheTree()
        {
            tagDocuments();
            const string page = "_layouts/webpartpage.aspx?parts=TermTreeView,DocumentList&connect=0>1";
            string html = PageHost.Get(page);
            html = PageHost.PostBack(page, html, new Dictionary<string, string> { { PageHost.Name(html, "grasp_term_tree_view_guid"), term("Berlin").Id.ToString() } });
            // Without sub-terms only the document tagged with Berlin itself is listed.
            Assert.Contains("<ul class=\"grasp_qp_documents\">" + link("berlin.docx") + "</ul>", html);

            // with the sub-terms (also when the options name them: no second IncludeSubterms)
            html = edit(page, "DocumentList_1");
            // The document list pane's prefix is taken from the includeSubterms field, in the same
            // way setUp takes it from endpointURL.
            string prefix = PageHost.Name(html, "$ToolPart2includeSubterms").Replace("includeSubterms", "");
            // Sub-terms are asked for twice, by the checkbox and by the options text; the page
            // must still list Mitte's document once and show no document list error.
            PageHost.PostBack(page, html, new Dictionary<string, string> {
                { prefix + "properties", Guid.Empty.ToString() }, { prefix + "treeviewVariable", "TermNode" },
                { prefix + "includeSubterms", "on" }, { prefix + "queryprinteroptions", "IncludeSubterms=true" }, { "MSOTlPn_Button", "OK" } });
            html = PageHost.Get(page);
            html = PageHost.PostBack(page, html, new Dictionary<string, string> { { PageHost.Name(html, "grasp_term_tree_view_guid"), term("Berlin").Id.ToString() } });
            Assert.Contains("<ul class=\"grasp_qp_documents\">" + link("berlin.docx") + link("mitte.docx") + "</ul>", html);
            Assert.DoesNotContain("grasp_documentlist_error", html);
        }
    }
}
