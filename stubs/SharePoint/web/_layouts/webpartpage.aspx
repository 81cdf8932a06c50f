<%-- Stand-in for a SharePoint web-part page (see README): webpartpage.aspx?parts=TermTreeView,DocumentList
     holds the named parts of the site's web-part gallery (.webpart files) in one zone; "Edit Web Part"
     opens a part's tool pane, whose values are kept for this page. --%>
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
            if (item == null) throw new HttpException(404, names[i] + ".webpart is not in the web-part gallery (activate the Grasp feature).");
            string error;
            System.Web.UI.WebControls.WebParts.WebPart part = WebPartManager.GetCurrentWebPartManager(Page).ImportWebPart(XmlReader.Create(item.File.OpenBinaryStream()), out error);
            if (part == null) throw new HttpException(500, error);
            part.ID = names[i] + "_" + i;
            Zone.Controls.Add(part);
        }
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Web part page</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Web part page</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <WebPartPages:WebPartZone ID="Zone" runat="server" />
</asp:Content>
