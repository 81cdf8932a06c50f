/*
 * Prepares term store pages for the GRASP client scripts. Page_Load looks at the request URL and
 * acts only on termstoremanager.aspx, TermStoreParentOrChildSelectDialog.aspx and the GRASP
 * TermTreeBrowser.aspx page. On those pages it registers jQuery and its plugins, then adds
 * page-specific scripts and the tree view style sheet. OnInit attaches a Page.Init handler that
 * writes the localized strings those scripts need into the global GRASP.lang object. Unlike
 * AdditionalHead, neither method checks for the administration web application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Grasp.ServiceLibrary.Tools;

namespace GraspServiceApplication.ControlTemplates.GraspServiceApplication {
    public class AdditionalHeadCA : UserControl {

        protected void Page_Load(object sender, EventArgs e) {
            Uri uri = HttpContext.Current.Request.Url;
            String siteUrl = SPContext.Current.Site.Url;
            // The URL tests are case-sensitive substring matches on the absolute URL. Any other
            // page gets no scripts or styles from this method.
            if (uri.AbsoluteUri.Contains("/termstoremanager.aspx") || uri.AbsoluteUri.Contains("/TermStoreParentOrChildSelectDialog.aspx") || uri.AbsoluteUri.Contains("/GraspServiceApplication/TermTreeBrowser.aspx")) {
                //For termstoremanager.aspx some scripts from application layouts are needed
                Page.ClientScript.RegisterClientScriptInclude("jquery", "/~/_layouts/GraspServiceApplication/Scripts/jquery-1.8.3.min.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.url", "/~/_layouts/GraspServiceApplication/Scripts/jquery.url-2.2.1.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.json", "/~/_layouts/GraspServiceApplication/Scripts/jquery.json-2.4.min.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", "/~/_layouts/GraspServiceApplication/Scripts/jquery.cookie-1.4.js");

                // The parent-or-child selection dialog skips dialogs.js. Instead it gets the
                // dynatree tree, the autocomplete styles and select_terms_dialog_ca.js below.
                if (!uri.AbsoluteUri.Contains("/TermStoreParentOrChildSelectDialog.aspx"))
                {
                    Page.ClientScript.RegisterClientScriptInclude("dialogs.js", "/~/_layouts/GraspServiceApplication/Scripts/dialogs.js");
                }
                // termstore_manage_ca.js is added only on the term store manager page.
                if (uri.AbsoluteUri.Contains("/termstoremanager.aspx")){
                    Page.ClientScript.RegisterClientScriptInclude("termstore_manage_ca", "/~/_layouts/GraspServiceApplication/Scripts/termstore_manage_ca.js");
                }
                if (uri.AbsoluteUri.Contains("/TermStoreParentOrChildSelectDialog.aspx")) {
                    Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui.custom.js");
                    // This key jquery.cookie is already registered above under the same type, so
                    // ClientScriptManager keeps the jquery.cookie-1.4.js include and ignores this
                    // one.
                    Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.cookie.js");
                    Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.dynatree.js");
                    Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", "/~/_layouts/GraspServiceApplication/Scripts/termtreeview_webpart.js");
                    Page.ClientScript.RegisterClientScriptInclude("select_terms_dialog_ca", "/~/_layouts/GraspServiceApplication/Scripts/select_terms_dialog_ca.js");

                    CssRegistration.Register(siteUrl + "/_layouts/GraspServiceApplication/Scripts/dynatree/ui.dynatree.css");
                    CssRegistration.Register(siteUrl + "/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui-autocomplete.css");
                }
                CssRegistration.Register(siteUrl + "/_layouts/GraspServiceApplication/Css/grasp_termtreeview.css");
            }
        }

        /// <summary>
        /// The strings are emitted from a Page.Init handler, which runs when the page raises Init
        /// after its controls have been initialized. Unlike Page_Load, this part runs on every page
        /// that contains the control.
        /// </summary>
        protected override void OnInit(EventArgs e) {
            Page.Init += delegate(Object sender, EventArgs e_Init) {
                // grasp_tps_parent_terms appears twice in this list, here and again further down.
                // addLangConstant skips the second call, so the map and the script hold the string
                // once.
                Dictionary<String, String> langMap = new Dictionary<String, String>();
                addLangConstant(langMap, "grasp_tps_dialog_title");
                addLangConstant(langMap, "grasp_tps_parent_terms");
                addLangConstant(langMap, "grasp_change_button");
                addLangConstant(langMap, "grasp_tps_change_parents");
                addLangConstant(langMap, "grasp_custom_properties_tab");
                addLangConstant(langMap, "grasp_tps_change_children");
                addLangConstant(langMap, "grasp_tcs_dialog_title");
                addLangConstant(langMap, "grasp_tcs_child_terms");
                addLangConstant(langMap, "grasp_termstore_command_open_term");
                addLangConstant(langMap, "grasp_termstore_update_warning");
                addLangConstant(langMap, "grasp_custom_properties_property");
                addLangConstant(langMap, "grasp_custom_properties_value");
                addLangConstant(langMap, "grasp_termstore_command_export_group");
                addLangConstant(langMap, "grasp_termstore_command_export_termset");
                addLangConstant(langMap, "grasp_dialog_term_export_title");
                addLangConstant(langMap, "grasp_mmd_edit_warning");
                addLangConstant(langMap, "grasp_tps_related_terms");
                addLangConstant(langMap, "grasp_trs_change_related");
                addLangConstant(langMap, "grasp_trs_dialog_title");
                addLangConstant(langMap, "grasp_menu_upload_into_termstore");
                addLangConstant(langMap, "grasp_dialog_term_import_title");
                addLangConstant(langMap, "grasp_dialog_please_wait");
                addLangConstant(langMap, "grasp_dialog_term_importing");
                addLangConstant(langMap, "grasp_file_too_large");
                addLangConstant(langMap, "grasp_proceed");
                addLangConstant(langMap, "grasp_ok");
                addLangConstant(langMap, "grasp_cancel");
                addLangConstant(langMap, "grasp_term_treeview_webpart_termset");
                addLangConstant(langMap, "grasp_term_treeview_webpart_group");
                addLangConstant(langMap, "grasp_tps_parent_terms");
                addLangConstant(langMap, "grasp_tps_parent_term");
                addLangConstant(langMap, "grasp_mt_description");
                addLangConstant(langMap, "grasp_mt_synonyms");
                addLangConstant(langMap, "grasp_mt_synonym");
                addLangConstant(langMap, "grasp_treebrowser_title");
                List<String> entriesList = new List<String>();
                // Values are escaped for a double-quoted JavaScript string: Save "all" followed by
                // a newline becomes Save \"all\". The merge loop in the script keeps strings
                // already in GRASP.lang unless the same key is set again.
                foreach (String key in langMap.Keys) {
                    entriesList.Add(key + " : \"" + (langMap[key]).Replace("\"", "\\\"").Replace("\n", "") + "\"");
                }
                string html = @"<script type=""text/javascript"">
                    var GRASP;
                    GRASP = GRASP || {};
                    GRASP.lang = GRASP.lang || {};
                    GRASP.lang_temp = {
                        " + String.Join(",\n", entriesList.ToArray()) + @" };
                   for (var c in GRASP.lang_temp) { 
                        GRASP.lang[c] = GRASP.lang_temp[c];
                   }</script>";
                // Registered under this control's type with key grasp_global_lang, so a second
                // registration with the same type and key on one page is ignored.
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "grasp_global_lang", html);
            };
        }

        /// <summary>
        /// Resolves $Resources:id in the Grasp_ServiceApplication resources for the current web's
        /// language. An id already in the map returns early, so a repeated id neither throws nor
        /// causes a second lookup.
        /// </summary>
        private void addLangConstant(Dictionary<String, String> langMap, String id) {
            if (langMap.ContainsKey(id)) return;
            langMap.Add(id, SPUtility.GetLocalizedString("$Resources:" + id, "Grasp_ServiceApplication", SPContext.Current.Web.Language));
        }
    
    }
}
