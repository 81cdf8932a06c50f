/*
 * Renders the settings pane of SPARQLQueryWebPart and copies the posted values back onto the
 * selected part. The Init handler builds one form field name per setting from UniqueID;
 * RenderToolPart writes inputs with those names, and ApplyChanges reads the same names from
 * Request.Form, so all three must use the same suffixes. SyncChanges and CancelChanges both rerun
 * the part's query through the user control held as its first child and show any exception message
 * there. Element ids are fixed strings kept apart from the posted names; this class only renders
 * the elements that carry them.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Grasp.ServiceLibrary.QueryPrinters;
using Grasp.ServiceLibrary.Drivers;

namespace GraspServiceApplication.SPARQLQueryWebPart
{
    public class SPARQLQueryWebPartToolPart : ToolPart
    {
        /// <summary>
        /// Posted field names, each made of UniqueID plus a fixed suffix; they stay null until the
        /// Init handler has run.
        /// </summary>
        private string queryName;
        private string endpointURL;
        private string queryPrinterName;
        private string queryPrinterOptionsName;
        private string variableMapping;
        private string externalEndpointType;

        private void SPARQLQueryWebPartToolPart_Init(object sender, EventArgs e)
        {
            // The UniqueID prefix gives each tool part on a page its own names; e.g. a UniqueID of
            // "tp1" yields "tp1message" for the query textarea.
            queryName = UniqueID + "message";
            endpointURL = UniqueID + "endpointURL";
            queryPrinterName = UniqueID + "qprinter";
            queryPrinterOptionsName = UniqueID + "qprinteroptions";
            variableMapping = UniqueID + "variableMapping";
            externalEndpointType = UniqueID + "endpointType";

        }

        public SPARQLQueryWebPartToolPart()
        {
            Title = "SPARQL Query Webpart settings";
            // Wiring Init here means the names exist before rendering and before ApplyChanges
            // reads the post.
            Init += new EventHandler(SPARQLQueryWebPartToolPart_Init);
        }

        public override void ApplyChanges()
        {
            // The cast requires the pane's selected part to be a SPARQLQueryWebPart; any other
            // type throws InvalidCastException.
            SPARQLQueryWebPart wp = (SPARQLQueryWebPart)ParentToolPane.SelectedWebPart;

            // Each setting is read by the name built in the Init handler and stored unchanged,
            // e.g. the raw query text.
            wp.Query = Page.Request.Form[queryName];
            // Request.Form returns null for a name that was not posted. Browsers do not submit
            // disabled inputs, so if these fields were rendered disabled (EndpointURL was empty)
            // and stay disabled, EndpointURL and EndpointType become null.
            wp.EndpointURL = Page.Request.Form[endpointURL];
            wp.QueryPrinter = Page.Request.Form[queryPrinterName];
            wp.QueryPrinterOptions = Page.Request.Form[queryPrinterOptionsName];
            wp.VariableMappings = Page.Request.Form[variableMapping];
            wp.EndpointType = Page.Request.Form[externalEndpointType];
        }

        /// <summary>
        /// Reruns the stored query with true as the second argument, the same call CancelChanges
        /// makes; both catch blocks pass only the message to the control.
        /// </summary>
        public override void SyncChanges()
        {
            SPARQLQueryWebPart wp =
                       (SPARQLQueryWebPart)ParentToolPane.SelectedWebPart;

            // Reads the control as the part's first child, where CreateChildControls adds it.
            SPARQLQueryWebPartUserControl myControl = wp.Controls[0] as SPARQLQueryWebPartUserControl;
            try
            {
                myControl.doQuery(wp.Query, true);
            }
            catch (System.Net.WebException ex)
            {
                myControl.setErrorText(ex.Message);
            }
            catch (Exception ex)
            {
                myControl.setErrorText(ex.Message);
            }

        }

        /// <summary>
        /// Runs the query from the values held on the part, since nothing from the form has been
        /// applied.
        /// </summary>
        public override void CancelChanges()
        {
            SPARQLQueryWebPart wp =
                       (SPARQLQueryWebPart)ParentToolPane.SelectedWebPart;

            SPARQLQueryWebPartUserControl myControl = wp.Controls[0] as SPARQLQueryWebPartUserControl;
            try
            {
                myControl.doQuery(wp.Query, true);
            }
            catch (System.Net.WebException ex)
            {
                myControl.setErrorText(ex.Message);
            }
            catch (Exception ex)
            {
                myControl.setErrorText(ex.Message);
            }
        }

        protected override void RenderToolPart(HtmlTextWriter output)
        {
            SPARQLQueryWebPart wp = (SPARQLQueryWebPart)ParentToolPane.SelectedWebPart;

            // Labels come from the Grasp_ServiceApplication resource file, in the current web's
            // language.
            string externalEndpointText = SPUtility.GetLocalizedString("$Resources:grasp_sparql_webpart_external_endpoint", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
            string sparqlQueryText = SPUtility.GetLocalizedString("$Resources:grasp_sparql_webpart_sparqlquery", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
            string queryPrintersText = SPUtility.GetLocalizedString("$Resources:grasp_sparql_webpart_queryprinters", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
            string optionsText = SPUtility.GetLocalizedString("$Resources:grasp_sparql_webpart_options", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
            string helpText = SPUtility.GetLocalizedString("$Resources:grasp_sparql_webpart_help", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
            string endpointTypeText = SPUtility.GetLocalizedString("$Resources:grasp_sparql_webpart_endpoint_type", "Grasp_ServiceApplication", SPContext.Current.Web.Language);

            output.Write("<div>");

            // Both flags depend on a non-empty EndpointURL. With "" or null, the checkbox is
            // unchecked and the select and URL box get disabled='true'; with any URL, the box is
            // checked and both stay enabled.
            string checkedText = wp.EndpointURL != null && !wp.EndpointURL.Equals("") ? "checked=\"checked\"" : "";
            string disabledText = wp.EndpointURL != null && !wp.EndpointURL.Equals("") ? "" : "disabled='true'";

            output.Write("<table style=\"width: 100%\">");
            output.Write("<tr><td>");
            // The checkbox has an id but no name, so its state is not part of the post that
            // ApplyChanges reads.
            output.Write("<input type='checkbox' id='grasp_sparql_use_other_endpoint' " + checkedText + ">" + externalEndpointText);
            output.Write("</input>");
            output.Write("</td>");
            output.Write("<td>");
            //Create the endpoint types dropdown.
            output.Write("<span style=\"margin-left: 10px\">" + endpointTypeText + "</span>");
            // Posted under externalEndpointType, so ApplyChanges receives the chosen option's
            // value, which is the driver name.
            output.Write("<select name=\"" + externalEndpointType + "\" id='grasp_sparql_endpoint_type' " + disabledText + " style=\"margin-left: 5px\">");
            string[] drivers = GenericManager.getDriverTypesForExternalEndpoints();
            foreach (string driver in drivers)
            {
                // An option is preselected only when its driver name exactly equals EndpointType;
                // with no match, the browser shows the first option.
                string isSelected = wp.EndpointType != null && wp.EndpointType.Equals(driver) ? "selected=\"true\"" : "";
                // Each driver's display label comes from a resource key ending in that driver's
                // name.
                string driverName = SPUtility.GetLocalizedString("$Resources:grasp_sparql_webpart_driver_" + driver, "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                output.Write("<option name=\"" + driver + "\" value=\"" + driver + "\" " + isSelected + ">" + driverName + "</option>");
            }
            output.Write("</select>");
            output.Write("</td></tr>");
            output.Write("<tr><td colspan=\"2\">");
            // The URL is HTML-encoded inside the single-quoted value attribute, and a null URL
            // renders as an empty value.
            output.Write("<input type='text' value='" + SPEncode.HtmlEncode(wp.EndpointURL == null ? "" : wp.EndpointURL) + "' name='" +endpointURL + "' id='grasp_sparql_endpoint_url' " + disabledText + " style=\"width: 100%\"></input>");
            output.Write("</td><td>");
            // The status images are rendered hidden with display: none.
            output.Write("<img id=\"grasp_sparql_sparqlendpoint_ajax\" alt=\"\" src=\"/~/_layouts/GraspServiceApplication/Css/Images/ajax-loader.gif\" style=\"display: none\" />");
            output.Write("<img id=\"grasp_sparql_sparqlendpoint_check_mark_green\" alt=\"\" src=\"/~/_layouts/GraspServiceApplication/Css/Images/check_mark_green.png\" style=\"display: none\" />");
            output.Write("<img id=\"grasp_sparql_sparqlendpoint_check_mark_red\" alt=\"\" src=\"/~/_layouts/GraspServiceApplication/Css/Images/check_mark_red.png\" style=\"display: none\" />");
            
            output.Write("</td></tr>");
            output.Write("</table>");

            output.Write("</div>");

            //Create the sparql query text area
            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write(sparqlQueryText);
            output.Write("<img id=\"grasp_sparql_sparqlquery_check_mark_green\" alt=\"\" src=\"/~/_layouts/GraspServiceApplication/Css/Images/check_mark_green.png\" style=\"display: none\" />");
            output.Write("<img id=\"grasp_sparql_sparqlquery_check_mark_red\" alt=\"\" src=\"/~/_layouts/GraspServiceApplication/Css/Images/check_mark_red.png\" style=\"display: none\" />");
            // The query is HTML-encoded inside the textarea, so characters such as < in a FILTER
            // come back unchanged when the form is posted.
            output.Write("<textarea rows='20' cols='80' name= '" + queryName + "' id='grasp_sparql_query_edit'>");
            output.Write(SPEncode.HtmlEncode(wp.Query) + "</textarea>");
            output.Write("</div>");

            output.Write("<img id=\"grasp_sparql_variable_mapping_ajax\" alt=\"\" src=\"/~/_layouts/GraspServiceApplication/Css/Images/ajax-loader.gif\" style=\"display: none\" />");

            // VariableMappings is encoded here, posted under the variableMapping name and stored
            // again by ApplyChanges.
            output.Write("<input type=\"hidden\" id=\"grasp_sparql_variable_mapping_json\" name=\""+variableMapping+"\" value=\"" + SPEncode.HtmlEncode(wp.VariableMappings)+"\"/>");
            // This container is rendered empty.
            output.Write("<div id=\"grasp_sparql_variable_mapping\">");
            output.Write("</div>");


            //query printers table
            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write(queryPrintersText + ": <select name=\"" + queryPrinterName + "\" id='grasp_sparql_queryprinter_select'>");
            // The lambda builds one option per registered printer, and the returned string is
            // written as a single block: the option's name and text are the printer's Name, and
            // its value is the printer's ID.
            String html = GraspQueryPrinter.foreachQueryPrinter(x => {
                // The comparison runs on wp.QueryPrinter with string.Equals, so it is exact and
                // case-sensitive.
                String isSelected = wp.QueryPrinter.Equals(x.ID) ? "selected=\"true\"" : "";
                // The printer is fetched again by ID to read HelpURL and HasAdditionalOptions,
                // which become custom option attributes; the bool is formatted as "True" or
                // "False".
                GraspQueryPrinter qprinter = GraspQueryPrinter.getQueryPrinter(x.ID);
                return String.Format("<option name=\"{0}\" value=\"{1}\" {2} helpURL=\"{3}\" hasAdditionalOptions=\"{4}\">{0}</option>",
                    x.Name, x.ID, isSelected, qprinter.HelpURL, qprinter.HasAdditionalOptions);
            });
            output.Write(html);
            output.Write("</select>");
            output.Write("</div>");

            // printers option areas
            output.Write("<div style=\"margin-top: 10px;\">");
            // The help link is rendered with an empty href.
            output.Write(optionsText + ": <a id=\"grasp_sparql_queryprinter_help\" target=\"_blank\" href=\"\">"+helpText+"</a>");
            output.Write("</div>");

            output.Write("<div>");
            // The options textarea is posted under queryPrinterOptionsName, and its content is
            // encoded the same way as the query.
            output.Write("<textarea rows='6' style='resize: none;width: 100%' name= '" + queryPrinterOptionsName + "' id='grasp_sparql_additionaloptions'>");
            output.Write(SPEncode.HtmlEncode(wp.QueryPrinterOptions) + "</textarea>");
            output.Write("</div>");
            
        }
    }
}
