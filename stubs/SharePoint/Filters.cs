// Stand-in for SharePoint 2010's filter connections (Microsoft.SharePoint.WebPartPages): the
// members the project calls (see README), and the host's text filter web part, which sends one
// typed value to the parts connected to it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint.WebPartPages
{
    [Flags]
    public enum ConsumerParameterCapabilities
    {
        None = 0,
        SupportsSingleValue = 1,
        SupportsMultipleValues = 2,
        SupportsAllValue = 4,
        SupportsEmptyValue = 8
    }

    /// <summary>A parameter that a filter's consumer takes.</summary>
    public class ConsumerParameter
    {
        public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities)
        {
            Name = name;
            Capabilities = capabilities;
        }

        public string Name { get; private set; }
        public ConsumerParameterCapabilities Capabilities { get; private set; }
    }

    /// <summary>What a filter part sends: its parameter's name and values (null: no value).</summary>
    public interface IFilterValues
    {
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
        void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
    }

    /// <summary>The page class of SharePoint's wiki pages; no page here is one.</summary>
    public class WikiEditPage : Page
    {
    }
}

namespace Microsoft.SharePoint.Portal.WebControls
{
    /// <summary>
    /// The host's text filter: a text box whose value (else the default value) it sends under its
    /// filter name to the parts connected to it. The name and the default value are set in its
    /// tool pane and kept.
    /// </summary>
    public class TextFilterWebPart : Microsoft.SharePoint.WebPartPages.WebPart, IFilterValues
    {
        private TextBox text;

        public TextFilterWebPart()
        {
            Title = "Text Filter";
            FilterName = "Text Filter";
            DefaultValue = "";
        }

        [WebPartStorage(Storage.Shared)]
        public string FilterName { get; set; }

        [WebPartStorage(Storage.Shared)]
        public string DefaultValue { get; set; }

        protected override void CreateChildControls()
        {
            text = new TextBox { ID = "value" };
            Controls.Add(text);
            Controls.Add(new Button { ID = "apply", Text = "Apply filter" });
        }

        public override ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new WebPartToolPart(), new TextFilterToolPart() };
        }

        [ConnectionProvider("Send Filter Values To", "ITransformableFilterValues")]
        public IFilterValues SetConnectionInterface()
        {
            return this;
        }

        public string ParameterName { get { return FilterName; } }

        /// <summary>The typed value, else the default value; null when both are empty.</summary>
        public ReadOnlyCollection<string> ParameterValues
        {
            get
            {
                EnsureChildControls();
                string value = text.Text != "" ? text.Text : DefaultValue;
                return string.IsNullOrEmpty(value) ? null : new ReadOnlyCollection<string>(new List<string> { value });
            }
        }

        /// <summary>The parameters that the consumers take (not used by this filter).</summary>
        public ReadOnlyCollection<ConsumerParameter> ConsumerParameters { get; private set; }

        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters)
        {
            ConsumerParameters = parameters;
        }
    }

    /// <summary>The text filter's settings: its name and default value.</summary>
    public class TextFilterToolPart : ToolPart
    {
        public TextFilterToolPart()
        {
            Title = "Filter settings";
        }

        private TextFilterWebPart Filter { get { return (TextFilterWebPart)ParentToolPane.SelectedWebPart; } }

        public override void ApplyChanges()
        {
            Filter.FilterName = Page.Request.Form[UniqueID + "name"];
            Filter.DefaultValue = Page.Request.Form[UniqueID + "default"];
        }

        protected override void RenderToolPart(HtmlTextWriter output)
        {
            output.Write("Filter name<br /><input type=\"text\" name=\"" + UniqueID + "name\" id=\"" + ClientID + "_name\" value=\""
                + HttpUtility.HtmlAttributeEncode(Filter.FilterName) + "\" style=\"width: 100%\" /><br />");
            output.Write("Default value<br /><input type=\"text\" name=\"" + UniqueID + "default\" id=\"" + ClientID + "_default\" value=\""
                + HttpUtility.HtmlAttributeEncode(Filter.DefaultValue) + "\" style=\"width: 100%\" />");
        }
    }
}
