/*
 * Shows the errorText request value in the ErrorText label, HTML-encoded because a Label writes
 * Text unencoded, or "unknown error" when the value is missing or empty.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class UploadOntologyErrorHandler : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            String errorText = Page.Request["errorText"];
            if (errorText != null && errorText != "")
            {
                ErrorText.Text = HttpUtility.HtmlEncode(errorText);
            }
            else
            {
                ErrorText.Text = "unknown error";
            }
        }
    }
}
