/*
 * Backs a dialog for importing a taxonomy file into a term store, either as a new group or as an
 * update of an existing one. On first load it fills the term store dropdown under elevated rights
 * and seeds the group dropdown with a "create new" entry whose value is "__createnew__". On every
 * request it rebuilds the group list for the selected term store and enables the update-only
 * checkboxes only when an existing group is chosen. When ListId and ItemId are in the query
 * string, it stores the item's file size in a hidden field and, on first load, preselects the term
 * store and group recorded on the item. A PreRender handler then emits a client script that checks
 * the typed new group name against the group options.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Data;
using System.IO;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Drawing;
using System.Globalization;




namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class TermStoreImportDialog : LayoutsPageBase
    {   
        public TermStoreImportDialog()
        {
            // Hooking PreRender here registers the script block on every request, after Page_Load
            // has run.
            PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            // The <%= ... %> markers are not evaluated inside a C# string; they are plain
            // placeholders swapped for real client IDs below. On each keyup the script compares
            // the typed name with every option value of the group dropdown; a match turns the
            // field red and disables submit.
            string WebPartScript = @"<script type=""text/javascript"">
                var term_load_dialog_IDs = {};
                term_load_dialog_IDs.igncons_checkbox = '#<%=ts_dialog_ignoreconstraints.ClientID %>';
                term_load_dialog_IDs.moveTerms = '#<%=ts_dialog_moveTerms.ClientID %>';
                term_load_dialog_IDs.deleteObsoleteTerms = '#<%=ts_dialog_deleteObsoleteTerms.ClientID %>';
                term_load_dialog_IDs.deleteManuallyCreatedTerms = '#<%=ts_dialog_deleteManuallyCreatedTerms.ClientID %>';
                term_load_dialog_IDs.deleteObsoleteLabels = '#<%=ts_dialog_deleteObsoleteLabels.ClientID %>';
                term_load_dialog_IDs.termstore_dropdown = '#<%=ts_dialog_termstore_name.ClientID %>';
                term_load_dialog_IDs.termstore_group_dropdown = '#<%=ts_dialog_termstore_group.ClientID %>';
                term_load_dialog_IDs.termstore_group_name = '#<%=ts_dialog_group_name.ClientID %>';
                term_load_dialog_IDs.filesize = '#<%=filesize.ClientID %>';
                term_load_dialog_IDs.ts_dialog_import_submitbutton = '#<%=ts_dialog_import_submitbutton.ClientID %>';                
                
                // listener for group name textfield
                $(function() { 
                   var group_input = $(term_load_dialog_IDs.termstore_group_name);
                   var submitButton = $(term_load_dialog_IDs.ts_dialog_import_submitbutton);
                   group_input.keyup(function() { 
                        var group_exists = false;
                        $('#<%=ts_dialog_termstore_group.ClientID %> option').each(function(i, e) { 
                            if ($(e).attr('value') == group_input.val()) {
                                group_exists = true;
                            }
                        });
                        if (group_exists) {
                            group_input.css( { 'background-color': 'red' } ); 
                            submitButton.attr('disabled', true);
                        } else {
                           group_input.css( { 'background-color': 'white' } ); 
                           submitButton.attr('disabled', false);
                        }
                    });
                });
            </script>";
            // Each Replace swaps one marker for the control's rendered client ID. A marker left
            // unreplaced would stay literally inside a jQuery selector. The lowercase filesize
            // marker maps to the FileSize hidden field.
            WebPartScript = WebPartScript.Replace("<%=filesize.ClientID %>", FileSize.ClientID); // file size
            // options
            WebPartScript = WebPartScript.Replace("<%=ts_dialog_ignoreconstraints.ClientID %>", this.ts_dialog_ignoreconstraints.ClientID); // ignore constraints check box
            WebPartScript = WebPartScript.Replace("<%=ts_dialog_moveTerms.ClientID %>", this.ts_dialog_moveTerms.ClientID); // move terms check box
            WebPartScript = WebPartScript.Replace("<%=ts_dialog_deleteObsoleteTerms.ClientID %>", this.ts_dialog_deleteObsoleteTerms.ClientID); // delete obsolete Terms check box
            WebPartScript = WebPartScript.Replace("<%=ts_dialog_deleteManuallyCreatedTerms.ClientID %>", this.ts_dialog_deleteManuallyCreatedTerms.ClientID); // delete manually created Terms check box
            WebPartScript = WebPartScript.Replace("<%=ts_dialog_deleteObsoleteLabels.ClientID %>", this.ts_dialog_deleteObsoleteLabels.ClientID); // delete obsolete labels check box
            // target termstore, group and submit button
            WebPartScript = WebPartScript.Replace("<%=ts_dialog_termstore_name.ClientID %>", this.ts_dialog_termstore_name.ClientID); // target termstore dropdown
            WebPartScript = WebPartScript.Replace("<%=ts_dialog_termstore_group.ClientID %>", this.ts_dialog_termstore_group.ClientID); // target group dropdown
            WebPartScript = WebPartScript.Replace("<%=ts_dialog_group_name.ClientID %>", this.ts_dialog_group_name.ClientID); // new group name text field
            WebPartScript = WebPartScript.Replace("<%=ts_dialog_import_submitbutton.ClientID %>", this.ts_dialog_import_submitbutton.ClientID);// submit button
            // Registration is keyed by page type and "ti_init", so a second registration with the
            // same key is ignored.
            Page.ClientScript.RegisterClientScriptBlock(base.GetType(), "ti_init", WebPartScript);
        }

        /// <summary>
        /// The culture follows the web's language LCID, for example 1033 gives "en-US", so
        /// resources and formatting match the site.
        /// </summary>
        protected override void InitializeCulture() {
            String language = new CultureInfo((int)SPContext.Current.Web.Language).Name;
            this.UICulture = language;
            this.Culture = language;
        }

        protected void Page_Load(object sender, EventArgs e) {
            // The value "__createnew__" is kept apart from this localized text, so a group whose
            // name equals the label is still told apart from the create-new entry.
            string grasp_create_new = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_create_new", "Grasp_ServiceApplication", Microsoft.SharePoint.SPContext.Current.Web.Language); ;
            
            if (!Page.IsPostBack)
            {
                try
                {
                    ts_dialog_termstore_group.Items.Clear();
                    ts_dialog_termstore_group.Items.Add(new ListItem(grasp_create_new, "__createnew__"));


                    // Changing either dropdown posts back, so the group list and checkbox states
                    // below are refreshed for the new selection.
                    ts_dialog_termstore_name.AutoPostBack = true;
                    ts_dialog_termstore_group.AutoPostBack = true;

                    // initialize dropdown values with available termstores
                    // must be carried out by SP farm administrator rights, otherwise no access to all termstores in the farm
                    Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        // Opening a new SPSite inside the elevated delegate gives the taxonomy
                        // session the elevated identity. Objects taken straight from SPContext
                        // keep the caller's rights.
                        using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                        {
                            TaxonomySession session = new TaxonomySession(elevatedSite);

                            /* Error handling if the SP server does not have a Term Store */
                            if (session.TermStores.Count == 0)
                            {
                                error_label.ForeColor = Color.Red;
                                error_label.Text = "No termstore available. Please install Managed Metadata service.";
                                ts_dialog_termstore_name.Visible = false;
                                ts_dialog_import_submitbutton.Enabled = false;
                                // This return only leaves the delegate, so Page_Load still runs
                                // the code below with an empty term store dropdown.
                                return;
                            }

                            foreach (TermStore ts in session.TermStores)
                            {
                                // Each entry uses the store name as both text and value, and later
                                // lookups match by name.
                                ts_dialog_termstore_name.Items.Add(ts.Name);
                            }

                        }
                    }
                    );


                }
                catch (UnauthorizedAccessException) {
                    error_label.ForeColor = Color.Red;
                    error_label.Text = "You don't have access to the termstore. Please authorize accordingly.";
                    ts_dialog_termstore_name.Visible = false;
                    ts_dialog_import_submitbutton.Enabled = false;
                }
            }

            // update on termstore selection
            string termstore_name = ts_dialog_termstore_name.SelectedValue;
            

            // update on termstore group selection
            string group_name = ts_dialog_termstore_group.SelectedValue;

            // This block runs on first load and on every postback, after the first-load fill
            // above.
            try
            {
                // elevate rights to read all termstores in the farm
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // disable all checkboxes that should only be enabled when we're updating an existing taxonomy
                    bool enabled = ! ts_dialog_termstore_group.SelectedValue.Equals("__createnew__");
                    ts_dialog_deleteManuallyCreatedTerms.Enabled = enabled;
                    ts_dialog_deleteObsoleteLabels.Enabled = enabled;
                    ts_dialog_deleteObsoleteTerms.Enabled = enabled;
                    ts_dialog_moveTerms.Enabled = enabled;

                    // show textfield for new group name, if user selects "create new" for a new taxonomy to be created
                    if (ts_dialog_termstore_group.SelectedValue.Equals("__createnew__"))
                    {
                        ts_dialog_group_name.Enabled = true;
                    }
                    else
                    {
                        // Clearing the text stops a stale new-group name from being posted along
                        // with an existing group.
                        ts_dialog_group_name.Enabled = false;
                        ts_dialog_group_name.Text = "";
                    }

                    using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        TaxonomySession session = new TaxonomySession(elevatedSite);

                        foreach (TermStore ts in session.TermStores)
                        {
                            // Stores are matched by name. There is no break, so if several stores
                            // share the name, the last one's groups remain.
                            if (ts.Name.Equals(termstore_name))
                            {   
                                // Rebuilding from scratch drops groups that belonged to the
                                // previously selected store.
                                ts_dialog_termstore_group.Items.Clear();

                                ts_dialog_termstore_group.Items.Add(new ListItem(grasp_create_new, "__createnew__"));
                                foreach (Microsoft.SharePoint.Taxonomy.Group group in ts.Groups)
                                {
                                    ts_dialog_termstore_group.Items.Add(new ListItem(group.Name));
                                }


                                // ListItem equality compares both text and value. The create-new
                                // entry has different text and value, and a group missing from the
                                // newly selected store is not in the list, so either case yields
                                // -1, which clears the selection.
                                ts_dialog_termstore_group.SelectedIndex = ts_dialog_termstore_group.Items.IndexOf(new ListItem(group_name));


                            }
                        }
                    }
                }
                );
            }
            catch (UnauthorizedAccessException)
            {
                error_label.ForeColor = Color.Red;
                error_label.Text = "You don't have access to the termstore. Please authorize accordingly.";
                ts_dialog_termstore_name.Visible = false;
                ts_dialog_import_submitbutton.Enabled = false;
            }


            // Without a ListId there is no item to import from, so the file size and deployment
            // preselection are skipped.
            string taxoListId = Page.Request["ListId"];
            if (taxoListId == null || taxoListId.Equals(string.Empty)) {
                return;
            }
            // Once ListId is present, ItemId must be a valid integer, or int.Parse throws.
            int taxoItemId = int.Parse(Page.Request["ItemId"]);

            var web = SPContext.Current.Web;
            SPList taxoList = web.Lists.GetList(new Guid(taxoListId), true);

            // The file length in bytes goes into the hidden field as text; for example, a
            // 2048-byte file gives "2048".
            SPListItem item = taxoList.GetItemById(taxoItemId);

            // Hidden input field values with the size in bytes in order to check if the dialog value contains a value within the given range
            FileSize.Value = item.File.Length.ToString();

            /*
             * If the termstore and group were already set, set the dropdown values to the termstore and group selected
             * and enable the options for updating an existing taxonomy
             */
            if (item.Fields.ContainsField("DeployedToTermstore") && (string)item["Deployed to termstore"] != null && item.Fields.ContainsField("DeployedToGroup") && (string)item["Deployed to group"] != null)
            {
                // Restricted to first load, so a selection the user changes on postback is not
                // overwritten by the stored deployment values.
                if (!Page.IsPostBack) {
                    ts_dialog_termstore_name.SelectedIndex = ts_dialog_termstore_name.Items.IndexOf(
                        new ListItem((string)item["Deployed to termstore"]));
                    // The deployed group is matched by name against the group list already built
                    // above for the term store that was selected then.
                    ts_dialog_termstore_group.SelectedIndex = ts_dialog_termstore_group.Items.IndexOf(
                       new ListItem((string)item["Deployed to group"]));
                    // A recorded deployment means the target group already exists, so the new-name
                    // field is locked and the update options are turned on.
                    ts_dialog_group_name.Enabled = false;
                    ts_dialog_moveTerms.Enabled = true;
                    ts_dialog_deleteObsoleteTerms.Enabled = true;
                    ts_dialog_deleteManuallyCreatedTerms.Enabled = true;
                    ts_dialog_deleteObsoleteLabels.Enabled = true;
                }
            }
        }
    }
}
