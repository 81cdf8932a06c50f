extern alias rdf;
namespace GraspServiceApplication.SPARQLQueryWebPart {
    using System;
    using rdf::VDS.RDF.Query;
    using System.Net;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using System.Text.RegularExpressions;
    using Grasp.ServiceLibrary.Memcached;
    using Grasp.ServiceLibrary.Drivers;
    using rdf::VDS.RDF.Storage;
    using rdf::VDS.RDF;
    using Grasp.ServiceLibrary.QueryPrinters;
    using Grasp.ServiceLibrary.Client;
    using Grasp.ServiceLibrary.Tools;
    using Grasp.ServiceLibrary.QueryDecorators;

    public class SPARQLQueryWebPartUserControl : UserControl {
        private bool _queried = false;
        private bool _variablesParsed = false;

        private Dictionary<string, string> _variablesToShow;
        private Dictionary<string, string> _variablesToSend;
        private Dictionary<string, string> _variablesToDecorateWithDocuments;
        private List<string> _variablesToHide;

        protected System.Web.UI.WebControls.Panel Panel1;
        protected System.Web.UI.WebControls.HiddenField sparql_webpart_send_data;
        protected System.Web.UI.WebControls.Panel PanelResult;

        /// <summary>
        /// Holds the webpart control of this webpart. This make it accessable from outside.
        /// </summary>
        public SPARQLQueryWebPart WebPartControl { get; set; }

        /// <summary>
        /// SPARQL-Query
        /// </summary>
        public string Query {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.Query;
                } else {
                    return "";
                }
            }
        }

        /// <summary>
        /// Endpoint URL
        /// </summary>
        public string Endpoint {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.EndpointURL;
                } else {
                    return "";
                }
            }
        }

        public string EndpointType {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.EndpointType;
                } else {
                    return "generic";//default value
                }
            }
        }

        /// <summary>
        /// Used to select the right query printer
        /// </summary>
        public string QueryPrinter {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.QueryPrinter;
                } else {
                    return "table";//default value
                }
            }
        }

        /// <summary>
        /// Used to transport additional information to the printer, e.g. map graphs to federated values.
        /// </summary>
        public string QueryPrinterOptions {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.QueryPrinterOptions;
                } else {
                    return "";
                }
            }
        }

        /// <summary>
        /// Used to export the variables mappings. key = variable name in the query
        /// value = variable name loaded by the other componets
        /// only set for piping and not for templating
        /// </summary>
        public Dictionary<string, string> VariablesToShow {
            get {
                if (WebPartControl != null) {
                    if ((WebPartControl.VariableMappings == null) || (WebPartControl.VariableMappings == "")) {
                        return new Dictionary<string, string>();
                    }
                    parseVariableMappings();
                    return _variablesToShow;
                } else {
                    return new Dictionary<string, string>();
                }
            }
        }

        /// <summary>
        /// Used to export the variable mappings. key = variable name in the query / templating system
        /// value = variable name loaded by the other componets
        /// </summary>
        public Dictionary<string, string> VariablesToSend {
            get {
                if (WebPartControl != null) {
                    if ((WebPartControl.VariableMappings == null) || (WebPartControl.VariableMappings == "")) {
                        return new Dictionary<string, string>();
                    }
                    parseVariableMappings();
                    return _variablesToSend;
                } else {
                    return new Dictionary<string, string>();
                }
            }
        }

        public Dictionary<string, string> VariablesToDecorateWithDocuments {
            get {
                if (WebPartControl != null) {
                    if ((WebPartControl.VariableMappings == null) || (WebPartControl.VariableMappings == "")) {
                        return new Dictionary<string, string>();
                    }
                    parseVariableMappings();
                    return _variablesToDecorateWithDocuments;
                } else {
                    return new Dictionary<string, string>();
                }
            }
        }

        public List<string> VariablesToHide {
            get {
                if (WebPartControl != null) {
                    if ((WebPartControl.VariableMappings == null) || (WebPartControl.VariableMappings == "")) {
                        return new List<string>();
                    }
                    parseVariableMappings();
                    return _variablesToHide;
                } else {
                    return new List<string>();
                }
            }
        }

        private void parseVariableMappings() {
            if(_variablesParsed) return;
            _variablesToHide = new List<string>();
            _variablesToDecorateWithDocuments = new Dictionary<string, string>();
            _variablesToSend = new Dictionary<string, string>();
            _variablesToShow = new Dictionary<string, string>();
            GraspTools.parseMappingsAsJSON(WebPartControl.VariableMappings, _variablesToHide, _variablesToDecorateWithDocuments, _variablesToSend, _variablesToShow);
            _variablesParsed = true;
        }

         /// <summary>
        /// This returns the data that has been received by the SPARQL component (used for templating) as 
        /// a dict. Can then e.g. be shown in a generic table.
        /// </summary>
        public IDictionary<string, ReadOnlyCollection<string>> UserData {
            get {
                if (WebPartControl != null) {
                    return WebPartControl.UserData;
                } else {
                    return new Dictionary<string, ReadOnlyCollection<string>>();
                }
            }
        }
        
        public SPARQLQueryWebPartUserControl() {
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        private void WebPart_ClientScript_PreRender(object sender, EventArgs e) {
            bool hasStyles = this.Page.ClientScript.IsClientScriptBlockRegistered("sparq_webpart");

            if (!hasStyles) {

                this.Page.ClientScript.RegisterClientScriptInclude("jquery", "/~/_layouts/GraspServiceApplication/Scripts/jquery-1.8.3.min.js");
                this.Page.ClientScript.RegisterClientScriptInclude("codemirror", "/~/_layouts/GraspServiceApplication/Scripts/codemirror-3.0/lib/codemirror.js");
                this.Page.ClientScript.RegisterClientScriptInclude("codemirror_sparql", "/~/_layouts/GraspServiceApplication/Scripts/codemirror-3.0/mode/sparql/sparql.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery.json-2.4.min", "/~/_layouts/GraspServiceApplication/Scripts/jquery.json-2.4.min.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery.qtip.min", "/~/_layouts/GraspServiceApplication/Scripts/jquery.qtip.min.js");
                this.Page.ClientScript.RegisterClientScriptInclude("sparq_webpart", "/~/_layouts/GraspServiceApplication/Scripts/sparql_webpart.js");

                string siteUrl = SPContext.Current.Site.Url;
                
                CssRegistration.Register(siteUrl + "/_layouts/GraspServiceApplication/Scripts/codemirror-3.0/lib/codemirror.css");
                CssRegistration.Register(siteUrl + "/_layouts/GraspServiceApplication/Css/grasp_sparql_webpart.css");
                CssRegistration.Register(siteUrl + "/_layouts/GraspServiceApplication/Css/jquery.qtip.min.css");

                registerClientElementsFromQueryPrinter(GraspQueryPrinter.getQueryPrinter(QueryPrinter));
            }
        }

        /// <summary>
        /// Registers the scripts nd css from query printers.
        /// If they start with "ext:" they are external link and included directly.
        /// If they do not start with "ext:" they are included from GAC
        /// </summary>
        /// <param name="qp"></param>
        private void registerClientElementsFromQueryPrinter(GraspQueryPrinter qp)
        {
            foreach (string script in qp.ScriptURIs)
            {
                if (script.StartsWith("ext:"))
                {
                    Uri u = new Uri(script);
                    this.Page.ClientScript.RegisterClientScriptInclude(u.LocalPath, script.Substring(4));
                }
                else
                {
                    string[] parts = script.Split('/');
                    string name = parts[parts.Length - 1];
                    this.Page.ClientScript.RegisterClientScriptInclude(name, "~" + script);
                }
            }
            foreach (string css in qp.CSSURIs)
            {
                string siteUrl = SPContext.Current.Site.Url;
                CssRegistration.Register(siteUrl + css);
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            //This implementation sends two different variables
            //This is needed for compatibility reasons
            string data = sparql_webpart_send_data.Value;
            if (data.IndexOf(";") != -1)
            {
                WebPartControl.SelectedData = data.Substring(data.IndexOf(";") + 1);
                WebPartControl.SelectedDataVariable = data.Substring(0, data.IndexOf(";"));
            }
            else
            {
                WebPartControl.SelectedData = "";
                WebPartControl.SelectedDataVariable = "SelectedData";
            }

            WebPartManager manager = WebPartManager.GetCurrentWebPartManager(this.Page);
            if (manager.DisplayMode == WebPartManager.EditDisplayMode)
            {
                Grasp.ServiceLibrary.GraspServiceApplication application = Grasp.ServiceLibrary.GraspServiceApplication.getGraspServiceApplication();
                MemcachedManager mCManager = new MemcachedManager(application);
                mCManager.invalidate(Query);
            }

            if (manager.DisplayMode == WebPartManager.BrowseDisplayMode)
            {
                if (!IsDesignTime())
                {
                    try
                    {
                        doQuery(Query, false);
                    }
                    catch (WebException ex)
                    {
                        setErrorText(SPEncode.HtmlEncode(ex.Message));
                    }
                    catch (Exception ex)
                    {
                        setErrorText(SPEncode.HtmlEncode(ex.Message));
                    }
                }
            }

            return;
        }

        /// <summary>
        /// See http://www.sharepointoverflow.com/Post/in_which_mode_is_my_webpart_opened_the_answer_here_12906.aspx
        /// </summary>
        /// <returns>true, if the page is in Desing Mode else false</returns>
        public static bool IsDesignTime() {
            if (SPContext.Current.IsDesignTime)
                return true;

            if (HttpContext.Current.Request.QueryString["DisplayMode"] != null)
                return true;

            Page aspnetPage = HttpContext.Current.Handler as Page;

            if (aspnetPage == null) // Most likely not a WebPart
                return false;

            // ContextInfo is available for authenticated users
            String inDesignMode = aspnetPage.Request.Form["MSOLayout_InDesignMode"];
            // In wiki edit page you can add a WebPart to the page using the menu,
            // this does not send an inDesignMode value with the postback, you need the other vars
            String displayMode = aspnetPage.Request.Form["MSOSPWebPartManager_DisplayModeName"];
            String wikiPageMode = aspnetPage.Request.Form["_wikiPageMode"];
            String wikiEdit = aspnetPage.Request.Form["ctl00$PlaceHolderMain$btnWikiEdit"];

            if (inDesignMode == null && displayMode == null)
                // Not in edit mode, in production
                return false;
            if (wikiEdit == "edit")
                return true;
            if (aspnetPage is Microsoft.SharePoint.WebPartPages.WikiEditPage && aspnetPage.IsPostBack && inDesignMode == "" && displayMode == "Browse" && wikiPageMode == "")
                return false;
            if (inDesignMode == "" && displayMode == "Browse" && (wikiPageMode == null || wikiPageMode == ""))
                return false;
            if (inDesignMode == "0" && displayMode == "Browse")
                return false;

            return true;
        }

        /// <summary>
        /// Show an error message
        /// </summary>
        /// <param name="message"></param>
        public void setErrorText(string message) {
            LiteralControl l = new LiteralControl();
            l.Text = string.Format("<span class=\"grasp_sparql_webpart_error_message\">{0}</span>", message);
            PanelResult.Controls.Add(l);
        }

        /// <summary>
        /// Starts the query and outputs it to the panel.
        /// </summary>
        /// <param name="queryText">Raw query text. Will be encoded here to act with HTTP properly.</param>
        /// <param name="nocache">defines if memcached is not to be used for this query. 
        /// Otherwise the latest result for this query will be fetched from cache.</param>
        public void doQuery(string queryText, bool nocache) {
            //avoid double querying for the same result 
            if (_queried) return;

            if (queryText.Equals("")) {
                return;
            }

            //replace template variables in the query string
            foreach (string k in UserData.Keys) {
                string varName = "{{$" + k + "}}";
                if (queryText.Contains(varName)) {
                    if (!UserData.ContainsKey(k)) {
                        throw new Exception("Template variable '" + k + "' not set.");
                    }
                    // The value (empty while the provider has none) is percent-encoded where it fills
                    // an IRI (<{{$k}}>) and an IRI may not hold a character, else escaped as string
                    // content: it never ends the IRI or the string it stands in.
                    string value = UserData[k].First() ?? "";
                    queryText = queryText.Replace("<" + varName + ">", "<" + global::GraspServiceApplication.UploadDocument.UploadDocument.EscapeIri(value) + ">");
                    queryText = queryText.Replace(varName, Regex.Replace(value, "[\\\\\"']", "\\$0"));
                }
            }

            // Check to make sure no template variables exist
            if (Regex.IsMatch(queryText, @"{{\$[\w.]+}}"))
            {
                MatchCollection matches = Regex.Matches(queryText, @"{{(\$[\w.]+)}}");
                string allvars = "Query needs to be parametrized:";
                foreach (Match mat in matches)
                {
                    allvars = allvars + " " + mat.Value;
                }
                throw new Exception(allvars);
            }

            SparqlResultSet results = new SparqlResultSet();

            Grasp.ServiceLibrary.GraspServiceApplication app = Grasp.ServiceLibrary.GraspServiceApplication.getGraspServiceApplication();
            MemcachedManager memcachedManager = new MemcachedManager(app);

            if (!nocache) {
                results = memcachedManager.getSparqlXMLQueryResult(queryText);
            }

            if (results == null || nocache) {
                if (Endpoint != null && !Endpoint.Equals("")) {
                    _queried = true;
                    results = queryExternalEndpoint(queryText, results);
                } else {

                    SPServiceContext context = SPServiceContext.Current;
                    GraspClient client = new GraspClient(context);
                    _queried = true;
                    results = client.Sparql(queryText);
                }
                memcachedManager.storeSparqlXMLResult(queryText, results);
            }

            PanelResult.Controls.Clear();
            LiteralControl li = new LiteralControl();

            GraspQueryPrinter printer = GraspQueryPrinter.getQueryPrinter(QueryPrinter);

            int width = convertCSSLength(WebPartControl.Width);
            int height = convertCSSLength(WebPartControl.Height);

            printer.Options = QueryPrinterOptions;
            printer.VariableMappings = VariablesToShow;
            printer.VariablesToSend = VariablesToSend;
            printer.VariablesToHide = VariablesToHide;
            printer.resetErrorMessages();

            // Check if any variables are to be decorated with documents
            if ((printer is GraspDocumentListPrinter) && (VariablesToDecorateWithDocuments.Keys.Count > 0)) {
                printer.Decorator = new GraspDocumentByTermDecorator(VariablesToDecorateWithDocuments, (GraspDocumentListPrinter)printer);
            }

            li.Text = "<div style=\"display: none;\">" +
                        "<span>" + SPEncode.HtmlEncode(Query) + "</span>" +
                        "<span>" + SPEncode.HtmlEncode(QueryPrinter) + "</span>" +
                        "<span>" + SPEncode.HtmlEncode(Endpoint) + "</span>" +
                        "<span>" + SPEncode.HtmlEncode(EndpointType) + "</span>" +
                        "<span>" + SPEncode.HtmlEncode(QueryPrinterOptions) + "</span>" +
                        "<span>" + SPEncode.HtmlEncode(WebPartControl.VariableMappings) + "</span>" +
                        "</div>";

            li.Text += printer.getHTML(results, width, height);

            PanelResult.Controls.Add(li);

            if (printer.ErrorMessages.Count > 0) {
                setErrorText(string.Join("", printer.ErrorMessages.Select(x => "<li>" + SPEncode.HtmlEncode(x) + "</li>").ToArray()));
            }
        }

        private SparqlResultSet queryExternalEndpoint(string queryText, SparqlResultSet results) {
            IQueryableStorage queryManager = GenericManager.getQueryStorage(EndpointType, Endpoint);

            object res = GraspTools.RunAsync<object>(new TimeSpan(0, 0, 30), () => queryManager.Query(queryText));

            if (res is SparqlResultSet) {
                results = GraspTools.rewriteUnboundVars((SparqlResultSet)res);
            } else if (res is Graph) {
                results = GraspTools.convertGraphToSparqlResultSet((Graph)res);
            } else {
                throw new Exception("Did not get a valid SPARQL result as expected");
            }

            return results;
        }

        private int convertCSSLength(string cssSize) {
            int returnValue;
            try {
                if (cssSize.EndsWith("px")) {
                    cssSize = cssSize.Replace("px", "");
                }
                returnValue = int.Parse(cssSize);
            } catch {
                returnValue = -1;
            }
            return returnValue;
        }
    }
}
