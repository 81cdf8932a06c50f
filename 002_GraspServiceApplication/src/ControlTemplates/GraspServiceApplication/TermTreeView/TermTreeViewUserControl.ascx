<%@ Control Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.TermTreeView.TermTreeViewUserControl, GraspServiceApplication" %>
<%-- The tree is drawn by Scripts/termtreeview_webpart.js from the hidden fields; a picked term's id
     goes into grasp_term_tree_view_guid (and the page posts back when grasp_term_tree_dopostback says so). --%>
<div class="grasp_term_tree_webpart">
    <div class="grasp_term_tree_search">
        <asp:Label ID="grasp_term_tree_searchterm_label" runat="server" />
        <input type="text" class="grasp_term_tree_searchterm" />
        <button type="button" class="grasp_term_tree_search_button"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_term_treeview_webpart_searchterm_button%>" /></button>
    </div>
    <div class="grasp_term_tree"></div>
    <div class="grasp_message"></div>
    <asp:Label ID="grasp_term_tree_error_label" runat="server" />
    <asp:HiddenField ID="grasp_term_tree_css" runat="server" />
    <asp:HiddenField ID="grasp_term_tree_search_mode" runat="server" />
    <asp:HiddenField ID="grasp_term_tree_dopostback" runat="server" />
    <asp:HiddenField ID="grasp_term_tree_termstore" runat="server" />
    <asp:HiddenField ID="grasp_term_tree_group" runat="server" />
    <asp:HiddenField ID="grasp_term_tree_termset" runat="server" />
    <asp:HiddenField ID="grasp_term_tree_term" runat="server" />
    <asp:HiddenField ID="grasp_term_tree_view_guid" runat="server" />
    <asp:HiddenField ID="grasp_term_tree_view_treejson" runat="server" />
</div>
