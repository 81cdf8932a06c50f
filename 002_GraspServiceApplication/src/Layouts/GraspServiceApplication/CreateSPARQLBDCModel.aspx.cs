extern alias rdf;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net;
using System.Drawing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using System.Globalization;
using Microsoft.SharePoint.WebControls;
using GraspServiceApplication.SPARQLBDCModel;
using Label = System.Web.UI.WebControls.Label;

using Grasp.ServiceLibrary.Drivers;
using Grasp.ServiceLibrary.Tools;
using rdf::VDS.RDF;
using rdf::VDS.RDF.Query;
using Grasp.ServiceLibrary.QueryPrinters;

namespace GraspServiceApplication.Layouts.GraspServiceApplication {
  public class CreateSPARQLBDCModel : LayoutsPageBase {
    private const string XSD_NAMESPACE = "http://www.w3.org/2001/XMLSchema#";
    #region override methods
    protected override void InitializeCulture() {
      // SPWeb.Language is an LCID, e.g. 1033 becomes "en-US". UI and formatting culture then
      // follow the site language.
      string culturename = new CultureInfo((int)SPContext.Current.Web.Language).Name;
      this.UICulture = culturename;
      this.Culture = culturename;
    }
    protected void Page_Load(object sender, EventArgs e) {
      initializeScripts();  // Needed by codemirror widget.

      // For event-handling.
      this.bdc_send_query.Click += new EventHandler(this.onSendQuery);
      // Toggling "show all" runs the query again, so the row limit is applied to fresh results.
      this.bdc_show_all_results.CheckedChanged += new EventHandler(this.onSendQuery);
      this.bdc_createBDCFile.Click += new EventHandler(this.onCreateBDCFile);
      this.bdc_createModel.Click += new EventHandler(this.onCreateModel);

      // Items are added only on the first load; on postbacks ViewState restores the list.
      if (!this.IsPostBack)
      {
        // Create ListItems mapping to the actual driver names (webpart elements and javascript code should know).
        string[] endpointTYpes = GenericManager.getDriverTypesForExternalEndpoints();
        for (int i = 0; i < endpointTYpes.Length; i++)
        {
          string realname =  endpointTYpes[i];
          // The visible text is localized per driver, while the item value stays the driver name
          // that GenericManager expects.
          string showname = SPUtility.GetLocalizedString("$Resources:grasp_sparql_webpart_driver_" + realname, "Grasp_ServiceApplication", SPContext.Current.Web.Language);
          this.bdc_endpoint_type.Items.Add(new ListItem(showname, realname));
        }
      }

      // This code is needed to ensure that column-headings (which originate from the query is dynamically made)
      // are not corrupt. Without it, all components in the binding-table on the GUI is lost at postback. This code fixes the problem.
      if(IsPostBack)
      {
        // The binding table's rows are created in code, so they are gone on every postback; they
        // are rebuilt here from the "name=Type,name=Type" string saved in ViewState. An empty
        // string means the last query failed and nothing is rebuilt.
        if( this.ViewState["_bdcVariableMapping"] != null && !this.ViewState["_bdcVariableMapping"].Equals("") )
        {
          bdc_variable_mapping.Controls.Clear();

          string data = (string)this.ViewState["_bdcVariableMapping"];
          string[] headings = data.Split(new char[]{','});
          string[] nameAndType;
          foreach(string heading in headings)
          {
            nameAndType = heading.Split(new char[]{'='});

            // first cell (label).
            Label label = new Label();
            label.Text = (nameAndType[0]);
            label.EnableViewState = true;

            // second cell (type dropdown list), named after its column so that it gets its posted choice.
            DropDownList typeSelector = CreateTypeDropDown();
            // The ID must match the one given in initializeVariableMappingControls, or the
            // dropdown will not get back the type the user posted.
            typeSelector.ID = "bdc_type_" + nameAndType[0];
            // These indices follow the item order in CreateTypeDropDown. A type name not listed
            // here leaves index 0 (Text).
            switch (nameAndType[1])
            {
              case "Text":
                typeSelector.SelectedIndex = 0;
                break;
              case "Note":
                typeSelector.SelectedIndex = 1;
                break;
              case "Integer":
                typeSelector.SelectedIndex = 2;
                break;
              case "Number":
                typeSelector.SelectedIndex = 3;
                break;
              case "Boolean":
                typeSelector.SelectedIndex = 4;
                break;
              case "DateTime":
                typeSelector.SelectedIndex = 5;
                break;
              case "URL":
                typeSelector.SelectedIndex = 6;
                break;
            }

            TableCell cell_label = new TableCell();
            cell_label.Controls.Add(label);
            TableCell cell_type = new TableCell();
            cell_type.Controls.Add(typeSelector);
            TableRow row = new TableRow();
            row.Cells.Add(cell_label);
            row.Cells.Add(cell_type);
            bdc_variable_mapping.Rows.Add(row);
          }
        }
      }
    }
    #endregion
    #region private helper methods
    /// <summary>
    /// Initializes all the components needed for the page to work (js and css).
    /// </summary>
    private void initializeScripts() {
      Page.ClientScript.RegisterClientScriptInclude("jquery", "/~/_layouts/GraspServiceApplication/Scripts/jquery-1.8.3.min.js");
      Page.ClientScript.RegisterClientScriptInclude("jquery.json", "/~/_layouts/GraspServiceApplication/Scripts/jquery.json-2.4.min.js");
      Page.ClientScript.RegisterClientScriptInclude("codemirror", "/~/_layouts/GraspServiceApplication/Scripts/codemirror-3.0/lib/codemirror.js");
      Page.ClientScript.RegisterClientScriptInclude("codemirror_sparql", "/~/_layouts/GraspServiceApplication/Scripts/codemirror-3.0/mode/sparql/sparql.js");
      Page.ClientScript.RegisterClientScriptInclude("grasp_bdc_gui", "/~/_layouts/GraspServiceApplication/Scripts/CreateSPARQLBDCModel/grasp_bdc_gui.js");

      //  CSS file for codemirror widget.
      String siteCollectionUrl = SPContext.Current.Site.Url;  // needed to specify path to codemirror css.
      CssRegistration.Register(siteCollectionUrl + "/_layouts/GraspServiceApplication/Scripts/codemirror-3.0/lib/codemirror.css");
      CssRegistration.Register(siteCollectionUrl + "/_layouts/GraspServiceApplication/Css/CreateSPARQLBDCModel/grasp_bdc_gui.css");

      //  Get necessary information from gui components.
      System.Web.UI.Control[] allcontrols = new System.Web.UI.Control[]{
        bdc_createBDCFile,
        bdc_endpoint_url,
        bdc_query_error_label,
        bdc_no_results_text,
        bdc_no_results_text2,
        bdc_results,
        bdc_send_query,
        bdc_sparqlquery,
        bdc_variable_mapping,
        bdc_modelName,
        bdc_result_info,
        bdc_sparqlxml_results,
        bdc_endpoint_type
      };
      string javascriptODcode="";
      foreach(System.Web.UI.Control c in allcontrols) {
        // The last '$' segment is the control's own server ID. The script object gets properties
        // named after it, e.g. ASPNETObjs.bdc_sparqlquery.
        string[] uniqueIdParts = c.UniqueID.Split(new char[]{'$'});
        javascriptODcode += "\nASPNETObjs." + uniqueIdParts[uniqueIdParts.Length-1] + " = jQuery('#" + c.ClientID + "');";
      }

      //  JQuery/Javascript to access and orchestrate components on the GUI.
      string script = @"<script type=""text/javascript"">
            $(function() {
                var bdc_cm_sparql = CodeMirror.fromTextArea(document.getElementById(""<%=QueryText.ClientID %>""));
                var ASPNETObjs = {};
                " + javascriptODcode + @"
                ASPNETObjs.bdc_cm_sparql = bdc_cm_sparql;
                var gui = new GRASP.BDC_GUI(ASPNETObjs);
                gui.init();
            });
            </script>";
      // ... finally, replace asp.net javascript vars with real object ids.
      script = script.Replace("<%=QueryText.ClientID %>", this.bdc_sparqlquery.ClientID);

      Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "codemirror_init", script );
    }
    /// <summary>
    /// Direct create Bdc-model in SharePoint through OM instead through the webbrowser
    /// </summary>
    public void onCreateModel(object sender, EventArgs args) {

      // parameters/arguments for the BDC-model.
      var modelName = this.bdc_modelName.Text;
      var endpointUrl = this.bdc_endpoint_url.Text;
      var query = this.bdc_sparqlquery.Text;
      var variableMap = this.getVariableMappingString();

      SPARQLContentTypeCreator.createModel(modelName, endpointUrl, query, variableMap);
    }
    /// <summary>
    /// Creates the Bdc-file (model) and pushes it to user browser
    /// </summary>
    public void onCreateBDCFile(object sender, EventArgs args) {

      var NOW = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
      // Without a name, a suffix of 0–999 milliseconds is appended, so two downloads can get the
      // same name.
      var name = this.bdc_modelName.Text == "" ? "SPARQL connector " + DateTime.Now.Millisecond : this.bdc_modelName.Text;
      var typeAndVarpairs = this.getVariableMappingString();
      var types = this.getXMLforSelectedTypes();
      var nameSpace = SPContext.Current.Site.Url;
      var query = this.bdc_sparqlquery.Text;

      // update: newline and tab changes done on GUI.
      // Currently only these encoding-problems exist with XML. This may not be a complete list.
      query = query.Replace("&", "&amp;");
      query = query.Replace("<", "&lt;");

      // What follows is a crude "MVC" mapper.
      var template = BDCModelXMLSerializer.getBDCMTemplate();

      // Name and endpoint URL are XML-escaped before going into the template. The query is only
      // handled by the two replacements above.
      template = template.Replace("$$NAME$$", System.Security.SecurityElement.Escape(name));
      template = template.Replace("$$DATE$$", NOW);
      template = template.Replace("$$NAMESPACE$$", nameSpace);
      template = template.Replace("$$SPARQL_QUERY$$", query);
      template = template.Replace("$$ENDPOINT_URL$$", System.Security.SecurityElement.Escape(bdc_endpoint_url.Text));
      template = template.Replace("$$VARIABLE_MAPPINGS$$", typeAndVarpairs);
      template = template.Replace("$$TYPES$$", types);

      // Push the model to the user.
      this.Response.Clear();
      // Example: "My model" is downloaded as My_model.bdcm.
      string clientFilename = name.Replace(' ', '_');
      this.Response.AddHeader("Content-Disposition", "attachment; filename=" + clientFilename + ".bdcm");
      // The length is counted in bytes of the response encoding, not in characters.
      this.Response.AddHeader("Content-Length", this.Response.ContentEncoding.GetByteCount(template).ToString());
      this.Response.ContentType = "application/octet-stream"; // NOT "Application/Octet-Stream"
      this.Response.Flush();
      this.Response.Write(template);

      // Response.End stops the page so only the model file reaches the browser. In ASP.NET it does
      // this by throwing ThreadAbortException.
      this.Response.End();
    }
    /// <summary>
    /// Builds one type element per row of the binding table. Each type is numbered separately, e.g.
    /// two Text columns and one Integer give Text 1, Text 2, Integer 1. The label cell must come
    /// before the dropdown in a row, because the column name is taken from the last label seen.
    /// </summary>
    private string getXMLforSelectedTypes() {
      string res = "";
      Dictionary<string,string> typeToXML = BDCModelXMLSerializer.getTypeToXMLmapping();

      // count to allow for naming code-types differently by label-name and type.
      Dictionary<String,int> counter = new Dictionary<string,int>(); 

      var colname = "foo";
      foreach(TableRow tr in this.bdc_variable_mapping.Rows) {
        foreach(TableCell tc in tr.Cells) {
          var curCont = tc.Controls[0];
          if(curCont is Label) {
            colname = ((Label)curCont).Text;
          }
          if(curCont is DropDownList) {
            String type = ((DropDownList)curCont).SelectedItem.Text;

            // add type to counter if it does not exist.
            if(!counter.ContainsKey(type)){counter[type] = 0;}
            // increment current type counter.
            var currentCount = counter[type] = counter[type] + 1;
            
            // The dropdown text must be a key of the template mapping, or a KeyNotFoundException
            // is thrown.
            var typeElement = typeToXML[type];
            typeElement = typeElement.Replace("$$COUNTER$$", "" + currentCount);
            typeElement = typeElement.Replace("$$LABEL$$", colname == null ? "" : colname);
            res += typeElement + "\n";
          }
        }
      }
      return res;
    }
    public void onSendQuery(object sender, EventArgs args) {

      String q = this.bdc_sparqlquery.Text;
      String driverToken = this.bdc_endpoint_url.Text;

      try
      {
        // ... and retrieve type of endpoint (e.g. Virtuoso).
        String endpointType = this.bdc_endpoint_type.SelectedValue;

        // Get a driver for reading external sources, based on values from ASP.NET GUI. 
        IQueryRawInterface driver = GenericManager.getQueryRawStorage(endpointType, driverToken);

        // Query endpoint. (Exceptions are caught by onSendQuery) 
        SPARQLResponse<string, string> responseFromEndpoint  = driver.QueryRaw(q);

        // NOTE: non-select queries does not work (see how the exceptions are caught!!'
        var res = (SparqlResultSet)GraspTools.parseSPARQLResult(responseFromEndpoint.result, responseFromEndpoint.contentType);

        GraspQueryPrinter p = new GraspTablePrinter();
        // Shows only the first 20 rows unless "show all" is checked.
        var html = this.bdc_show_all_results.Checked ? p.getHTML(res) : p.getHTML(res, 20);
        this.bdc_results.Text = html;
        initializeVariableMappingControls(res);

        // Saved after the controls are built so the next postback can rebuild the same rows.
        this.ViewState["_bdcVariableMapping"] =  getVariableMappingString();
        this.bdc_query_error_label2.Text = "";
				
        if(res.Count > 20 && !bdc_show_all_results.Checked) {
          this.bdc_result_info.Text = "(First 20 results of " + res.Count + " total)";
        } else {
          this.bdc_result_info.Text = "(" + res.Count + " results)";
        }

        this.bdc_sparqlxml_results.Text = responseFromEndpoint.contentType.Equals("application/sparql-results+xml")
          ? GraspTools.PrintXML(responseFromEndpoint.result)
          : responseFromEndpoint.result;
      }
      // Hackey error-handling .. these print to the client-screen.
      catch (WebException e)
      {
        // Reads the body of the endpoint's error reply so it can be shown together with the
        // exception message.
        string msg = e.Response != null
          ? new System.IO.StreamReader(e.Response.GetResponseStream()).ReadToEnd()
          : "";
        if (e.Response != null) e.Response.Close();

        this.bdc_query_error_label2.ForeColor = System.Drawing.Color.Red;
        // Encoded because the text comes from the endpoint or an exception and is written into the
        // page.
        this.bdc_query_error_label2.Text = HttpUtility.HtmlEncode(e.Message + msg);
        this.bdc_results.Text = "";
        this.bdc_variable_mapping.Controls.Clear();
        // a later postback does not bring back the mapping of an earlier query
        this.ViewState["_bdcVariableMapping"] = "";
      }
      catch (Exception e) {
        this.bdc_query_error_label2.ForeColor = System.Drawing.Color.Red;
        this.bdc_query_error_label2.Text = HttpUtility.HtmlEncode(e.Message);
        this.bdc_results.Text = "";
        this.bdc_variable_mapping.Controls.Clear();
        // a later postback does not bring back the mapping of an earlier query
        this.ViewState["_bdcVariableMapping"] = "";
      }
    }
    /// <summary>
    /// Json like interpretation of how current variable mapping is represented in gui.
    /// </summary>
    private string getVariableMappingString() {
      List<String> colpairs = new List<String>();
      var colname = "foo";
      foreach(TableRow tr in this.bdc_variable_mapping.Rows) {
        foreach(TableCell tc in tr.Cells) {
          var curCont = tc.Controls[0];
          if(curCont is Label) {
            colname = ((Label)curCont).Text;
          }
          else if(curCont is DropDownList) {
            String type = ((DropDownList)curCont).SelectedItem.Text;
            colpairs.Add(colname + "=" + type);
          }
        }
      }
      // Example result: "s=URL,count=Integer". Page_Load parses this format back, so variable
      // names must not contain ',' or '='.
      return String.Join(",", colpairs.ToArray());
    }

    private void initializeVariableMappingControls(SparqlResultSet result) {
      bdc_variable_mapping.Controls.Clear();
      Dictionary<string,int> typeProposals = getTypeProposals(result);

      foreach(string varname in result.Variables) {
        // left cell.
        Label label =  new Label();
        label.Text = varname;
        label.EnableViewState = true;
        // right cell.
        DropDownList typeSelector = CreateTypeDropDown();
        typeSelector.ID = "bdc_type_" + varname;
        // Variables without a proposal start as Text (index 0).
        typeSelector.SelectedIndex = typeProposals.ContainsKey(varname) ? typeProposals[varname] : 0;
        // create table.
        TableCell cell_label = new TableCell();
        cell_label.Controls.Add(label);
        TableCell cell_type = new TableCell();
        cell_type.Controls.Add(typeSelector);

        // create row and add both cells in a row.
        TableRow row = new TableRow();
        row.Cells.Add(cell_label);
        row.Cells.Add(cell_type);

        bdc_variable_mapping.Rows.Add(row);
      }
    }

    private static DropDownList CreateTypeDropDown() {
      return new DropDownList {
        Items = { "Text", "Note", "Integer", "Number", "Boolean", "DateTime", "URL" },
        EnableViewState = true
      };
    }

    /// <summary>
    /// Proposes a dropdown index per variable from at most the first 21 result rows. The first row
    /// that decides a variable wins. Variables with no proposal fall back to Text in the caller.
    /// </summary>
    private Dictionary<string, int> getTypeProposals(SparqlResultSet result) {
      int varcount = 0;
      string varname; // need this later to retrive variable.
      foreach(string v in result.Variables)
      {
        varname = v;
        varcount++;
      }

      // Get an indication of types in result by running thought rows until all variables are found.
      int i = 0;
      Dictionary<string, int> typeMap = new Dictionary<string, int>();
      foreach(SparqlResult r in result.Results)
      {
        // Stops on the 22nd row, so rows 0 to 20 are examined.
        if(i++ > 20) {
          break;
        }

        foreach(string v in result.Variables)
        {
          varname = v;  // sorry, using closure helping variable.
          
          if(typeMap.ContainsKey(varname)) {
            continue;
          }

          // The numbers are indices into the CreateTypeDropDown list, e.g. 6 = URL and 2 =
          // Integer.
          if(r[varname] is UriNode) {
            typeMap.Add(varname, 6);
            continue;
          }

          else if(r[varname] is LiteralNode)
          {
            LiteralNode ln = (LiteralNode)r[varname];

            // Order matters: an integer literal would also convert as a number, and the Text and
            // Note checks are the fallbacks. So the stricter types are tried first.
            if(SPARQLDotNetTypeConverter.convertToInteger(ln) != null) {
              typeMap.Add(varname, 2);
              continue;
            }
            if(SPARQLDotNetTypeConverter.convertToNumber(ln) != null) {
              typeMap.Add(varname, 3);
              continue;
            }
            if(SPARQLDotNetTypeConverter.convertToDateTime(ln) != null) {
              typeMap.Add(varname, 5);
              continue;
            }
            if(SPARQLDotNetTypeConverter.convertToBoolean(ln) != null) {
              typeMap.Add(varname, 4);
              continue;
            }
            if(SPARQLDotNetTypeConverter.convertToURL(ln) != null) {
              typeMap.Add(varname, 6);
              continue;
            }
            if(SPARQLDotNetTypeConverter.convertToText(ln) != null) {
              typeMap.Add(varname, 0);
              continue;
            }
            if(SPARQLDotNetTypeConverter.convertToNote(ln) != null) {
              typeMap.Add(varname, 1);
              continue;
            }
          }
          else if(r[varname] is BlankNode) { // Assume literal.
            typeMap.Add(varname, 0);
            continue;
          }
        }
        // No more typeproposals to add -> break out of function.
        if(typeMap.Count == varcount) {
          break;
        }
      }
      return typeMap;
    }
    #endregion
    #region Page-rendering controls
    protected Label bdc_introduction;
    protected Label bdc_label_endpoint_type;
    protected DropDownList bdc_endpoint_type;

    protected TextBox bdc_endpoint_url;
    protected Label bdc_query_error_label;

    protected TextBox bdc_sparqlquery;
    protected Button bdc_send_query;

    protected Label bdc_query_error_label2;
    protected Label bdc_result_info;
    protected CheckBox bdc_show_all_results;
    protected Label bdc_no_results_text;
    protected Literal bdc_results;
    protected TextBox bdc_sparqlxml_results;
    protected Label bdc_no_results_text2;

    protected TextBox bdc_modelName;
    protected Table bdc_variable_mapping;

    protected Button bdc_createBDCFile;
    protected Button bdc_createModel;
    #endregion
  }
}
