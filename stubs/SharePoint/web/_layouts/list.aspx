<%-- Stand-in for a SharePoint list view (see README): list.aspx?List=<id> shows a document library's
     items with their fields, uploads a file into it (its event receivers run) and offers the item
     menu entries (CustomAction, Location EditControlBlock) of the site's activated features;
     without a list, the web's document libraries. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Xml.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Utilities" %>
<script runat="server">
    private SPList list;

    protected void Page_Load(object sender, EventArgs e)
    {
        list = SPContext.Current.List;
        UploadForm.Visible = list != null;
        ListTitle.Text = list == null ? "Document libraries" : HttpUtility.HtmlEncode(list.Title);
        // SharePoint's pages always offer __doPostBack, which the item menu's scripts call
        ClientScript.GetPostBackEventReference(this, "");
    }

    protected void Upload_Click(object sender, EventArgs e)
    {
        if (!FileToUpload.HasFile) return;
        try
        {
            list.RootFolder.Files.Add(Path.GetFileName(FileToUpload.FileName), FileToUpload.FileBytes, true);
        }
        catch (SPException ex)
        {
            Error.Text = HttpUtility.HtmlEncode(ex.Message);
            return;
        }
        Response.Redirect(Request.RawUrl);
    }

    /// <summary>The item menu entries of the activated features for this list's template.</summary>
    private IEnumerable<XElement> actions()
    {
        XNamespace sp = "http://schemas.microsoft.com/sharepoint/";
        string features = SPUtility.GetGenericSetupPath("TEMPLATE\\FEATURES");
        return SPContext.Current.Site.Features
            .SelectMany(f => Directory.GetFiles(Path.Combine(features, f.Definition.DisplayName), "*.xml").Where(x => Path.GetFileName(x) != "Feature.xml"))
            .SelectMany(x => XDocument.Load(x).Root.Elements(sp + "CustomAction"))
            .Where(a => (string)a.Attribute("Location") == "EditControlBlock" && (string)a.Attribute("RegistrationType") == "List"
                && (string)a.Attribute("RegistrationId") == ((int)list.BaseTemplate).ToString())
            .OrderBy(a => (int?)a.Attribute("Sequence") ?? 0).ToList();
    }

    // after the postbacks' handlers, so that the items show their new values
    protected override void OnPreRender(EventArgs e)
    {
        base.OnPreRender(e);
        SPWeb web = SPContext.Current.Web;
        if (list == null)
        {
            foreach (SPList library in web.Lists.Where(l => l.BaseTemplate == SPListTemplateType.DocumentLibrary))
                Items.Rows.Add(row("<a href=\"list.aspx?List=" + library.ID + "\">" + HttpUtility.HtmlEncode(library.Title) + "</a>"));
            return;
        }
        List<SPField> fields = list.Fields.ToList();
        Items.Rows.Add(row(new[] { "Name", "", "URL" }.Concat(fields.Select(f => HttpUtility.HtmlEncode(f.Title))).ToArray()));
        List<XElement> menu = actions().ToList();
        foreach (SPListItem item in list.Items)
        {
            string links = string.Concat(menu.Select(a =>
            {
                string title = HttpUtility.HtmlEncode(SPUtility.GetLocalizedString((string)a.Attribute("Title"), null, web.Language));
                string url = ((string)a.Element(a.Name.Namespace + "UrlAction").Attribute("Url")).Replace("{ItemId}", item.ID.ToString()).Replace("{ListId}", list.ID.ToString("B"));
                return "<div class=\"ms-MenuUIULItem\" text=\"" + title + "\"><a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">" + title + "</a></div>";
            }));
            Items.Rows.Add(row(new[] { HttpUtility.HtmlEncode(item.Name), links, HttpUtility.HtmlEncode(web.Url + "/" + item.Url) }
                .Concat(fields.Select(f => HttpUtility.HtmlEncode(Convert.ToString(item[f.InternalName])))).ToArray()));
        }
    }

    private static TableRow row(params string[] cells)
    {
        TableRow row = new TableRow();
        foreach (string cell in cells) row.Cells.Add(new TableCell { Text = cell });
        return row;
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">List</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
  <script type="text/javascript" src="/_layouts/sp.ui.dialog.js"></script>
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal ID="ListTitle" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:Table ID="Items" runat="server" CssClass="ms-listviewtable" />
  <asp:Panel ID="UploadForm" runat="server">
    <p><asp:FileUpload ID="FileToUpload" runat="server" /> <asp:Button ID="UploadButton" runat="server" Text="Upload" OnClick="Upload_Click" /></p>
    <p><asp:Label ID="Error" runat="server" ForeColor="Red" /></p>
  </asp:Panel>
</asp:Content>
