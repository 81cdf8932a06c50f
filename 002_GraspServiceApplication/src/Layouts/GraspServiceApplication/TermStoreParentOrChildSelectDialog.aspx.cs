/*
 * Fills a dialog with one term's parents, children or related terms, chosen by the editType
 * request value. Page_Load resolves the term store from termStoreId, falling back to the first
 * store of the site's taxonomy session, and looks up termId in it. It writes the store, group and
 * term set names to labels and their ids to hidden fields. Then setParents, setChildren or
 * setRelated adds a name/id ListItem to tss_basket for each term it finds, combining the term's
 * own hierarchy with GUID lists read through TermTools. PreRender registers the tree-view scripts
 * and styles the client side needs.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Data;

namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class TermStoreParentOrChildSelectDialog : LayoutsPageBase
    {

        public TermStoreParentOrChildSelectDialog()
        {
            //registering init ressources
            PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        protected override void InitializeCulture()
        {
            // Web.Language is the site's LCID; setting both cultures here, before Load, makes the
            // dialog render in the site's language.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo((int)SPContext.Current.Web.Language);

            this.UICulture = culture.Name;

            this.Culture = culture.Name;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            String termId = Page.Request["termId"];
            String termStoreId = Page.Request["termStoreId"];
            String editType = Page.Request["editType"];

            // No elevation is used here, so the caller's own permissions on the term store apply.
            TaxonomySession taxonomySession = new TaxonomySession(SPContext.Current.Site);
            //Lookup name of termStore to retrieve
            Guid termStoreGuid;
            // A missing or malformed termStoreId makes the Guid constructor throw. The catch then
            // takes the id of the session's first term store instead.
            try
            {
                termStoreGuid = new Guid(termStoreId);
            }
            catch (Exception)
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                {
                    termStoreGuid = taxonomySession.TermStores[0].Id;
                }
            }
            // Stops at the first store whose id matches. A Guid.Empty request id matches whichever
            // store comes first in the collection.
            foreach (TermStore termStore in taxonomySession.TermStores)
            {
                if (termStore.Id.ToString() == termStoreGuid.ToString() || termStoreGuid.ToString() == Guid.Empty.ToString())
                {
                    tdv_termstore_label_content.Text = termStore.Name;
                    tss_termstoreguid.Value = termStore.Id.ToString();
                    
                    //GetGUID of term
                    Term term = termStore.GetTerm(new Guid(termId));
                    // GetTerm returns null when this store has no term with that id; the labels
                    // then show only the store name.
                    if (term != null)
                    {
                        tdv_group_label_content.Text = term.TermSet.Group.Name;
                        tdv_termset_label_content.Text = term.TermSet.Name;
                        tss_selectedtermset.Value = term.TermSet.Id.ToString();
                        tss_selectedterm.Value = termId;
                    }
                        

                    // An unknown editType, or a term that is no longer in the store, leaves the
                    // basket empty.
                    if (term == null) break;
                    // The comparisons are exact and case-sensitive, so a value such as "Parents"
                    // loads nothing.
                    if (editType == "parents")
                    {
                        setParents(termStore, term);
                    }
                    else if (editType == "children")
                    {
                        setChildren(termStore, term);
                    }
                    else if (editType == "related")
                    {
                        setRelated(termStore, term);
                    }

                    // Only one store is ever processed, even when more than one would match.
                    break;
                }
            }
        }

        /// <summary>
        /// Nothing is added unless hasRelatedTerms reports related terms. Each GUID from
        /// getRelatedGUIDs is looked up in the same store, and GUIDs that resolve to no term are
        /// skipped without notice.
        /// </summary>
        private void setRelated(TermStore ts, Term t)
        {
            //Add related info
            if (TermTools.hasRelatedTerms(t))
            {
                //Retrieve existing guids
                String[] relatedGUIDs = TermTools.getRelatedGUIDs(t);
                foreach (String guid in relatedGUIDs)
                {
                    //get term entry and retrieve object of it
                    Term relatedTerm = ts.GetTerm(new Guid(guid));

                    if (relatedTerm != null)
                        tss_basket.Items.Add(new ListItem(relatedTerm.Name, relatedTerm.Id.ToString()));
                }
            }
        }

        /// <summary>
        /// Lists the term's native child terms first, then the extra children whose GUIDs TermTools
        /// returns. The extra ones are looked up in ts, and GUIDs with no matching term are
        /// skipped.
        /// </summary>
        private void setChildren(TermStore ts, Term t)
        {
            //load childs  of child
            foreach (Term currentChildTerm in t.Terms)
            {
                tss_basket.Items.Add(new ListItem(currentChildTerm.Name, currentChildTerm.Id.ToString()));
            }

            //Add child info
            if (TermTools.hasAdditionalChilds(t))
            {
                //Retrieve existing guids
                String[] childGUIDs = TermTools.getChildGUIDs(t);
                foreach (String guid in childGUIDs)
                {
                    //get term entry and retrieve object of it
                    Term childTerm = ts.GetTerm(new Guid(guid));

                    if (childTerm != null)
                        tss_basket.Items.Add(new ListItem(childTerm.Name, childTerm.Id.ToString()));
                }
            }
        }

        /// <summary>
        /// Adds the native parent first; it is null for a term at the top of its term set. Then it
        /// adds any extra parents from TermTools that exist in ts.
        /// </summary>
        private void setParents(TermStore ts, Term t)
        {
            //Load parent term if available
            if (t.Parent != null)
            {
                tss_basket.Items.Add(new ListItem(t.Parent.Name, t.Parent.Id.ToString()));
            }

            //Add parent info
            if (TermTools.hasAdditionalParents(t))
            {
                //Retrieve existing guids
                String[] parentGUIDs = TermTools.getParentGUIDs(t);
                foreach (String guid in parentGUIDs)
                {
                    //get term entry and retrieve object of it
                    Term parentTerm = ts.GetTerm(new Guid(guid));

                    if (parentTerm != null)
                        tss_basket.Items.Add(new ListItem(parentTerm.Name, parentTerm.Id.ToString()));
                }
            }
        }

        /// <summary>
        /// Each include has its own key, so a repeated registration on the same page is ignored.
        /// The CSS files are registered by absolute URL under the current site collection.
        /// </summary>
        private void WebPart_ClientScript_PreRender(Object sender, EventArgs e)
        {
            String jqueryUiScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui.custom.js";
            Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", jqueryUiScriptPath);

            String cookieScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.cookie.js";
            Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", cookieScriptPath);

            String dynatreeScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.dynatree.js";
            Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", dynatreeScriptPath);

            String treeViewScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/termtreeview_webpart.js";
            Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", treeViewScriptPath);

            String selectTermsDialogScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/select_terms_dialog_ca.js";
            Page.ClientScript.RegisterClientScriptInclude("select_terms_dialog_ca", selectTermsDialogScriptPath);

            String site = SPContext.Current.Site.Url;
            CssRegistration.Register(site + "/_layouts/GraspServiceApplication/Scripts/dynatree/ui.dynatree.css");
            CssRegistration.Register(site + "/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui-autocomplete.css");
            CssRegistration.Register(site + "/_layouts/GraspServiceApplication/Css/grasp_mmd.css");
        }
    }
}
