using System.Collections.Generic;
using System.Linq;
using System.Text;
using VDS.RDF;
using VDS.RDF.Query;

namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a graph's statements (what a CONSTRUCT or DESCRIBE query gives, see
    /// GraspTools.convertGraphToSparqlResultSet): a section a subject, listing its predicates, each
    /// with its objects. Options Subject, Predicate, Object name the variables (default ?s, ?p, ?o
    /// when shown, else the first three shown variables).
    /// </summary>
    public class GraspGraphQueryPrinter : GraspQueryPrinter
    {
        public override string ID { get { return "graph"; } }
        public override string Name { get { return "Graph"; } }
        public override bool HasAdditionalOptions { get { return true; } }

        protected override string print(List<string> variables, List<ISparqlResult> rows, int width, int height)
        {
            string subject = variableOption("Subject", variables, fallback(variables, "s", 0));
            string predicate = variableOption("Predicate", variables, fallback(variables, "p", 1));
            string obj = variableOption("Object", variables, fallback(variables, "o", 2));
            if (subject == null || predicate == null || obj == null)
            {
                error("The graph printer needs three shown variables: subject, predicate and object.");
                return "";
            }
            StringBuilder html = new StringBuilder("<dl class=\"grasp_qp_graph\">");
            foreach (IGrouping<string, ISparqlResult> statements in rows.GroupBy(r => textOf(valueOf(r, subject))))
            {
                html.Append("<dt>").Append(cell(subject, valueOf(statements.First(), subject))).Append("</dt><dd><table>");
                foreach (IGrouping<string, ISparqlResult> objects in statements.GroupBy(r => textOf(valueOf(r, predicate))))
                {
                    html.Append("<tr><th>").Append(cell(predicate, valueOf(objects.First(), predicate))).Append("</th><td>")
                        .Append(string.Join("<br/>", objects.Select(r => cell(obj, valueOf(r, obj))))).Append("</td></tr>");
                }
                html.Append("</table></dd>");
            }
            return html.Append("</dl>").ToString();
        }

        private static string fallback(List<string> variables, string name, int position)
        {
            if (variables.Contains(name)) return name;
            return variables.Count > position ? variables[position] : null;
        }
    }
}
