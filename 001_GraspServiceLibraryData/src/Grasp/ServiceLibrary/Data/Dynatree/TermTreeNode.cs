/*
 * Tree node for a single term: it carries the term's GUID string, sets addClass to "grasp_term",
 * and keeps a second GUID passed to the two-argument constructor.
 */
using System;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public class TermTreeNode : TreeNode
    {

        public string termGuid { get; set; }
        /// <summary>
        /// Stays Guid.Empty when the one-argument constructor is used, so Empty marks "no value
        /// given".
        /// </summary>
        public System.Guid sp_parentGuid;


        public TermTreeNode(Guid guid)
            : base()
        {
            base.addClass = "grasp_term";
            termGuid = guid.ToString();
            sp_parentGuid = System.Guid.Empty;
        }

        public TermTreeNode(Guid guid, Guid sp_parentId)
            : base()
        {
            base.addClass = "grasp_term";
            termGuid = guid.ToString();
            sp_parentGuid = sp_parentId;
        }


        public override bool Equals(object o)
        {
            if (!(o is TermTreeNode))
                return false;
            TermTreeNode n = (TermTreeNode)o;

            // Equality uses only termGuid; two nodes for the same term but with different
            // sp_parentGuid values still count as equal.
            return (termGuid != null && termGuid.Equals(n.termGuid)) || (termGuid == null && n.termGuid == null);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
