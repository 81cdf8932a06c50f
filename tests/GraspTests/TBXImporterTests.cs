/*
 * Imports sample.tbx with TBXImporter into a group of a fresh farm. It checks that entries become
 * terms with a parent, a German label, a synonym and a related link.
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
    public class TBXImporterTests
    {
        [Fact]
        public void TermEntriesBecomeTermsOfATermSetNamedAfterTheFile()
        {
            SPSite site = TestFarm.NewFarm();
            string file = Path.Combine(Path.GetDirectoryName(typeof(TBXImporterTests).Assembly.Location), "Data", "sample.tbx");
            // The file must be recognized as TBX before import.
            Assert.True(TBXImporter.isTBXformat(file));

            TBXImporter importer = new TBXImporter("Managed Metadata Service", "Glossary");
            importer.importTaxonomy(site, file, false);

            Assert.Empty(importer.ErrorMessages);
            TermSet set = new TaxonomySession(site).TermStores[0].Groups["Glossary"].TermSets.Single();
            // The term set takes the file name, extension included.
            Assert.Equal("sample.tbx", set.Name);
            Term car = set.GetTerms("car", false).Single();
            Assert.Equal("vehicle", car.Parent.Name);
            Assert.Equal("Auto", car.Labels.Single(l => l.Language == 1031).Value);
            // The synonym is the label that is not default for its language.
            Assert.Equal("automobile", car.Labels.Single(l => !l.IsDefaultForLanguage).Value);
            // Related links are stored as term ids and resolved back through the term store.
            Assert.Equal("road", set.TermStore.GetTerm(new Guid(TermTools.getRelatedGUIDs(car).Single())).Name);
        }
    }
}
