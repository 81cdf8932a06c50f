/*
 * Supplies the server side of the term tree: it hands the web part's settings to client script
 * through hidden fields and turns a term picked in the tree into properties on the web part. Each
 * setting property reads WebPartControl and falls back to a fixed default when it is null.
 * PreRender registers the jQuery and dynatree scripts and styles. Page_Load picks a term store,
 * fills the hidden fields through updateParameters and then runs onTreeNodeSelect against that
 * store. Any exception in Page_Load is shown as red text in the error label rather than failing
 * the page.
 */
using System;
using System.Linq;
using System.Web.Configuration;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Taxonomy;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using Grasp.ServiceLibrary;
using Microsoft.SharePoint.WebPartPages;

namespace GraspServiceApplication.TermTreeView
{
    public class TermTreeViewUserControl : UserControl
    {
        /// <summary>
        /// Null until Page_Load picks a store, and onTreeNodeSelect needs it set before it can look
        /// a term up.
        /// </summary>
        TermStore mTermStore = null;

        protected System.Web.UI.WebControls.Label grasp_term_tree_searchterm_label;
        protected HiddenField grasp_term_tree_css;
        protected HiddenField grasp_term_tree_search_mode;
        protected HiddenField grasp_term_tree_dopostback;
        protected HiddenField grasp_term_tree_termstore;
        protected HiddenField grasp_term_tree_group;
        protected HiddenField grasp_term_tree_termset;
        protected HiddenField grasp_term_tree_term;
        /// <summary>
        /// Holds the ID of the picked term as posted back from the page; onTreeNodeSelect reads it
        /// and clearJsonTree empties it.
        /// </summary>
        protected HiddenField grasp_term_tree_view_guid;
        protected HiddenField grasp_term_tree_view_treejson;
        protected System.Web.UI.WebControls.Label grasp_term_tree_error_label;

        public TermTreeView WebPartControl { get; set; }

        /// <summary>
        /// Without a web part this returns the empty GUID string, the same value the edit pane
        /// treats as nothing chosen; Group and TermSet follow the same rule.
        /// </summary>
        public String TermStore
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.TermStore;
                }
                return System.Guid.Empty.ToString();
            }
        }
        public String Group
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.Group;
                }
                return System.Guid.Empty.ToString();
            }
        }
        public String TermSet
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.TermSet;
                }
                return System.Guid.Empty.ToString();
            }
        }
        public String Term
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.Term;
                }
                return "";
            }

        }
        /// <summary>
        /// Defaults to true when there is no web part, unlike SearchMode, which defaults to false.
        /// </summary>
        public Boolean DoPostbackOnSelect
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.DoPostbackOnSelect;
                }
                return true;
            }
        }

        public Boolean SearchMode
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.SearchMode;
                }
                return false;
            }

        }

        public String DialogCSS
        {
            get
            {
                if (WebPartControl != null)
                {
                    return WebPartControl.DialogCSS;
                }
                return "";
            }
        }

        #region Page_init + load

        public TermTreeViewUserControl()
        {
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        /// <summary>
        /// Includes are emitted in the order registered, so jQuery comes before the plugins built
        /// on it and the init script comes last; ClientScriptManager ignores a repeated key and
        /// type, so a second instance does not add them again.
        /// </summary>
        void WebPart_ClientScript_PreRender(Object sender, EventArgs e)
        {

            if (!this.Page.ClientScript.IsClientScriptBlockRegistered("jquery.dynatree_init"))
            {
                Page.ClientScript.RegisterClientScriptInclude("jquery", "/~/_layouts/GraspServiceApplication/Scripts/jquery-1.8.3.min.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui.custom.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.cookie.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", "/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.dynatree.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.qtip", "/~/_layouts/GraspServiceApplication/Scripts/jquery.qtip.min.js");
                Page.ClientScript.RegisterClientScriptInclude("term_tooltip", "/~/_layouts/GraspServiceApplication/Scripts/term_tooltip.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", "/~/_layouts/GraspServiceApplication/Scripts/termtreeview_webpart.js");

                // Style sheets are addressed from the site collection URL.
                String url = SPContext.Current.Site.Url;
                CssRegistration.Register(url + "/_layouts/GraspServiceApplication/Css/jquery.qtip.min.css");
                CssRegistration.Register(url + "/_layouts/GraspServiceApplication/Scripts/dynatree/ui.dynatree.css");
                CssRegistration.Register(url + "/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui-autocomplete.css");
            }
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                //use the termstore matching the configured one, otherwise the first termstore in the collection
                if (session.TermStores.Count == 0)
                {
                    // Thrown so that the catch below shows this message in the error label.
                    throw new Exception("No termstores available!");
                }
                // The configured TermStore value is the store ID that the panel saves. When nothing
                // matches, the first store is used.
                mTermStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(this.TermStore));
                if (mTermStore == null)
                {
                    mTermStore = session.TermStores[0];
                }
                
                grasp_term_tree_searchterm_label.Text = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_searchterm_label", "Grasp_ServiceApplication",
                SPContext.Current.Web.Language);

                // updateParameters needs no store, but onTreeNodeSelect must run after the store
                // choice above because it looks the term up in mTermStore.
                updateParameters();
                onTreeNodeSelect();
            }
            catch (Exception ex)
            {
                // Any failure above ends up here, including a malformed term ID or a missing web
                // part in onTreeNodeSelect, and the steps after the failing one are skipped.
                grasp_term_tree_error_label.ForeColor = System.Drawing.Color.Red;
                grasp_term_tree_error_label.Text = ex.Message;
            }
        }
        #endregion

        #region Form

        public void updateParameters()
        {
            grasp_term_tree_termstore.Value = this.TermStore;           //the termstore guid
            grasp_term_tree_group.Value = this.Group;                   //the group guid
            grasp_term_tree_termset.Value = this.TermSet;               //the termset guid
            grasp_term_tree_term.Value = this.Term;                     //the term name

            grasp_term_tree_dopostback.Value = this.DoPostbackOnSelect ? "true" : "false";

            grasp_term_tree_search_mode.Value = this.SearchMode ? "true" : "false";

            grasp_term_tree_css.Value = this.DialogCSS;
        }

        /// <summary>
        /// Each of these setters overwrites one hidden field, so a caller can change a single value
        /// after updateParameters has filled it.
        /// </summary>
        public void setPostbackValue(Boolean doPostbackOnSelect)
        {
            grasp_term_tree_dopostback.Value = doPostbackOnSelect ? "true" : "false";
        }

        public void setTermStore(String termStore)
        {
            grasp_term_tree_termstore.Value = termStore;
        }

        public void setGroup(String group)
        {
            grasp_term_tree_group.Value = group;
        }

        public void setTermSet(String termset)
        {
            grasp_term_tree_termset.Value = termset;
        }

        public void setTerm(String term)
        {
            grasp_term_tree_term.Value = term;
        }

        public void clearJsonTree()
        {
            grasp_term_tree_view_treejson.Value = "";
            // the term picked in the previous tree, which the client would open again
            grasp_term_tree_view_guid.Value = "";
        }

        public void onTreeNodeSelect()
        {
            // An empty ID means no term was picked, so nothing is looked up.
            if (this.grasp_term_tree_view_guid.Value == "")
                return;

            // new Guid throws FormatException on a malformed ID, and the catch in Page_Load
            // reports it.
            Term term = mTermStore.GetTerm(new System.Guid(this.grasp_term_tree_view_guid.Value));
            // A term not found in this store leaves the web part properties unchanged.
            if (term == null)
            {
            }
            else
            {
                //update the web part properties !
                if (term.CustomProperties.ContainsKey("uri"))
                {
                    WebPartControl.TermNodeURI = term.CustomProperties["uri"];
                }
                // First throws when the term has no label marked as default for its language, and
                // a null WebPartControl makes these assignments throw.
                WebPartControl.TermNodeLabel = term.Labels.First(x => x.IsDefaultForLanguage).Value;
                WebPartControl.TermNodeGUID = term.Id.ToString();
                WebPartControl.TermNodeTermStore = term.TermStore.Name;
            }
        }
        #endregion
    }
}
