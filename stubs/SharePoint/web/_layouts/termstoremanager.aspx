<%-- Stand-in for Central Administration's term store manager (see README): termstoremanager.aspx?node=<id>
     shows the farm's term stores with their groups, term sets and terms as a tree of links, the node
     of that id selected. Each node is an li with data-kind (termstore, group, termset or term),
     data-id and data-name, the selected one with the class "selected"; the head controls' scripts
     show its commands in #termstore_commands and its properties in #termstore_properties. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Taxonomy" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        Tree.Text = "<ul>" + string.Concat(new TaxonomySession(SPContext.Current.Site).TermStores.Select(s => node("termstore", s,
            s.Groups.Select(g => node("group", g, g.TermSets.Select(t => node("termset", t, terms(t)))))))) + "</ul>";
    }

    private IEnumerable<string> terms(TermSetItem item)
    {
        return item.Terms.Select(t => node("term", t, terms(t)));
    }

    private string node(string kind, TaxonomyItem item, IEnumerable<string> children)
    {
        string id = item.Id.ToString();
        return "<li data-kind=\"" + kind + "\" data-id=\"" + id + "\" data-name=\"" + HttpUtility.HtmlAttributeEncode(item.Name) + "\""
            + (id == Request.QueryString["node"] ? " class=\"selected\"" : "") + "><a href=\"?node=" + id + "\">"
            + HttpUtility.HtmlEncode(item.Name) + "</a><ul>" + string.Concat(children) + "</ul></li>";
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Term store</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
  <script type="text/javascript" src="/_layouts/sp.ui.dialog.js"></script>
  <style type="text/css">li.selected > a { font-weight: bold; }</style>
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Term store</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <table><tr>
    <td valign="top"><asp:Literal ID="Tree" runat="server" EnableViewState="false" /></td>
    <td valign="top"><div id="termstore_commands"></div><div id="termstore_properties"></div></td>
  </tr></table>
</asp:Content>
