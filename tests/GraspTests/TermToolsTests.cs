/*
 * Checks TermTools, which keeps extra parents, children, related links and tagging rules of terms
 * in custom properties, beside the term store's own single parent. Each test gets a new term set
 * with roots A, B and C and a term A1 under A. xUnit builds a new instance, and so runs this
 * constructor, for every test.
 */
using System.Linq;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    public class TermToolsTests
    {
        private readonly TermSet set = TestFarm.NewTermSet();
        private readonly Term a, b, c, a1;

        public TermToolsTests()
        {
            a = set.CreateTerm("A", 1033);
            b = set.CreateTerm("B", 1033);
            c = set.CreateTerm("C", 1033);
            a1 = a.CreateTerm("A1", 1033);
        }

        [Fact]
        public void ExtraParentIsKeptOnBothSidesAndServerParentIsNotRepeated()
        {
            // Parents can be added by id string or by term. Adding A, already A1's server parent,
            // must not add a duplicate.
            TermTools.addParentGUID(a1, b.Id.ToString());
            TermTools.addParentGUID(a1, a);

            Assert.Same(a, a1.Parent);
            Assert.Equal(new[] { b.Id.ToString() }, TermTools.getParentGUIDs(a1));
            // The link is written on both sides: B lists A1 as an extra child.
            Assert.Equal(new[] { a1.Id.ToString() }, TermTools.getChildGUIDs(b));
            Assert.False(TermTools.hasAdditionalChilds(a));

            // Removing A1 from B's child list also removes B from A1's extra parents.
            TermTools.removeChildGUID(b, a1.Id.ToString());
            Assert.False(TermTools.hasAdditionalParents(a1));
            Assert.False(TermTools.hasAdditionalChilds(b));
        }

        [Fact]
        public void RootTermIsMovedUnderItsFirstParent()
        {
            // A root term has no server parent, so its first parent becomes the server parent
            // instead of an extra one.
            TermTools.addParentGUID(c, a);

            Assert.Same(a, c.Parent);
            Assert.Contains(c, a.Terms);
            Assert.False(TermTools.hasAdditionalParents(c));
        }

        [Fact]
        public void RemovingTheServerParentPromotesTheFirstExtraParent()
        {
            TermTools.addParentGUID(a1, b);
            TermTools.addParentGUID(a1, c);

            // Removing the server parent moves A1 under B, the first extra parent, and drops B
            // from the extra lists on both sides; C stays an extra parent.
            TermTools.removeParentGUID(a1, a);

            Assert.Same(b, a1.Parent);
            Assert.Equal(new[] { c.Id.ToString() }, TermTools.getParentGUIDs(a1));
            Assert.False(TermTools.containsChildGUID(b, a1.Id.ToString()));
            Assert.True(TermTools.containsChildGUID(c, a1.Id.ToString()));

            TermTools.removeParentGUID(a1, b);
            TermTools.removeParentGUID(a1, c);
            // With every parent gone, the term is back at the root.
            Assert.True(a1.IsRoot);
            // a root term has no server parent to compare
            TermTools.removeParentGUID(a1, b);
        }

        [Fact]
        public void ValuesSpreadOverNumberedKeysAndCloseTheGapWhenRemoved()
        {
            Term[] parents = Enumerable.Range(0, 7).Select(i => set.CreateTerm("P" + i, 1033)).ToArray();
            foreach (Term p in parents) TermTools.addParentGUID(a1, p);

            // Seven parents spread over numbered keys, and "parent1" is one of them.
            Assert.True(a1.CustomProperties.ContainsKey("parent1"));
            Assert.Equal(parents.Select(p => p.Id.ToString()), TermTools.getParentGUIDs(a1));

            TermTools.removeParentGUID(a1, parents[0]);

            Assert.False(a1.CustomProperties.ContainsKey("parent1"));
            // Compared sorted, so only which ids remain is checked, not their order.
            Assert.Equal(parents.Skip(1).Select(p => p.Id.ToString()).OrderBy(s => s),
                TermTools.getParentGUIDs(a1).OrderBy(s => s));
        }

        [Fact]
        public void RelatedLinksAreSymmetric()
        {
            TermTools.addRelatedGUID(a, b.Id.ToString());

            Assert.True(TermTools.containsRelatedGUID(a, b.Id.ToString()));
            Assert.True(TermTools.containsRelatedGUID(b, a.Id.ToString()));

            // Removing the link from B's side clears it on A too.
            TermTools.removeRelatedGUID(b, a);
            Assert.False(TermTools.hasRelatedTerms(a));
            Assert.False(TermTools.hasRelatedTerms(b));
        }

        [Fact]
        public void TaggingRuleIsSetAndRemoved()
        {
            TermTools.setTaggingRule(a, "rule");
            Assert.Equal("rule", TermTools.getTaggingRule(a));

            TermTools.removeTaggingRule(a);
            Assert.False(TermTools.hasTaggingRule(a));
            // A removed rule reads back as null.
            Assert.Null(TermTools.getTaggingRule(a));
        }
    }
}
