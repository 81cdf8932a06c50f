using System.Collections.Generic;
using System.Linq;
using System.Text;
using Grasp.ServiceLibrary.QueryDecorators;
using VDS.RDF.Query;

namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The documents tagged with the result's terms: a block a row, showing, for a variable the
    /// decorator (a GraspDocumentByTermDecorator) decorates, the list of its documents, and the
    /// other shown values as they are. Options for the decorator: IncludeSubterms (documents
    /// tagged with a sub-term count too) and Termstore (the term store's name or id; default all).
    /// </summary>
    public class GraspDocumentListPrinter : GraspQueryPrinter
    {
        public override string ID { get { return "documentlist"; } }
        public override string Name { get { return "Document List"; } }
        public override bool HasAdditionalOptions { get { return true; } }

        protected override string print(List<string> variables, List<ISparqlResult> rows, int width, int height)
        {
            StringBuilder html = new StringBuilder("<div class=\"grasp_qp_documentlist\">");
            foreach (ISparqlResult row in rows)
            {
                html.Append("<div class=\"grasp_qp_documentlist_row\">");
                foreach (string variable in variables)
                {
                    bool decorated = Decorator != null && Decorator.decorates(variable);
                    string value = cell(variable, valueOf(row, variable));
                    html.Append(decorated ? value : "<span class=\"grasp_qp_documentlist_value\">" + value + "</span>");
                }
                html.Append("</div>");
            }
            return html.Append("</div>").ToString();
        }

        /// <summary>The documents as a list of links, by title.</summary>
        public string printDocuments(IEnumerable<GraspDocument> documents)
        {
            List<GraspDocument> sorted = documents.OrderBy(d => d.Title).ToList();
            if (sorted.Count == 0) return "<span class=\"grasp_qp_documentlist_empty\">No documents found.</span>";
            StringBuilder html = new StringBuilder("<ul class=\"grasp_qp_documents\">");
            foreach (GraspDocument document in sorted)
            {
                html.Append("<li><a href=\"").Append(encode(document.Url)).Append("\">").Append(encode(document.Title)).Append("</a></li>");
            }
            return html.Append("</ul>").ToString();
        }
    }
}
