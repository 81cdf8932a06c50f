/*
 * Prepares ordinary site pages for the GRASP client scripts by registering scripts and style
 * sheets and by creating a global GRASP JavaScript object that later scripts extend. OnInit
 * attaches a handler to the page's Init event. That handler adds a hidden import dialog, hides
 * triplestore and termstore menu entries where needed, and writes the localized strings into
 * GRASP.lang. Page_Load then registers the query printer object and the script and CSS includes,
 * some of them only on particular pages. Both steps return at once on the central administration
 * web application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace GraspServiceApplication.ControlTemplates.GraspServiceApplication {
    public class AdditionalHead : UserControl{

        /// <summary>
        /// Includes are registered with ClientScriptManager, which keeps only the first
        /// registration for a given type and key. The order of the calls below therefore decides
        /// which file is used when two of them share a key.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e) {
            
            if (SPContext.Current.Site.WebApplication.IsAdministrationWebApplication) {
                return;
            }
            String webUrl = SPContext.Current.Web.Url;

            // The inline script creates GRASP only if it is absent and gives it a QueryPrinter.
            // addQPInitFunction collects functions, and runInitFunctions later calls each of them
            // with the node it is given, in the order they were added.
            String jsConstants = @"<script type=""text/javascript"">
                
                // GRASP is the global object of the GRASP solution in javascript
                var GRASP;
                GRASP = GRASP || {};
                GRASP.QueryPrinterClass = function() { 
                    var that = this;
                    var initFunctions = [];
                    that.addQPInitFunction = function(f) {
                        initFunctions.push(f);
                    };
                    that.runInitFunctions = function(queryNode) {
                        for(var i = 0; i < initFunctions.length; i++) {
                            initFunctions[i](queryNode);
                        }
                    };
                    return that;
                };
                GRASP.QueryPrinter = new GRASP.QueryPrinterClass();
            </script>";
            jsConstants = jsConstants.Replace("<%= SPContext.Current.Web.Url %>", webUrl);

            Uri uri = HttpContext.Current.Request.Url;
            // Registered as a block under the key grasp_qp_init for this control's type, so it is
            // emitted once per page even if the registration is repeated.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), "grasp_qp_init", jsConstants);
            // bdc_sparql.js is loaded from the current web's layouts path, while the other
            // includes use the "/~/_layouts" form.
            Page.ClientScript.RegisterClientScriptInclude(GetType(), "bdc_sparql.js", webUrl + "/_layouts/GraspServiceApplication/Scripts/CreateSPARQLBDCModel/bdc_sparql.js");
            Page.ClientScript.RegisterClientScriptInclude("jquery", "/~/_layouts/GraspServiceApplication/Scripts/jquery-1.8.3.min.js");
            Page.ClientScript.RegisterClientScriptInclude("jquery.url", "/~/_layouts/GraspServiceApplication/Scripts/jquery.url-2.2.1.js");
            Page.ClientScript.RegisterClientScriptInclude("jquery.json", "/~/_layouts/GraspServiceApplication/Scripts/jquery.json-2.4.min.js");
            Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", "/~/_layouts/GraspServiceApplication/Scripts/jquery.cookie-1.4.js");
            String siteUrl = SPContext.Current.Site.Url;

            //deactivate embedded dialog-stuff while in TermStoreSelectDialog.aspx
            if (!uri.AbsoluteUri.Contains("/TermStoreSelectDialog.aspx"))
            {
                Page.ClientScript.RegisterClientScriptInclude(GetType(), "dialogs.js", webUrl + "/_layouts/GraspServiceApplication/Scripts/dialogs.js");
            }
            // The page test is a case-sensitive substring match on the full URL. A match on
            // FldNewEx.aspx or FldEditEx.aspx adds the dynatree tree, the autocomplete styles and
            // edit_mmd_property.js.
            if (uri.AbsoluteUri.Contains("/FldNewEx.aspx") || uri.AbsoluteUri.Contains("/FldEditEx.aspx")) {
                Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui.custom.js");
                // This include reuses the key jquery.cookie, already registered above under the
                // same type. ClientScriptManager therefore keeps the jquery.cookie-1.4.js include
                // and skips this one.
                Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.cookie.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.dynatree.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", "/~/_layouts/GraspServiceApplication/Scripts/termtreeview_webpart.js");
                Page.ClientScript.RegisterClientScriptInclude("edit_mmd_property", "/~/_layouts/GraspServiceApplication/Scripts/edit_mmd_property.js");
                CssRegistration.Register(siteUrl + "/_layouts/GraspServiceApplication/Scripts/dynatree/ui.dynatree.css");
                CssRegistration.Register(siteUrl + "/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui-autocomplete.css");
            }
            // basicsearch.js and the term tree view style sheet are added on every page outside
            // central administration.
            Page.ClientScript.RegisterClientScriptInclude("basicsearch", "/~/_layouts/GraspServiceApplication/Scripts/basicsearch.js");
            CssRegistration.Register(siteUrl + "/_layouts/GraspServiceApplication/Css/grasp_termtreeview.css");
            
        }

        /// <summary>
        /// The work is deferred to a Page.Init handler. The handler runs when the page raises its
        /// own Init, after its controls have been initialized, so Page.Header is in place when
        /// controls are added to it.
        /// </summary>
        protected override void OnInit(EventArgs e) {
            if (SPContext.Current.Site.WebApplication.IsAdministrationWebApplication) {
                return;
            }
            Page.Init += delegate(Object sender, EventArgs e_Init) {
                String webUrl = SPContext.Current.Web.Url;
                // The import dialog markup goes into the control that contains Page.Header, not
                // into the head itself. It stays invisible through its inline display:none style.
                Page.Header.Parent.Controls.Add(new LiteralControl(@"<div id=""import_terms_dialog"" style=""display:none;"">
                        <input type=""checkbox"" name=""import_terms_dialog_cb1"" value=""import_terms_dialog_cb1"" id=""import_terms_dialog_cb1"">Checkbox1</input>
                        //TODO: implement dialog controls<br />
                        <input type=""button"" id=""import_terms_dialog_submitButton""  value=""Import"" />
                       </div>"));
                //hide unused context menu entries in document view (using css)
                SPList list = SPContext.Current.List;
                // The menu entries are hidden only when there is a current list and it has no
                // content type named OntologyMetadata. The CSS matches menu items by their text
                // attribute, so each selector uses the resource string in the web's language. A
                // web in another language thus hides the entries under their translated labels.
                if(list != null)
                	if (list.ContentTypes["OntologyMetadata"] == null) {
                    String str_menu_upload_into_triplestore = SPUtility.GetLocalizedString("$Resources:grasp_menu_upload_into_triplestore", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                    String str_menu_delete_from_triplestore = SPUtility.GetLocalizedString("$Resources:grasp_menu_delete_from_triplestore", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                    String str_menu_upload_into_termstore = SPUtility.GetLocalizedString("$Resources:grasp_menu_upload_into_termstore", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                    Page.Header.Controls.Add(new LiteralControl(@"<style>
div.ms-MenuUIULItem[text=""" + str_menu_upload_into_triplestore + @"""],
div.ms-MenuUIULItem[text=""" + str_menu_delete_from_triplestore + @"""],
div.ms-MenuUIULItem[text=""" + str_menu_upload_into_termstore + @"""]
{
display: none !important;
}</style>"));
                }

                // Each id is resolved against the Grasp_ServiceApplication resources and stored
                // under the id itself, which becomes the JavaScript property name. addLangConstant
                // here uses Dictionary.Add, which throws on a repeated key, so every id in this
                // list must be unique.
                Dictionary<String, String> langMap = new Dictionary<String, String>();
                addLangConstant(langMap, "grasp_bdc_endpoint_ok");
                addLangConstant(langMap, "grasp_bdc_endpoint_not_ok");
                addLangConstant(langMap, "grasp_dialog_term_import_title");
                addLangConstant(langMap, "grasp_dialog_term_importing");
                addLangConstant(langMap, "grasp_dialog_term_export_title");
                addLangConstant(langMap, "grasp_dialog_please_wait");
                addLangConstant(langMap, "grasp_term_treeview_webpart_searchterm_button");
                addLangConstant(langMap, "grasp_sparql_webpart_mapping_show");
                addLangConstant(langMap, "grasp_sparql_webpart_mapping_link_to");
                addLangConstant(langMap, "grasp_sparql_webpart_mapping_link_to_doc");
                addLangConstant(langMap, "grasp_sparql_webpart_mapping_send");
                addLangConstant(langMap, "grasp_sparql_webpart_mapping_hide");
                addLangConstant(langMap, "grasp_tss_dialog_title");
                addLangConstant(langMap, "grasp_enter_more_than_one_char");
                addLangConstant(langMap, "grasp_dlview_all_mmds");
                addLangConstant(langMap, "grasp_mmd_edit_warning");
                addLangConstant(langMap, "grasp_term_treeview_webpart_termset");
                addLangConstant(langMap, "grasp_term_treeview_webpart_group");
                addLangConstant(langMap, "grasp_tps_parent_terms");
                addLangConstant(langMap, "grasp_tps_parent_term");
                addLangConstant(langMap, "grasp_mt_description");
                addLangConstant(langMap, "grasp_mt_synonyms");
                addLangConstant(langMap, "grasp_mt_synonym");
                addLangConstant(langMap, "grasp_treerefiner_removefacet");
                addLangConstant(langMap, "grasp_file_too_large");
                addLangConstant(langMap, "grasp_proceed");
                addLangConstant(langMap, "grasp_treebrowser_title");
                List<String> entriesList = new List<String>();
                // Each value is placed in a double-quoted JavaScript string: double quotes are
                // escaped and newlines dropped. For example, a value Click "OK" followed by a
                // newline and now becomes key : "Click \"OK\"now".
                foreach (String key in langMap.Keys) {
                    entriesList.Add(key + " : \"" + (langMap[key]).Replace("\"", "\\\"").Replace("\n", "") + "\"");
                }
                // The entries are joined with commas into one object literal and then copied key
                // by key into GRASP.lang. Strings set there by other blocks are kept, and a key
                // present in both takes the value of the block that runs last.
                string html = @"<script type=""text/javascript"">
                    var GRASP;
                    GRASP = GRASP || {};
                    GRASP.lang = GRASP.lang || {};
                    GRASP.lang_temp = {
                        " + String.Join(",\n", entriesList.ToArray()) + @" };
                   for (var c in GRASP.lang_temp) { 
                        GRASP.lang[c] = GRASP.lang_temp[c];
                   }</script>";
                // Keyed by this control's type together with grasp_global_lang, so it does not
                // collide with the block of the same key that AdditionalHeadCA registers under its
                // own type.
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "grasp_global_lang", html);   
            };
            base.OnInit(e);
        }

        /// <summary>
        /// Looks up $Resources:id in the Grasp_ServiceApplication resource file for the current
        /// web's language and adds the result to the map under id.
        /// </summary>
        private void addLangConstant(Dictionary<String,String> langMap, String id) {
            langMap.Add(id, SPUtility.GetLocalizedString("$Resources:" + id, "Grasp_ServiceApplication", SPContext.Current.Web.Language));
        }
    }
}
