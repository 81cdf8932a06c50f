/*
 * Builds node trees from SharePoint taxonomy terms. createSearchTree makes one node per given term
 * and passes it to createParentsUpToRoot. That method climbs each parent path of the term,
 * creating or reusing a node for every ancestor, and can wrap the result in term set and group
 * nodes. All calls for one tree share one dictionary from ID string to node, so paths that meet at
 * a common ancestor, term set or group end in the same node object rather than in copies. getTerm
 * and addSiblings are helpers of that climb.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public class TreeNodeTools
    {
        /// <summary>
        /// Returns the top nodes for term t, with startNode linked below its ancestors. With
        /// showTermset and showGroup set, that is the group node alone; with only showTermset, the
        /// term set node alone. Otherwise it is the topmost node of each parent path, plus a node
        /// per root term when showRootTerms is set. existingNodes is read and extended. It must map
        /// term IDs to TermTreeNode, term set IDs to TermSetTreeNode and group IDs to
        /// GroupTreeNode, because the casts below throw InvalidCastException otherwise.
        /// </summary>
        public static List<TreeNode> createParentsUpToRoot(TermStore termStore, Term t, TreeNode startNode, List<Term> termsAsRootNodes, Dictionary<String, TreeNode> existingNodes, bool showTermset, bool showGroup, bool showRootTerms, bool showSiblings, bool showIcons)
        {
            TermTreeNode parentNode = null;
            List<TreeNode> topList = new List<TreeNode>();
            List<Term> parents = new List<Term>();
            // Keeps the term's own node so that every parent path starts climbing from it again;
            // startNode is reset to it at the top of each path.
            TreeNode oldStartNode = startNode;

            // A term with no Parent is itself a top node of its term set; getParentGUIDs is then
            // not consulted and no path is climbed.
            if (t.Parent != null)
            {
                parents.Add(t.Parent);
                // Further parents come as GUID strings from TermTools.getParentGUIDs. Strings that
                // getTerm cannot resolve are skipped, and terms already listed are not added
                // twice, so each parent starts exactly one climb.
                string[] ids = TermTools.getParentGUIDs(t);
                foreach (String id in ids)
                {
                    Term pt = getTerm(termStore, id);
                    if (pt == null) continue;
                    if (!parents.Contains(pt)) parents.Add(pt);
                }

                foreach (Term parentTerm in parents)
                {
                    Term pterm = parentTerm;
                    startNode = oldStartNode;

                    while (pterm != null)
                    {
                        // Keys are the ID in string form. A new ancestor gets the node climbed so
                        // far as its child and is registered, so that later paths reuse it.
                        if (!existingNodes.ContainsKey("" + pterm.Id))
                        {
                            parentNode = new TermTreeNode(pterm.Id);
                            if (!showIcons) parentNode.AddClass = "";
                            parentNode.title = pterm.Name;
                            parentNode.key = pterm.Name;
                            parentNode.isFolder = false;
                            parentNode.isLazy = false;
                            parentNode.uri = pterm.CustomProperties.ContainsKey("uri") ? pterm.CustomProperties["uri"] : null;
                            parentNode.addChild(startNode);
                            existingNodes.Add("" + pterm.Id, parentNode);
                            startNode = parentNode;
                        }
                        else
                        {
                            parentNode = (TermTreeNode)existingNodes["" + pterm.Id];
                            // A reused node takes the path's node as a child only if it doesn't
                            // hold it yet and is not that node itself. This way meeting paths add
                            // no duplicate children and no node becomes its own child.
                            if (!parentNode.children.Contains(startNode) && !parentNode.Equals(startNode))
                            {
                                parentNode.addChild(startNode);
                            }
                            startNode = parentNode;
                        }

                        if (showSiblings) addSiblings(startNode, parentNode, pterm, existingNodes);

                        // The climb stops at a term listed in termsAsRootNodes, compared by ID
                        // string, so that term's node becomes the top of the path. Without a match
                        // the climb runs up to the root term, whose Parent is null.
                        if (termsAsRootNodes != null && termsAsRootNodes.Any(x => x.Id.ToString().Equals(pterm.Id.ToString()))) {
                            break;
                        }
                        pterm = pterm.Parent;
                    }
                    // After a climb, parentNode is the topmost node reached. Two parents whose
                    // climbs end at the same node give one entry.
                    if (!topList.Contains(parentNode)) topList.Add(parentNode);
                }
            }
            // No parent path was climbed, so the term's own node is the only top node.
            if (topList.Count == 0)
            {
                topList.Add(startNode);
            }

            // Adds a node for every root term of the term set; these nodes are not put into
            // existingNodes. The list is re-sorted by key, the term name, after each addition, so
            // it ends up sorted with the path tops mixed in.
            if (showRootTerms)
            {
                foreach (Term term in t.TermSet.Terms)
                {
                    TermTreeNode rootTermNode = new TermTreeNode(term.Id);
                    rootTermNode.title = term.Name;
                    rootTermNode.key = term.Name;
                    rootTermNode.isFolder = false;
                    rootTermNode.isLazy = term.TermsCount > 0 || TermTools.hasAdditionalChilds(term);
                    rootTermNode.uri = term.CustomProperties.ContainsKey("uri") ? term.CustomProperties["uri"] : null;
                    if (!topList.Contains(rootTermNode)) topList.Add(rootTermNode);
                    topList.Sort(delegate(TreeNode x, TreeNode y)
                    {
                        return x.key.CompareTo(y.key);
                    });
                }
            }

            List<TreeNode> retList = new List<TreeNode>();
            if (showTermset)
            {
                TermSetTreeNode ts = new TermSetTreeNode(t.TermSet.Id);
                ts.title = t.TermSet.Name;
                ts.key = t.TermSet.Name;
                ts.isFolder = true;
                ts.isLazy = false;

                // A term set seen for the first time takes all top nodes as children. A term set
                // already registered by an earlier call gets only the top nodes it lacks.
                if (!existingNodes.ContainsKey("" + t.TermSet.Id))
                {
                    existingNodes.Add("" + t.TermSet.Id, ts);
                    foreach (TreeNode tn in topList)
                    {
                        startNode = tn;
                        ts.addChild(startNode);
                    }
                }
                else
                {
                    ts = (TermSetTreeNode)existingNodes["" + t.TermSet.Id];
                    foreach (TreeNode tn in topList)
                    {
                        startNode = tn;
                        if (!ts.children.Contains(startNode))
                        {
                            ts.addChild(startNode);
                        }
                    }

                    if (showRootTerms)
                    {
                        foreach (Term term in t.TermSet.Terms)
                        {
                            TermTreeNode rootTermNode = new TermTreeNode(term.Id);
                            rootTermNode.title = term.Name;
                            rootTermNode.key = term.Name;
                            rootTermNode.isFolder = false;
                            rootTermNode.isLazy = term.TermsCount > 0 || TermTools.hasAdditionalChilds(term);
                            rootTermNode.uri = term.CustomProperties.ContainsKey("uri") ? term.CustomProperties["uri"] : null;
                            if (!ts.children.Contains(rootTermNode)) ts.addChild(rootTermNode);
                        }
                    }
                }

                // showGroup only takes effect together with showTermset. The group node wraps the
                // term set node under the same create-or-reuse rule and is returned alone.
                if (showGroup)
                {
                    GroupTreeNode group = new GroupTreeNode(t.TermSet.Group.Id);
                    group.title = t.TermSet.Group.Name;
                    group.key = t.TermSet.Group.Name;
                    group.isFolder = true;
                    group.isLazy = false;

                    if (!existingNodes.ContainsKey("" + t.TermSet.Group.Id))
                    {
                        existingNodes.Add("" + t.TermSet.Group.Id, group);
                        group.addChild(ts);
                    }
                    else
                    {
                        group = (GroupTreeNode)existingNodes["" + t.TermSet.Group.Id];
                        if (!group.children.Contains(ts))
                        {
                            group.addChild(ts);
                        }
                    }

                    retList.Add(group);
                    return retList;
                }

                retList.Add(ts);
            }
            else
            {
                // Without a term set node, the path tops themselves are returned.
                retList.AddRange(topList);
            }

            return retList;
        }

        /// <summary>
        /// The tree of a search's hits below the term store's node: each hit with its paths up to the
        /// root (createParentsUpToRoot); a hit's node is kept among the nodes, so that a later hit
        /// below it is joined to it.
        /// </summary>
        public static TermstoreTreeNode createSearchTree(TermStore termStore, List<Term> terms, List<Term> termsAsRootNodes, bool showTermset, bool showGroup)
        {
            //// some temporary containers wos nodes can be put in while the json is build up
            Dictionary<string, TreeNode> nodes = new Dictionary<string, TreeNode>();
            // The term store's top-level children, each node kept once.
            List<TreeNode> termstoreChildNodes = new List<TreeNode>();

            TermstoreTreeNode termstoreNode = new TermstoreTreeNode(termStore.Id);

            //// for each found term do recursive search to get all parent nodes
            foreach (Term term in terms)
            {
                // A term whose node already exists is skipped, because its node already sits in
                // the tree. That happens for a duplicate entry or for a term built as an ancestor
                // during an earlier term's climb.
                if (!nodes.ContainsKey(term.Id.ToString()))
                {
                    TermTreeNode termNode = new TermTreeNode(term.Id);
                    termNode.title = term.Name;
                    termNode.key = term.Name;
                    termNode.isFolder = false;
                    termNode.isLazy = term.TermsCount > 0 || TermTools.hasAdditionalChilds(term);
                    termNode.uri = term.CustomProperties.ContainsKey("uri") ? term.CustomProperties["uri"] : null;
                    nodes.Add(term.Id.ToString(), termNode);

                    // Search trees are built with root terms and siblings off and icons on. The
                    // returned tops are often the same shared term set or group node. For example,
                    // terms A and B in one term set with showTermset both return that term set's
                    // node, and the Contains check keeps a single child.
                    List<TreeNode> rootNodes = createParentsUpToRoot(termStore, term, termNode, termsAsRootNodes, nodes, showTermset, showGroup, false, false, true);
                    foreach (TreeNode n in rootNodes)
                    {
                        if (!termstoreChildNodes.Contains(n))
                        {
                            termstoreChildNodes.Add(n);
                        }
                    }
                }
            }

            // The collected nodes replace the term store node's children as an array.
            termstoreNode.children = termstoreChildNodes.ToArray();
            return termstoreNode;
        }

        /// <summary>
        /// Returns null when the string is not a valid GUID (the Guid constructor throws) or when
        /// GetTerm throws; callers skip a null result.
        /// </summary>
        public static Term getTerm(TermStore termStore, string guid) {
            try {
                return termStore.GetTerm(new Guid(guid));
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Hangs a new node for every child term of parent below node, with lazy flag and uri set
        /// the same way as for term nodes. A child is added and registered only when node.children
        /// does not already contain it.
        /// </summary>
        private static void addSiblings(TreeNode currentNode, TermTreeNode node, Term parent, Dictionary<String, TreeNode> existingNodes) {
            foreach (Term t in parent.Terms) {
                TermTreeNode child = new TermTreeNode(t.Id);
                child.title = t.Name;
                child.key = t.Name;
                child.isFolder = false;
                child.isLazy = t.TermsCount > 0 || TermTools.hasAdditionalChilds(t);
                child.uri = t.CustomProperties.ContainsKey("uri") ? t.CustomProperties["uri"] : null;
                if (!node.children.Contains(child)) {
                    node.addChild(child);
                    // a later path through this sibling finds it here
                    if (!existingNodes.ContainsKey("" + t.Id)) existingNodes.Add("" + t.Id, child);
                }
            }
        }
    }
}
