/*
 * Hosts a term tree and a term details web part on a layouts page and drives them from the query
 * string on each load. Page_Load finds both parts by position in the web part manager and passes
 * the requested store, group, term set and term to the tree in search mode. It then links the
 * tree's provider connection point to the details view's consumer point, so a selection in the
 * tree can reach the details.
 */
using System;
using System.Web.UI;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System.Web.UI.WebControls.WebParts;
using WebPart = Microsoft.SharePoint.WebPartPages.WebPart;
using WebPartZone = Microsoft.SharePoint.WebPartPages.WebPartZone;
    

namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public class TermTreeBrowser : LayoutsPageBase
    {
        public TermTreeBrowser()
        {
        }

        protected
        WebPartZone CenterLeftColumn;
        protected
        global::GraspServiceApplication.TermTreeView.TermTreeView TermTreeViewUserControl;
        protected
        WebPartZone CenterRightColumn;
        protected
        global::GraspServiceApplication.TermDetailsView.TermDetailsView TermDetailsView;
        
        
        
        protected void Page_Load(object sender, EventArgs e)
        {
            String _termstoreguid = Page.Request.QueryString["termstore"];
            String _groupguid = Page.Request.QueryString["group"];
            String _termsetguid = Page.Request.QueryString["termset"];
            String _termguid = Page.Request.QueryString["term"];

            SPWebPartManager _WebPartManager = (SPWebPartManager)WebPartManager.GetCurrentWebPartManager(Page);


            // Index 0 is taken as the tree and index 1 as the details view; both casts depend on
            // that order of parts on the page.
            global::GraspServiceApplication.TermTreeView.TermTreeView termTreeView = (global::GraspServiceApplication.TermTreeView.TermTreeView)_WebPartManager.WebParts[0];
            // A missing or empty ID becomes Guid.Empty. Any other value must be a valid GUID and
            // is rewritten in lowercase hyphenated form, so braced or uppercase input reaches the
            // tree normalised.
            termTreeView.TermStore = (_termstoreguid == "" || _termstoreguid == null) ? System.Guid.Empty.ToString() : new Guid(_termstoreguid).ToString();
            termTreeView.Group = (_groupguid == "" || _groupguid == null) ? System.Guid.Empty.ToString() : new Guid(_groupguid).ToString();
            termTreeView.TermSet = (_termsetguid == "" || _termsetguid == null) ? System.Guid.Empty.ToString() : new Guid(_termsetguid).ToString();
            // The term is passed through unparsed, and a missing value becomes an empty string
            // rather than Guid.Empty.
            termTreeView.Term = (_termguid == "" || _termguid == null) ? "" : _termguid;
            termTreeView.SearchMode = true;
            termTreeView.Title = " ";
            termTreeView.DialogCSS = " { \"overflow-y\": \"auto\" } ";




            global::GraspServiceApplication.TermDetailsView.TermDetailsView termDetailsView = (global::GraspServiceApplication.TermDetailsView.TermDetailsView)_WebPartManager.WebParts[1];
            termDetailsView.Title = "  ";


            WebPart providerWebPart = (WebPart)_WebPartManager.WebParts[0];
            // Connection points are looked up by string ID, so these keys must match the IDs the
            // two web parts expose.
            ProviderConnectionPoint _ProviderConnectionPoint = _WebPartManager.GetProviderConnectionPoints(providerWebPart)["grasp_termtreeview_webpart_provider"];

            WebPart consumerWebPart = (WebPart)_WebPartManager.WebParts[1];
            ConsumerConnectionPoint _ConsumerConnectionPoint = _WebPartManager.GetConsumerConnectionPoints(consumerWebPart)["grasp_termtreeview_webpart_consumer"];



            // The connection is attempted only when CanConnectWebParts allows it; otherwise both
            // parts still render, but without a link.
            if (_WebPartManager.CanConnectWebParts(providerWebPart, _ProviderConnectionPoint, consumerWebPart, _ConsumerConnectionPoint))
            {
                _WebPartManager.SPConnectWebParts(providerWebPart, _ProviderConnectionPoint,consumerWebPart, _ConsumerConnectionPoint);
            }

        }
    }
}
