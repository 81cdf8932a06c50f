/*
 * Builds the result of a query as one HTML table string, using the base printer's label, encode,
 * valueOf and cell helpers. The header holds a label for each shown variable. Each result becomes
 * a row with one cell per variable.
 */
using System.Collections.Generic;
using System.Text;
using VDS.RDF.Query;

namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a table: a header of the shown variables, a row a result. No options.
    /// </summary>
    public class GraspTablePrinter : GraspQueryPrinter
    {
        public override string ID { get { return "table"; } }
        public override string Name { get { return "Table"; } }

        protected override string print(List<string> variables, List<ISparqlResult> rows, int width, int height)
        {
            StringBuilder html = new StringBuilder("<table class=\"grasp_qp_table\"><thead><tr>");
            foreach (string variable in variables)
            {
                html.Append("<th>").Append(encode(label(variable))).Append("</th>");
            }
            html.Append("</tr></thead><tbody>");
            foreach (ISparqlResult row in rows)
            {
                html.Append("<tr>");
                foreach (string variable in variables)
                {
                    // Cells are written in the order of variables, as the header is, so each
                    // column lines up with its heading.
                    html.Append("<td>").Append(cell(variable, valueOf(row, variable))).Append("</td>");
                }
                html.Append("</tr>");
            }
            // With no rows, the table still holds its header and an empty tbody.
            return html.Append("</tbody></table>").ToString();
        }
    }
}
