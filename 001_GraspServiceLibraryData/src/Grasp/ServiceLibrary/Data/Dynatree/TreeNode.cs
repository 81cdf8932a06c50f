/*
 * Base node for the tree: public fields and properties hold the display data, and a child array is
 * grown by copying on every insert. Each change to the children goes through the children setter,
 * which keeps isLazy in step with whether any children exist.
 */
using System;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public abstract class TreeNode
    {

        public string addClass;
        public string title { get; set; }
        public string key { get; set; }
        public Boolean isFolder { get; set; }
        public Boolean isLazy { get; set; }
        public string uri { get; set; }

        protected TreeNode[] childNodes;

        public TreeNode[] children
        {
            get { return this.childNodes; }
            // isLazy is recomputed on every assignment: true for a non-empty array, false after
            // clear(). A null value throws here.
            set { this.childNodes = value; isLazy = (value.Length > 0); }
        }

        public string AddClass
        {
            set { addClass = value; }
        }


        public TreeNode()
        {
            addClass = "";
            // Uses the setter, so a new node starts with isLazy false.
            children = new TreeNode[0];
        }

        public TreeNode getFirstChild()
        {
            return (children.Length > 0) ? children[0] : null;
        }

        public void appendChild(TreeNode n)
        {
            // Every add copies the whole array into a new one that is one element longer.
            TreeNode[] c = new TreeNode[children.Length + 1];
            Array.Copy(children, c, children.Length);
            c[children.Length] = n;
            children = c;
        }

        public void prependChild(TreeNode n)
        {
            TreeNode[] c = new TreeNode[children.Length + 1];
            Array.Copy(children, 0, c, 1, children.Length);
            c[0] = n;
            children = c;
        }

        public void insertChild(TreeNode n, int index)
        {
            TreeNode[] c = new TreeNode[children.Length + 1];
            // index must lie between 0 and children.Length, or Array.Copy throws; e.g. [A,B] with
            // index 1 becomes [A,n,B].
            Array.Copy(children, 0, c, 0, index);
            Array.Copy(children, index, c, index + 1, children.Length - index);
            c[index] = n;
            children = c;
        }

        public void clear()
        {
            children = new TreeNode[0];
        }

        public void addChild(TreeNode n)
        {
            int index = 0;
            // Keeps children sorted by title: n goes before the first child whose title is not
            // less than its own, so an equal title lands ahead of the existing one. A child with a
            // null title throws here.
            while (index < children.Length && children[index].title.CompareTo(n.title) < 0)
            {
                index++;
            }
            if (index == children.Length)
            {
                appendChild(n);
            }
            else
            {
                insertChild(n, index);
            }
        }
        public override bool Equals(object o)
        {
            if (!(o is TreeNode))
                return false;
            TreeNode n = (TreeNode)o;

            // Base equality compares titles only; subclasses replace this with their GUID
            // comparison.
            return (title != null && title.Equals(n.title)) || (title == null && n.title == null);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
