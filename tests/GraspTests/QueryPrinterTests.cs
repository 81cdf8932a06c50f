/*
 * Tests the query printers that turn SPARQL result sets into HTML tables, lists, Google chart and
 * map scripts, graph listings and document lists. Most tests share one two-row result set parsed
 * from SPARQL JSON. They also share Configured, which hides ?secret, shows ?label as Name and
 * makes ?term a send link, so each test can check that hidden values never appear, that mapped
 * names head the columns and that text is HTML-encoded. Chart and map tests read the script's
 * assignments back with scriptValue and compare them as JSON. The last tests cover option parsing
 * and the printer registry, whose methods are static.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Grasp.ServiceLibrary.QueryDecorators;
using Grasp.ServiceLibrary.QueryPrinters;
using Newtonsoft.Json.Linq;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using Xunit;

namespace GraspTests
{
    public class QueryPrinterTests
    {
        /// <summary>A result set from SPARQL JSON results.</summary>
        public static SparqlResultSet Results(string json)
        {
            // The parser fills the given set in place, which is why the new set is created first
            // and returned after Load.
            SparqlResultSet results = new SparqlResultSet();
            new SparqlJsonParser().Load(results, new StringReader(json));
            return results;
        }

        private static string binding(string type, string value)
        {
            // JObject serialization escapes the value, so text such as <b>A&B</b> or a URI with &
            // reaches the parser with its meaning unchanged.
            return new JObject { { "type", type }, { "value", value } }.ToString();
        }

        /// <summary>Two rows of ?label ?count ?term ?secret; the first label and term need encoding.</summary>
        private static readonly SparqlResultSet results = Results(@"{""head"": {""vars"": [""label"", ""count"", ""term"", ""secret""]}, ""results"": {""bindings"": [
            {""label"": " + binding("literal", "<b>A&B</b>") + @", ""count"": " + binding("literal", "3") + @",
             ""term"": " + binding("uri", "http://ex.org/a?x=1&y=2") + @", ""secret"": " + binding("literal", "hidden-1") + @"},
            {""label"": " + binding("literal", "Second") + @", ""count"": " + binding("literal", "4.5") + @",
             ""term"": " + binding("uri", "http://ex.org/b") + @", ""secret"": " + binding("literal", "hidden-2") + @"}]}}");

        /// <summary>
        /// Returns the same printer, so a test can configure it in the expression that creates it;
        /// the three settings are the ones every asserting test relies on.
        /// </summary>
        private static T Configured<T>(T printer) where T : GraspQueryPrinter
        {
            printer.VariablesToHide = new List<string> { "secret" };
            printer.VariableMappings = new Dictionary<string, string> { { "label", "Name" } };
            printer.VariablesToSend = new Dictionary<string, string> { { "term", "TermNode.URI" } };
            return printer;
        }

        /// <summary>
        /// The &amp; of the first row's term must be written &amp;amp; inside the attribute; the
        /// list test reuses this text with the second row's URI swapped in.
        /// </summary>
        private const string SentFirstTerm = "class=\"grasp_qp_send\" data-grasp-variable=\"TermNode.URI\" data-grasp-value=\"http://ex.org/a?x=1&amp;y=2\"";

        [Fact]
        public void TableShowsEveryRowUnderMappedNamesWithSendLinksAndEncodedValues()
        {
            string html = Configured(new GraspTablePrinter()).getHTML(results);

            // Three rows: one header row plus the two result rows.
            Assert.Equal(3, Regex.Matches(html, "<tr>").Count);
            // Visible columns keep the result's order, with ?label renamed and ?secret dropped.
            Assert.Contains("<th>Name</th><th>count</th><th>term</th></tr>", html);
            Assert.Contains("<td>&lt;b&gt;A&amp;B&lt;/b&gt;</td><td>3</td>", html);
            Assert.Contains("<td>Second</td><td>4.5</td>", html);
            Assert.Contains(SentFirstTerm + ">http://ex.org/a?x=1&amp;y=2</a>", html);
            Assert.DoesNotContain("hidden-", html);
            // No raw <b> anywhere proves the label was escaped rather than copied into the markup.
            Assert.DoesNotContain("<b>", html);
        }

        [Fact]
        public void TableShowsOnlyTheFirstRowsAskedFor()
        {
            // The second argument limits the rows printed, so only the header and the first result
            // row remain.
            string html = new GraspTablePrinter().getHTML(results, 1);

            Assert.Equal(2, Regex.Matches(html, "<tr>").Count);
            Assert.DoesNotContain("Second", html);
        }

        [Fact]
        public void ListShowsARowAnItemJoinedBySeparator()
        {
            GraspListPrinter printer = Configured(new GraspListPrinter());
            // Spaces around key and value are trimmed, so the items are joined by a bare "/", as
            // the asserts below show.
            printer.Options = "Separator = / ";

            string html = printer.getHTML(results);

            Assert.Equal(2, Regex.Matches(html, "<li>").Count);
            // In a list, a sent variable becomes a link with href="#" followed by the same send
            // attributes as in the table.
            Assert.Contains("<li>Second/4.5/<a href=\"#\" " + SentFirstTerm.Replace("a?x=1&amp;y=2", "b"), html);
            Assert.Contains("&lt;b&gt;A&amp;B&lt;/b&gt;/3/", html);
            Assert.DoesNotContain("hidden-", html);
        }

        private static string scriptValue(string html, string name)
        {
            // Captures the right side of "name = value" in the chart script, ending at the next ",
            // word = " or at ";\n"; the leading space or comma keeps e.g. "rows" from matching the
            // end of a longer name.
            return Regex.Match(html, "[ ,]" + name + " = (.*?)(, \\w+ = |;\n)").Groups[1].Value;
        }

        [Fact]
        public void ChartScriptCarriesTheRowsAndSendsTheSelectedRow()
        {
            GraspGooglePieChartPrinter printer = Configured(new GraspGooglePieChartPrinter());
            // The title holds a closing script tag and markup, to check it stays literal in the
            // JSON yet cannot end the script; the newline starts a second option whose JSON is
            // merged into the chart options.
            printer.Options = "Title=</script><b>\nOptions={\"is3D\": true}";

            string html = printer.getHTML(results, 300, 200);

            Assert.Equal(new[] { "ext:https://www.gstatic.com/charts/loader.js" }, printer.ScriptURIs);
            Assert.Contains("new google.visualization.PieChart(", html);
            Assert.Contains("style=\"width: 300px; height: 200px;\"", html);
            // Columns are the label (string) and count (number) only: ?term drives the send links
            // and ?secret is hidden.
            Assert.Equal(JArray.Parse("[{\"type\": \"string\", \"label\": \"Name\"}, {\"type\": \"number\", \"label\": \"count\"}]"),
                JArray.Parse(scriptValue(html, "columns")), JToken.EqualityComparer);
            // The count literal "3" becomes the number 3.0, and inside JSON the label stays
            // unescaped.
            Assert.Equal(JArray.Parse("[[\"<b>A&B</b>\", 3.0], [\"Second\", 4.5]]"), JArray.Parse(scriptValue(html, "rows")), JToken.EqualityComparer);
            Assert.Equal(JObject.Parse("{\"title\": \"</script><b>\", \"is3D\": true}"), JObject.Parse(scriptValue(html, "options")), JToken.EqualityComparer);
            string id = JToken.Parse(scriptValue(html, "id")).ToString();
            Assert.Contains("<a href=\"#\" class=\"grasp_qp_send\" id=\"" + id + "_send_1\" data-grasp-variable=\"TermNode.URI\" data-grasp-value=\"http://ex.org/b\">", html);
            // Only the script's own closing tag appears, so the title's copy was escaped.
            Assert.Equal(1, Regex.Matches(html, "</script>").Count);
            Assert.DoesNotContain("<b>", html);
            Assert.DoesNotContain("hidden-", html);
            Assert.Empty(printer.ErrorMessages);
        }

        [Fact]
        public void ChartReportsValuesThatAreNoNumbersAndBadOptions()
        {
            GraspGoogleColumnChartPrinter printer = new GraspGoogleColumnChartPrinter();
            printer.Options = "Label=?count\nValues=label\nOptions={not json";

            string html = printer.getHTML(results);

            // ?count, named with a leading "?", becomes the label as the strings "3" and "4.5",
            // while the non-numeric label values become null.
            Assert.Equal(JArray.Parse("[[\"3\", null], [\"4.5\", null]]"), JArray.Parse(scriptValue(html, "rows")), JToken.EqualityComparer);
            Assert.Contains("?label: '<b>A&B</b>' is not a number.", printer.ErrorMessages);
            Assert.Contains(printer.ErrorMessages, m => m.StartsWith("Option Options is not a JSON object"));
        }

        [Fact]
        public void MapPlacesMarkersByCoordinatesWithTheApiKey()
        {
            SparqlResultSet places = Results(@"{""head"": {""vars"": [""place"", ""lat"", ""long""]}, ""results"": {""bindings"": [
                {""place"": " + binding("literal", "Köln") + @", ""lat"": " + binding("literal", "50.94") + @", ""long"": " + binding("literal", "6.96") + @"}]}}");
            GraspGoogleMapsPrinter printer = new GraspGoogleMapsPrinter();
            // The key goes into the loader settings together with the "map" package.
            printer.Options = "MapsApiKey=KEY";

            string html = printer.getHTML(places);

            // A row is [lat, long, place], with the coordinates as numbers.
            Assert.Equal(JArray.Parse("[[50.94, 6.96, \"Köln\"]]"), JArray.Parse(scriptValue(html, "rows")), JToken.EqualityComparer);
            Assert.Equal(JObject.Parse("{\"mapsApiKey\": \"KEY\", \"packages\": [\"map\"]}"), JObject.Parse(scriptValue(html, "settings")), JToken.EqualityComparer);
            Assert.Contains("new google.visualization.Map(", html);
            Assert.Empty(printer.ErrorMessages);

            // Assigning Options replaces the earlier ones, so the key is gone: rows switch to
            // [address, "50.94"] and an error names the missing MapsApiKey.
            printer.Options = "Address=place";
            html = printer.getHTML(places);
            Assert.Equal(JArray.Parse("[[\"Köln\", \"50.94\"]]"), JArray.Parse(scriptValue(html, "rows")), JToken.EqualityComparer);
            Assert.Contains(printer.ErrorMessages, m => m.Contains("MapsApiKey"));
        }

        [Fact]
        public void GraphGroupsStatementsBySubjectAndPredicate()
        {
            Graph graph = new Graph();
            IUriNode a = graph.CreateUriNode(new System.Uri("http://ex.org/a"));
            IUriNode label = graph.CreateUriNode(new System.Uri("http://ex.org/label"));
            graph.Assert(a, label, graph.CreateLiteralNode("one"));
            graph.Assert(a, label, graph.CreateLiteralNode("<two>"));
            // Subject a has two labels and b has one, giving two subjects to group.
            graph.Assert(graph.CreateUriNode(new System.Uri("http://ex.org/b")), label, graph.CreateLiteralNode("three"));

            string html = new GraspGraphQueryPrinter().getHTML(Grasp.ServiceLibrary.Tools.GraspTools.convertGraphToSparqlResultSet(graph));

            Assert.Equal(2, Regex.Matches(html, "<dt>").Count);
            Assert.Contains("<dt><a href=\"http://ex.org/a\" target=\"_blank\">http://ex.org/a</a></dt><dd><table><tr><th>"
                + "<a href=\"http://ex.org/label\" target=\"_blank\">http://ex.org/label</a></th><td>", html);
            // The order of a's two labels is not fixed, so either order is accepted; values are
            // joined by <br/> and escaped.
            Assert.True(html.Contains("<td>one<br/>&lt;two&gt;</td>") || html.Contains("<td>&lt;two&gt;<br/>one</td>"), html);
        }

        /// <summary>
        /// Decorates only ?term, replacing it with a document list made by the printer under test;
        /// for the second row the title is "Doc " + "&lt;/b&gt;" wrapped in angle brackets from the
        /// path /b, which must come out escaped.
        /// </summary>
        private class TestDecorator : GraspQueryDecorator
        {
            private readonly GraspDocumentListPrinter printer;

            public TestDecorator(GraspDocumentListPrinter printer)
            {
                this.printer = printer;
            }

            public override bool decorates(string variable)
            {
                return variable == "term";
            }

            public override string decorate(string variable, INode value)
            {
                return printer.printDocuments(new[] { new GraspDocument("Doc <" + ((IUriNode)value).Uri.AbsolutePath + ">", "http://site/Docs/x.docx?a=1&b=2") });
            }
        }

        [Fact]
        public void DocumentListShowsTheDecoratorsDocumentsForDecoratedVariables()
        {
            GraspDocumentListPrinter printer = new GraspDocumentListPrinter();
            // Hiding count and secret leaves label and term, so each row shows the label beside
            // the decorator's documents.
            printer.VariablesToHide = new List<string> { "count", "secret" };
            printer.Decorator = new TestDecorator(printer);

            string html = printer.getHTML(results);

            Assert.Equal(2, Regex.Matches(html, "class=\"grasp_qp_documentlist_row\"").Count);
            Assert.Contains("<span class=\"grasp_qp_documentlist_value\">Second</span><ul class=\"grasp_qp_documents\">"
                + "<li><a href=\"http://site/Docs/x.docx?a=1&amp;b=2\">Doc &lt;/b&gt;</a></li></ul>", html);
            // The decorated term's own URI is not printed.
            Assert.DoesNotContain("http://ex.org/b", html);
        }

        [Fact]
        public void OptionsAreParsedALineAnOption()
        {
            GraspQueryPrinter printer = new GraspTablePrinter();
            // Keys ignore case, so termstore=Other overrides Termstore; blank and # lines are
            // skipped, a bare key reads "true", and only the first "=" splits, keeping "b=c"
            // inside the JSON value. That leaves three options.
            printer.Options = "Termstore = Managed Metadata Service\r\n\r\n# a comment\nIncludeSubterms\nOptions={\"a\": \"b=c\"}\ntermstore=Other";

            Assert.Equal(3, printer.CommandOptions.Count);
            Assert.Equal("Other", printer.CommandOptions["Termstore"]);
            Assert.Equal("true", printer.CommandOptions["IncludeSubterms"]);
            Assert.Equal("{\"a\": \"b=c\"}", printer.CommandOptions["options"]);

            // Null options leave no command options.
            printer.Options = null;
            Assert.Empty(printer.CommandOptions);
        }

        [Fact]
        public void RegistryHandsOutANewPrinterOfTheRegisteredType()
        {
            GraspQueryPrinter.addQueryPrinter(new GraspTablePrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleGeoChartPrinter());
            // Registering a second table printer does not add a second "table" entry (checked
            // below).
            GraspQueryPrinter.addQueryPrinter(new GraspTablePrinter());

            GraspQueryPrinter first = GraspQueryPrinter.getQueryPrinter("geochart");
            first.Options = "Region=x";
            // Each call hands out a new printer, so options set on the first do not reach the
            // second.
            GraspQueryPrinter second = GraspQueryPrinter.getQueryPrinter("geochart");

            Assert.IsType<GraspGoogleGeoChartPrinter>(second);
            Assert.NotSame(first, second);
            Assert.Empty(second.CommandOptions);
            // An empty id gives the table printer.
            Assert.IsType<GraspTablePrinter>(GraspQueryPrinter.getQueryPrinter(""));
            Assert.Equal(1, Regex.Matches(GraspQueryPrinter.foreachQueryPrinter(p => p.ID + ";"), "(^|;)table;").Count);
            Assert.Contains("geochart;", GraspQueryPrinter.foreachQueryPrinter(p => p.ID + ";"));
            // An unknown id throws rather than falling back to a default.
            Assert.Throws<System.ArgumentException>(() => GraspQueryPrinter.getQueryPrinter("no-such-printer"));
        }
    }
}
