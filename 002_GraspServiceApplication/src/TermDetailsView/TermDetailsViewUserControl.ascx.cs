using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Taxonomy;
using System.Globalization;
using Microsoft.SharePoint.WebPartPages;
using Grasp.ServiceLibrary;
using System.Collections.ObjectModel;
using Grasp.ServiceLibrary.Data;
using System.Web.Services;
using Newtonsoft.Json;
using Microsoft.SharePoint.Administration.Claims;
using System.Globalization;

namespace GraspServiceApplication.TermDetailsView
{
    /// <summary>
    /// The term details user control.
    /// </summary>
    public partial class TermDetailsViewUserControl : UserControl
    {
        private string termId_parameter = null;
        /// <summary>
        /// The web part control
        /// </summary>
        private TermDetailsView _webPartControl;

        /// <summary>
        /// Gets or sets the web part control.
        /// </summary>
        /// <value>The web part control.</value>
        public TermDetailsView WebPartControl
        {
            get { return _webPartControl; }
            set { _webPartControl = value; }
        }
        /// <summary>
        /// Gets the user data (if set).
        /// </summary>
        /// <value>The user data.</value>
        public IDictionary<string, ReadOnlyCollection<string>> UserData
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.UserData;
                }
                else return new Dictionary<string, ReadOnlyCollection<string>>();
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="TermDetailsViewUserControl"/> class.
        /// </summary>
        public TermDetailsViewUserControl()
        {
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);

        }

        /// <summary>
        /// Handles the Load event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                SPLanguageCollection collection = SPRegionalSettings.GlobalInstalledLanguages;
                foreach (SPLanguage lang in collection)
                {
                    tdv_language_selector.Items.Add(new ListItem(new CultureInfo(lang.LCID).DisplayName, lang.LCID.ToString()));
                }
                tdv_language_selector.SelectedValue = CultureInfo.CurrentUICulture.LCID.ToString();
            }

            //set termId_parameter
            termId_parameter = Request.QueryString["term"];
        }

        /// <summary>
        /// Sets the term data.
        /// </summary>
        /// <param name="termStoreName">Name of the term store.</param>
        /// <param name="guid">The GUID.</param>
        public void setTermData(String termStoreName, String guid)
        {
            // A "term" query-string value stands for the guid while the connected tree passes none,
            // as on the first load and on postbacks (another language) before a term is picked.
            if (guid == null) guid = termId_parameter;
            // With no guid there is nothing to show, and the controls keep what they held before.
            if (guid == null)
            {
                return;
            }
            TermStore termStore = null;
            tdv_error_label.Text = "";
            try
            {
                TaxonomySession taxonomySession = new TaxonomySession(SPContext.Current.Site);
                // The store is matched by exact, case-sensitive name. If none matches, the first
                // store of the session is used, so an unknown or empty name still shows a store.
                termStore = taxonomySession.TermStores.FirstOrDefault(x => x.Name.Equals(termStoreName));
                if (termStore == null)
                {
                    termStore = taxonomySession.TermStores[0];
                }

            }
            catch (UnauthorizedAccessException)
            {
                tdv_error_label.Text = "Unauthorized access to termstore. Please acquire appropriate rights.";
                return;
            }
            String none = SPUtility.GetLocalizedString("$Resources:grasp_tdv_none",
            "Grasp_ServiceApplication", SPContext.Current.Web.Language);

            // The lists are cleared before refilling because setTermData can run several times in
            // one control lifetime, and Add would otherwise append duplicates.
            tdv_alternative_labels_content.Items.Clear();
            tdv_children_content.Items.Clear();
            tdv_parents_content.Items.Clear();
            tdv_custom_properties_content.Rows.Clear();

            // A malformed guid (getTerm throws FormatException) or the id of no term in the store
            // shows an error instead of the term.
            Term term = null;
            try { term = getTerm(termStore, guid); } catch (FormatException) { }
            if (term == null)
            {
                tdv_error_label.Text = "The term " + SPHttpUtility.HtmlEncode(guid) + " is not in the term store.";
                return;
            }

            tdv_termstore_label_content.Text = SPHttpUtility.HtmlEncode(term.TermStore.Name);
            tdv_group_label_content.Text = SPHttpUtility.HtmlEncode(term.TermSet.Group.Name);
            tdv_termset_label_content.Text = SPHttpUtility.HtmlEncode(term.TermSet.Name);

            int selectedLanguage;
            try
            {
                // The selector holds LCIDs as strings. If the value cannot be parsed, the current
                // UI culture's LCID is used instead, for example 1033.
                selectedLanguage = int.Parse(tdv_language_selector.SelectedValue);
            }
            catch (FormatException)
            {
                selectedLanguage = CultureInfo.CurrentUICulture.LCID;
            }

            // A term without a default label in the selected language shows the localized "none";
            // it does not fall back to another language.
            var preferred = term.Labels.FirstOrDefault(x => x.IsDefaultForLanguage && x.Language == selectedLanguage);
            tdv_term__prefered_content.Text = preferred == null ? none : preferred.Value;

            // The query is lazy and is evaluated twice, once by the loop and once by Count below.
            // An empty result shows the localized "none" entry.
            var alternativeLabels = term.Labels.Where(x => !x.IsDefaultForLanguage && x.Language == selectedLanguage);
            foreach (var label in alternativeLabels)
            {
                var curCulture = new CultureInfo(label.Language);
                tdv_alternative_labels_content.Items.Add(label.Value);
            }
            // Count with an always-true predicate counts every alternative label, so zero means
            // the term has none in this language.
            if (alternativeLabels.Count(x=> true) == 0)
            {
                tdv_alternative_labels_content.Items.Add(none);
            }

            String description = term.GetDescription(selectedLanguage);
            // A null or empty description in the selected language is shown as the localized
            // "none".
            tdv_description_content.Text = (description == null || description == "") ? none : description;

            foreach (Term childTerm in term.Terms)
            {
                tdv_children_content.Items.Add(childTerm.Name);
            }
            // Besides the native child terms, TermTools supplies extra child guids. Ids that
            // resolve to no term in this store are skipped.
            var childGuids = TermTools.getChildGUIDs(term);
            foreach (var childGuid in childGuids)
            {
                Term childTerm =termStore.GetTerm(new Guid(childGuid));
                if (childTerm != null)
                {
                    tdv_children_content.Items.Add(childTerm.Name);
                }

            }
            // "None" is shown only when there are no native children and TermTools reports no
            // additional ones.
            if (term.Terms.Count == 0 && TermTools.hasAdditionalChilds(term) == false)
            {
                tdv_children_content.Items.Add(none);
            }
            // "None" is shown only when there is no native parent and TermTools reports no
            // additional ones, as for the children.
            if (term.Parent != null)
            {
                tdv_parents_content.Items.Add(term.Parent.Name);
            }else if (!TermTools.hasAdditionalParents(term)){tdv_parents_content.Items.Add(none);}

            // Extra parent guids that resolve to no term in this store are skipped, as the
            // children above.
            var parentGuids= TermTools.getParentGUIDs(term);
            foreach (var parentGuid in parentGuids)
            {
                Term parentTerm = getTerm(termStore,parentGuid);
                if (parentTerm != null) tdv_parents_content.Items.Add(parentTerm.Name);
            }

            // Keys starting with "parent" or "children" are left out of the table, since those
            // relations are listed in their own sections through TermTools. The ordinal prefix
            // test is culture-sensitive.
            var properties = term.CustomProperties.Where(x=> !x.Key.StartsWith("parent") && !x.Key.StartsWith("children"));
            foreach (KeyValuePair<String, String> pair in properties)
            {
                TableRow row = new TableRow();
                TableCell nameCell = new TableCell();
                nameCell.Text = SPHttpUtility.HtmlEncode(pair.Key);
                row.Cells.Add(nameCell);
                TableCell valueCell = new TableCell();
                valueCell.Text = SPHttpUtility.HtmlEncode(pair.Value);
                row.Cells.Add(valueCell);
                tdv_custom_properties_content.Rows.Add(row);
            }
            if (properties.Count(x=>true) == 0)
            {
                TableRow row = new TableRow();
                TableCell cell = new TableCell();
                // This placeholder is the literal "none", not the localized string used by the
                // other sections.
                cell.Text = "none";
                row.Cells.Add(cell);
                tdv_custom_properties_content.Rows.Add(row);
            }
            
        }
        /// <summary>
        /// Gets the term.
        /// </summary>
        /// <param name="termStore">The term store.</param>
        /// <param name="guid">The GUID.</param>
        /// <returns></returns>
        private Term getTerm(TermStore termStore,String guid)
        {
           // new Guid throws FormatException or ArgumentNullException on a bad or null string,
           // before the store is queried.
           return termStore.GetTerm(new Guid(guid));
        }

        /// <summary>
        /// Handles the ClientScript PreRender event of the WebPart control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            // The guard checks the key "tdv_webpart", but the block is registered under
            // "grasp_tdv_init", so this check never matches what is registered. Registration
            // itself ignores duplicate type and key pairs.
            if (!this.Page.ClientScript.IsClientScriptBlockRegistered("tdv_webpart"))
            {

                //listen to dialogSize event
                string js_script = @"<script type=""text/javascript"">

(function () {

    var init = function() {
                    $('.grasp_tdv_table').each(function(i, e) { 
                         // for use in dialog, autoset width and height
                        if ($('#s4-workspace').length == 0) return;
                        var height = $('#s4-workspace')[0].clientHeight;
                        height -= height / 20;
                        var width = $(e).parent().get(0).clientWidth;

                        $(e).parent().css({ width: width, height: height });
                    });
   };
   ExecuteOrDelayUntilScriptLoaded(init, 'sp.js');

} ());               
            </script>";
                // if we're rendering on termtreebrowser, load js
                Uri url = HttpContext.Current.Request.Url;
                // The sizing script is only emitted on the tree browser page, where the control
                // can sit in a dialog inside #s4-workspace. There, height is set to 95% of the
                // workspace height, for example 800 becomes 760.
                if (url.AbsoluteUri.Contains("/TermTreeBrowser.aspx"))
                {
                    this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(),
                        "grasp_tdv_init", js_script);
                }
                string siteUrl = SPContext.Current.Site.Url;

                // The stylesheet path is built from the site collection URL, so it resolves under
                // that site's _layouts.
                CssRegistration.Register(siteUrl + @"/_layouts/GraspServiceApplication/Css/grasp_termdetails_webpart.css");
            
            }
        }
    }
}
