/*
 * Tree node for the root of the tree: the constructor sets addClass to "grasp_root" and keeps the
 * store's GUID as a string, and equality compares only that string.
 */
using System;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public class TermstoreTreeNode : TreeNode
    {

        public string termStoreGuid { get; set; }


        public TermstoreTreeNode(Guid guid)
            : base()
        {
            base.addClass = "grasp_root";
            termStoreGuid = guid.ToString();
        }

        public override bool Equals(object o)
        {
            if (!(o is TermstoreTreeNode))
                return false;
            TermstoreTreeNode n = (TermstoreTreeNode)o;

            // Equal when both GUID strings match or both are null; the title has no effect.
            return (termStoreGuid != null && termStoreGuid.Equals(n.termStoreGuid)) || (termStoreGuid == null && n.termStoreGuid == null);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
