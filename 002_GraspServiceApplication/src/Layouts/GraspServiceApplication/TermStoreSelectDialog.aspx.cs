/*
 * Prepares a term picker for one taxonomy field. Page_Load finds the field named by the "field"
 * request value among the root web's site columns, or else in the list at currentListUrl, and
 * throws unless it is a TaxonomyField. The field's term set and anchor ids go to hidden fields.
 * Every term store is added to tss_termstore, enabled only if it holds that term set, and the
 * "terms" request value pre-fills tss_basket. PreRender registers the tree-view scripts and
 * styles.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Taxonomy;

namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class TermStoreSelectDialog : LayoutsPageBase
    {

        public TermStoreSelectDialog()
        {
            //registering init ressources
            PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        protected override void InitializeCulture()
        {

            // Web.Language is the site's LCID. Setting both cultures before Load makes the dialog
            // render in the site's language.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo((int)SPContext.Current.Web.Language);

            this.UICulture = culture.Name;

            this.Culture = culture.Name;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            /* RETRIEVE TAXTONOMY FIELD */
            String fieldRawFromRequest = Page.Request["field"];

            Microsoft.SharePoint.SPField field = null;
            // Root web site columns are tried first. The list is consulted only when no field
            // value was sent or the root web has no such field.
            if (fieldRawFromRequest != null && SPContext.Current.Site.RootWeb.Fields.ContainsField(fieldRawFromRequest))
            {
                // private columns may be available on site collection fields
                field = SPContext.Current.Site.RootWeb.Fields.GetField(fieldRawFromRequest);
            }
            else
            {
                String currentListUrl = Page.Request["currentListUrl"];
                SPList currentList = SPContext.Current.Web.GetList(currentListUrl);
                field = currentList.Fields.GetField(fieldRawFromRequest);
            }
            // The thrown exception ends the request, so the dialog never renders for a field of
            // another type.
            if (field == null || !(field is Microsoft.SharePoint.Taxonomy.TaxonomyField))
            {
                throw new Exception("Internal error. '" + fieldRawFromRequest + "' is no TaxonomyField.");
            }

            Microsoft.SharePoint.Taxonomy.TaxonomyField taxField = (Microsoft.SharePoint.Taxonomy.TaxonomyField)field;

            /* JUMP TO AVAILABLE TERMSET AND TERMS */
            Guid termAnchorId = taxField.AnchorId;
            Guid selectedTermSetGUID = taxField.TermSetId;

            tss_selectedtermset.Value = selectedTermSetGUID.ToString();
            tss_selectedterm.Value = termAnchorId.ToString();

            TaxonomySession currentTaxonomySession = new TaxonomySession(SPContext.Current.Site);

            //get terms store and according terms
            foreach (TermStore ts in currentTaxonomySession.TermStores)
            {
                // The third ListItem argument is Enabled, so stores that lack the term set still
                // appear but cannot be chosen. GetTermSet returns null when the set is absent.
                ListItem tmpItem = new ListItem(ts.Name, ts.Id.ToString(), (ts.GetTermSet(selectedTermSetGUID) != null) ? true : false);
                tss_termstore.Items.Add(tmpItem);

                if (ts.GetTermSet(selectedTermSetGUID) != null)
                {
                    // If several stores hold the term set, the last one in the loop wins. If none
                    // does, the hidden field keeps the value it already had.
                    tss_termstoreguid.Value = ts.Id.ToString();
                }
            }

            //If GET Parameter is submitted go to query data
            String terms = Page.Request["terms"];
            // Example: terms=Red|id1; Blue|id2 gives two basket entries, Red and Blue, each with
            // the text after '|' as its value. Trim removes the space after ';'.
            if (terms != null && terms != "")
            {
                String[] allTerms = terms.Split(';');

                foreach (String currentTerm in allTerms)
                {
                    String tmpTerm = currentTerm.Trim();
                    String[] termInfo = tmpTerm.Split('|');
                    tss_basket.Items.Add(new ListItem(termInfo[0], termInfo[1]));
                }
            }
        }

        /// <summary>
        /// Registers the same scripts and styles as the parent/child dialog, except that
        /// use_mmd_property.js takes the place of select_terms_dialog_ca.js.
        /// </summary>
        private void WebPart_ClientScript_PreRender(Object sender, EventArgs e)
        {
            string jqueryUiScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui.custom.js";
            Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", jqueryUiScriptPath);

            string cookieScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.cookie.js";
            Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", cookieScriptPath);

            string dynatreeScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.dynatree.js";
            Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", dynatreeScriptPath);

            string treeViewScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/termtreeview_webpart.js";
            Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", treeViewScriptPath);

            String usePropertyScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/use_mmd_property.js";
            Page.ClientScript.RegisterClientScriptInclude("use_mmd_property", usePropertyScriptPath);

            string site = SPContext.Current.Site.Url;
            CssRegistration.Register(site + "/_layouts/GraspServiceApplication/Scripts/dynatree/ui.dynatree.css");
            CssRegistration.Register(site + "/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui-autocomplete.css");
            CssRegistration.Register(site + "/_layouts/GraspServiceApplication/Css/grasp_mmd.css");
        }
    }
}
