/*
 * Defines a personalizable web part that shows a document list for a term URI received from a
 * connected provider. CreateChildControls loads DocumentListUserControl and gives it a reference
 * back to this part, from which it reads its settings. When a provider connects, SetProvider pulls
 * the provider's values into UserData through paramCallback and prints the list for the value
 * under TreeViewVariable + ".URI". It then declares the four values this part consumes. Settings
 * are edited through the tool parts returned by GetToolParts.
 */
extern alias rdf;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Client;
using System.Web.Services.Protocols;
using rdf::VDS.RDF.Query;
using Grasp.ServiceLibrary;
using Grasp.ServiceLibrary.Client;
using Grasp.ServiceLibrary.QueryPrinters;
using Grasp.ServiceLibrary.QueryDecorators;
using System.Reflection;

namespace GraspServiceApplication.DocumentList
{
    [ToolboxItemAttribute(false)]
    public class DocumentList : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// The control at this path must be a DocumentListUserControl; otherwise the part's
        /// reference and settings never reach it.
        /// </summary>
        private string _ascxPath = @"~/_CONTROLTEMPLATES/GraspServiceApplication/DocumentList/DocumentListUserControl.ascx";
        private string _managedProperty;
        private string _queryPrinterOptions;

        /// <summary>
        /// Prefix for connection value names; with this default the term URI is read from
        /// "TermNode.URI".
        /// </summary>
        private string _treeViewVariable = "TermNode";
        private bool _includesubterms = false;

        /// <summary>
        /// Filled by paramCallback with one single-element read-only collection per provider key,
        /// and returned as is by UserData.
        /// </summary>
        private IDictionary<string, ReadOnlyCollection<string>>
            _userValues = new Dictionary<string, ReadOnlyCollection<string>>();




        /// <summary>
        /// Storage.Personal keeps a value per user. Browsable(false) hides it from the generic
        /// property pane, so it is edited through DocumentListToolPart.
        /// </summary>
        [Category("Miscellaneous"),
         DefaultValue(""),
         Browsable(false),
         WebPartStorage(Storage.Personal),
         FriendlyName("ManagedProperties"),
         Description("Managed properties")]
        public string ManagedProperty
        {
            get { return _managedProperty; }
            set { _managedProperty = value; }
        }

        [Category("Miscellaneous"),
         DefaultValue(""),
         Browsable(false),
         WebPartStorage(Storage.Personal),
         FriendlyName("QueryPrinterOptions"),
         Description("QueryPrinter options")]
        public string QueryPrinterOptions
        {
            get { return _queryPrinterOptions; }
            set { _queryPrinterOptions = value; }
        }

        [FriendlyName("TreeViewVariable")]
        [WebPartStorage(Storage.Personal)]
        [Category("Miscellaneous"),
        Description("TreeViewVariable"),
        DefaultValue(""),
        Browsable(false)]
        public string TreeViewVariable
        {
            get { return _treeViewVariable; }
            set { _treeViewVariable = value; }
        }

        [FriendlyName("Includesubterms")]
        [WebPartStorage(Storage.Personal)]
        [Category("Miscellaneous"),
        Description("Includesubterms"),
        DefaultValue(""),
        Browsable(false)]
        public bool IncludeSubterms
        {
            get { return _includesubterms; }
            set { _includesubterms = value; }
        }

        public IDictionary<string, ReadOnlyCollection<string>>
            UserData
        {
            get { return _userValues; }
        }

        /// <summary>
        /// Create all your controls here for rendering.
        /// Try to avoid using the RenderWebPart() method.
        /// </summary>
        protected override void CreateChildControls()
        {

            // The as-cast yields null if the loaded control is of another type, in which case no
            // web part reference is set.
            var control = Page.LoadControl(_ascxPath) as DocumentListUserControl;

            if (control != null)
            {
                control.WebPartControl = this;
            }

            Controls.Add(control);



        }


        /// <summary>
        /// Note: for customization, it is possible to specify extended versions
        /// of the standard EditorParts as well as add custom ToolParts.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            // Array order sets the pane order: custom properties, standard web part settings, then
            // the document list settings.
            ToolPart[] toolparts = new ToolPart[3];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart cptp = new CustomPropertyToolPart();

            toolparts[0] = cptp;
            toolparts[1] = wptp;
            toolparts[2] = new DocumentListToolPart();
            return toolparts;
        }

        [System.Web.UI.WebControls.WebParts.ConnectionConsumer("DocumentList Consumer", "DocumentListConsumer")]
        public void SetProvider(IWebPartParameters provider)
        {

            if (provider != null)
            {
                // GetParametersData hands the provider's values to paramCallback. The URI check
                // below only finds a value if the callback has already filled UserData by then.
                provider.GetParametersData(paramCallback);

                // CreateChildControls adds the user control as the first child; anything else in
                // that slot gives null and nothing is printed.
                DocumentListUserControl control = Controls[0] as DocumentListUserControl;

                string key = TreeViewVariable + ".URI";
                // Only the first value under the key is used; an absent key or an empty collection
                // leaves the list unprinted.
                if (control != null && UserData.ContainsKey(key) && UserData[key].Count>0)
                {
                        control.printContent(UserData[key][0]);
                }

                // descriptors named as the values this part takes, under its TreeViewVariable (no
                // property of this part bears such a name)
                PropertyDescriptor uri = TypeDescriptor.CreateProperty(GetType(), TreeViewVariable + ".URI", typeof(string));
                PropertyDescriptor label = TypeDescriptor.CreateProperty(GetType(), TreeViewVariable + ".Label", typeof(string));
                PropertyDescriptor guid = TypeDescriptor.CreateProperty(GetType(), TreeViewVariable + ".GUID", typeof(string));
                PropertyDescriptor termstore = TypeDescriptor.CreateProperty(GetType(), TreeViewVariable + ".Termstore", typeof(string));

                PropertyDescriptorCollection consumerSchema = new PropertyDescriptorCollection(null);
                consumerSchema.Add(uri);
                consumerSchema.Add(label);
                consumerSchema.Add(guid);
                consumerSchema.Add(termstore);


                provider.SetConsumerSchema(consumerSchema); 
            }
        }

        /// <summary>
        /// Each entry's key and value are cast to string, and the value is wrapped in a one-element
        /// read-only collection. Dictionary.Add throws ArgumentException when a key already exists,
        /// so a repeated key raises instead of replacing. A non-string entry throws
        /// InvalidCastException.
        /// </summary>
        private void paramCallback(IDictionary parametersData)
        {

            foreach (DictionaryEntry de in parametersData)
            {
                List<string> val = new List<string>();
                val.Add((string)de.Value);
                _userValues.Add(
                                (string)de.Key,
                                new ReadOnlyCollection<string>(val));
            }
        }
    }
}
