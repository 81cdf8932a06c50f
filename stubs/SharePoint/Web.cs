// Stand-in for SharePoint 2010's request context and application-page base
// (Microsoft.SharePoint, Microsoft.SharePoint.WebControls): the members the project calls.
using System;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    public enum SPUrlZone { Default, Intranet, Internet, Custom, Extranet }

    /// <summary>Runs code with the farm account's rights; here every caller has them.</summary>
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    /// <summary>The site and web of the current web request; null outside one.</summary>
    public class SPContext
    {
        private readonly SPSite site;

        private SPContext(SPSite site)
        {
            this.site = site;
        }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext context = http.Items["SPContext"] as SPContext;
                if (context == null)
                {
                    Uri url = http.Request.Url;
                    context = new SPContext(new SPSite(url.GetLeftPart(UriPartial.Authority) + "/"));
                    http.Items["SPContext"] = context;
                }
                return context;
            }
        }

        public SPSite Site { get { return site; } }
        public SPWeb Web { get { return site.RootWeb; } }

        /// <summary>Whether the page is open in a page designer; never here.</summary>
        public bool IsDesignTime { get { return false; } }

        /// <summary>The list the request is about: the List query parameter, or the list the path leads into; else null.</summary>
        public SPList List
        {
            get
            {
                HttpRequest request = HttpContext.Current.Request;
                Guid id;
                if (Guid.TryParse(request["List"], out id)) return Web.lists.FirstOrDefault(l => l.ID == id);
                string path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/') + "/";
                return Web.lists.FirstOrDefault(l => path.StartsWith(l.RelativeUrl + "/", StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Base of the application pages under _layouts.</summary>
    public class LayoutsPageBase : System.Web.UI.Page
    {
        protected SPSite Site { get { return SPContext.Current.Site; } }
        protected SPWeb Web { get { return SPContext.Current.Web; } }

        /// <summary>Ends the request with a script that closes the page's dialog as done
        /// (window.frameElement.commitPopup, as the stand-in's dialogs offer it).</summary>
        protected void SendResponseForPopUI()
        {
            Response.Clear();
            Response.Write("<!DOCTYPE html><html><body><p>Done.</p><script type=\"text/javascript\">"
                + "if (window.frameElement && window.frameElement.commitPopup) window.frameElement.commitPopup();</script></body></html>");
            Response.End();
        }
    }
}
