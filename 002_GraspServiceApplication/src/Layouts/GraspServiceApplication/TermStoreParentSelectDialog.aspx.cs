/*
 * Renders a dialog for choosing parent terms from a SharePoint managed metadata term store, driven
 * entirely by the request's termId, termStoreId and terms values. The constructor hooks a
 * PreRender handler that adds the tree and jQuery scripts and stylesheets. InitializeCulture
 * switches the page to the current web's language. Page_Load then fills the hidden fields, the
 * store, group and term-set labels, and the basket list box that the client scripts work with.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Label = System.Web.UI.WebControls.Label;
using System.Globalization;




namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public class TermStoreParentSelectDialog : LayoutsPageBase
    {
        public TermStoreParentSelectDialog()
        {
            // Subscribing in the constructor attaches the handler before any page event runs, so
            // the includes are registered on every request that renders.
            PreRender += WebPart_ClientScript_PreRender;
        }

        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {

            //Register required scripts
            Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", @"/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui.custom.js");
            Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", @"/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.cookie.js");
            Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", @"/~/_layouts/GraspServiceApplication/Scripts/dynatree/jquery.dynatree.js");
            Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", @"/~/_layouts/GraspServiceApplication/Scripts/termtreeview_webpart.js");

            Page.ClientScript.RegisterClientScriptInclude("managedMetadata.js", @"/~/_layouts/GraspServiceApplication/Scripts/selectParentTerms.js.js");




            // Stylesheet paths are built from the site collection URL, unlike the script includes
            // above, which use fixed paths.
            String webUrl = Microsoft.SharePoint.SPContext.Current.Site.Url;

            //Register required css
            CssRegistration.Register(webUrl + "/_layouts/GraspServiceApplication/Scripts/dynatree/ui.dynatree.css");
            CssRegistration.Register(webUrl + "/_layouts/GraspServiceApplication/Scripts/dynatree/jquery-ui-autocomplete.css");
            CssRegistration.Register(webUrl + "/_layouts/GraspServiceApplication/Css/grasp_selectManagedMetadata.css");
        }

        protected override void InitializeCulture()
        {
            // The web's Language is a locale ID, so 1033 becomes "en-US". Setting both cultures
            // here, before controls are created, makes resources and date or number formatting
            // follow the web rather than the browser.
            String cultureName = new CultureInfo((int)SPContext.Current.Web.Language).Name;
            UICulture = cultureName;
            Culture = cultureName;
        }



        /// <summary>
        /// These fields bind by ID to controls declared in the .aspx markup; the hidden fields
        /// carry the chosen store, term set and term to the client scripts.
        /// </summary>
        protected Label tdv_termstore_label_content;
        protected Label tdv_group_label_content;
        protected Label tdv_termset_label_content;
        protected HiddenField tss_termstoreguid;
        protected HiddenField tss_selectedtermset;
        protected HiddenField tss_selectedterm;
        protected ListBox tss_basket;
        protected Button tss_dialog_ok_button;
        protected Button tss_dialog_cancel_button;


        protected void Page_Load(object sender, EventArgs e)
        {

            String termId = Page.Request["termId"];
            String termStoreId = Page.Request["termStoreId"];


            // The raw termId is echoed back even when no store matches, so the client side still
            // receives the starting term.
            tss_selectedterm.Value = termId;


            TaxonomySession taxonomySession = new TaxonomySession(SPContext.Current.Site);
            foreach (TermStore termStore in taxonomySession.TermStores)
            {
                // termStoreId is compared as given against Guid.ToString(), so only the lowercase
                // hyphenated form matches; with no match, every label stays unset.
                if (termStore.Id.ToString() == termStoreId)
                {
                    tdv_termstore_label_content.Text = termStore.Name;
                    tss_termstoreguid.Value = termStore.Id.ToString();

                    // termId must parse as a GUID once a store matches; if GetTerm returns null,
                    // the group and term-set labels stay empty.
                    Microsoft.SharePoint.Taxonomy.Term selectedTerm = termStore.GetTerm(new Guid(termId));
                    if (selectedTerm != null)
                    {
                        tdv_group_label_content.Text = selectedTerm.TermSet.Group.Name;
                        tdv_termset_label_content.Text = selectedTerm.TermSet.Name;
                    }
                    
                }



            }

            // terms is a semicolon-separated list of label|value pairs; both null and an empty
            // string leave the basket empty.
            String _terms = Page.Request["terms"];
            if (_terms != null)
            {
                if (_terms != "")
                {

                    String[] terms = _terms.Split(';');
                    foreach (String _term in terms)
                    {
                        // Trimming the whole entry before splitting turns "A|1; B|2" into the
                        // items ("A","1") and ("B","2"). Each entry needs at least one '|',
                        // because t[1] becomes the item value.
                        String term = _term.Trim();
                        String[] t = term.Split('|');
                        tss_basket.Items.Add( new ListItem(t[0], t[1]));
                        
                        

                    }


                }
            }

            



        }


    }
}
