using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.ComponentModel;
using Microsoft.SharePoint.Taxonomy;
using System.Runtime.CompilerServices;
using Grasp.ServiceLibrary;

namespace GraspServiceApplication.TermTreeView
{
    /// <summary>
    /// TermTreeview WebPart
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class TermTreeView : Microsoft.SharePoint.WebPartPages.WebPart, IWebPartParameters
    {
        // Visual Studio might automatically update this path when you change the Visual Web Part project item.
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/GraspServiceApplication/TermTreeView/TermTreeViewUserControl.ascx";

        private string _termstore;
        private string _group;
        private string _termset;
        private string _term;
        private string _filtervariable;

        // starts as its DefaultValue(true): the host keeps no value equal to the default, so a kept
        // "on" must also be what a new part starts with
        private bool _doPostbackOnSelect = true;

        /// <summary>
        /// Use the _search_mode if WebPart should save data for usage with search only.
        /// </summary>
        private bool _searchMode;


        /// <summary>
        /// Initializes a new instance of the <see cref="TermTreeView"/> class.
        /// </summary>
        public TermTreeView()
        {
            // Store, group and set default to the empty guid string rather than null, so an
            // unconfigured part carries a parseable guid. The DefaultValue("") attributes do not
            // match these initial values.
            _termstore  = Guid.Empty.ToString(); ;
            _group      = Guid.Empty.ToString(); ;
            _termset    = Guid.Empty.ToString();
            _searchMode = false;
            _dialogCSS  = "";

        }
        /// <summary>
        /// Is the WebPart in search mode?
        /// </summary>
        public Boolean SearchMode
        {
            get { return _searchMode; }
            set { _searchMode = value; }
        }
        /// <summary>
        /// CSS class for TermPickerDialog
        /// </summary>
        private string _dialogCSS;
        public String DialogCSS
        {
            get { return _dialogCSS; }
            set { _dialogCSS = value; }
        }

        [
        WebPartStorage(Storage.Shared),
        Category("Miscellaneous"),
        DefaultValue(""),
        Description("Termstore"),
        FriendlyName("Termstore"),
        Browsable(false)
        ]
        public string TermStore
        {
            get { return _termstore; }
            set { _termstore = value; }
        }


        [
        WebPartStorage(Storage.Shared),
        Category("Miscellaneous"),
        DefaultValue(""),
        Description("Group name"),
        FriendlyName("GroupName"),
        Browsable(false)
        ]
        public string Group
        {
            get { return _group; }
            set { _group = value; }
        }


        [
        WebPartStorage(Storage.Shared),
        Category("Miscellaneous"),
        DefaultValue(""),
        Description("Termset"),
        FriendlyName("Termset"),
        Browsable(false)
        ]
        public string TermSet
        {
            get { return _termset; }
            set { _termset = value; }
        }
        [
        WebPartStorage(Storage.Shared),
        Category("Miscellaneous"),
        DefaultValue(""),
        Description("Term"),
        FriendlyName("Term"),
        Browsable(false)
        ]
        public string Term
        {
            get { return _term; }
            set { _term = value; }
        }

        [
        WebPartStorage(Storage.Shared),
        Category("Miscellaneous"),
        DefaultValue(""),
        Description("FilterVariable"),
        FriendlyName("FilterVariable"),
        Browsable(false)
        ]
        public string FilterVariable
        {
            get
            {
                // A null or empty filter variable falls back to "TermNode", so parameter names
                // default to TermNode.URI, TermNode.Label and so on.
                if (_filtervariable == null || _filtervariable =="")
                {
                    return "TermNode";
                        
                }
                else return _filtervariable;
            }

            set { _filtervariable = value; }
        }
        [
        WebPartStorage(Storage.Shared),
        Category("Miscellaneous"),
        DefaultValue(true),
        Description("Do postback on select"),
        FriendlyName("DoPostbackOnSelect"),
        Browsable(false),
        ]
        public Boolean DoPostbackOnSelect
        {
            get { return _doPostbackOnSelect; }
            set { _doPostbackOnSelect = value; }
        }

        /// <summary>
        /// Get selected node
        /// </summary>
        /// <returns>JSON-string.</returns>
        public string SelectedNode { get; set; }



        /// <summary>
        /// Get the TermViewControl within the WebpPart
        /// </summary>
        /// <returns></returns>
        public TermTreeViewUserControl TermViewControl
        {
            get { return _control; }
        }

        /// <summary>
        /// TermTreeView instance
        /// </summary>
        private TermTreeViewUserControl _control;

        /// <summary>
        /// Creates the child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            // The ascx is loaded as a child control and given a back-reference to this web part.
            // If the cast fails, null is passed to Controls.Add.
            _control = Page.LoadControl(_ascxPath) as TermTreeViewUserControl;
            if (_control != null)
            {
                _control.WebPartControl = this;
            }
            Controls.Add(_control);
        }

        private string _TermNodeURI;
        public string TermNodeURI
        {
            get { return _TermNodeURI; }
            set { _TermNodeURI = value; }
        }
        private string _TermNodeLabel;
        public string TermNodeLabel
        {
            get { return _TermNodeLabel; }
            set { _TermNodeLabel = value; }
        }
        private string _TermNodeGuid;
        public string TermNodeGUID
        {
            get { return _TermNodeGuid; }
            set { _TermNodeGuid = value; }
        }
        private string _TermNodeTermStore;
        public string TermNodeTermStore
        {
            get { return _TermNodeTermStore; }
            set { _TermNodeTermStore = value; }
        }
        // Property schema that will be used by a WebPart consumer.  
        // The provided values must each be a PropertyDescriptor.  
        // The list of returned values will be advertised to future 
        // WebPart consumers to determine if a connection can be made.  
        /// <summary>
        /// Gets the schema.
        /// </summary>
        /// <value>The schema.</value>
        public PropertyDescriptorCollection Schema
        {
            get
            {
                // The descriptors are named as the values that GetParametersData sends, such as
                // "TermNode.URI"; no property bears such a name, so they are made here.
                PropertyDescriptor uri = TypeDescriptor.CreateProperty(GetType(), FilterVariable + ".URI", typeof(string));
                PropertyDescriptor label = TypeDescriptor.CreateProperty(GetType(), FilterVariable + ".Label", typeof(string));
                PropertyDescriptor guid = TypeDescriptor.CreateProperty(GetType(), FilterVariable + ".GUID", typeof(string));
                PropertyDescriptor termstore = TypeDescriptor.CreateProperty(GetType(), FilterVariable + ".Termstore", typeof(string));
                return new PropertyDescriptorCollection(new PropertyDescriptor[] { uri, label, guid, termstore });
            }
        }
        
        // This method as well as the Schema attribute used above provide a way  
        // for future WebPart consumer's to be able to determine this WebPart's  
        // supported connection interface(s).  This provides for both static and  
        // dynamic discovery of provided connection information. 
        public void SetConsumerSchema(PropertyDescriptorCollection schema)
        {
            // This adds this part's descriptors (see Schema) to the collection passed in, rather
            // than reading the consumer's schema from it.
            PropertyDescriptorCollection descriptors = Schema;
            PropertyDescriptor uri = descriptors[0];
            PropertyDescriptor label = descriptors[1];
            PropertyDescriptor guid = descriptors[2];
            PropertyDescriptor termstore = descriptors[3];
            schema.Add(uri);
            schema.Add(label);
            schema.Add(guid);
            schema.Add(termstore);

        }

        
        // Get the data that this WebPart has to send to its WebPart consumer.  The  
        // callback must also be provided so that it can return the matching property  
        // interface you see below  
        public void GetParametersData(ParametersCallback callback)
        {
            // The keys are prefixed with FilterVariable, so the consumer sees, for example,
            // "TermNode.GUID" mapped to TermNodeGUID. The values may be null before anything is
            // selected.
            IDictionary dic = new Dictionary<String, String>();
            dic.Add(FilterVariable + ".URI" , TermNodeURI);
            dic.Add(FilterVariable + ".Label", TermNodeLabel);
            dic.Add(FilterVariable + ".GUID", TermNodeGUID);
            dic.Add(FilterVariable + ".Termstore", TermNodeTermStore);

            // The callback is invoked synchronously with the full four-entry dictionary on every
            // request for data.
            callback.Invoke(dic);
        }

        // The IParameters interface provider is used by other WebParts to get  
        // this provider's parameterized values. 
        [ConnectionProvider("TermTreeView connector", "grasp_termtreeview_webpart_provider")]
        public IWebPartParameters SetConnectionInterface()
        {
            return this;
        }

        public Boolean AllowEmptyValue
        {
            get { return true; }
        }

        /// <summary>
        /// Only one term is ever passed to consumers, while empty and "all" values are accepted.
        /// </summary>
        public Boolean AllowMultipleValues
        {
            get { return false; }
        }

        public Boolean AllowAllValue
        {
            get { return true; }
        }


        public override ToolPart[] GetToolParts()
        {
            // The tool pane shows custom properties first, then the standard web part settings,
            // then the tree-specific tool part.
            ToolPart[] toolParts = new ToolPart[3];
            var webPartToolPart = new WebPartToolPart();
            var customProperty = new CustomPropertyToolPart();

            toolParts[0] = customProperty;
            toolParts[1] = webPartToolPart;
            toolParts[2] = new TermTreeViewToolPart();

            return toolParts;
        }
    }
}
