<%-- Stand-in for a SharePoint web-part page (see README): webpartpage.aspx?parts=TermTreeView,DocumentList
     holds the named parts of the site's web-part gallery (.webpart files) in one zone; "Edit Web Part"
     opens a part's tool pane, whose values are kept for this page. TextFilter names the host's text
     filter part. &connect=0>1,0>2 connects part 0 (provider) to parts 1 and 2 (consumers), each
     through the first of their connection points whose interfaces match. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Xml" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<script runat="server">
    protected void Page_Init(object sender, EventArgs e)
    {
        SPList gallery = SPContext.Current.Site.RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog);
        string[] names = (Request.QueryString["parts"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < names.Length; i++)
        {
            SPListItem item = gallery.Items.FirstOrDefault(x => x.Name == names[i] + ".webpart");
            if (item == null && names[i] == "TextFilter")
            {
                Zone.Controls.Add(new Microsoft.SharePoint.Portal.WebControls.TextFilterWebPart { ID = names[i] + "_" + i });
                continue;
            }
            if (item == null) throw new HttpException(404, names[i] + ".webpart is not in the web-part gallery (activate the Grasp feature).");
            string error;
            System.Web.UI.WebControls.WebParts.WebPart part = WebPartManager.GetCurrentWebPartManager(Page).ImportWebPart(XmlReader.Create(item.File.OpenBinaryStream()), out error);
            if (part == null) throw new HttpException(500, error);
            part.ID = names[i] + "_" + i;
            Zone.Controls.Add(part);
        }
        WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
        foreach (string connection in (Request.QueryString["connect"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] ends = connection.Split('>');
            System.Web.UI.WebControls.WebParts.WebPart provider = (System.Web.UI.WebControls.WebParts.WebPart)Zone.Controls[int.Parse(ends[0])];
            System.Web.UI.WebControls.WebParts.WebPart consumer = (System.Web.UI.WebControls.WebParts.WebPart)Zone.Controls[int.Parse(ends[1])];
            var points = from ProviderConnectionPoint p in manager.GetProviderConnectionPoints(provider)
                         from ConsumerConnectionPoint c in manager.GetConsumerConnectionPoints(consumer)
                         where manager.CanConnectWebParts(provider, p, consumer, c)
                         select new { p, c };
            var first = points.FirstOrDefault();
            if (first == null) throw new HttpException(400, "The parts " + connection + " cannot be connected.");
            manager.ConnectWebParts(provider, first.p, consumer, first.c);
        }
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Web part page</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Web part page</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <WebPartPages:WebPartZone ID="Zone" runat="server" />
</asp:Content>
