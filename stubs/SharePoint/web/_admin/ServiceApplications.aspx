<%-- Stand-in for Central Administration's service applications page (see README): the farm's
     service applications with links to their manage pages, and the services' create pages, opened
     as a dialog (sp.ui.dialog.js) that reloads this page when it is done. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        foreach (SPService service in SPFarm.Local.Services)
        {
            SPAdministrationLink create = service.GetCreateApplicationLink(typeof(SPServiceApplication));
            if (create != null)
            {
                HyperLink link = new HyperLink { NavigateUrl = create.Url, Text = service.DisplayName, CssClass = "create" };
                link.Attributes["onclick"] = "openDialog(this.href); return false;";
                createLinks.Controls.Add(link);
            }
            foreach (SPServiceApplication application in service.Applications)
            {
                TableRow row = new TableRow();
                TableCell name = new TableCell();
                if (application.ManageLink == null) name.Text = HttpUtility.HtmlEncode(application.Name);
                else name.Controls.Add(new HyperLink { NavigateUrl = application.ManageLink.Url, Text = HttpUtility.HtmlEncode(application.Name) });
                row.Cells.Add(name);
                row.Cells.Add(new TableCell { Text = application.GetType().Name });
                row.Cells.Add(new TableCell { Text = application.Status.ToString() });
                applications.Rows.Add(row);
            }
        }
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Service Applications</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Service Applications</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <p>New: <asp:PlaceHolder ID="createLinks" runat="server" /></p>
  <asp:Table ID="applications" runat="server">
    <asp:TableHeaderRow><asp:TableHeaderCell>Name</asp:TableHeaderCell><asp:TableHeaderCell>Type</asp:TableHeaderCell><asp:TableHeaderCell>Status</asp:TableHeaderCell></asp:TableHeaderRow>
  </asp:Table>
  <script type="text/javascript" src="/_layouts/sp.ui.dialog.js"></script>
  <script type="text/javascript">
    function openDialog(url) {
      SP.UI.ModalDialog.showModalDialog({ url: url, dialogReturnValueCallback: function (result) {
        if (result == SP.UI.DialogResult.OK) location.reload();
      } });
    }
  </script>
</asp:Content>
