/*
 * Tests TreeNodeTools against small term hierarchies, each in a new term set from
 * TestFarm.NewTermSet. createParentsUpToRoot is tested with two opposite flag combinations: one
 * wraps the path in group and term set nodes and is checked as serialized JSON, and the other
 * returns root terms with siblings and is checked through the node objects. createSearchTree is
 * checked to place a hit with two parents under both, whichever order its rows come in.
 */
using System.Collections.Generic;
using System.Linq;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Data.Dynatree;
using Microsoft.SharePoint.Taxonomy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GraspTests
{
    public class TreeNodeToolsTests
    {
        [Fact]
        public void PathsUpToEveryParentAreJoinedUnderTermSetAndGroup()
        {
            TermSet set = TestFarm.NewTermSet();
            Term a = set.CreateTerm("A", 1033);
            Term b = set.CreateTerm("B", 1033);
            Term a1 = a.CreateTerm("A1", 1033);
            a1.SetCustomProperty("uri", "http://example.org/a1");
            // B becomes a second parent of A1, so A1 must be reached through both A and B.
            TermTools.addParentGUID(a1, b);
            TermTreeNode start = new TermTreeNode(a1.Id) { title = a1.Name, key = a1.Name };

            // With this flag combination the result is one group node holding the term set, whose
            // children are the parents on each path.
            List<TreeNode> top = TreeNodeTools.createParentsUpToRoot(set.TermStore, a1, start, null,
                new Dictionary<string, TreeNode>(), true, true, false, false, true);

            // The nodes are serialized so the JSON field names a client receives, such as
            // addClass, termGroupGuid and isLazy, are what is checked.
            JArray json = JArray.Parse(JsonConvert.SerializeObject(top));
            JToken group = Assert.Single(json);
            Assert.Equal("grasp_group", (string)group["addClass"]);
            Assert.Equal(set.Group.Id.ToString(), (string)group["termGroupGuid"]);
            JToken termSet = Assert.Single(group["children"]);
            Assert.Equal("S", (string)termSet["title"]);
            Assert.Equal(new[] { "A", "B" }, termSet["children"].Select(n => (string)n["title"]));
            foreach (JToken parent in termSet["children"])
            {
                // Each parent is lazy and holds only the path's own child, A1.
                Assert.True((bool)parent["isLazy"]);
                JToken child = Assert.Single(parent["children"]);
                Assert.Equal(a1.Id.ToString(), (string)child["termGuid"]);
            }
        }

        [Fact]
        public void RootTermsAndSiblingsAreAddedWhenAsked()
        {
            TermSet set = TestFarm.NewTermSet();
            Term a = set.CreateTerm("A", 1033);
            set.CreateTerm("B", 1033);
            Term a1 = a.CreateTerm("A1", 1033);
            a.CreateTerm("A2", 1033);
            TermTreeNode start = new TermTreeNode(a1.Id) { title = a1.Name, key = a1.Name };

            // The opposite flags give the root terms directly, with no group or term set wrapper
            // and an empty addClass, and A's children include A1's sibling A2.
            List<TreeNode> top = TreeNodeTools.createParentsUpToRoot(set.TermStore, a1, start, null,
                new Dictionary<string, TreeNode>(), false, false, true, true, false);

            Assert.Equal(new[] { "A", "B" }, top.Select(n => n.title));
            Assert.Equal("", top[0].addClass);
            Assert.Equal(new[] { "A1", "A2" }, top[0].children.Select(n => n.title));
        }

        [Fact]
        public void ASearchHitWithTwoParentsShowsUnderBothWhateverTheRowOrder()
        {
            TermSet set = TestFarm.NewTermSet();
            Term animal = set.CreateTerm("Animal", 1033);
            Term mammal = animal.CreateTerm("Mammal", 1033);
            Term dog = mammal.CreateTerm("Dog", 1033);
            TermTools.addParentGUID(dog, animal.CreateTerm("Pet", 1033));

            // Both row orders are tried, so the result must not depend on whether the parent's row
            // comes before the hit's.
            foreach (List<Term> rows in new[] { new List<Term> { mammal, dog }, new List<Term> { dog, mammal } })
            {
                TreeNode top = Assert.Single(TreeNodeTools.createSearchTree(set.TermStore, rows, null, false, false).children);
                // Dog's two parents, Mammal and Pet, each hold Dog as their only child.
                Assert.Equal(new[] { "Mammal", "Pet" }, top.children.Select(n => n.title));
                Assert.All(top.children, parent => Assert.Equal("Dog", Assert.Single(parent.children).title));
            }
        }
    }
}
