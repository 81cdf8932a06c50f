/*
 * Runs the Grasp cmdlets through Shell.Run against a new farm for each test, then checks the term
 * store groups they leave behind. Arguments are passed both by name and by position (file, term
 * store, group). Each test checks the exit code, and sometimes the output. It then reads the
 * groups back through groups().
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    public class CmdletTests
    {
        private readonly SPSite site = TestFarm.NewFarm();

        private GroupCollection groups()
        {
            return new TaxonomySession(site).TermStores["Managed Metadata Service"].Groups;
        }

        [Fact]
        public void ImportOntologyFileFillsTheNamedOrANewGroup()
        {
            string output;
            Assert.Equal(0, Shell.Run(out output, "Push-GraspImportOntologyFileIntoTermStore", "-File", "sample.ttl", "-TermStore", "Managed Metadata Service", "-Group", "G"));
            Assert.EndsWith("done.", output.Trim());
            // Without a group, the import makes one whose name starts with "New Group-". It is the
            // second of the three groups counted below.
            Assert.Equal(0, Shell.Run(out output, "Push-GraspImportOntologyFileIntoTermStore", "sample.ttl", "Managed Metadata Service"));

            // The -Feature form resolves its path under TEMPLATE/FEATURES of the folder named by
            // GRASP_SETUP_PATH, so a temporary folder is laid out that way with a copy of the
            // sample.
            string setup = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(setup, "TEMPLATE/FEATURES/X"));
            File.Copy(Path.Combine(Shell.DataFolder, "sample.ttl"), Path.Combine(setup, "TEMPLATE/FEATURES/X/onto.ttl"));
            Environment.SetEnvironmentVariable("GRASP_SETUP_PATH", setup);
            Assert.Equal(0, Shell.Run(out output, "Push-GraspImportOntologyFileIntoTermStore", "-File", "X\\onto.ttl", "-TermStore", "Managed Metadata Service", "-Group", "F", "-Feature"));

            // The groups are G, the new group and F. All three imports read the same sample, so
            // each group must hold the same term sets and terms.
            Assert.Equal(3, groups().Count);
            Assert.StartsWith("New Group-", groups()[1].Name);
            foreach (Group group in groups())
            {
                Assert.Equal(new[] { "Animals", "Plants" }, group.TermSets.Select(s => s.Name));
                Term dog = group.TermSets["Animals"].GetTerms("Dog", false).Single();
                Assert.Equal("http://example.org/dog", dog.CustomProperties["uri"]);
                Assert.Equal("Mammal", dog.Parent.Name);
                // Besides its parent term, Dog carries numbered parent and related custom
                // properties.
                Assert.True(dog.CustomProperties.ContainsKey("parent0") && dog.CustomProperties.ContainsKey("related0"));
            }
        }

        [Fact]
        public void ImportTBXFileFillsTheGroup()
        {
            string output;
            Assert.Equal(0, Shell.Run(out output, "Push-GraspImportTBXFileIntoTermStore", "-File", "sample.tbx", "-TermStore", "Managed Metadata Service", "-Group", "T"));

            // The TBX import puts a single term set, named after the file, into the group.
            TermSet set = groups()["T"].TermSets.Single();
            Assert.Equal("sample.tbx", set.Name);
            Assert.Equal("vehicle", set.GetTerms("car", false).Single().Parent.Name);
        }

        [Fact]
        public void ClaML2SKOSWritesASKOSFileThatTheImportReads()
        {
            string output;
            Assert.Equal(0, Shell.Run(out output, "Push-GraspClaML2SKOS", "sample.claml"));
            // The conversion's output is read back as sample.rdf, with the group passed by
            // position.
            Assert.Equal(0, Shell.Run(out output, "Push-GraspImportOntologyFileIntoTermStore", "sample.rdf", "Managed Metadata Service", "C"));

            TermSet set = groups()["C"].TermSets.Single();
            Assert.Equal("Zoo classification", set.Name);
            Term animals = set.Terms.Single();
            Assert.Equal("Tiere", animals.Labels.Single(l => l.Language == 1031).Value);
            Assert.Equal(new[] { "Cats", "Dogs" }, animals.Terms.Select(t => t.Name).OrderBy(n => n));
            Assert.Equal("Hunde", animals.Terms["Dogs"].Labels.Single(l => l.Language == 1031).Value);

            // A missing input file gives exit code 1, and the last output line begins with the
            // cmdlet's name.
            Assert.Equal(1, Shell.Run(out output, "Push-GraspClaML2SKOS", "missing.claml"));
            Assert.StartsWith("Push-GraspClaML2SKOS : ", output.Trim().Split('\n').Last());
        }
    }
}
