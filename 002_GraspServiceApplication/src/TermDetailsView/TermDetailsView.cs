namespace GraspServiceApplication.TermDetailsView {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;
    using System.Web.UI.WebControls.WebParts;
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Web.UI.WebControls;
    using System.Web.UI;

    [ToolboxItemAttribute(false)]
    public class TermDetailsView : Microsoft.SharePoint.WebPartPages.WebPart {
        private IDictionary<string, ReadOnlyCollection<string>> _userValues =
            new Dictionary<string, ReadOnlyCollection<string>>();
        
        // Visual Studio might automatically update this path when you change the Visual Web Part project item.
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/GraspServiceApplication/TermDetailsView/TermDetailsViewUserControl.ascx";

        // Custom property: Tree View Node Variable
        private string mTreeViewVariable = "TermNode";
        /// <summary>
        /// Personal storage keeps a separate value per user; Browsable(false) keeps it out of the
        /// generic property grid, so it is edited through TermTreeDetailsToolPart.
        /// </summary>
        [
        Category("Miscellaneous"),
        WebPartStorage(Microsoft.SharePoint.WebPartPages.Storage.Personal),
        Browsable(false),
        FriendlyName("TreeViewVariable"),
        DefaultValue(""),
        Description("TreeViewVariable")
        ]
        public string TreeViewVariable {
            get {
                return mTreeViewVariable;
            }
            set {
                mTreeViewVariable = value;
            }
        }

        protected override void CreateChildControls() {
            // Loads the desired Web Control (UserControl) and adds it to the Controls collection
            TermDetailsViewUserControl control = this.Page.LoadControl(_ascxPath) as TermDetailsViewUserControl;
            if (control != null) {
                // WebPartControl is set only when the loaded control has the expected type.
                control.WebPartControl = this;
            }
            this.Controls.Add(control);
        }
        /// <summary>
        /// This returns the user data that has been received by the TreeView component (used for templating) as 
        /// a dict. Can then e.g. be shown in a generic table.
        /// </summary>
        public IDictionary<string, ReadOnlyCollection<string>> UserData {
            get {
                return _userValues;
            }
        }

        /// <summary>
        /// Registers the provider that can give us parameters.
        /// </summary>
        /// <param name="provider"></param>
        [ConnectionConsumerAttribute("TermViewDetail connector", "grasp_termtreeview_webpart_consumer")]
        public void SetProvider(IWebPartParameters provider) {
            if (provider == null) {
                // No connection established.
                return;
            }
            // This must stay before the lookup below, which reads what the callback stores in
            // UserData.
            provider.GetParametersData(new ParametersCallback(this.paramCallback));

            // The as cast yields null if the first child is not the loaded user control, and then
            // no term data is set.
            TermDetailsViewUserControl userControl = this.Controls[0] as TermDetailsViewUserControl;            

            //parse the results of the connected term webpart. 
            //they are a bit ugly...
            string guidCol = TreeViewVariable + ".GUID";
            // With the default variable "TermNode" the keys are "TermNode.GUID" and
            // "TermNode.Termstore"; they must match the schema names set below.
            string termStoreCol = TreeViewVariable + ".Termstore";
            // A provider that sends no values under this part's variable leaves the details empty.
            if (userControl != null && UserData.ContainsKey(termStoreCol) && UserData.ContainsKey(guidCol)) {
                // Index 0 is the only element paramCallback stores per key.
                userControl.setTermData(UserData[termStoreCol][0], UserData[guidCol][0]);
            }

            //Set the schema of the data this webpart can currently offer.
            //CAUTION: The schema is fixed! Only a fixed number of variable names can be excepted,
            //each prefixed with the variable name of the term webpart, set as TreeViewVariable.
            //PropertyDescriptors named as these values (no property of this part bears such a name).
            PropertyDescriptor uri = TypeDescriptor.CreateProperty(GetType(), TreeViewVariable + ".URI", typeof(string));
            PropertyDescriptor label = TypeDescriptor.CreateProperty(GetType(), TreeViewVariable + ".Label", typeof(string));
            PropertyDescriptor guid = TypeDescriptor.CreateProperty(GetType(), TreeViewVariable + ".GUID", typeof(string));
            PropertyDescriptor termstore = TypeDescriptor.CreateProperty(GetType(), TreeViewVariable + ".Termstore", typeof(string));

            // Creates a property descriptor collection to expose the multiple
            // connection points.
            PropertyDescriptorCollection props = new PropertyDescriptorCollection(
                new PropertyDescriptor[] { uri, label, guid, termstore });
            provider.SetConsumerSchema(props);
        }

        /// <summary>
        /// Whenever this component acts as a consumer this method is called.
        /// It receives the data of the provider, puts it into a Dict and sets the component
        /// with the new data.
        /// </summary>
        /// <param name="parametersData">A collection of key-value pairs to be passed.</param>
        private void paramCallback(IDictionary parametersData) {
            foreach (DictionaryEntry current in parametersData) {
                List<string> mList = new List<string>();
                mList.Add((string)current.Value);

                // Dictionary.Add throws on a key already present, so each key may arrive only once
                // per request; every value becomes a one-element collection holding the string
                // cast of the entry.
                _userValues.Add((string)current.Key, new ReadOnlyCollection<string>(mList));
            }
        }

        /// <summary>
        /// Defines two parts of editable settings, the standard Webpart as well as a custom edit
        /// of the "SelectedTerm" variable mapping.
        /// </summary>
        /// <returns></returns>
        public override ToolPart[] GetToolParts() {
            // The array size matches the three parts, shown in this order: custom properties,
            // standard settings, then the variable editor.
            ToolPart[] toolparts = new ToolPart[3];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart cptp = new CustomPropertyToolPart();
            toolparts[0] = cptp;
            toolparts[1] = wptp;
            toolparts[2] = new TermTreeDetailsToolPart();
            return toolparts;
        }
    }

    public class TermTreeDetailsToolPart : ToolPart {

        private string mTreeviewVariable;

        private void TermDetailsViewToolPart_Init(object sender, EventArgs e) {
            // Naming the field after UniqueID keeps it distinct per tool part; ApplyChanges reads
            // the posted value back under the same name.
            mTreeviewVariable = this.UniqueID + "variable";
        }

        public TermTreeDetailsToolPart() {
            Title = "TermDetailsView Webpart settings";
            Init += new EventHandler(TermDetailsViewToolPart_Init);
        }

        public override void ApplyChanges() {
            // The cast holds because only TermDetailsView.GetToolParts creates this tool part.
            TermDetailsView viewPart = (TermDetailsView)ParentToolPane.SelectedWebPart;
            // A form without this field gives null, which then prefixes the keys as if empty, e.g.
            // ".GUID".
            viewPart.TreeViewVariable = Page.Request.Form[mTreeviewVariable];
        }

        public override void SyncChanges() {

        }

        public override void CancelChanges() {

        }

        protected override void RenderToolPart(HtmlTextWriter output) {
            TermDetailsView viewPart = (TermDetailsView)ParentToolPane.SelectedWebPart;
            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write("Variable name" +
                "<input type='text' name=\"" + mTreeviewVariable + "\" id='grasp_treeviewdetails_webpart_filter_variable_name' value=\"" 
                + SPEncode.HtmlEncode(viewPart.TreeViewVariable) + "\" style=\"width: 100%\"/>");
            output.Write("</div>");
        }
    }
}
