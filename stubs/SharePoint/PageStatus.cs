// Stand-in for SharePoint 2010's page status bar and link button (Microsoft.SharePoint.WebControls):
// the members DeployOntologyHandler calls. The status bar shows its messages at the top of the page;
// SPPageStatusColor has the names the project gives its colours (see README).
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPPageStatusColor { Success, Error }

    /// <summary>A link in SharePoint; the project gives it no text or address, so only its child controls render.</summary>
    public class SPLinkButton : Control { }

    /// <summary>Adds its messages to the page's status bar, a box at the top of the page (by a script,
    /// as SharePoint does, so it may sit in the head).</summary>
    public class SPPageStatusSetter : Control
    {
        private readonly List<string> statuses = new List<string>();

        /// <summary>Adds a status; the message is HTML.</summary>
        public void AddStatus(string title, string message, SPPageStatusColor color)
        {
            string background = color == SPPageStatusColor.Success ? "#dff0d8" : "#f2dede";
            statuses.Add("<div class=\"ms-status-" + color.ToString().ToLowerInvariant() + "\" style=\"padding:4px 8px;margin:2px 0;background:" + background + "\"><b>"
                + HttpUtility.HtmlEncode(title) + ":</b> " + message + "</div>");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (string status in statuses)
            {
                writer.Write("<script type=\"text/javascript\">(function () { function show() { var d = document.createElement('div'); d.innerHTML = "
                    + HttpUtility.JavaScriptStringEncode(status, true) + "; document.body.insertBefore(d.firstChild, document.body.firstChild); }"
                    + " if (document.body) show(); else document.addEventListener('DOMContentLoaded', show); })();</script>");
            }
        }
    }
}
