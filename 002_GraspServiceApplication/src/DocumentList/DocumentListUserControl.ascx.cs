/*
 * Renders the document list for DocumentList. Given a term URI, it builds a one-row SPARQL result
 * binding variable X to that URI. It passes that result to a GraspDocumentListPrinter decorated
 * with GraspDocumentByTermDecorator, which maps X to the configured managed property. Settings
 * come through WebPartControl and fall back to empty or false when it is unset. Independently of
 * any term, PreRender registers the printer's script and stylesheet files on the page.
 */
extern alias rdf;
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Collections.Generic;
using rdf::VDS.RDF.Query;
using rdf::VDS.RDF.Query.Builder;
using System.Linq;
using rdf::VDS.RDF.Query.Builder.Expressions;
using Newtonsoft.Json;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using System.Web;
using Grasp.ServiceLibrary.Client;
using Grasp.ServiceLibrary.QueryPrinters;
using Grasp.ServiceLibrary.QueryDecorators;
using System.IO;

namespace GraspServiceApplication.DocumentList
{
    public class DocumentListUserControl : System.Web.UI.UserControl
    {
        protected Literal Content;
        protected System.Web.UI.WebControls.Label ErrorMessage;

        public DocumentList WebPartControl { get; set; }

        public string ManagedProperty
        {
            get
            {

                if (WebPartControl != null)
                {
                    return WebPartControl.ManagedProperty;
                }
                return "";
            }
        }

        public string QueryPrinterOptions
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.QueryPrinterOptions;
                }
                return "";
            }
        }

        public bool IncludeSubterms
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.IncludeSubterms;
                }
                return false;
            }
        }


        public DocumentListUserControl()
        {
            // PreRender is hooked in the constructor, so script registration happens even when
            // printContent is never called.
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Prints the content of the document list
        /// </summary>
        /// <param name="termUri"></param>
        public void printContent(string termUri)
        {


            // A null or blank URI returns before Content or ErrorMessage is touched, so both keep
            // their markup defaults.
            if (termUri == null || termUri.Trim()=="")
            {
                return;
            }


            SparqlResultSet results = createResultSet(termUri);

            GraspDocumentListPrinter qp = new GraspDocumentListPrinter();

            Dictionary<string, string> variables = new Dictionary<string, string>();

            // X is the variable bound in createResultSet, so the decorator pairs the term URI with
            // the selected managed property.
            variables.Add("X", ManagedProperty);

            // overwrite query printer options
            qp.Options = QueryPrinterOptions;
            // Only a true setting writes the IncludeSubterms command option; when false, nothing
            // is written here.
            if(IncludeSubterms)
            {
                qp.CommandOptions["IncludeSubterms"] = "true";
            }


            qp.Decorator = new GraspDocumentByTermDecorator(
                variables,
                qp);


            // The printer's HTML goes into the Literal unencoded and renders as markup.
            this.Content.Text = qp.getHTML(results);

            

            // Printer errors are HTML-encoded and joined with <br>; the label is hidden when there
            // are none.
            if (qp.ErrorMessages.Count > 0)
            {
                this.ErrorMessage.Visible = true;
                this.ErrorMessage.Text = String.Join("<br>", qp.ErrorMessages.Select(m => SPEncode.HtmlEncode(m)).ToArray()); 
            }
            else
            {
                this.ErrorMessage.Visible = false; 
            }
        }

        // Create dummy SPARQL result set
        private SparqlResultSet createResultSet(string termUri)
        {
            SparqlResultSet rset = new SparqlResultSet();
            rdf::VDS.RDF.Parsing.Handlers.ResultSetHandler rsh = new rdf::VDS.RDF.Parsing.Handlers.ResultSetHandler(rset);

            rdf::VDS.RDF.Parsing.SparqlXmlParser parser = new rdf::VDS.RDF.Parsing.SparqlXmlParser();

            // SecurityElement.Escape replaces &, <, >, quotes and apostrophes, so a URI containing
            // them still yields well-formed XML. The parser then fills rset through the handler
            // with the single X binding.
            string xmlresult = string.Format(
@"<?xml version=""1.0""?>
<sparql xmlns=""http://www.w3.org/2005/sparql-results#"">

  <head>
    <variable name=""X""/>
  </head>
  <results>
<result>
<binding name=""X""><uri>{0}</uri></binding>
</result>
</results>
</sparql>", System.Security.SecurityElement.Escape(termUri));

            parser.Load(rsh, new StringReader(xmlresult));

            return rset;
        }

        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            // A fresh printer is built only to read its ScriptURIs and CSSURIs; it is not the
            // instance printContent uses.
            this.registerClientElementsFromQueryPrinter(new GraspDocumentListPrinter());
        }

        private void registerClientElementsFromQueryPrinter(GraspQueryPrinter qp)
        {
            foreach (String scriptUri in qp.ScriptURIs)
            {
                // Entries prefixed "ext:" are registered by the text after those four characters,
                // keyed by the parsed URI's LocalPath. Others get a "~" prefix and are keyed by
                // their last path segment, so a path ending in "tree.js" uses key "tree.js".
                // ClientScriptManager registers each key only once per type, so two scripts
                // sharing a file name register only the first.
                if (scriptUri.StartsWith("ext:"))
                {
                    Uri reqUri = new Uri(scriptUri);
                    this.Page.ClientScript.RegisterClientScriptInclude(reqUri.LocalPath, scriptUri.Substring(4));
                }
                else
                {
                    String[] pathparts = scriptUri.Split(new char[] { '/' });
                    string litId = pathparts[pathparts.Length - 1];

                    this.Page.ClientScript.RegisterClientScriptInclude(litId, "~" + scriptUri);

                }
            }

            foreach (String cssHREF in qp.CSSURIs)
            {
                // Each stylesheet path is appended directly to the site URL, so entries are
                // expected to begin with a slash.
                string currentSiteUrl = Microsoft.SharePoint.SPContext.Current.Site.Url;
                Microsoft.SharePoint.WebControls.CssRegistration.Register(currentSiteUrl + cssHREF);
            }
        }
    }
}
