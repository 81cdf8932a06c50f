/*
 * Renders the edit-pane form for a term tree web part and writes the submitted choices back to it.
 * Init builds form field names from the tool part's UniqueID, RenderToolPart writes raw HTML
 * inputs under those names, and ApplyChanges reads the same names back from Request.Form. Each
 * select posts the page when it changes, so RenderToolPart runs again and the term store, group
 * and term set lists refill from the newly posted values. A posted value overrides the web part's
 * saved property. ApplyChanges then stores the values on the web part and passes them to its tree
 * control.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Grasp.ServiceLibrary;

namespace GraspServiceApplication.TermTreeView
{
    public class TermTreeViewToolPart : ToolPart
    {
        /// <summary>
        /// Each of these fields holds a form field name, not a setting value; the values live in
        /// Request.Form under these names and on the web part.
        /// </summary>
        private String termstore;
        private String group;
        private String termset;
        private String term;
        private String filtervariable;
        private String doPostback;

        /// <summary>
        /// Prefixing with UniqueID keeps the names distinct when more than one of these tool parts
        /// is on the page; for a UniqueID of ctl00$tp, the store field is named ctl00$tptermstore.
        /// RenderToolPart and ApplyChanges both depend on these names being set here first.
        /// </summary>
        private void TermTreeViewToolPart_Init(object sender, EventArgs e)
        {
            this.termstore = this.UniqueID + "termstore";
            this.group = this.UniqueID + "group";
            this.termset = this.UniqueID + "termset";
            this.term = this.UniqueID + "term";
            this.filtervariable = this.UniqueID + "filtervariable";
            this.doPostback = this.UniqueID + "doPostback";
        }

        /// <summary>
        /// Init is wired here so the field names exist before any form value is written or read.
        /// </summary>
        public TermTreeViewToolPart()
        {
            this.Title = "TermTreeView Webpart settings";
            this.Init += new System.EventHandler(this.TermTreeViewToolPart_Init);
        }

        //copy the submitted values
        //to the web part and its tree control
        public override void ApplyChanges()
        {
            // The cast throws if the pane's selected web part is not a TermTreeView.
            TermTreeView selectedWebPart = (TermTreeView)this.ParentToolPane.SelectedWebPart;
            selectedWebPart.TermStore = this.Page.Request.Form[this.termstore];
            selectedWebPart.Group = this.Page.Request.Form[this.group];
            selectedWebPart.TermSet = this.Page.Request.Form[this.termset];
            selectedWebPart.Term = this.Page.Request.Form[this.term];
            // A checked box without a value attribute posts "on", and an unchecked one posts
            // nothing, so a missing field gives false.
            selectedWebPart.DoPostbackOnSelect = this.Page.Request.Form[this.doPostback] == "on";
            selectedWebPart.FilterVariable = this.Page.Request.Form[this.filtervariable];

            selectedWebPart.TermViewControl.setTermStore(this.Page.Request.Form[this.termstore]);
            selectedWebPart.TermViewControl.setGroup(this.Page.Request.Form[this.group]);
            selectedWebPart.TermViewControl.setTermSet(this.Page.Request.Form[this.termset]);
            selectedWebPart.TermViewControl.setTerm(this.Page.Request.Form[this.term]);
            selectedWebPart.TermViewControl.setPostbackValue(this.Page.Request.Form[this.doPostback] == "on");
            // Emptying the cached JSON and the picked term makes the client rebuild the tree for the
            // new store, group, set or term instead of showing the previous one.
            selectedWebPart.TermViewControl.clearJsonTree();
        }

        /// <summary>
        /// Nothing is copied here; RenderToolPart reads the web part's saved properties itself on
        /// every render.
        /// </summary>
        public override void SyncChanges()
        {
        }

        public override void CancelChanges()
        {
        }

        protected override void RenderToolPart(HtmlTextWriter output)
        {

            TermTreeView selectedWebPart = (TermTreeView)this.ParentToolPane.SelectedWebPart;

            // All labels come from the Grasp_ServiceApplication resources in the current web's
            // language.
            String cb_doPostback = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_do_postback_on_select", "Grasp_ServiceApplication",
                SPContext.Current.Web.Language);

            String lbl_groupname = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_groupname_label", "Grasp_ServiceApplication",
                SPContext.Current.Web.Language);

            String lbl_all_setting = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_all_setting", "Grasp_ServiceApplication",
                SPContext.Current.Web.Language);

            String lbl_termstore = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_termstore", "Grasp_ServiceApplication",
                SPContext.Current.Web.Language);

            String lbl_group = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_group", "Grasp_ServiceApplication",
                SPContext.Current.Web.Language);

            String lbl_termset = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_termset", "Grasp_ServiceApplication",
                SPContext.Current.Web.Language);

            String lbl_term = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_term", "Grasp_ServiceApplication",
                SPContext.Current.Web.Language);

            String lbl_filter = SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_filter", "Grasp_ServiceApplication",
                SPContext.Current.Web.Language);

            //filter text field; a posted value beats the saved one, as in the lists below
            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write(lbl_filter + "<br /><input type='text' name=\"" + filtervariable + "\" id='grasp_treeview_webpart_filter_variable_name' value=\"" + SPEncode.HtmlEncode(this.Page.Request.Form[this.filtervariable] ?? selectedWebPart.FilterVariable) + "\" style=\"width: 100%\"/>");
            output.Write("</div>");

            //do postback checkbox
            output.Write("<div>");
            // The saved value is replaced only when the pane's form was posted, which is detected
            // through the term store field. Testing the checkbox field itself would not work: an
            // unchecked box sends nothing, so null could mean either unchecked or a first render.
            bool cb_enable = selectedWebPart.DoPostbackOnSelect; 
            if (this.Page.Request.Form[this.termstore] != null)
            {
                cb_enable = this.Page.Request.Form[this.doPostback] == "on";
            }
            String cb_checked = cb_enable ? "checked=\"checked\"" : "";
            output.Write("<input style=\"margin-top: 10px;\" type='checkbox' name=\"" + doPostback + "\" id='grasp_term_treeview_do_postback_on_select' " + cb_checked + ">" + cb_doPostback + "</input>");
            output.Write("</div>");

            //select a term store from the list
            String cb_termstore = selectedWebPart.TermStore;
            // As with the checkbox, a posted choice beats the saved property, so after a select
            // triggers a postback the lists below follow the new choice before anything is
            // applied.
            if (this.Page.Request.Form[this.termstore] != null)
            {
                cb_termstore = this.Page.Request.Form[this.termstore];
            }

            String cb_group = selectedWebPart.Group;
            if (this.Page.Request.Form[this.group] != null)
            {
                cb_group = this.Page.Request.Form[this.group];
            }

            String cb_termset = selectedWebPart.TermSet;
            if (this.Page.Request.Form[this.termset] != null)
            {
                cb_termset = this.Page.Request.Form[this.termset];
            }

            String cb_term = selectedWebPart.Term;
            if (this.Page.Request.Form[this.term] != null)
            {
                cb_term = this.Page.Request.Form[this.term];
            }

            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            output.Write("<div style=\"margin-top: 10px;\">");
            // __doPostBack() with no arguments just submits the form, which reruns this method
            // with the newly posted store so the group and term set lists refill for it.
            output.Write(lbl_termstore + "<br /><select name=\"" + this.termstore + "\" id='grasp_treeview_webpart_termstore' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
            // With no stores, only this message is written; the group, term set and term fields
            // are not rendered.
            if (session.TermStores.Count == 0)
            {
                output.Write("No termstore available!");
            }
            else
            {
                // Null or the empty GUID means no store was chosen, so the first store's ID is
                // taken; that marks it selected below and lets the store lookup find it.
                if (cb_termstore == null || cb_termstore.Equals(System.Guid.Empty.ToString()))
                {
                    cb_termstore = session.TermStores[0].Id.ToString();
                }

                foreach (TermStore termstore in session.TermStores)
                {
                    // Matching is an exact string compare with Id.ToString(), so a stored value
                    // must be in that same format to be marked selected.
                    String selected = cb_termstore.Equals(termstore.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(termstore.Name) + "\" value=\"" + SPEncode.HtmlEncode(termstore.Id.ToString()) + "\" " + selected + ">" + SPEncode.HtmlEncode(termstore.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");

                //select a term store group from the list
                TermStore currentTermStore = session.TermStores.Where(x => x.Id.ToString().Equals(cb_termstore)).FirstOrDefault();
                if (currentTermStore == null)
                {
                    currentTermStore = session.TermStores[0];
                }

                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(lbl_group + "<br /><select name=\"" + this.group + "\" id='grasp_treeview_webpart_group' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
                // Null or the empty GUID means all groups; cb_group then holds the localized all
                // label, which the term field's disabled check below tests for.
                if(cb_group == null || cb_group.Equals(System.Guid.Empty.ToString()))
                {
                    cb_group = lbl_all_setting;
                }
                // The all option's value is the empty GUID, so choosing it posts back a value that
                // the check above turns into the all label again.
                output.Write("<option name=\"" + lbl_all_setting + "\" value=\"" + System.Guid.Empty.ToString() + "\">" + lbl_all_setting + "</option>");
                foreach (Group grp in currentTermStore.Groups)
                {
                    String selected = cb_group.Equals(grp.Id.ToString()) ? "selected=\"true\"" : "";
                    output.Write("<option name=\"" + SPEncode.HtmlEncode(grp.Name) + "\" value=\"" + SPEncode.HtmlEncode(grp.Id.ToString()) + "\" " + selected + ">" + SPEncode.HtmlEncode(grp.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");

                // currentGroup is null when all groups is chosen or when a posted group belongs to
                // another store, as happens right after the store select changes; the term set
                // list then offers only the all option.
                Group currentGroup = currentTermStore.Groups.Where(x => x.Id.ToString().Equals(cb_group)).FirstOrDefault();

                //select a term set from the list

                output.Write("<div style=\"margin-top: 10px;\">");

                output.Write(lbl_termset + "<br /><select name=\"" + this.termset + "\" id='grasp_treeview_webpart_termset' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
                if (cb_termset == null || cb_termset.Equals(System.Guid.Empty.ToString()))
                {
                    cb_termset = lbl_all_setting;
                }
                output.Write("<option name=\"" + lbl_all_setting + "\" value=\"" + System.Guid.Empty.ToString() + "\">" + lbl_all_setting + "</option>");

                if (currentGroup != null)
                    foreach (TermSet ts in currentGroup.TermSets)
                    {
                        String selected = cb_termset.Equals(ts.Id.ToString()) ? "selected=\"true\"" : "";
                        output.Write("<option name=\"" + SPEncode.HtmlEncode(ts.Name) + "\" value=\"" + SPEncode.HtmlEncode(ts.Id.ToString()) + "\" " + selected + ">" + SPEncode.HtmlEncode(ts.Name) + "</option>");
                    }
                output.Write("</select>");
                output.Write("</div>");

                //select the term name
                String disabled = "";
                // The term box is disabled while all groups is chosen. Browsers do not post
                // disabled fields, so ApplyChanges then reads null for the term.
                if(cb_group == lbl_all_setting)
                {
                    disabled = "disabled=\"true\"";
                }

                output.Write("<div style=\"margin-top: 10px;\">");
                // The term is free text and is HTML-encoded before it goes into the value
                // attribute.
                output.Write(String.Format("{0}<br /><input type='text' name=\"{1}\" id='grasp_treeview_webpart_term' value=\"{2}\" style=\"width: 100%\" {3}/>", lbl_term, term,
                    SPEncode.HtmlEncode(cb_term), disabled
                    ));
                output.Write("</div>");
            }
        }
    }
}
