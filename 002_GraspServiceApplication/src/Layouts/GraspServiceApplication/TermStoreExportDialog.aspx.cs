using System;
using System.Linq;
using System.Security;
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



namespace GraspServiceApplication.Layouts.GraspServiceApplication {
    public partial class TermStoreExportDialog : LayoutsPageBase {

        /// <summary>
        /// The page culture follows the web's language LCID, e.g. 1033 gives "en-US", so localized
        /// resource strings match the site.
        /// </summary>
        protected override void InitializeCulture() {
            String language = new CultureInfo((int)SPContext.Current.Web.Language).Name;
            this.UICulture = language;
            this.Culture = language;
        }

        protected void Page_Load(object sender, EventArgs e) {
            if (!Page.IsPostBack) {
                // initialize dropdowns with unselected notifications
                clearControls();

                // enable auto postback for dropdowns
                ts_dialog_termstore_name.AutoPostBack = true;
                ts_dialog_group_name.AutoPostBack = true;
                ts_dialog_termset_name.AutoPostBack = true;
                
                // initialize available export formats
                foreach (string format in Enum.GetNames(typeof(SkosExporter.FORMAT))) {
                    // The list text must stay equal to the enum member names, because the click
                    // handler turns the selection back into a FORMAT with Enum.Parse.
                    ts_dialog_format.Items.Add(format);
                }

                // initialize uri prefix
                ts_dialog_uriprefix.Text = SPContext.Current.Site.Url + '/';

                //initialize dropdown values with available termstores
                // must be carried out by SP farm administrator rights, otherwise no access to all termstores in the farm
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Objects taken from SPContext keep the current user's rights. Only a site
                    // opened inside the elevated delegate runs with the elevated account, and the
                    // using block disposes it.
                    using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        TaxonomySession session = new TaxonomySession(elevatedSite);

                        foreach (TermStore ts in session.TermStores)
                        {
                            ts_dialog_termstore_name.Items.Add( new ListItem(ts.Name) );
                        }
                    }
                }
                );
            }

            // Event wiring is not kept across postbacks, so the handler is attached on every
            // request. Without this the button click raised on postback would not reach
            // ts_dialog_termstore_export.
            ts_dialog_export_submitbutton.Click +=new EventHandler(ts_dialog_termstore_export);

            try
            {
                string termstore_name = ts_dialog_termstore_name.SelectedValue;
                string group_name = ts_dialog_group_name.SelectedValue;
                string termset_name = ts_dialog_termset_name.SelectedValue;

                // since we want to allow access for all site collection admins (if they are at least contributors),
                // we need to elevate rights to read all termstores in the farm
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        TaxonomySession session = new TaxonomySession(elevatedSite);

                        // Query-string values override the dropdown selections. "termstore" is
                        // matched against the term store GUID as a string, and an unmatched ID
                        // falls back to the first term store of the session.
                        if (Page.Request["termstore"] != null && Page.Request["termstore"] != "")
                        {
                            var termstore = session.TermStores.FirstOrDefault(x => x.Id.ToString() == Page.Request["termstore"]);
                            if (termstore != null)
                            {
                                termstore_name = termstore.Name;
                            }
                            else
                            {
                                termstore = session.TermStores[0];
                                termstore_name = termstore.Name;
                            }
                        }

                        // Group and term set are passed by name and used exactly as given.
                        if (Page.Request["group"] != null && Page.Request["group"] != "")
                        {
                            group_name = Page.Request["group"];
                        }

                        if (Page.Request["termset"] != null && Page.Request["termset"] != "")
                        {
                            termset_name = Page.Request["termset"];
                        }

                        string grasp_please_select = SPUtility.GetLocalizedString("$Resources:grasp_please_select", "Grasp_ServiceApplication",
                            Microsoft.SharePoint.SPContext.Current.Web.Language);
                        // The button is disabled only while all three lists show the placeholder.
                        // Choosing just a store enables it, and getTermData then exports that
                        // whole store.
                        ts_dialog_export_submitbutton.Enabled = !(grasp_please_select == termstore_name && grasp_please_select == group_name &&
                            grasp_please_select == termset_name);

                        // Index 0 is always the placeholder added by clearControls or by the
                        // rebuild below. Resetting the children keeps a group or term set from a
                        // previous store from staying selected.
                        if (grasp_please_select == termstore_name)
                        {
                            ts_dialog_group_name.SelectedIndex = 0;
                            ts_dialog_termset_name.SelectedIndex = 0;
                        }

                        if (grasp_please_select == group_name)
                        {
                            ts_dialog_termset_name.SelectedIndex = 0;
                        }

                        // iterate through all termstores to find the one we're looking for and then provide all groups and termsets
                        // of the found termstore
                        foreach (TermStore ts in session.TermStores)
                        {
                            // The placeholder is itself an entry in the store list, so a store
                            // name equal to it means nothing is chosen yet. No store is then
                            // expanded.
                            if (!(termstore_name.Equals(grasp_please_select)) && ts.Name.Equals(termstore_name))
                            {
                                // Groups and term sets are rebuilt from the chosen store on every
                                // request, so entries from a previously chosen store never remain
                                // in the lists.
                                ts_dialog_group_name.Items.Clear();
                                ts_dialog_group_name.Items.Add(grasp_please_select);

                                ts_dialog_termset_name.Items.Clear();
                                ts_dialog_termset_name.Items.Add(grasp_please_select);

                                foreach (Microsoft.SharePoint.Taxonomy.Group group in ts.Groups)
                                {
                                    ts_dialog_group_name.Items.Add(new ListItem(group.Name));

                                    // Term sets are listed only for the group matching the current
                                    // selection. The term set list is cleared again so it holds
                                    // just the placeholder plus that group's term sets.
                                    if (!group_name.Equals(grasp_please_select) && group.Name.Equals(group_name))
                                    {
                                        ts_dialog_termset_name.Items.Clear();
                                        ts_dialog_termset_name.Items.Add(grasp_please_select);
                                        foreach (TermSet termset in group.TermSets)
                                        {
                                            ts_dialog_termset_name.Items.Add(new ListItem(termset.Name));
                                        }
                                        // ListItem equality compares both text and value, so the
                                        // earlier term set stays selected only if a term set with
                                        // that name exists in the group just loaded. Otherwise
                                        // IndexOf gives -1, which clears the selection.
                                        ts_dialog_termset_name.SelectedIndex = ts_dialog_termset_name.Items.IndexOf(new ListItem(termset_name));
                                    }
                                }

                                ts_dialog_group_name.SelectedIndex = ts_dialog_group_name.Items.IndexOf(new ListItem(group_name));
                                ts_dialog_termstore_name.SelectedIndex = ts_dialog_termstore_name.Items.IndexOf(new ListItem(termstore_name));
                                break;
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
                ts_dialog_export_submitbutton.Enabled = false;
            }
        }

        /// <summary>
        /// Clears all dropdown controls from their possible initial values from a previous export.
        /// </summary>
        private void clearControls() {
            string grasp_please_select = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_please_select", "Grasp_ServiceApplication", Microsoft.SharePoint.SPContext.Current.Web.Language);
            ts_dialog_termstore_name.Items.Clear();
            ts_dialog_termstore_name.Items.Add(grasp_please_select);
            ts_dialog_group_name.Items.Clear();
            ts_dialog_group_name.Items.Add(grasp_please_select);
            ts_dialog_termset_name.Items.Clear();
            ts_dialog_termset_name.Items.Add(grasp_please_select);
        }
        
        /// <summary>
        /// The click handler for the export button.
        /// </summary>
        /// <remarks>
        /// Initializes required data and eventually initiates to export a taxonomy.
        /// </remarks>
        /// <param name="sender">Determines the calling object.</param>
        /// <param name="e">Additional event arguments.</param>


        public void ts_dialog_termstore_export(object sender, EventArgs e) {
            SPSite site = SPContext.Current.Site;

            string termstore_name = ts_dialog_termstore_name.SelectedValue;

            string group_name = ts_dialog_group_name.SelectedValue;

            string termset_name = ts_dialog_termset_name.SelectedValue;

            string uri_prefix = ts_dialog_uriprefix.Text;

            bool exportAvailableForTagging = true;
            bool exportGUID = true;
            bool exportCreationDate = true;
            bool exportCreator = true;
            bool exportModificationDate = false;

            // Enum.Parse is case-sensitive and needs an exact member name, which Page_Load
            // supplies by filling the list from Enum.GetNames.
            SkosExporter.FORMAT format = (SkosExporter.FORMAT)Enum.Parse(typeof(SkosExporter.FORMAT), ts_dialog_format.SelectedValue);
            
            // Retrieve TermStoreData
            MemoryStream ms = getTermData(site, termstore_name, group_name, termset_name, format, uri_prefix,
                exportAvailableForTagging, exportGUID, exportCreationDate, exportCreator,
                exportModificationDate);

            // GetBuffer returns the whole internal array, which is usually longer than what was
            // written. Decoding only ms.Length bytes keeps the unused trailing bytes out of the
            // download.
            string exportText = System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);

            Response.ContentType = "application/octet-stream";
            Response.Clear();

            // retain only those characters of the path that are valid for a Windows filename
            String filename = termstore_name.Replace(' ', '_');
            // Characters that Windows forbids in file names become '_', so a store named "Taxonomy
            // A:1" downloads as "Taxonomy_A_1" plus the format suffix.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                filename = filename.Replace(c, '_');
            }
            // The file extension comes from suffixForFormat for the chosen format.
            Response.AddHeader("Content-Disposition", "attachment; filename=" + filename + "." + SkosExporter.suffixForFormat[format]);
            Response.Flush();
            Response.Write(exportText);
            Response.Flush();
            // Response.End stops the page by throwing ThreadAbortException, so no page markup is
            // appended to the export and nothing after this line runs.
            Response.End();
        }

        /// <summary>
        /// This method collects all data for the desired termstore to pass it to the export method.
        /// </summary>
        /// <remarks>
        /// The collecting of data has to be done with the correct context, otherwise no term descriptions will
        /// be exported. This is the reason why we need to elevate rights here.
        /// </remarks>
        /// <param name="termstore_name">The name of the termstore to export.</param>
        /// <param name="group_name">The name of the term group/set to export.</param>
        /// <param name="termset_name">The name of the term set to export. Only needed when the group_name represents a group.</param>
        /// <param name="format">The desired export format.</param>
        /// <param name="uri_prefix">The desired uri prefix.</param>
        /// <param name="exportAvailableForTagging">Defines if terms will be exported with the value set for "available for tagging".</param>
        /// <param name="exportGUID">Defines if GUIDs should be included in the export.</param>
        /// <param name="exportCreationDate">Defines if creation dates should be included in the export.</param>
        /// <param name="exportCreator">Defines if creators should be included in the export.</param>
        /// <param name="exportModificationDate">Defines if last modification dates should be included in the export.</param>
        /// <returns></returns>
        private MemoryStream getTermData(SPSite site, string termstore_name, string group_name, string termset_name, SkosExporter.FORMAT format, string uri_prefix,
            bool exportAvailableForTagging, bool exportGUID, bool exportCreationDate,
            bool exportCreator, bool exportModificationDate)
        {
            string grasp_please_select = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_please_select", "Grasp_ServiceApplication",
                Microsoft.SharePoint.SPContext.Current.Web.Language);

            // Each level uses the placeholder to mean "export everything in the enclosing scope".
            // If a name matches nothing at some level, this site-wide exporter is kept.
            SkosExporter exporter = new SkosExporter(site);

            if (grasp_please_select.Equals(termstore_name))
            {
                // selection of "please select", dumps the entire term store
                exporter = new SkosExporter(site);
            }
            else
            {
                TaxonomySession taxonomySession = new TaxonomySession(site);
                //find the correct termstore by name and retrieve all or the desired term set
                foreach (TermStore ts in taxonomySession.TermStores)
                {
                    if (termstore_name.Equals(ts.Name))
                    {
                        if (grasp_please_select.Equals(group_name))
                        {
                            // no termset selected, export termstore
                            exporter = new SkosExporter(ts);
                        }
                        else
                        {
                            foreach (Microsoft.SharePoint.Taxonomy.Group group in ts.Groups)
                            {
                                if (group_name.Equals(group.Name))
                                {
                                    if (grasp_please_select.Equals(termset_name))
                                    {
                                        // no specific termset selected, export group
                                        exporter = new SkosExporter(group);
                                    }
                                    else
                                    {
                                        foreach (TermSet termset in group.TermSets)
                                        {
                                            if (termset_name.Equals(termset.Name))
                                            {
                                                // exaclty one termset selected, export it
                                                exporter = new SkosExporter(termset);
                                                break;
                                            }
                                        }
                                    }

                                    break;
                                }
                            }
                        }

                        break;
                    }
                }
            }

            // The stream is returned without rewinding. The caller reads it through GetBuffer and
            // Length, so its position does not matter.
            MemoryStream exportStream = new MemoryStream();

            // set prefix for uris (if one is given)
            if (uri_prefix != null) {
                // The prefix must be set before exportTaxonomyAsSKOS, which builds the URIs.
                exporter._prefix = uri_prefix;
            }

            // retrieve all available terms of specified term store
            exporter.exportTaxonomyAsSKOS(exportStream,
                format,
                exportAvailableForTagging,
                exportGUID,
                exportCreationDate,
                exportCreator,
                exportModificationDate);

            return exportStream;
        }
    }
}
