<%-- Stand-in for SharePoint's column pages FldNewEx.aspx / FldEditEx.aspx (see README), for a
     managed-metadata column: FldEditEx.aspx?List=<id> adds one to the list, &Field=<internal name>
     edits it: its name, term store, term set and optional anchor term (ids, which the project's
     edit_mmd_property.js picks); Save goes back to the list page. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Taxonomy" %>
<script runat="server">
    private SPList list;
    private TaxonomyField field;

    protected void Page_Load(object sender, EventArgs e)
    {
        list = SPContext.Current.List;
        if (Request.QueryString["Field"] != null) field = (TaxonomyField)list.Fields.GetField(Request.QueryString["Field"]);
        ListUrl.Text = HttpUtility.HtmlEncode(SPContext.Current.Web.Url.TrimEnd('/') + "/" + list.RootFolder.Url);
        if (IsPostBack) return;
        foreach (TermStore store in new TaxonomySession(SPContext.Current.Site).TermStores) SspId.Items.Add(new ListItem(store.Name, store.Id.ToString()));
        if (field == null) return;
        Name.Text = field.Title;
        SspId.SelectedValue = field.SspId.ToString();
        TermSetId.Text = field.TermSetId.ToString();
        AnchorId.Text = field.AnchorId == Guid.Empty ? "" : field.AnchorId.ToString();
    }

    protected void Save_Click(object sender, EventArgs e)
    {
        TermStore store = new TaxonomySession(SPContext.Current.Site).TermStores.First(s => s.Id.ToString() == SspId.SelectedValue);
        Guid termSet, anchor = Guid.Empty;
        if (Name.Text.Trim() == "" || !Guid.TryParse(TermSetId.Text, out termSet) || store.GetTermSet(termSet) == null
            || AnchorId.Text != "" && (!Guid.TryParse(AnchorId.Text, out anchor) || store.GetTerm(termSet, anchor) == null))
        {
            Error.Text = "The column needs a name and a term set of the term store; its anchor term, if any, must be in that term set.";
            return;
        }
        if (field == null) list.Fields.Add(field = new TaxonomyField(list.Fields, "TaxonomyFieldType", Name.Text.Trim()));
        field.Title = Name.Text.Trim();
        field.SspId = store.Id;
        field.TermSetId = termSet;
        field.AnchorId = anchor;
        list.Update();
        Response.Redirect("list.aspx?List=" + list.ID);
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Managed-metadata column</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
  <script type="text/javascript" src="/_layouts/sp.ui.dialog.js"></script>
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Managed-metadata column</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <table>
    <tr><td>List</td><td><asp:Label ID="ListUrl" runat="server" /></td></tr>
    <tr><td>Column name</td><td><asp:TextBox ID="Name" runat="server" /></td></tr>
    <tr><td>Term store</td><td><asp:DropDownList ID="SspId" runat="server" /></td></tr>
    <tr><td>Term set</td><td><asp:TextBox ID="TermSetId" runat="server" Columns="40" /></td></tr>
    <tr><td>Anchor term (optional)</td><td><asp:TextBox ID="AnchorId" runat="server" Columns="40" /></td></tr>
  </table>
  <p><asp:Button ID="SaveButton" runat="server" Text="Save" OnClick="Save_Click" /> <asp:Label ID="Error" runat="server" ForeColor="Red" /></p>
</asp:Content>
