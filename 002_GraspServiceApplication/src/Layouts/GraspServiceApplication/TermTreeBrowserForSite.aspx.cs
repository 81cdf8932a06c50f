/*
 * Shows a term tree web part and a term details web part side by side and wires them together.
 * Page_Load copies the termstore, group, termset and term query values onto the tree view. It
 * normalizes each id through Guid and substitutes Guid.Empty text when one is missing. It switches
 * the tree to search mode and then connects the tree view's provider point to the details view's
 * consumer point. The code relies on the tree view being WebParts[0] and the details view being
 * WebParts[1].
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Taxonomy;



namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class TermTreeBrowserForSite : LayoutsPageBase
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            String termStoreId = Page.Request.QueryString["termstore"];
            String groupId = Page.Request.QueryString["group"];
            String termSetId = Page.Request.QueryString["termset"];
            String termId = Page.Request.QueryString["term"];

            // The cast to SPWebPartManager is needed for SPConnectWebParts below.
            Microsoft.SharePoint.WebPartPages.SPWebPartManager webPartManager = (Microsoft.SharePoint.WebPartPages.SPWebPartManager)System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page);

            global::GraspServiceApplication.TermTreeView.TermTreeView termTreeView = (global::GraspServiceApplication.TermTreeView.TermTreeView)webPartManager.WebParts[0];

            // new Guid accepts forms such as braced or unhyphenated ids, and ToString returns the
            // lowercase hyphenated form, so the web part always gets one format. A malformed value
            // throws FormatException. The term id below is passed on as sent, without parsing.
            termTreeView.TermStore = (String.IsNullOrEmpty(termStoreId)) ? Guid.Empty.ToString() : (new Guid(termStoreId)).ToString();
            termTreeView.Group = (String.IsNullOrEmpty(groupId)) ? Guid.Empty.ToString() : (new Guid(groupId)).ToString();
            termTreeView.TermSet = (String.IsNullOrEmpty(termSetId)) ? Guid.Empty.ToString() : (new Guid(termSetId)).ToString();
            termTreeView.Term = (String.IsNullOrEmpty(termId)) ? "" : termId;

            termTreeView.SearchMode = true;
            termTreeView.Title = " ";
            termTreeView.DialogCSS = @" { ""overflow-y"": ""auto"" } ";
            
            global::GraspServiceApplication.TermDetailsView.TermDetailsView termDetailsView = (global::GraspServiceApplication.TermDetailsView.TermDetailsView)webPartManager.WebParts[1];
            termDetailsView.Title = @"  ";

            Microsoft.SharePoint.WebPartPages.WebPart providerWebPart = (Microsoft.SharePoint.WebPartPages.WebPart)webPartManager.WebParts[0];
            // Both connection points are looked up by id, so these strings must match the ids the
            // two web parts declare.
            System.Web.UI.WebControls.WebParts.ProviderConnectionPoint providerConnectionPoint = webPartManager.GetProviderConnectionPoints(providerWebPart)["grasp_termtreeview_webpart_provider"];
            Microsoft.SharePoint.WebPartPages.WebPart consumerWebPart = (Microsoft.SharePoint.WebPartPages.WebPart)webPartManager.WebParts[1];
            System.Web.UI.WebControls.WebParts.ConsumerConnectionPoint consumerConnectionPoint = webPartManager.GetConsumerConnectionPoints(consumerWebPart)["grasp_termtreeview_webpart_consumer"];

            // The connection is made only when the manager reports the pair as connectable.
            if (webPartManager.CanConnectWebParts(providerWebPart, providerConnectionPoint, consumerWebPart, consumerConnectionPoint))
            {
                webPartManager.SPConnectWebParts(providerWebPart, providerConnectionPoint, consumerWebPart, consumerConnectionPoint);
            }
        }
    }
}
