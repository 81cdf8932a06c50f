// Stand-in for SharePoint 2010's page controls (Microsoft.SharePoint.WebControls) that the
// stand-in's master pages and the project's pages use (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Registers a style sheet for the page's CssLink.</summary>
    public class CssRegistration : Control
    {
        public static void Register(string cssReference)
        {
            List<string> links = Links;
            if (links != null && !links.Contains(cssReference)) links.Add(cssReference);
        }

        internal static List<string> Links
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                List<string> links = http.Items["CssRegistration"] as List<string>;
                if (links == null) http.Items["CssRegistration"] = links = new List<string>();
                return links;
            }
        }
    }

    /// <summary>Writes a link element for each registered style sheet.</summary>
    public class CssLink : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            foreach (string href in CssRegistration.Links ?? new List<string>())
            {
                writer.WriteLine("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(href) + "\" />");
            }
        }
    }

    /// <summary>
    /// Loads the controls that the element manifests of the features activated on the page's site
    /// (or on the farm) register for its ControlId (Control elements with ControlSrc, or
    /// ControlClass and ControlAssembly), the lowest Sequence first.
    /// </summary>
    public class DelegateControl : Control
    {
        public string ControlId { get; set; }
        public bool AllowMultipleControls { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPSite site = SPContext.Current.Site;
            IEnumerable<XElement> registrations = SPFeatureDefinition.All
                .Where(d => (d.Scope == SPFeatureScope.Farm ? SPWebService.ContentService.Features : site.Features)[d.Id] != null)
                .SelectMany(d => d.Elements("Control"))
                .Where(c => (string)c.Attribute("Id") == ControlId && (c.Attribute("ControlSrc") != null || c.Attribute("ControlClass") != null))
                .OrderBy(c => (int?)c.Attribute("Sequence") ?? 100);
            foreach (XElement registration in registrations.Take(AllowMultipleControls ? int.MaxValue : 1))
            {
                Controls.Add(registration.Attribute("ControlSrc") != null ? Page.LoadControl((string)registration.Attribute("ControlSrc"))
                    : (Control)Activator.CreateInstance(Type.GetType((string)registration.Attribute("ControlClass") + ", " + (string)registration.Attribute("ControlAssembly"), true)));
            }
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Markup's &lt;%$Resources:file,key%&gt;: the text of key in the setup folder's resource file,
    /// in the web's language (SPUtility.GetLocalizedString).
    /// </summary>
    public class SPResourceExpressionBuilder : System.Web.Compilation.ExpressionBuilder
    {
        public override System.CodeDom.CodeExpression GetCodeExpression(System.Web.UI.BoundPropertyEntry entry, object parsedData, System.Web.Compilation.ExpressionBuilderContext context)
        {
            return new System.CodeDom.CodeMethodInvokeExpression(new System.CodeDom.CodeTypeReferenceExpression(typeof(SPResourceExpressionBuilder)),
                "GetText", new System.CodeDom.CodePrimitiveExpression(entry.Expression));
        }

        public static string GetText(string expression)
        {
            string[] parts = expression.Split(',');
            int language = SPContext.Current != null ? SPContext.Current.Web.Language : 1033;
            return SPUtility.GetLocalizedString("$Resources:" + parts[parts.Length - 1].Trim(), parts[0].Trim(), language);
        }
    }
}
