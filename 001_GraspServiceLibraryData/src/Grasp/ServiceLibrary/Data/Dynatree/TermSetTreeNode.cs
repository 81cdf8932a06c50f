/*
 * Tree node for a term set: the constructor sets addClass to "grasp_termset" and keeps the set's
 * GUID as a string, and equality compares only that string.
 */
using System;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public class TermSetTreeNode : TreeNode
    {

        public string termSetGuid { get; set; }


        public TermSetTreeNode(Guid guid)
            : base()
        {
            base.addClass = "grasp_termset";
            termSetGuid = guid.ToString();
        }

        public override bool Equals(object o)
        {
            if (!(o is TermSetTreeNode))
                return false;
            TermSetTreeNode n = (TermSetTreeNode)o;

            // Two nodes are equal when their GUID strings match or both are null; title is not
            // compared.
            return (termSetGuid != null && termSetGuid.Equals(n.termSetGuid)) || (termSetGuid == null && n.termSetGuid == null);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
