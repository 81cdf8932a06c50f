/*
 * Hosts a SPARQL query web part whose shared, persisted properties hold the query, the endpoint,
 * the chosen result printer and its options. CreateChildControls registers the query printers with
 * GraspQueryPrinter, then loads a user control and hands it a reference to this part. GetToolParts
 * supplies the editing panes, the last of which writes the settings back into these properties.
 * The part is a connection provider, offering SelectedData under the name held in
 * SelectedDataVariable. It is also a consumer in three ways: each consumer method stores the
 * values it receives in _userValues and then calls the control's doQuery again. The consumer
 * methods reach the control as Controls[0], so child controls must already exist when a connection
 * is made.
 */
using System;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Collections.ObjectModel;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using Microsoft.SharePoint.WebControls;
using Grasp.ServiceLibrary;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using Grasp.ServiceLibrary.QueryPrinters;
using Grasp.ServiceLibrary.Drivers;

namespace GraspServiceApplication.SPARQLQueryWebPart
{
    /// <summary>
    /// Set to false so the part is not offered in a designer toolbox; through IWebPartParameters
    /// the class also serves as the provider end of its own connection point.
    /// </summary>
    [ToolboxItemAttribute(false)]

    public class SPARQLQueryWebPart : Microsoft.SharePoint.WebPartPages.WebPart, IWebPartParameters
    {
        /// <summary>
        /// Backing fields of the persisted settings; the initial values are what a new part starts
        /// with, e.g. the printer ID "table" until the tool part posts another one.
        /// </summary>
        private string _query = "";
        private string _endpointURL = "";
        private string _queryPrinter = "table";
        private string _queryPrinterOptions = "";
        private String _variableMappings = "";
        private String _endpointType = "generic";
        /// <summary>
        /// Connection values keyed by parameter name, each key holding a read-only list of values:
        /// parameter providers give one-item lists, while filter providers give their whole value
        /// collection. Keys are added with Dictionary.Add, so adding a key that is already present
        /// throws ArgumentException.
        /// </summary>
        private IDictionary<string, ReadOnlyCollection<string>> _userValues = new Dictionary<string, ReadOnlyCollection<string>>();

        //Visual Studio might automatically update this path when you change the Visual Web Part project item.
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/GraspServiceApplication/SPARQLQueryWebPart/SPARQLQueryWebPartUserControl.ascx";

        /// <summary>
        /// Storage.Shared keeps one value for every viewer of the page, and Browsable(false) keeps
        /// the property out of the generic property grid, so the value is edited through
        /// SPARQLQueryWebPartToolPart instead.
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Text")]
        [Description("Text Property")]
        [Category("Miscellaneous")]
        [Browsable(false)]
        [DefaultValue("")]
        public string Query
        {
            get { return _query; }
            set { _query = value; }
        }

        /// <summary>
        /// An empty or null value is what the tool part treats as no external endpoint: it renders
        /// its checkbox unchecked and disables the URL and type fields.
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Text")]
        [Description("Text Property")]
        [Category("Miscellaneous")]
        [Browsable(false)]
        [DefaultValue("")]
        public string EndpointURL
        {
            get { return _endpointURL; }
            set { _endpointURL = value; }
        }

        /// <summary>
        /// A driver type name; the tool part compares it with each name from
        /// GenericManager.getDriverTypesForExternalEndpoints to preselect an option.
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Text")]
        [Description("Text Property")]
        [Category("Miscellaneous")]
        [Browsable(false)]
        [DefaultValue("")]
        public string EndpointType
        {
            get { return _endpointType; }
            set { _endpointType = value; }
        }

        /// <summary>
        /// Holds a query printer ID, which the tool part compares exactly with each registered
        /// printer's ID.
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("QueryPrinter")]
        [Description("Query Printer")]
        [Category("Miscellaneous")]
        [Browsable(false)]
        [DefaultValue("table")]
        public string QueryPrinter
        {
            get { return _queryPrinter; }
            set { _queryPrinter = value; }
        }

        /// <summary>
        /// Holds the options textarea text exactly as it was posted.
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("QueryPrinterOptions")]
        [Description("Options")]
        [Category("Miscellaneous")]
        [Browsable(false)]
        [DefaultValue("")]
        public string QueryPrinterOptions
        {
            get { return _queryPrinterOptions; }
            set { _queryPrinterOptions = value; }
        }

        /// <summary>
        /// Round-trips through a hidden field of the tool part: written HTML-encoded on render and
        /// read back by ApplyChanges.
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("VariableMappings")]
        [Description("VariableMappings")]
        [Category("Miscellaneous")]
        [Browsable(false)]
        [DefaultValue("")]
        public string VariableMappings
        {
            get { return _variableMappings; }
            set { _variableMappings = value; }
        }

        /// <summary>
        /// Returns the same dictionary instance that the consumer methods fill, not a copy.
        /// </summary>
        public IDictionary<string, ReadOnlyCollection<string>> UserData
        {
            get { return _userValues; }
        }

        /// <summary>
        /// Creates the child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Registers twelve printers through GraspQueryPrinter's static methods; the tool part
            // later lists the registered printers and looks each one up by ID.
            GraspQueryPrinter.addQueryPrinter(new GraspTablePrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspListPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGooglePieChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleBarChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleLineChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleColumnChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleAreaChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleScatterChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleGeoChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleMapsPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGraphQueryPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspDocumentListPrinter());

            // LoadControl builds the control from the .ascx path, and the as cast yields null if
            // the loaded control is of another type.
            SPARQLQueryWebPartUserControl control = Page.LoadControl(_ascxPath) as SPARQLQueryWebPartUserControl;

            if (control != null)
            {
                // Gives the control a back-reference to this part.
                control.WebPartControl = this;
            }

            // Added as the first child, which is the index the connection methods and the tool
            // part read with Controls[0].
            Controls.Add(control);
        }

        public override ToolPart[] GetToolParts()
        {
            // The array order is the order of the parts in the tool pane: custom properties, then
            // the standard web part settings, then the SPARQL settings pane.
            ToolPart[] toolparts = new ToolPart[3];
            WebPartToolPart standardToolPart = new WebPartToolPart();
            CustomPropertyToolPart customToolPart = new CustomPropertyToolPart();
            toolparts[0] = customToolPart;
            toolparts[1] = standardToolPart;
            toolparts[2] = new SPARQLQueryWebPartToolPart();

            return toolparts;

        }

        private string _selectedData;
        /// <summary>
        /// Value offered to connected consumers through GetParametersData and the only entry in
        /// Schema.
        /// </summary>
        public string SelectedData
        {
            get { return _selectedData; }
            set { _selectedData = value; }
        }

        private string _selectedDataVariable;
        /// <summary>
        /// Parameter name under which SelectedData is sent; when it is null, the name
        /// "SelectedData" is used instead.
        /// </summary>
        public string SelectedDataVariable
        {
            get { return _selectedDataVariable; }
            set { _selectedDataVariable = value; }
        }

        /// <summary>
        /// Provider end of the "grasp_sparql_webpart_provider" connection point; the part returns
        /// itself as the IWebPartParameters.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.ConnectionProvider("SPARQL WebPart connector", "grasp_sparql_webpart_provider")]
        public IWebPartParameters SetConnectionInterface()
        {
            return this;
        }

        public PropertyDescriptorCollection Schema
        {
            // The schema defines the provider connection point interface.
            get
            {
                // Finds the descriptor by name with a case-sensitive search, since ignoreCase is
                // false, and returns a collection holding only that descriptor.
                PropertyDescriptorCollection props = TypeDescriptor.GetProperties(this);
                PropertyDescriptor property = props.Find("SelectedData", false);
                return new PropertyDescriptorCollection(
                    new PropertyDescriptor[] { property });
            }
        }

        /// <summary>
        /// Appends SelectedData's descriptor to the collection the caller passes in, whatever that
        /// collection already holds.
        /// </summary>
        public void SetConsumerSchema(PropertyDescriptorCollection schema)
        {
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(this);
            PropertyDescriptor property = props.Find("SelectedData", false);
            schema.Add(property);
        }

        public void GetParametersData(ParametersCallback callback)
        {
            IDictionary dict = new Dictionary<string, string>();
            // With SelectedDataVariable "city" and SelectedData "Paris" the callback gets {"city":
            // "Paris"}; with SelectedDataVariable null it gets {"SelectedData": "Paris"}.
            dict.Add(this.SelectedDataVariable == null ? "SelectedData" : this.SelectedDataVariable, this.SelectedData);
            callback.Invoke(dict);
        }

        /// <summary>
        /// Consumer for a term tree provider. The steps run in a fixed order: values are pulled
        /// into _userValues through paramCallback, the query is rerun, and only then is the
        /// consumer schema sent.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.ConnectionConsumer("SPARQL WebPart connector for TermTreeView", "grasp_sparql_webpart_termtree_consumer")]
        public void SetProvider(IWebPartParameters provider)
        {
            if (provider != null)
            {
                provider.GetParametersData(paramCallback);

                //Check if variables changed
                SPARQLQueryWebPartUserControl myControl = Controls[0] as SPARQLQueryWebPartUserControl;

                // If the first child is missing or of another type, the rerun is skipped, but the
                // schema step below still runs.
                if (myControl != null)
                {
                    try
                    {
                        myControl.doQuery(myControl.Query, false);
                    }
                    catch(Exception ex)
                    {
                        // An exception from the rerun is shown through the control instead of
                        // leaving the connection method.
                        myControl.setErrorText(ex.Message);
                    }
                }

                // descriptors named as the term values that the query takes (no property of this
                // part bears such a name)
                PropertyDescriptor uri = TypeDescriptor.CreateProperty(GetType(), "TermNode.URI", typeof(string));
                PropertyDescriptor label = TypeDescriptor.CreateProperty(GetType(), "TermNode.Label", typeof(string));
                PropertyDescriptor id = TypeDescriptor.CreateProperty(GetType(), "TermNode.GUID", typeof(string));

                // These three string descriptors are what this consumer declares to the provider.
                PropertyDescriptorCollection consumerschema = new PropertyDescriptorCollection(new PropertyDescriptor[] { uri, label, id });
                provider.SetConsumerSchema(consumerschema);
            }

        }

        private string _termNodeURI;
        private string TermNodeURI
        {
            get { return _termNodeURI; }
            set { _termNodeURI = value; }
        }

        private string _termNodeLabel;

        private string TermNodeLabel
        {
            get { return _termNodeLabel; }
            set { _termNodeLabel = value; }
        }

        /// <summary>
        /// Wraps each provider entry in a one-item read-only list; e.g. {"TermNode.Label": "a"}
        /// becomes _userValues["TermNode.Label"] = ["a"]. Every key and value must be a string, or
        /// the casts throw InvalidCastException.
        /// </summary>
        private void paramCallback(IDictionary parametersData)
        {
            foreach (DictionaryEntry entry in parametersData)
            {
                List<string> values = new List<string>();
                values.Add((string)entry.Value);
                // Add is used rather than the indexer, so a key left over from an earlier call
                // makes this line throw.
                _userValues.Add((string)entry.Key, new ReadOnlyCollection<string>(values));
            }
        }

        /// <summary>
        /// Generic parameter consumer; it follows the same pull-and-rerun steps as the term tree
        /// consumer but declares an empty consumer schema.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.ConnectionConsumer("SPARQL WebPart connector", "grasp_sparql_webpart_consumer")]
        public void SetProvider2(IWebPartParameters provider)
        {
            if (provider != null)
            {
                provider.GetParametersData(paramCallback);

                //Check if variables changed
                SPARQLQueryWebPartUserControl myControl = Controls[0] as SPARQLQueryWebPartUserControl;

                if (myControl != null)
                {
                    try
                    {
                        myControl.doQuery(myControl.Query, false);
                    }
                    catch (Exception ex)
                    {
                        myControl.setErrorText(ex.Message);
                    }
                }

                // An empty collection: this consumer declares no named parameters to the provider.
                PropertyDescriptorCollection consumerschema = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
                provider.SetConsumerSchema(consumerschema);
            }
        }

        /// <summary>
        /// AllowsMultipleConnections lets several filter providers feed this one point, each adding
        /// its own parameter name to _userValues.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.ConnectionConsumer("SPARQL WebPart connector for filters", "grasp_sparql_webpart_filter_consumer", AllowsMultipleConnections = true)]
        public void SetProvider(IFilterValues provider)
        {
            if (provider != null)
            {
                //Set the parameters that the consumer is interested in.
                List<ConsumerParameter> consumerParameters = new List<ConsumerParameter>();
                // Declares one parameter with the provider's own name, which accepts several
                // values and the all-values choice.
                consumerParameters.Add(new ConsumerParameter(provider.ParameterName, ConsumerParameterCapabilities.SupportsMultipleValues | ConsumerParameterCapabilities.SupportsAllValue));
                provider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(consumerParameters));

                // The provider's value collection is stored as it is; then the query is rerun, as
                // by the other consumers (the host connects after the part's load, when the query
                // has run without the filter's value).
                _userValues.Add(provider.ParameterName, provider.ParameterValues);
                SPARQLQueryWebPartUserControl myControl = Controls[0] as SPARQLQueryWebPartUserControl;
                if (myControl != null)
                {
                    // Unlike the other two consumers, this one HTML-encodes the message before
                    // passing it to the control.
                    try { myControl.doQuery(myControl.Query, false); }
                    catch (Exception ex) { myControl.setErrorText(SPEncode.HtmlEncode(ex.Message)); }
                }
            }
        }

    }
}
