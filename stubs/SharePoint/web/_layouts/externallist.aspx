<%-- Stand-in for a SharePoint external list (see README): externallist.aspx?Namespace=<ns>&Entity=<name>
     shows the rows of an entity (external content type) of the site's BDC catalog through its
     Finder, each with a link to itself read through its SpecificFinder (&Id=<identifier>);
     without an entity, the catalog's entities. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.BusinessData.Runtime" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.BusinessData.Administration.Client" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        AdministrationMetadataCatalog catalog = AdministrationMetadataCatalog.GetCatalog(SPContext.Current.Site.Url);
        string name = Request.QueryString["Entity"], id = Request.QueryString["Id"];
        ListTitle.Text = HttpUtility.HtmlEncode(name ?? "External content types");
        if (name == null)
        {
            foreach (Entity entity in catalog.GetModels("*").SelectMany(m => m.Entities))
                Items.Rows.Add(row("<a href=\"" + HttpUtility.HtmlAttributeEncode(link(entity.Namespace, entity.Name, null)) + "\">"
                    + HttpUtility.HtmlEncode(entity.Namespace + "/" + entity.Name) + "</a>"));
            return;
        }
        try
        {
            ExternalEntity list = new ExternalEntity(catalog, Request.QueryString["Namespace"], name);
            List<Dictionary<string, object>> rows = id == null ? list.FindFiltered() : new List<Dictionary<string, object>> { list.FindSpecific(id) };
            if (rows.Count == 0) return;
            Items.Rows.Add(row(new[] { "" }.Concat(rows[0].Keys.Select(k => HttpUtility.HtmlEncode(k))).ToArray()));
            foreach (Dictionary<string, object> item in rows)
            {
                string view = "<a href=\"" + HttpUtility.HtmlAttributeEncode(link(Request.QueryString["Namespace"], name, Convert.ToString(item[list.IdentifierField]))) + "\">View</a>";
                Items.Rows.Add(row(new[] { view }.Concat(item.Values.Select(v => HttpUtility.HtmlEncode(Convert.ToString(v)))).ToArray()));
            }
        }
        catch (Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            Error.Text = HttpUtility.HtmlEncode(ex.Message);
        }
    }

    private static string link(string @namespace, string entity, string id)
    {
        return "externallist.aspx?Namespace=" + HttpUtility.UrlEncode(@namespace) + "&Entity=" + HttpUtility.UrlEncode(entity) + (id == null ? "" : "&Id=" + HttpUtility.UrlEncode(id));
    }

    private static TableRow row(params string[] cells)
    {
        TableRow row = new TableRow();
        foreach (string cell in cells) row.Cells.Add(new TableCell { Text = cell });
        return row;
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">External list</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal ID="ListTitle" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:Table ID="Items" runat="server" CssClass="ms-listviewtable" />
  <p><asp:Label ID="Error" runat="server" ForeColor="Red" /></p>
</asp:Content>
