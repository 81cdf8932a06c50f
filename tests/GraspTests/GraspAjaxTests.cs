/*
 * Calls GraspAjax's static page methods directly, as the page host would, against a farm into
 * which the sample SKOS file is imported as group G. The constructor points HttpContext.Current at
 * a request for the GraspAjax page on the portal. store holds the term store id that the calls
 * take as text. Reads are checked by parsing the returned JSON, and writes by the success marker
 * and by reading the links back. Several tests first delete terms through the store or apply an
 * edited file, then check that the stored link ids stay consistent.
 */
extern alias app;
using System;
using System.IO;
using System.Linq;
using System.Web;
using Grasp.ServiceLibrary.Data;
using app::GraspServiceApplication.Layouts.GraspServiceApplication;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GraspTests
{
    /// <summary>GraspAjax's page methods as the host calls them: in a request to the portal, on imported terms.</summary>
    public class GraspAjaxTests
    {
        /// <summary>
        /// Field initializers run for each test, so each test has a new farm and a newly imported
        /// group.
        /// </summary>
        private readonly SPSite site = TestFarm.NewFarm();
        private readonly string store;

        public GraspAjaxTests()
        {
            new SkosImporter("Managed Metadata Service", "G").importTaxonomy(site, SkosImporterTests.Sample, false);
            // The response writes into a StringWriter that nothing reads.
            HttpContext.Current = new HttpContext(new HttpRequest("", TestFarm.PortalUrl + "_layouts/GraspServiceApplication/GraspAjax.aspx", ""), new HttpResponse(new StringWriter()));
            store = termStore().Id.ToString();
        }

        /// <summary>
        /// Opens a new session on every call instead of keeping one.
        /// </summary>
        private TermStore termStore()
        {
            return new TaxonomySession(site).TermStores[0];
        }

        private string id(string label)
        {
            // Single throws when no term or more than one term in group G has the label, so labels
            // must be unique across G's term sets.
            return termStore().Groups["G"].TermSets.SelectMany(s => s.GetTerms(label, false)).Single().Id.ToString();
        }

        private static string[] names(string json)
        {
            // Names are sorted so the comparison does not depend on the order the method returns
            // them in.
            return JArray.Parse(json).Select(t => (string)t["name"]).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void TreeMethodsWalkFromTheStoreDownToTheTerms()
        {
            string empty = Guid.Empty.ToString();
            JObject root = JObject.Parse(GraspAjax.getTermTreeRoot(store, empty, empty, ""));
            Assert.Equal("G", (string)root["children"][0]["title"]);
            Assert.Equal(new[] { "Animals", "Plants" }, root["children"][0]["children"].Select(s => (string)s["title"]));

            // Animals is the first set under G, as asserted just above, and its id is used as the
            // chosen set from here on.
            string animals = (string)root["children"][0]["children"][0]["termSetGuid"];
            // Adds a group whose name sorts before G. With Animals chosen, the next answer must
            // still lead with Animal's branch.
            termStore().CreateGroup("A first group");
            termStore().CommitAll();
            JObject set = JObject.Parse(GraspAjax.getTermTreeRoot(store, empty, animals, ""));
            Assert.Equal(new[] { "Animal" }, set["children"][0]["children"].Select(t => (string)t["title"]));
            JObject roots = JObject.Parse(GraspAjax.getTermTreeChildren(store, animals, empty));
            Assert.Equal(new[] { "Animal" }, roots["children"].Select(t => (string)t["title"]));
            // Set roots are asked for by set id with no term, and a term's children by term id
            // with no set. Children are sorted before comparing.
            JObject children = JObject.Parse(GraspAjax.getTermTreeChildren(store, empty, id("Animal")));
            Assert.Equal(new[] { "Mammal", "Pet" }, children["children"].Select(t => (string)t["title"]).OrderBy(t => t));

            // The three flags are passed as strings. The answer must name Dog and both of its
            // parents.
            string path = GraspAjax.expandTermByPath(store, animals, id("Dog"), "false", "true", "true");
            Assert.Contains("\"Dog\"", path);
            Assert.Contains("\"Pet\"", path);
            Assert.Contains("\"Mammal\"", path);
        }

        [Fact]
        public void RelationReadsAnswerWithTheTermsLinks()
        {
            Assert.Equal(new[] { "Mammal", "Pet" }, names(GraspAjax.getParentTerms(store, id("Dog"))));
            Assert.Equal(new[] { "Cat" }, names(GraspAjax.getRelatedTerms(store, id("Dog"))));
            // Custom properties come back as key and value objects, and the uri property carries
            // the concept's address from the file.
            Assert.Contains(JArray.Parse(GraspAjax.getCustomProperties(store, id("Dog"))), p => (string)p["key"] == "uri" && (string)p["value"] == "http://example.org/dog");
            // The tooltip is looked up by the store's name, not its id.
            JObject tooltip = JObject.Parse(GraspAjax.getTermTooltip("Managed Metadata Service", id("Animal")));
            Assert.Equal("A living being.", (string)tooltip["description"]);
            Assert.Equal(new[] { "Beast" }, tooltip["synonyms"].Select(s => (string)s));
            Assert.Equal("Managed Metadata Service", (string)JArray.Parse(GraspAjax.getTermStores())[0]["name"]);
        }

        [Fact]
        public void WritesChangeTheLinksInTheFarm()
        {
            // Parents are passed as ids joined with semicolons.
            Assert.Contains("\"success\":\"success\"", GraspAjax.updateParentTerms(store, id("Cat"), id("Pet") + ";" + id("Mammal")));
            Assert.Equal(new[] { "Mammal", "Pet" }, names(GraspAjax.getParentTerms(store, id("Cat"))));
            Assert.Contains("\"success\":\"success\"", GraspAjax.updateRelatedTerms(store, id("Cat"), id("Pet")));
            Assert.Equal(new[] { "Pet" }, names(GraspAjax.getRelatedTerms(store, id("Cat"))));
            // Related links are written on both ends: making Pet related to Cat also makes Cat
            // related to Pet.
            Assert.Equal(new[] { "Cat" }, names(GraspAjax.getRelatedTerms(store, id("Pet"))));
            // An empty child list takes Dog away from Mammal, leaving Pet as Dog's only parent.
            Assert.Contains("\"success\":\"success\"", GraspAjax.updateChildTerms(store, id("Mammal"), ""));
            Assert.Equal(new[] { "Pet" }, names(GraspAjax.getParentTerms(store, id("Dog"))));
        }

        [Fact]
        public void WritesDropTheLinksOfTermsDeletedOutsideGrasp()
        {
            const string success = "\"success\":\"success\"";
            Assert.Contains(success, GraspAjax.updateParentTerms(store, id("Cat"), id("Pet") + ";" + id("Mammal")));
            // Single fails unless Dog stores exactly one extra parent id.
            string dog = id("Dog"), mammal = id("Mammal"), dogsExtraParent = TermTools.getParentGUIDs(termStore().GetTerm(new Guid(dog))).Single();
            // SharePoint's own term store manager deletes a term and leaves the ids that link to it
            termStore().GetTerm(new Guid(dog)).Delete();
            termStore().CommitAll();

            // These writes touch terms whose links still hold the deleted Dog's id, and each must
            // still report success.
            Assert.Contains(success, GraspAjax.updateChildTerms(store, dogsExtraParent, id("Cat")));
            Assert.Contains(success, GraspAjax.updateRelatedTerms(store, id("Cat"), ""));
            termStore().GetTerm(new Guid(mammal)).Delete();
            termStore().CommitAll();
            // Once Mammal is gone as well, setting Pet as Cat's parent must drop the ids of both
            // deleted terms.
            Assert.Contains(success, GraspAjax.updateParentTerms(store, id("Cat"), id("Pet")));
            Term cat = termStore().GetTerm(new Guid(id("Cat")));
            // Cat's extra parent ids, its related ids and its real parent's child ids must all end
            // empty.
            Assert.Empty(TermTools.getParentGUIDs(cat).Concat(TermTools.getRelatedGUIDs(cat)).Concat(TermTools.getChildGUIDs(cat.Parent)));
        }

        [Fact]
        public void ExpandTermByPathShowsTheTermUnderEachOfItsParents()
        {
            // With no set chosen, the path has Animal as its single root, and Dog appears under
            // each of its two parents.
            JObject path = JObject.Parse(GraspAjax.expandTermByPath(store, Guid.Empty.ToString(), id("Dog"), "false", "false", "false"));
            JToken animal = Assert.Single(path["children"]);
            Assert.Equal(new[] { "Mammal", "Pet" }, animal["children"].Select(n => (string)n["title"]));
            Assert.All(animal["children"], parent => Assert.Contains(parent["children"], n => (string)n["title"] == "Dog"));
        }

        [Fact]
        public void DeleteTermDeletesTheTermWithItsSubtreeAndItsLinks()
        {
            // Cat, whose real parent was Pet, goes with it. Dog stays because Mammal still holds
            // it.
            Assert.Contains("\"success\":\"success\"", GraspAjax.deleteTerm(store, id("Pet")));
            Assert.Equal(new[] { "Animal", "Dog", "Mammal" }, termStore().Groups["G"].TermSets["Animals"].GetAllTerms().Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Mammal" }, names(GraspAjax.getParentTerms(store, id("Dog"))));
            // Dog was related to the deleted Cat, so its related list comes back empty.
            Assert.Empty(names(GraspAjax.getRelatedTerms(store, id("Dog"))));
            // A later write on Dog must still succeed once the stale ids are gone.
            Assert.Contains("\"success\":\"success\"", GraspAjax.updateRelatedTerms(store, id("Dog"), id("Animal")));
        }

        [Fact]
        public void MultipleRootNodesListEachTermOnce()
        {
            // Called with a term id alone. Pet's subtree is one entry that lists Pet and then Dog,
            // each only once.
            JToken subtree = Assert.Single(JArray.Parse(GraspAjax.getMultipleRootNodes(id("Pet"))));
            Assert.Equal(new[] { "Pet", "Dog" }, subtree["terms"].Select(t => (string)t["label"]));
        }

        [Fact]
        public void AnUpdateThatMovesAndDeletesTermsLeavesTheLinksOfTheFile()
        {
            string changed = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ttl");
            // Three text edits to the sample: Dog keeps only Pet as broader, Dog loses its related
            // link, and Cat's concept is removed.
            File.WriteAllText(changed, File.ReadAllText(SkosImporterTests.Sample)
                .Replace("skos:broader ex:pet, ex:mammal", "skos:broader ex:pet").Replace(" ; skos:related ex:cat", "")
                .Replace("ex:cat a skos:Concept ; skos:inScheme ex:animals ; skos:broader ex:pet ; skos:prefLabel \"Cat\"@en .", ""));
            new SkosImporter("Managed Metadata Service", "G").updateTaxonomy(site, changed, false, true, true, false, false);

            Assert.Equal(new[] { "Pet" }, names(GraspAjax.getParentTerms(store, id("Dog"))));
            // Dog's related ids must be gone from the term itself, not only from what the page
            // method returns.
            Assert.Empty(TermTools.getRelatedGUIDs(termStore().GetTerm(new Guid(id("Dog")))));
            // A write after the update must succeed on the tidied links.
            Assert.Contains("\"success\":\"success\"", GraspAjax.updateRelatedTerms(store, id("Dog"), id("Mammal")));
        }

        [Fact]
        public void AnUpdateThatChangesARelatedTermLeavesTheRelatedTermsOfTheFile()
        {
            string changed = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ttl");
            // Only the related target changes, from Cat to Mammal.
            File.WriteAllText(changed, File.ReadAllText(SkosImporterTests.Sample).Replace("skos:related ex:cat", "skos:related ex:mammal"));
            new SkosImporter("Managed Metadata Service", "G").updateTaxonomy(site, changed, false, true, true, false, false);

            Assert.Equal(new[] { "Mammal" }, names(GraspAjax.getRelatedTerms(store, id("Dog"))));
            // Cat loses its back link to Dog, so the update changes related links on both ends.
            Assert.Empty(names(GraspAjax.getRelatedTerms(store, id("Cat"))));
        }

        [Fact]
        public void SearchAnswersWithTheTermStoreDatabasesError()
        {
            string empty = Guid.Empty.ToString();
            // The search surfaces the term store database's failure as an exception of any type.
            Assert.ThrowsAny<Exception>(() => GraspAjax.searchTermTree(store, empty, empty, "", "Dog"));
            // a search for nothing finds nothing, without asking the database
            Assert.Empty(Grasp.ServiceLibrary.Tools.GraspTermStore.GetTerms(termStore(), " ", 1033, false));
        }
    }
}
