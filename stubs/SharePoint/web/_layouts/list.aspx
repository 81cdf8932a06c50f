<%-- Stand-in for a SharePoint list view (see README): list.aspx?List=<id> shows a document library's
     items with their fields, uploads a file into it (its event receivers run) and offers the item
     menu entries (CustomAction, Location EditControlBlock) of the site's activated features and sets
     the terms of managed-metadata columns (FldEditEx.aspx); without a list, the web's document
     libraries. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Xml.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Utilities" %>
<%@ Import Namespace="Microsoft.SharePoint.Taxonomy" %>
<script runat="server">
    private SPList list;

    protected void Page_Load(object sender, EventArgs e)
    {
        list = SPContext.Current.List;
        UploadForm.Visible = list != null;
        ListTitle.Text = list == null ? "Document libraries" : HttpUtility.HtmlEncode(list.Title);
        // SharePoint's pages always offer __doPostBack, which the item menu's scripts call
        ClientScript.GetPostBackEventReference(this, "");
        if (list == null) return;
        SaveButton.Visible = list.Fields.OfType<TaxonomyField>().Any();
        AddColumn.NavigateUrl = "FldEditEx.aspx?List=" + list.ID;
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

    /// <summary>Gives the items the terms chosen in their managed-metadata columns.</summary>
    protected void Save_Click(object sender, EventArgs e)
    {
        foreach (SPListItem item in list.Items)
            foreach (TaxonomyField field in list.Fields.OfType<TaxonomyField>())
            {
                string id = Request.Form["term_" + item.ID + "_" + field.InternalName];
                if (id == null || id == termId(item, field)) continue;
                Term term = terms(field).FirstOrDefault(t => t.Id.ToString() == id);
                item[field.InternalName] = term == null ? null : new TaxonomyFieldValue(field) { Label = term.Name, TermGuid = id };
                item.Update();
            }
        Response.Redirect(Request.RawUrl);
    }

    private static string termId(SPListItem item, TaxonomyField field)
    {
        TaxonomyFieldValue value = item[field.InternalName] as TaxonomyFieldValue;
        return value == null ? "" : value.TermGuid;
    }

    /// <summary>The terms a managed-metadata column takes: those of its term set, below its anchor term if it has one.</summary>
    private static IEnumerable<Term> terms(TaxonomyField field)
    {
        TermSet set = new TaxonomySession(SPContext.Current.Site).TermStores.Select(s => s.GetTermSet(field.TermSetId)).FirstOrDefault(s => s != null);
        Func<Term, bool> under = null;
        under = t => t != null && (t.Id == field.AnchorId || under(t.Parent));
        return set == null ? new Term[0] : set.GetAllTerms().Where(t => field.AnchorId == Guid.Empty || under(t));
    }

    private string cell(SPListItem item, SPField field)
    {
        TaxonomyField taxonomy = field as TaxonomyField;
        if (taxonomy == null) return HttpUtility.HtmlEncode(Convert.ToString(item[field.InternalName]));
        return "<select name=\"term_" + item.ID + "_" + field.InternalName + "\"><option></option>" + string.Concat(terms(taxonomy).Select(t => "<option value=\"" + t.Id + "\""
            + (t.Id.ToString() == termId(item, taxonomy) ? " selected" : "") + ">" + HttpUtility.HtmlEncode(t.Name) + "</option>")) + "</select>";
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
        Items.Rows.Add(row(new[] { "Name", "", "URL" }.Concat(fields.Select(f => f is TaxonomyField ? "<a href=\"FldEditEx.aspx?List=" + list.ID + "&amp;Field=" + f.InternalName + "\">"
            + HttpUtility.HtmlEncode(f.Title) + "</a>" : HttpUtility.HtmlEncode(f.Title))).ToArray()));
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
                .Concat(fields.Select(f => cell(item, f))).ToArray()));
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
    <p><asp:FileUpload ID="FileToUpload" runat="server" /> <asp:Button ID="UploadButton" runat="server" Text="Upload" OnClick="Upload_Click" />
      <asp:Button ID="SaveButton" runat="server" Text="Save" OnClick="Save_Click" /> <asp:HyperLink ID="AddColumn" runat="server" Text="Add a managed-metadata column" /></p>
    <p><asp:Label ID="Error" runat="server" ForeColor="Red" /></p>
  </asp:Panel>
</asp:Content>
