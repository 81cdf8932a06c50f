/*
 * Runs the management page of one Grasp service application, chosen by the ApplicationId query
 * string. Under elevated privileges, OnLoad collects sites and wires the button handlers. On the
 * first request only, it fills the form from the stored triplestore, memcached and licence
 * settings. On every request it reruns both connection tests and reloads the service's debug text.
 * Save writes the form back to application and farm properties, asks the service to reinitialize,
 * and redirects unless the licence or memcached address was refused. Other buttons test
 * connections, list loaded ontology graphs, create the ontology library in a chosen site, or
 * schedule a one-time sync of all ontologies.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using Grasp.ServiceLibrary.Tools;
using Grasp.ServiceLibrary;
using Grasp.ServiceLibrary.Client;
using Grasp.ServiceLibrary.Maintenance;
using Grasp.ServiceLibrary.Memcached;
using General.Security;
using System.Security;
using System.Security.Cryptography;
using GraspServiceApplication.Properties;
using Microsoft.SharePoint.Security;
using System.Security.Permissions;
using Grasp.ServiceLibrary.TimerJobs;

namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public class Manage : LayoutsPageBase
    {
        protected System.Web.UI.WebControls.Label VersionInfo;
        protected System.Web.UI.WebControls.Label DebugLabel;
        protected System.Web.UI.WebControls.TextBox gm_triplestore_url;
        protected System.Web.UI.WebControls.DropDownList gm_triplestore_type;
        protected System.Web.UI.WebControls.TextBox gm_triplestore_user;
        protected System.Web.UI.WebControls.TextBox gm_triplestore_password;
        protected System.Web.UI.WebControls.Button btnConnectionTest;
        protected System.Web.UI.WebControls.Label gm_ConnectionTestLabel;
        protected System.Web.UI.WebControls.DropDownList gm_sharepoint_site_for_init;
        protected System.Web.UI.WebControls.TextBox gm_grasp_library;
        protected System.Web.UI.WebControls.Button gm_init_datamodel;
        protected System.Web.UI.WebControls.Label ErrorLabel;
        protected System.Web.UI.WebControls.FileUpload gm_uploadlicensepath;
        protected System.Web.UI.WebControls.Label gm_LicenseTestLabel;
        protected System.Web.UI.WebControls.DropDownList gm_loaded_ontologies;
        protected System.Web.UI.WebControls.Button gm_show_loaded_ontologies;
        protected System.Web.UI.WebControls.Label ErrorLabel2;
        protected System.Web.UI.WebControls.DropDownList bdc_sparql_site;
        protected System.Web.UI.WebControls.Button gm_sync_ontologies;
        protected System.Web.UI.WebControls.Label ErrorLabel3;
        protected System.Web.UI.WebControls.Label gm_memcached_url_label;
        protected System.Web.UI.WebControls.TextBox gm_memcached_url;
        protected System.Web.UI.WebControls.Button gm_memcached_test_button;
        protected System.Web.UI.WebControls.Label gm_memcached_url_info_label;
        protected System.Web.UI.WebControls.Button btnSubmit;

        protected override void InitializeCulture()
        {
            // The culture follows the current web's language code, so for example 1031 gives
            // "de-DE" for both UI texts and formatting.
            CultureInfo culture = new CultureInfo((int)SPContext.Current.Web.Language);
            this.UICulture = culture.Name;
            this.Culture = culture.Name;
        }

        [PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Everything in the delegate runs with elevated privileges. Handlers are attached
            // here, which is early enough because ASP.NET raises button click events after Load.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Refreshed on every request, postbacks included, so that onInitialize can map the
                // selected dropdown index back to a site.
                mAllSites = GraspTools.getAllSitesWithCT("OntologyMetadata");

                this.gm_init_datamodel.Click += new System.EventHandler(this.onInitialize);
                this.gm_show_loaded_ontologies.Click += new System.EventHandler(this.onShowLoadedOntologies);
                this.btnSubmit.Click += new System.EventHandler(this.btnSubmit_Click);
                this.btnConnectionTest.Click += new System.EventHandler(this.btnConnectionTest_Click);
                this.gm_memcached_test_button.Click += new System.EventHandler(this.memcachedConnectionTest_Click);
                gm_sync_ontologies.Click += new System.EventHandler(syncAllOntologies);

                // Form values are filled only on the first request, so a postback keeps what the
                // user typed instead of reloading the stored settings.
                if (!IsPostBack)
                {
                    VersionInfo.Text = Metadata.productName + "-" + Metadata.productVersion;

                    ListItem genericSPARQL = new ListItem("Generic Standard compliant SPARQL endpoint", "generic");
                    ListItem tsc = new ListItem("GARTADEX Triplestore basic", "tsc");
                    ListItem topbraid = new ListItem("TopQuadrant TopBraid Live", "topbraid");
                    ListItem virtuoso = new ListItem("OpenLink Virtuoso Universal Server", "virtuoso");
                    genericSPARQL.Enabled = true;
                    tsc.Enabled = true;
                    topbraid.Enabled = true;
                    virtuoso.Enabled = true;

                    gm_triplestore_type.Items.Clear();
                    // The option values "generic", "tsc", "topbraid" and "virtuoso", not the
                    // display texts, are what is stored and passed on as the triplestore type.
                    gm_triplestore_type.Items.Insert(0, genericSPARQL);
                    gm_triplestore_type.Items.Insert(1, tsc);
                    gm_triplestore_type.Items.Insert(2, topbraid);
                    gm_triplestore_type.Items.Insert(3, virtuoso);

                    var triplestore = SPARQLSettingsStorage.getTriplestoreType(this.ServiceApplication);
                    gm_triplestore_type.SelectedValue = triplestore;

                    var triplestoreURL = SPARQLSettingsStorage.getTriplestoreURL(this.ServiceApplication);
                    gm_triplestore_url.Text = triplestoreURL;

                    var triplestoreUser = SPARQLSettingsStorage.getTriplestoreUser(this.ServiceApplication);
                    gm_triplestore_user.Text = triplestoreUser;

                    var triplestorePass = SPARQLSettingsStorage.getTriplestorePass(this.ServiceApplication);
                    gm_triplestore_password.Text = triplestorePass;

                    var memcachedHost = SPARQLSettingsStorage.getMemcachedHost(this.ServiceApplication);
                    var memcachedPort = SPARQLSettingsStorage.getMemcachedPort(this.ServiceApplication);
                    // Shown as host:port, for example host "cache01" with port 11211 gives
                    // "cache01:11211". An empty host leaves the box empty, which the test and save
                    // handlers treat as no memcached server.
                    if (memcachedHost != "") gm_memcached_url.Text = memcachedHost + ":" + memcachedPort;
                    else gm_memcached_url.Text = "";

                    this.gm_sharepoint_site_for_init.Items.Clear();
                    int i = 0;
                    // Items are inserted in mAllSites order, so an item's index in the dropdown is
                    // the index of its site in mAllSites.
                    foreach (var site in mAllSites)
                    {
                        this.gm_sharepoint_site_for_init.Items.Insert(i, new ListItem(site.RootWeb.Title));
                        i++;
                    }
                    this.gm_grasp_library.Text = "GRASP ontologies";

                    // A missing or empty stored licence shows the localized no-licence message in
                    // red. Otherwise the stored text is parsed and validated, and any parse or
                    // validation error message goes to the same label.
                    if (ServiceApplication.Properties["Grasp.LicenseText"] == null || ServiceApplication.Properties["Grasp.LicenseText"].Equals(""))
                    {
                        gm_LicenseTestLabel.ForeColor = System.Drawing.Color.Red;
                        var msg = SPUtility.GetLocalizedString("$Resources:grasp_manage_no_license", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                        this.gm_LicenseTestLabel.Text = msg;
                    }
                    else
                    {
                        try
                        {
                            // The licence is kept as text, so it is turned back into ASCII bytes
                            // for License.Load, the same way Save turns an uploaded file into
                            // bytes.
                            Byte[] bytes = System.Text.ASCIIEncoding.ASCII.GetBytes((string)ServiceApplication.Properties["Grasp.LicenseText"]);
                            License l = License.Load(new System.IO.MemoryStream(bytes));
                            checkLicense(l);

                        }
                        catch (Exception ex)
                        {
                            gm_LicenseTestLabel.ForeColor = System.Drawing.Color.Red;
                            this.gm_LicenseTestLabel.Text = ex.Message;
                        }
                    }
                    updateBDCSiteDeployments();

                    updateOntologyList();
                }

                // Both tests run on every request with the values now in the form. A button
                // handler running later in the same request can still overwrite their labels.
                btnConnectionTest_Click(null, null);
                memcachedConnectionTest_Click(null, null);

                // load debug
                SPServiceContext sContext = SPServiceContext.Current;
                string debug = null;
                try
                {
                    // If the service cannot be reached, the page still loads, and the exception
                    // text is shown in the debug label instead.
                    GraspClient gClient = new GraspClient(sContext);
                    debug = gClient.GetServiceDebug();
                }
                catch (Exception ex) { debug = ex.ToString(); }
                DebugLabel.Text = debug;
            });
        }

        private void syncAllOntologies(object sender, EventArgs args)
        {
            // The job is saved with a one-time schedule at the current time so the timer service
            // runs it once. The handler does not wait for or report the sync.
            GraspSyncAllTimerJob job = new GraspSyncAllTimerJob();
            job.Schedule = new SPOneTimeSchedule(DateTime.Now);
            job.Update();
        }

        private void updateBDCSiteDeployments()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Lists the URL of every site from getAllSites(true), then preselects the one
                // stored in the farm property BCSDefaultDeploymentUrl.
                var allSites = GraspTools.getAllSites(true);

                this.bdc_sparql_site.Items.Clear();
                foreach (SPSite item in allSites)
                {
                    this.bdc_sparql_site.Items.Add(item.Url);
                }

                var deploymentURL = (string)SPFarm.Local.Properties["BCSDefaultDeploymentUrl"];
                if (deploymentURL != null && deploymentURL != "")
                {
                    // The URL match is an exact, case-sensitive comparison. When no site matches,
                    // Find returns null and IndexOf gives -1, which clears the selection.
                    this.bdc_sparql_site.SelectedIndex = allSites.IndexOf(allSites.Find(site => site.Url.Equals(deploymentURL)));
                }
            });
        }

        public void onShowLoadedOntologies(object sender, EventArgs args)
        {
            this.updateOntologyList();
        }

        private void updateOntologyList()
        {
            SPServiceContext sContext = SPServiceContext.Current;
            // Both the error label and the list are cleared first. A failed call therefore leaves
            // an empty list with the localized error plus the exception message, and each graph
            // found is listed by its absolute URI.
            this.ErrorLabel2.Text = "";
            this.gm_loaded_ontologies.Items.Clear();

            try
            {

                GraspClient gClient = new GraspClient(sContext);
                var graphs = gClient.ListGraphs();
                for (int i = 0; i < graphs.Count; i++)
                {
                    this.gm_loaded_ontologies.Items.Insert(i, new ListItem(graphs[i].AbsoluteUri));
                }

            }
            catch (Exception ex)
            {
                ErrorLabel2.ForeColor = System.Drawing.Color.Red;
                var msg = SPUtility.GetLocalizedString("$Resources:grasp_manage_could_not_list_ontologies", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                this.ErrorLabel2.Text = msg + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Sites returned by GraspTools.getAllSitesWithCT for "OntologyMetadata", in the same order
        /// as the items of gm_sharepoint_site_for_init.
        /// </summary>
        private List<SPSite> mAllSites;

        private Grasp.ServiceLibrary.GraspServiceApplication ServiceApplication
        {
            get
            {
                // Parsed and looked up again on every access. A missing or malformed ApplicationId
                // makes the Guid constructor throw, and a farm object of another type yields null.
                Guid appId = new Guid(HttpContext.Current.Request.QueryString["ApplicationId"]);
                return SPFarm.Local.GetObject(appId) as Grasp.ServiceLibrary.GraspServiceApplication;
            }
        }

        public void btnSubmit_Click(object sender, EventArgs e)
        {
            // URL, type and user are always saved, but the password only when the box is
            // non-empty, so leaving it blank keeps the stored password.
            SPARQLSettingsStorage.storeSettings(this.ServiceApplication, this.gm_triplestore_url.Text, this.gm_triplestore_type.SelectedValue, this.gm_triplestore_user.Text);
            if (!gm_triplestore_password.Text.Equals(string.Empty))
            {
                SPARQLSettingsStorage.storePasswordForTS(this.ServiceApplication, this.gm_triplestore_password.Text);
            }

            var licenseOK = true;
            // With no uploaded file, licenseOK stays true and the stored licence is untouched. An
            // uploaded licence is saved to Grasp.LicenseText only when checkLicense accepts it,
            // and OnLoad later reads it back from there.
            if (!this.gm_uploadlicensepath.FileName.Equals(""))
            {
                StreamReader input = new StreamReader(this.gm_uploadlicensepath.FileContent);
                String content = input.ReadToEnd();
                Byte[] bytes = System.Text.ASCIIEncoding.ASCII.GetBytes(content);
                License l = License.Load(new System.IO.MemoryStream(bytes));

                licenseOK = checkLicense(l);
                if (licenseOK)
                {
                    this.ServiceApplication.Properties["Grasp.LicenseText"] = content;
                    ServiceApplication.Update();
                }
            }

            // update bdc site deployment property
            var deploymentURL = this.bdc_sparql_site.SelectedItem.Value;
            // The chosen site URL is saved farm-wide, and updateBDCSiteDeployments reads it back
            // to preselect that site.
            SPFarm.Local.Properties["BCSDefaultDeploymentUrl"] = deploymentURL;
            SPFarm.Local.Update();

            var sContext = SPServiceContext.Current;
            var gClient = new GraspClient(sContext);
            // Runs only after the triplestore, licence and deployment settings have been saved.
            gClient.Reinitialize();

            // Memcached data is handled last. It clears the memcached label, which also drops the
            // message from the load-time connection test, and refills it only on a parse or store
            // error, which is what the redirect check reads.
            updateMemcachedData();

            // a refused licence or memcached address stays on the page, so that its label shows why
            if (licenseOK && gm_memcached_url_info_label.Text == "") Context.Response.Redirect(SPContext.Current.Site.Url.ToString() + "/_admin/ServiceApplications.aspx");
        }

        public void btnConnectionTest_Click(object sender, EventArgs e)
        {
            SPServiceContext sContext = SPServiceContext.Current;
            GraspClient gClient = new GraspClient(sContext);

            // Tests the values currently in the form, not the stored settings. The label is reset,
            // then gets the localized success or failure text, or the exception message together
            // with the selected type.
            gm_ConnectionTestLabel.Text = "";
            try
            {
                if (gClient.IsReady(gm_triplestore_url.Text, gm_triplestore_type.SelectedValue, gm_triplestore_user.Text, gm_triplestore_password.Text))
                {
                    gm_ConnectionTestLabel.ForeColor = System.Drawing.Color.Green;
                    var msg = SPUtility.GetLocalizedString("$Resources:grasp_manage_sucessfully_connected", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                    gm_ConnectionTestLabel.Text += msg;
                }
                else
                {
                    gm_ConnectionTestLabel.ForeColor = System.Drawing.Color.Red;
                    var msg = SPUtility.GetLocalizedString("$Resources:grasp_manage_connection_failed", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                    gm_ConnectionTestLabel.Text += msg;
                }

            }
            catch (Exception ex)
            {
                gm_ConnectionTestLabel.ForeColor = System.Drawing.Color.Red;
                gm_ConnectionTestLabel.Text += "Connection failed for '" + gm_triplestore_type.SelectedValue + "' with error " + ex.Message;
            }
        }

        #region memcached

        public void memcachedConnectionTest_Click(object sender, EventArgs e)
        {
            SPServiceContext sContext = SPServiceContext.Current;
            GraspClient gClient = new GraspClient(sContext);

            gm_memcached_url_info_label.Text = "";
            try
            {
                // An empty box skips the test and leaves the label empty.
                if (gm_memcached_url.Text == "") return;

                var props = gm_memcached_url.Text.Split(':');
                var memcachedHost = props[0].Trim();
                // Text after the first colon is the port, with 11211 when there is none.
                // "cache01:11300" tests port 11300 and "cache01" tests 11211, while a non-numeric
                // port throws a FormatException that the catch below displays.
                int memcachedPort = props.Length > 1 ? int.Parse(props[1].Trim()) : 11211;

                if (MemcachedManager.isAccessible(memcachedHost, memcachedPort))
                {
                    gm_memcached_url_info_label.ForeColor = System.Drawing.Color.Green;
                    var msg = SPUtility.GetLocalizedString("$Resources:grasp_manage_sucessfully_connected", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                    gm_memcached_url_info_label.Text += msg;
                }
                else
                {
                    gm_memcached_url_info_label.ForeColor = System.Drawing.Color.Red;
                    var msg = SPUtility.GetLocalizedString("$Resources:grasp_manage_connection_failed", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                    gm_memcached_url_info_label.Text += msg;
                }
            }
            catch (Exception ex)
            {
                gm_memcached_url_info_label.ForeColor = System.Drawing.Color.Red;
                gm_memcached_url_info_label.Text += "Connection failed with error " + ex.Message;
            }
        }

        #endregion

        public void onInitialize(object sender, EventArgs args)
        {

            ErrorLabel.Text = "";
            // Both the site choice and the library name must be non-empty. The first one missing
            // is reported and nothing is created.
            if (this.gm_sharepoint_site_for_init.Text.Equals(""))
            {
                this.ErrorLabel.ForeColor = System.Drawing.Color.Red;
                var msg = SPUtility.GetLocalizedString("$Resources:grasp_manage_specify_site_for_ontology_lib", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                ErrorLabel.Text += msg;
            }
            else if (gm_grasp_library.Text.Equals(""))
            {
                ErrorLabel.ForeColor = System.Drawing.Color.Red;
                var msg = SPUtility.GetLocalizedString("$Resources:grasp_manage_specify_ontology_lib_name", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                ErrorLabel.Text += msg;
            }
            else
            {
                // The index goes straight into mAllSites, so it assumes the set and order of sites
                // has not changed since the dropdown was filled on the first request.
                int i = this.gm_sharepoint_site_for_init.SelectedIndex;
                SPSite site = mAllSites[i];

                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        // The returned message is shown in green, and an exception thrown inside
                        // the delegate reaches the catch below.
                        string outputMsg = Initialize.initializeDatamodel(site, this.gm_grasp_library.Text);

                        this.ErrorLabel.ForeColor = System.Drawing.Color.Green;
                        ErrorLabel.Text = outputMsg;
                    });
                }
                catch (Exception ex)
                {
                    ErrorLabel.ForeColor = System.Drawing.Color.Red;
                    this.ErrorLabel.Text += "Error while creating library: " + ex.Message;
                }

            }
        }

        /// <summary>
        /// Validates against the embedded public key and the same product name and version text
        /// shown in VersionInfo. It sets the licence label in both outcomes and returns true only
        /// on success. Only a SecurityException is turned into false, so any other exception
        /// reaches the caller.
        /// </summary>
        private bool checkLicense(License l)
        {
            try
            {
                LicenseAuthorization.ValidateLicense(l, LicenseKey.publicKey, Metadata.productName + "-" + Metadata.productVersion);

                gm_LicenseTestLabel.ForeColor = System.Drawing.Color.Green;
                var msg = SPUtility.GetLocalizedString("$Resources:grasp_manage_license_valid", "Grasp_ServiceApplication", SPContext.Current.Web.Language);
                this.gm_LicenseTestLabel.Text = msg;
                return true;
            }
            catch (SecurityException ex)
            {
                gm_LicenseTestLabel.ForeColor = System.Drawing.Color.Red;
                this.gm_LicenseTestLabel.Text = ex.Message;
            }
            return false;
        }

        private void updateMemcachedData()
        {
            // Cleared first so that, after Save, the label holds only an error from this method.
            gm_memcached_url_info_label.Text = "";
            if (!gm_memcached_url.Text.Equals(string.Empty))
            {
                var props = gm_memcached_url.Text.Split(':');
                try
                {
                    // Uses the same "host[:port]" rule as the connection test, with 11211 as the
                    // default. A port that is not a number leaves the stored data unchanged and
                    // shows the error, on the page that Save then stays on.
                    SPARQLSettingsStorage.storeMemcachedData(this.ServiceApplication, props[0].Trim(), props.Length > 1 ? int.Parse(props[1].Trim()) : 11211);
                }
                catch (Exception ex)
                {
                    gm_memcached_url_info_label.ForeColor = System.Drawing.Color.Red;
                    gm_memcached_url_info_label.Text = ex.Message;
                }
            }
            else
            {
                // An empty box stores an empty host and port 0, which OnLoad then shows as an
                // empty box.
                SPARQLSettingsStorage.storeMemcachedData(this.ServiceApplication, "", 0);
            }
        }


    }
}
