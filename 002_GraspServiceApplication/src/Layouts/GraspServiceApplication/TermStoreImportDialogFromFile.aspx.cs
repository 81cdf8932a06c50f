/*
 * Lets a user upload a terminology or taxonomy file and import it into a term store group.
 * Page_Load reads the target store and group ids from the request into hidden fields. When the
 * store id is Guid.Empty it falls back to the site's first term store. On the first request it
 * also fills the store and group dropdowns under elevated privileges. UploadButton_Click saves the
 * upload into a fresh temp folder, chooses the TBX or SKOS importer from the extension or else
 * from the file content, runs it with the option checkboxes and reports the outcome in Message.
 * PreRender adds a client script that asks before large files are uploaded.
 */
extern alias rdf;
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


using System.Drawing;
using System.IO;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Tools;
using Grasp.ServiceLibrary;
using rdf::VDS.RDF;

namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class TermStoreImportDialogFromFile : LayoutsPageBase
    {

        public TermStoreImportDialogFromFile()
        {
            // Attached in the constructor, so the file-size script is registered on every request,
            // postbacks included, before the page renders.
            PreRender += new EventHandler(WebPart_ClientScript_PreRender);            
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Read from the request on every load, postbacks included. UploadButton_Click takes
            // the store and group from these hidden fields, not from the dropdown selections.
            TermstoreId.Value = Page.Request["termstoreId"];
            GroupId.Value = Page.Request["groupId"];
            // Handlers are not kept between requests, so this must be attached on every load.
            // Attaching it in Load is early enough because postback events are raised after Load.
            UploadButton.Click += new EventHandler(UploadButton_Click);

            // A missing or malformed termstoreId makes this constructor throw, so the request must
            // carry one. Guid.Empty selects the default store below.
            Guid termStoreGuid = new Guid(TermstoreId.Value);

            if (termStoreGuid.ToString() == Guid.Empty.ToString())
            {
                // Falls back to the first term store of the site's taxonomy session. Its id is
                // written back to the hidden field so the dropdown selection and the upload use
                // it.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                {
                    TaxonomySession taxonomySession = new TaxonomySession(site);
                    termStoreGuid = taxonomySession.TermStores[0].Id;
                    TermstoreId.Value = termStoreGuid.ToString();
                }                
            }

            // The dropdowns are built only on the first request; postbacks do not rebuild them.
            if (!Page.IsPostBack)
            {
                try
                {
                    ts_dialog_termstore_group.Items.Clear();
                    ts_dialog_termstore_name.AutoPostBack = true;
                    ts_dialog_termstore_group.AutoPostBack = true;
                    // Both lists are disabled, so they only show the target and a change of
                    // selection cannot post back.
                    ts_dialog_termstore_name.Enabled = false;
                    ts_dialog_termstore_group.Enabled = false;
                    // RunWithElevatedPrivileges runs this delegate under the application pool
                    // account. The SPSite is reopened inside it from the current site's ID and
                    // zone because objects taken from SPContext keep the caller's rights.
                    SPSecurity.CodeToRunElevated getTermStoreData = delegate
                    {
                        using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                        {
                            TaxonomySession taxonomySession = new TaxonomySession(site);
                            if (taxonomySession.TermStores.Count == 0)
                            {
                                Message.ForeColor = Color.Red;
                                Message.Text = "No termstore available. Please install Managed Metadata service.";
                                ts_dialog_termstore_name.Visible = false;
                                UploadButton.Enabled = false;
                                // This return only leaves the delegate; Page_Load has nothing left
                                // to do after it.
                                return;
                            }
                            foreach (TermStore termStore in taxonomySession.TermStores)
                            {
                                ts_dialog_termstore_name.Items.Add(new ListItem(termStore.Name, termStore.Id.ToString()));

                                // Groups of every term store are appended to the same group list,
                                // in store order.
                                foreach (Group group in termStore.Groups)
                                {
                                    ts_dialog_termstore_group.Items.Add(new ListItem(group.Name, group.Id.ToString()));
                                }

                                if (termStore.Id.ToString() == termStoreGuid.ToString())
                                {
                                    // Runs only for the store matching termStoreGuid. This
                                    // selection stays in place while later stores append their
                                    // groups.
                                    ts_dialog_termstore_group.SelectedValue = GroupId.Value;
                                }
                            }
                            // Selected after the loop, once every store entry exists.
                            ts_dialog_termstore_name.SelectedValue = TermstoreId.Value;
                        }
                    };
                    SPSecurity.RunWithElevatedPrivileges(getTermStoreData);
                }
                catch (UnauthorizedAccessException)
                {
                    // Only UnauthorizedAccessException is handled here. It disables the upload the
                    // same way as the no-store case.
                    Message.ForeColor = Color.Red;
                    Message.Text = "You don't have access to the termstore. Please authorize accordingly.";
                    ts_dialog_termstore_name.Visible = false;
                    UploadButton.Enabled = false;
                }
            }
        }

        protected override void InitializeCulture()
        {
            // Web.Language is the site's LCID, for example 1031 gives the name "de-DE".
            // InitializeCulture runs before Load, so controls and resources render in the site's
            // language.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo((int)SPContext.Current.Web.Language);

            this.UICulture = culture.Name;

            this.Culture = culture.Name;
        }

        /// <summary>
        /// Runs after Page_Load on a postback from UploadButton, so the hidden ids already hold the
        /// default-store fallback. Every exit path reports through Message.
        /// </summary>
        void UploadButton_Click(object sender, EventArgs e)
        {
            //Upload file and save to local directory
            // under the upload's own name, which the TBX import gives its term set
            String uploadPath = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, Path.GetFileName(FileUpload.FileName));
            // Path.GetFileName in the path above drops any directory part a browser sends along
            // with the name.
            FileUpload.SaveAs(uploadPath);

            String fileName = FileUpload.FileName;           

            //determine file format extension
            bool isTBX = false;

            // Lowercased so that, for example, an upload named Terms.TBX still matches ".tbx".
            String extension = MimeTypesHelper.GetTrueFileExtension(fileName).ToLower();
            if (extension.Equals(".tbx"))
            {
                isTBX = true;
            }
            else if (extension.Equals(".rdf") || extension.Equals(".rdfs") || extension.Equals(".skos") || extension.Equals(".owl") || extension.Equals(".nt") || extension.Equals(".n3") || extension.Equals(".trix") || extension.Equals(".trig") || extension.Equals(".ttl"))
            {
                isTBX = false;
            }
            else 
            {
                // Any other extension, or none, falls back to inspecting the saved file's content.
                // A false result sends the file to the SKOS importer.
                isTBX = TBXImporter.isTBXformat(uploadPath);
            }

            //get controls
            bool ignoreConstraints = ts_dialog_ignoreconstraints.Checked;
            // The option checkboxes are read once and passed unchanged to whichever importer runs.
            bool moveTerms = ts_dialog_moveTerms.Checked;
            bool deleteObsoleteTerms = ts_dialog_deleteObsoleteTerms.Checked;
            bool deleteManuallyCreatedTerms = ts_dialog_deleteManuallyCreatedTerms.Checked;
            bool deleteObsoleteLabels = ts_dialog_deleteObsoleteLabels.Checked;

            Logger.log("Importing terminology/taxonomy file into termstore...");
            try
            {
                // TBXImporter and SkosImporter share the TermImporter type and take the same
                // arguments, so only construction differs. A malformed store or group id throws
                // inside this try and is reported like any other failure.
                TermImporter importer;
                if (isTBX)
                {
                    importer = new TBXImporter(new Guid(TermstoreId.Value), new Guid(GroupId.Value));
                    importer.updateTaxonomy(SPContext.Current.Site, uploadPath, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
                }
                else
                {
                    importer = new SkosImporter(new Guid(TermstoreId.Value), new Guid(GroupId.Value));
                    importer.updateTaxonomy(SPContext.Current.Site, uploadPath, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
                }

                // The importers collect problems in ErrorMessages instead of throwing, so an
                // import can finish without an exception and still fail here. Example: 3 entries
                // give "Import failed: 3 errors occured in total." and the details are logged one
                // per line.
                if (importer.ErrorMessages.Count > 0)
                {
                    String countEntries = importer.ErrorMessages.Count + " errors occured in total.<br />Please take a look in the log for details.";

                    Message.ForeColor = Color.Red;
                    // The text keeps its <br /> because Label writes Text to the page as-is; only
                    // the count varies.
                    Message.Text = "Import failed: " + countEntries;
                    Logger.error("Failed, importing terminology/taxonomy: " + String.Join("\n", importer.ErrorMessages.ToArray()));
                    // The finally block still deletes the upload folder before the method exits
                    // here, and likewise at the return below.
                    return;
                }

            }
            catch (Exception ex)
            {
                // Encoded because the Label renders Text without encoding, and exception messages
                // can contain characters such as < and &.
                String exceptionMessage = HttpUtility.HtmlEncode(ex.Message);
                Message.ForeColor = Color.Red;
                Message.Text = "Import failed: " + exceptionMessage;
                Logger.error("Failed, importing terminology/taxonomy.", ex);
                return;
            }
            finally
            {
                // the upload's folder is needed only for the import
                Directory.Delete(Path.GetDirectoryName(uploadPath), true);
            }

            // Reached only when no exception occurred and ErrorMessages was empty.
            Logger.log("Done, importing terminology/taxonomy.");            
            Message.ForeColor = Color.Green;
            Message.Text = "Import successful";
        }

        /// <summary>
        /// The script compares the chosen file's size with 1024*200 = 204,800 bytes. Above that it
        /// asks for confirmation with messages from GRASP.lang, and if the user declines it closes
        /// the dialog through cancelPopUp. Internet Explorer reads the size through ActiveX, other
        /// browsers through the File API.
        /// </summary>
        private void WebPart_ClientScript_PreRender(Object sender, EventArgs e)
        {
            

            //Register script that will handle checks if file is too large.
            //Show user warning, that at least some browsers will be frozen for a while
            //Give user chance to not import file that will cause browser to freeze.
            String fileSizeScript = @"<script type=""text/javascript"">
               
                // listener for file size
                $(function() { 
                    var term_load_dialog_IDs = {};
                    term_load_dialog_IDs.FileUpload = '#<%=ts_dialog_fileupload.ClientID %>';
                    $(term_load_dialog_IDs.FileUpload).change(function(e) { 
                          var size = 0;
                          if ($.browser.msie) {
                                    var myFSO = new ActiveXObject('Scripting.FileSystemObject');
                                    var filePath = $(e.target)[0].value;
                                    var theFile = myFSO.getFile(filePath);
                                    size = theFile.size;
                          } else {
                                    size = this.files[0].size;
                          }
                          if (size > 1024*200) { 
                            if (!confirm(GRASP.lang['grasp_file_too_large'] + GRASP.lang['grasp_proceed'])) {
                                window.frameElement.cancelPopUp();
                            }
                          }
                        
                    });
                });
            </script>";

            // The placeholder is ASP.NET inline syntax, which has no effect inside a C# string.
            // Replacing it with the upload control's real ClientID makes the jQuery selector "#"
            // plus that ID.
            fileSizeScript = fileSizeScript.Replace("<%=ts_dialog_fileupload.ClientID %>", FileUpload.ClientID);

            String jqueryScriptPath = "/~/_layouts/GraspServiceApplication/Scripts/jquery-1.8.3.min.js";
            // Registered under a fixed key, so a second registration on the same page is ignored.
            // It is registered before the block below so that $ exists when that block runs.
            Page.ClientScript.RegisterClientScriptInclude("jquery_int", jqueryScriptPath);
            // This three-argument overload adds no <script> tags, which is why the string carries
            // its own.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), "ti_ca_init", fileSizeScript);
        }
    }
}
