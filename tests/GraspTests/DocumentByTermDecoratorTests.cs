/*
 * Tests the decorator that turns each SPARQL result value into links to the documents tagged with
 * the matching term. The constructor builds a fresh farm with terms, one extra parent link and a
 * library whose items are tagged through tag. documents feeds a one-row result set with the single
 * variable X through a GraspDocumentListPrinter whose decorator maps X to a field id. links builds
 * the list markup the printer must contain. As the tests check, an empty field id matches both
 * taxonomy fields, the options string turns on subterms or names a term store, and misses end up
 * in the printer's ErrorMessages.
 */
using System;
using System.Collections.Generic;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.QueryDecorators;
using Grasp.ServiceLibrary.QueryPrinters;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using VDS.RDF.Query;
using Xunit;

namespace GraspTests
{
    /// <summary>
    /// xUnit builds the class again for each test, so every test gets its own farm and library.
    /// </summary>
    public class DocumentByTermDecoratorTests
    {
        private readonly Term a, a1, b, c;
        private readonly TaxonomyField topic, other;

        /// <summary>
        /// Terms A (uri http://ex.org/a) with child A1, Q with child B (extra parent A), C; a library
        /// with the fields Topic and Other: a.docx (Topic A), a1.docx (Topic A1 and C), b.docx
        /// (Topic B), c.docx (Topic C), other.docx (Other A).
        /// </summary>
        public DocumentByTermDecoratorTests()
        {
            SPSite site = TestFarm.NewFarm();
            TermSet set = new TaxonomySession(site).TermStores[0].CreateGroup("G").CreateTermSet("S");
            a = set.CreateTerm("A", 1033);
            a.SetCustomProperty("uri", "http://ex.org/a");
            a1 = a.CreateTerm("A1", 1033);
            b = set.CreateTerm("Q", 1033).CreateTerm("B", 1033);
            // B's real parent is Q, and A is added only as an extra parent. Subterm expansion from
            // A must therefore follow that link to reach b.docx.
            TermTools.addParentGUID(b, a);
            c = set.CreateTerm("C", 1033);

            SPWeb web = site.RootWeb;
            SPList library = web.Lists[web.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
            topic = new TaxonomyField(library.Fields, "TaxonomyFieldType", "Topic");
            other = new TaxonomyField(library.Fields, "TaxonomyFieldType", "Other");
            library.Fields.Add(topic);
            library.Fields.Add(other);
            tag(library, "a.docx", "Topic", a);
            tag(library, "a1.docx", "Topic", a1, c);
            tag(library, "b.docx", "Topic", b);
            tag(library, "c.docx", "Topic", c);
            // other.docx carries A in the Other field, so it matches only when no field is named.
            tag(library, "other.docx", "Other", a);
        }

        private static void tag(SPList library, string name, string field, params Term[] terms)
        {
            // Files.Add with overwrite set to true replaces any file of the same name, and the
            // one-byte body just gives the file some content.
            SPListItem item = library.RootFolder.Files.Add(name, new byte[] { 1 }, true).Item;
            TaxonomyFieldValueCollection values = new TaxonomyFieldValueCollection(library.Fields[field]);
            foreach (Term term in terms)
            {
                values.Add(new TaxonomyFieldValue(library.Fields[field]) { Label = term.Name, TermGuid = term.Id.ToString() });
            }
            // One term is stored as a single TaxonomyFieldValue and several as the collection. The
            // cast to object lets the conditional choose between the two types.
            item[field] = terms.Length == 1 ? (object)values[0] : values;
            item.Update();
        }

        private static string documents(string term, string type, Guid field, string options, GraspDocumentListPrinter printer)
        {
            // Builds a SPARQL JSON result with X bound once. The tests pass a uri property or a
            // urn:uuid form as type uri, and a bare term id as type literal.
            SparqlResultSet results = QueryPrinterTests.Results("{\"head\": {\"vars\": [\"X\"]}, \"results\": {\"bindings\": [{\"X\": {\"type\": \"" + type + "\", \"value\": \"" + term + "\"}}]}}");
            printer.Options = options;
            // The decorator maps X to the field's id as text and is handed the printer it
            // decorates.
            printer.Decorator = new GraspDocumentByTermDecorator(new Dictionary<string, string> { { "X", field.ToString() } }, printer);
            return printer.getHTML(results);
        }

        private static string links(params string[] names)
        {
            string html = "<ul class=\"grasp_qp_documents\">";
            foreach (string name in names)
            {
                // Each link is the portal root without its trailing slash, then the library path
                // and the file name. The names come in the given order, which must match the
                // printer's order.
                html += "<li><a href=\"" + TestFarm.PortalUrl.TrimEnd('/') + "/Docs/" + name + "\">" + name + "</a></li>";
            }
            return html + "</ul>";
        }

        [Fact]
        public void FindsTheDocumentsTaggedWithTheTermInTheField()
        {
            // With an empty field id, both Topic and Other match A. With Topic's id only a.docx
            // matches. C given as a literal id finds a1.docx, which carries two terms, and c.docx.
            Assert.Contains(links("a.docx", "other.docx"), documents("http://ex.org/a", "uri", Guid.Empty, "", new GraspDocumentListPrinter()));
            Assert.Contains(links("a.docx"), documents("http://ex.org/a", "uri", topic.Id, "", new GraspDocumentListPrinter()));
            Assert.Contains(links("a1.docx", "c.docx"), documents(c.Id.ToString(), "literal", Guid.Empty, "", new GraspDocumentListPrinter()));
        }

        [Fact]
        public void IncludesTheDocumentsOfChildrenAndExtraChildrenWhenAsked()
        {
            // IncludeSubterms adds a1.docx through the real child and b.docx through the extra
            // parent link, but not c.docx.
            Assert.Contains(links("a.docx", "a1.docx", "b.docx"), documents("http://ex.org/a", "uri", topic.Id, "IncludeSubterms", new GraspDocumentListPrinter()));
            // Expanding from B adds nothing, since B has no children.
            Assert.Contains(links("b.docx"), documents("urn:uuid:" + b.Id, "uri", topic.Id, "IncludeSubterms", new GraspDocumentListPrinter()));
        }

        [Fact]
        public void ReportsATermOrTermStoreThatIsNotThere()
        {
            GraspDocumentListPrinter printer = new GraspDocumentListPrinter();
            // An unknown URI still renders the empty-result text and records a message that quotes
            // the value.
            Assert.Contains("No documents found.", documents("http://ex.org/none", "uri", Guid.Empty, "", printer));
            Assert.Contains("No term has the URI or id 'http://ex.org/none'.", printer.ErrorMessages);

            printer = new GraspDocumentListPrinter();
            // A Termstore option naming a missing store yields no documents and its own error
            // message.
            Assert.DoesNotContain("a.docx", documents("http://ex.org/a", "uri", Guid.Empty, "Termstore=Elsewhere", printer));
            Assert.Contains("There is no term store 'Elsewhere'.", printer.ErrorMessages);
        }
    }
}
