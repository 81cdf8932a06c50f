/*
 * Provides the editing pane for DocumentList settings. At Init it builds form field names from its
 * UniqueID. RenderToolPart writes raw HTML inputs under those names, prefilled from the selected
 * web part, and ApplyChanges reads the posted values under the same names and stores them on the
 * part. The managed-property drop-down starts with an "all" entry valued by the empty GUID,
 * followed by the managed metadata fields GraspTools returns for the current site.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Administration.Claims;

using Microsoft.BusinessData.MetadataModel;
using Grasp.ServiceLibrary.Tools;

namespace GraspServiceApplication.DocumentList
{
    public class DocumentListToolPart : ToolPart
    {

        string mTermStore;
        string mProperty;
        string mQueryPrinterOptions;
        string mTreeviewVariable;
        string mIncludeSubterms;
        

        /// <summary>
        /// The UniqueID prefix keeps these names distinct per tool part instance. Init runs before
        /// both rendering and ApplyChanges, so the names exist when either reads them.
        /// </summary>
        private void DocumentListToolPart_Init(object sender, EventArgs e)
        {
            mTermStore = this.UniqueID + "termstore";
            mProperty = this.UniqueID + "properties";
            mQueryPrinterOptions = this.UniqueID + "queryprinteroptions";
            mTreeviewVariable = this.UniqueID + "treeviewVariable";
            mIncludeSubterms = this.UniqueID + "includeSubterms";

        }

        public DocumentListToolPart()
        {
            this.Title = "Document List Webpart settings";
            this.Init += new EventHandler(DocumentListToolPart_Init);
        }

        public override void ApplyChanges()
        {
            // The cast relies on the selected part being a DocumentList, whose GetToolParts adds
            // this tool part.
            DocumentList currentWebPart =
                (DocumentList)ParentToolPane.SelectedWebPart;
            // A field missing from the post yields null, which is stored as is.
            currentWebPart.ManagedProperty = this.Page.Request.Form[mProperty];
            currentWebPart.QueryPrinterOptions = this.Page.Request.Form[mQueryPrinterOptions];
            currentWebPart.TreeViewVariable = this.Page.Request.Form[mTreeviewVariable];
            // A checkbox without a value attribute posts "on" when checked and nothing when
            // unchecked, so an unchecked box stores false.
            currentWebPart.IncludeSubterms = this.Page.Request.Form[mIncludeSubterms] == "on";

        }

        public override void SyncChanges()
        {
        }

        public override void CancelChanges()
        {
        }

        protected override void RenderToolPart(HtmlTextWriter output)
        {
                  

            DocumentList currentWebPart =
                    (DocumentList)ParentToolPane.SelectedWebPart;

            // Labels come from the Grasp_ServiceApplication resources in the current web's
            // language.
            String labelTermStore = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_termstore", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
            String labelName = SPUtility.GetLocalizedString("$Resources:grasp_treenode_variable_name", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
            String labelManagedPropery = SPUtility.GetLocalizedString("$Resources:grasp_dlview_managed_properties", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
            String labelIncludesubterms = SPUtility.GetLocalizedString("$Resources:grasp_dlview_include_subterms", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
            String labelAllManagedPropery = SPUtility.GetLocalizedString("$Resources:grasp_dlview_all_mmds", "Grasp_ServiceApplication", SPContext.Current.Web.Language);

            output.Write("<div style=\"margin-top: 10px;\">");

            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write(labelManagedPropery+"<select name=\"" + mProperty + "\" id='grasp_documentlist_webpart_managedProperties' style=\"width: 100%\">");


            String selected;
            // The empty-GUID option stands for all managed metadata properties and is marked
            // selected when the stored value is that GUID string.
            selected = Guid.Empty.ToString().Equals(currentWebPart.ManagedProperty) ? "selected=\"true\"" : "";
            output.Write(string.Format("<option name=\"{0}\" value=\"{1}\" " + selected + ">{2}</option>", Guid.Empty.ToString(), Guid.Empty.ToString(),labelAllManagedPropery));

            var fieldspecs = Grasp.ServiceLibrary.Tools.GraspTools.getAllManagedMetadataProperties(Microsoft.SharePoint.SPContext.Current.Site);

            foreach (var fieldspec in fieldspecs)
            {

                TaxonomyField field = (TaxonomyField)fieldspec.Field;

                // Option values are field ids, so ManagedProperty ends up holding either a field
                // GUID or the empty GUID.
                String guid = field.Id.ToString();

                // Matching compares the GUID's default lower-case string exactly. A stored value
                // in another format or case selects nothing, and the browser shows the first
                // option.
                selected = guid.Equals(currentWebPart.ManagedProperty) ? "selected=\"true\"" : "";

                // Fields that come with a list get its title in brackets, which tells same-named
                // fields apart; every title is HTML-encoded before output.
                String label = (fieldspec.List==null)?SPEncode.HtmlEncode(field.Title):SPEncode.HtmlEncode(field.Title)+" ["+SPEncode.HtmlEncode(fieldspec.List.Title)+"]";

                output.Write(string.Format("<option name=\"{0}\" value=\"{1}\" " + selected + ">{2}</option>", SPEncode.HtmlEncode(guid), SPEncode.HtmlEncode(guid), label));
            }
            output.Write("</select>");
            output.Write("</div>");


            output.Write("<div style=\"margin-top: 10px;\">");
            String subtermchk = currentWebPart.IncludeSubterms ? "checked=\"checked\"" : "";
            output.Write("<input name='" + mIncludeSubterms + "' type='checkbox' id='grasp_documentlist_webpart_include_subterms' "+subtermchk+">" + labelIncludesubterms);
            output.Write("</div>");

            output.Write("<div style=\"margin-top: 10px;\">");
            // Stored values are HTML-encoded when echoed into the value attribute and the
            // textarea, so quotes or angle brackets in them keep the markup intact.
            output.Write(labelName + "<input type='text' name=\"" + mTreeviewVariable + "\" id='grasp_documentlist_webpart_filter_variable_name' value=\"" + SPEncode.HtmlEncode(currentWebPart.TreeViewVariable) +"\" style=\"width: 100%\"/>");
            output.Write("</div>");


            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write("<textarea rows='6' style='resize: none;width: 100%' name= '" + mQueryPrinterOptions + "'>");
            output.Write(SPEncode.HtmlEncode(currentWebPart.QueryPrinterOptions) + "</textarea>");
            output.Write("</div>");
            output.Write("</div>");
        }
    }
}
