/*
 * Imports, updates and exports SKOS taxonomies through SkosImporter and SkosExporter, using a
 * fresh farm per test, and checks the resulting term store. Terms are found by the "uri" custom
 * property the import stores, so concept names from sample.ttl such as "dog" map to terms whatever
 * their display names. Server parents are checked through Term.Parent, while extra parents,
 * children and related links are checked through TermTools.
 */
using System;
using System.IO;
using System.Linq;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    public class SkosImporterTests
    {
        /// <summary>
        /// Also used by the term store manager tests.
        /// </summary>
        public static readonly string Sample = Path.Combine(Path.GetDirectoryName(typeof(SkosImporterTests).Assembly.Location), "Data", "sample.ttl");

        private readonly SPSite site = TestFarm.NewFarm();

        private TermStore store()
        {
            // Only the first term store is searched.
            return new TaxonomySession(site).TermStores[0];
        }

        private Term term(string uri)
        {
            // Searches every term set of every group and returns null when no term carries that
            // URI; the update test relies on this to see deleted terms.
            return store().Groups.SelectMany(g => g.TermSets).SelectMany(s => s.GetAllTerms())
                .FirstOrDefault(t => t.CustomProperties.ContainsKey("uri") && t.CustomProperties["uri"] == "http://example.org/" + uri);
        }

        [Fact]
        public void SchemesBecomeTermSetsAndConceptsTermsWithLabelsParentsAndRelations()
        {
            SkosImporter importer = new SkosImporter("Managed Metadata Service", "G");
            importer.importTaxonomy(site, Sample, false);

            Assert.Empty(importer.ErrorMessages);
            Group group = store().Groups["G"];
            // Each scheme becomes a term set named after its label, in this order.
            Assert.Equal(new[] { "Animals", "Plants" }, group.TermSets.Select(s => s.Name));
            Term animal = term("animal");
            Assert.Equal("Animal", animal.Name);
            // 1031 is the German locale id and 1033 the English one. The alternative label is the
            // one that is not default for its language.
            Assert.Equal("Tier", animal.Labels.Single(l => l.Language == 1031).Value);
            Assert.Equal("Beast", animal.Labels.Single(l => !l.IsDefaultForLanguage).Value);
            Assert.Equal("A living being.", animal.GetDescription(1033));
            Term dog = term("dog");
            // Dog has two broader concepts: mammal becomes the server parent, and pet is kept as
            // an extra parent, linked on both sides.
            Assert.Same(term("mammal"), dog.Parent);
            Assert.Equal(new[] { term("pet").Id.ToString() }, TermTools.getParentGUIDs(dog));
            Assert.Equal(new[] { dog.Id.ToString() }, TermTools.getChildGUIDs(term("pet")));
            Assert.Equal(new[] { term("cat").Id.ToString() }, TermTools.getRelatedGUIDs(dog));
            Assert.Equal(new[] { dog.Id.ToString() }, TermTools.getRelatedGUIDs(term("cat")));
        }

        [Fact]
        public void WithoutGroupNameANewGroupIsNamedAfterTheOntology()
        {
            new SkosImporter("Managed Metadata Service", "").importTaxonomy(site, Sample, false);
            new SkosImporter("Managed Metadata Service", "").importTaxonomy(site, Sample, false);

            // With no group name, the group is named after the ontology; a second import makes a
            // new group with the suffix " (2)".
            Assert.Equal(new[] { "Animals", "Animals (2)" }, store().Groups.Select(g => g.Name));
            // An unknown term store name is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new SkosImporter("No such store", "G").importTaxonomy(site, Sample, false));
        }

        [Fact]
        public void EachUpdateOptionChangesWhatItNamesAndNothingElse()
        {
            string changed = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ttl");
            // The changed copy moves cat from pet to mammal and removes dog's broader links. It
            // also drops tree and Animal's alternative label "Beast", and adds a concept cup whose
            // label contains "&".
            File.WriteAllText(changed, File.ReadAllText(Sample)
                .Replace("skos:broader ex:pet ; skos:prefLabel \"Cat\"", "skos:broader ex:mammal ; skos:prefLabel \"Cat\"")
                .Replace("skos:broader ex:pet, ex:mammal ; ", "")
                .Replace("ex:tree a skos:Concept ; skos:inScheme ex:plants ; skos:prefLabel \"Tree\"@en .", "")
                .Replace(" skos:altLabel \"Beast\"@en ;", "")
                + "ex:cup a skos:Concept ; skos:inScheme ex:animals ; skos:prefLabel \"Cats & Dogs\"@en .\n");

            // Option -1 turns every update flag off as a baseline, and options 0 to 4 each turn on
            // exactly one flag.
            for (int option = -1; option < 5; option++)
            {
                // Each pass gets its own farm file, so one pass's changes do not carry into the
                // next.
                Environment.SetEnvironmentVariable("GRASP_FARM_FILE", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json"));
                new SkosImporter("Managed Metadata Service", "G").importTaxonomy(site, Sample, false);
                // A term made by hand, not from the file, to see which option deletes it.
                term("animal").TermSet.CreateTerm("Manual", 1033);
                SkosImporter importer = new SkosImporter("Managed Metadata Service", "G");
                importer.updateTaxonomy(site, changed, option == 0, option == 1, option == 2, option == 3, option == 4);

                // seen[i] holds when the change of flag i is visible. Flag 0 adds cup, whose "&"
                // turns into a full-width ampersand in the name. Flag 1 moves parents, 2 deletes
                // tree, 3 deletes the manual term, and 4 drops "Beast".
                bool[] seen =
                {
                    term("cup") != null && term("cup").Name == "Cats ＆ Dogs",
                    term("cat").Parent == term("mammal") && term("dog").IsRoot && !TermTools.getParentGUIDs(term("dog")).Any() && !TermTools.getChildGUIDs(term("pet")).Any(),
                    term("tree") == null,
                    !term("animal").TermSet.Terms.Any(t => t.Name == "Manual"),
                    !term("animal").Labels.Any(l => l.Value == "Beast"),
                };
                // Only the enabled change may show: for option -1 all five must be false, and for
                // option 2 only seen[2] is true.
                Assert.Equal(Enumerable.Range(0, 5).Select(i => i == option), seen);
                // Whenever option 0 is off, the importer leaves an error message naming "Cats &
                // Dogs".
                Assert.Equal(option != 0, importer.ErrorMessages.Any(m => m.Contains("Cats & Dogs")));
            }
        }

        [Fact]
        public void ExportInEachFormatIsReadBackByTheImport()
        {
            new SkosImporter("Managed Metadata Service", "G").importTaxonomy(site, Sample, false);
            // Puppy has no uri property, so the export must mint one from the prefix and the term
            // id, as checked below.
            Term manual = term("dog").CreateTerm("Puppy", 1033);

            foreach (SkosExporter.FORMAT format in Enum.GetValues(typeof(SkosExporter.FORMAT)))
            {
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + SkosExporter.suffixForFormat[format]);
                using (Stream output = File.Create(file))
                {
                    SkosExporter exporter = new SkosExporter(store().Groups["G"]);
                    // The prefix for URIs the exporter makes up.
                    exporter._prefix = "http://example.org/exported/";
                    exporter.exportTaxonomyAsSKOS(output, format, true, true, true, true, true);
                }
                // One new group per format, so the re-imports do not collide.
                string group = "H" + format;
                new SkosImporter("Managed Metadata Service", group).importTaxonomy(site, file, false);

                TermSet[] sets = store().Groups[group].TermSets.ToArray();
                Assert.Equal(new[] { "Animals", "Plants" }, sets.Select(s => s.Name));
                // Dog is looked up by name in the first term set, Animals.
                Term dog = sets[0].GetTerms("Dog", false).Single();
                Assert.Equal("Mammal", dog.Parent.Name);
                Assert.Equal("Hund", dog.Labels.Single(l => l.Language == 1031).Value);
                Assert.Equal("Pet", store().GetTerm(new Guid(TermTools.getParentGUIDs(dog).Single())).Name);
                Assert.Equal("Cat", store().GetTerm(new Guid(TermTools.getRelatedGUIDs(dog).Single())).Name);
                Assert.Equal("http://example.org/exported/" + manual.Id, dog.Terms.Single().CustomProperties["uri"]);
                Assert.Equal("Beast", sets[0].GetTerms("Animal", false).Single().Labels.Single(l => !l.IsDefaultForLanguage).Value);
            }
        }
    }
}
