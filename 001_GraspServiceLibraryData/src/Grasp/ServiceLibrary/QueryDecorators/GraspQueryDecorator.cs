using VDS.RDF;

namespace Grasp.ServiceLibrary.QueryDecorators
{
    /// <summary>
    /// Adds something of its own to the values of some result variables; a printer whose
    /// Decorator is set shows, for a value of such a variable, the decorator's HTML instead of
    /// the value itself.
    /// </summary>
    public abstract class GraspQueryDecorator
    {
        /// <summary>Whether the decorator has something to show for the values of the variable.</summary>
        public abstract bool decorates(string variable);

        /// <summary>The HTML (its values already encoded) shown for a value of the variable; value may be null.</summary>
        public abstract string decorate(string variable, INode value);
    }
}
