/*
 * Renders each result row as one list item of its shown values, each rendered by cell and joined
 * by the Separator option.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VDS.RDF.Query;

namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a list: an item a result, its shown values joined by the option Separator
    /// (default ", ").
    /// </summary>
    public class GraspListPrinter : GraspQueryPrinter
    {
        public override string ID { get { return "list"; } }
        public override string Name { get { return "List"; } }
        public override bool HasAdditionalOptions { get { return true; } }

        protected override string print(List<string> variables, List<ISparqlResult> rows, int width, int height)
        {
            // Only the separator is encoded here, because cell already returns HTML; an empty
            // Separator value falls back to ", ".
            string separator = encode(option("Separator", ", "));
            StringBuilder html = new StringBuilder("<ul class=\"grasp_qp_list\">");
            foreach (ISparqlResult row in rows)
            {
                // Empty cells are dropped so a row with values a, none, c reads "a, c", not "a, ,
                // c".
                IEnumerable<string> cells = variables.Select(v => cell(v, valueOf(row, v))).Where(c => c != "");
                html.Append("<li>").Append(string.Join(separator, cells)).Append("</li>");
            }
            return html.Append("</ul>").ToString();
        }
    }
}
