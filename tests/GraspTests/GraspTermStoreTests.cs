/*
 * Checks that getMultiSubtrees walks a term's subtree through both real children and extra parent
 * links, at every depth. Y is reached from X and from Z by extra links, and W is reached from X's
 * child X1 by one. The start term comes first in each result. The full order is compared only for
 * Z, whose result is Z then Y.
 */
using System.Collections.Generic;
using System.Linq;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    public class GraspTermStoreTests
    {
        [Fact]
        public void MultiSubtreesFollowExtraParentsAtEveryLevel()
        {
            TermSet set = TestFarm.NewTermSet();
            Term x = set.CreateTerm("X", 1033);
            Term x1 = x.CreateTerm("X1", 1033);
            Term z = set.CreateTerm("Z", 1033);
            Term y = set.CreateTerm("Q", 1033).CreateTerm("Y", 1033);
            Term w = set.CreateTerm("R", 1033).CreateTerm("W", 1033);
            TermTools.addParentGUID(y, x);
            TermTools.addParentGUID(y, z);
            TermTools.addParentGUID(w, x1);

            // The second argument is an empty callback, since only the returned list is checked.
            List<System.Guid> fromX = GraspTermStore.getMultiSubtrees(x, ids => { });
            List<System.Guid> fromZ = GraspTermStore.getMultiSubtrees(z, ids => { });

            Assert.Equal(x.Id, fromX[0]);
            // X1 itself is not expected in the result: only X, Y and W are.
            Assert.Equal(new[] { x.Id, y.Id, w.Id }.OrderBy(g => g), fromX.OrderBy(g => g));
            Assert.Equal(new[] { z.Id, y.Id }, fromZ);
        }
    }
}
