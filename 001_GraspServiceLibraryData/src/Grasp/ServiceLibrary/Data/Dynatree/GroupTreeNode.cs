/*
 * Tree node for a term group: the constructor sets the inherited addClass marker to "grasp_group"
 * and keeps the group's GUID as a string, and equality compares only that string.
 */
using System;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public class GroupTreeNode : TreeNode
    {

        public string termGroupGuid { get; set; }


        public GroupTreeNode(Guid guid)
            : base()
        {
            base.addClass = "grasp_group";
            termGroupGuid = guid.ToString();
        }

        public override bool Equals(object o)
        {
            if (!(o is GroupTreeNode))
                return false;
            GroupTreeNode n = (GroupTreeNode)o;

            // Nodes match when their GUID strings are equal or both null; title and children are
            // ignored, unlike the base comparison.
            return (termGroupGuid != null && termGroupGuid.Equals(n.termGroupGuid)) || (termGroupGuid == null && n.termGroupGuid == null);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
