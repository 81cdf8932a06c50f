<%@ Control Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.TermDetailsView.TermDetailsViewUserControl, GraspServiceApplication" %>
<%-- The connected tree's term: its store, group and term set, its labels and description in the
     chosen language (a new language posts back), its parents, children and custom properties. --%>
<div class="grasp_tdv">
    <asp:Label ID="tdv_error_label" runat="server" ForeColor="Red" />
    <table class="grasp_tdv_table">
        <tr><td><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_tdv_language%>" /></td>
            <td><asp:DropDownList ID="tdv_language_selector" runat="server" AutoPostBack="true" /></td></tr>
        <tr><td><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_termstore%>" /></td>
            <td><asp:Label ID="tdv_termstore_label_content" runat="server" /></td></tr>
        <tr><td><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_group%>" /></td>
            <td><asp:Label ID="tdv_group_label_content" runat="server" /></td></tr>
        <tr><td><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_termset%>" /></td>
            <td><asp:Label ID="tdv_termset_label_content" runat="server" /></td></tr>
        <tr><td><asp:Label ID="tdv_term__prefered_label" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_tdv_preferred_label%>" /></td>
            <td><asp:TextBox ID="tdv_term__prefered_content" runat="server" ReadOnly="true" /></td></tr>
        <tr><td><asp:Label ID="tdv_alternative_labels_label" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_mt_synonyms%>" /></td>
            <td><asp:ListBox ID="tdv_alternative_labels_content" runat="server" Rows="3" /></td></tr>
        <tr><td><asp:Label ID="tdv_description_label" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_mt_description%>" /></td>
            <td><asp:TextBox ID="tdv_description_content" runat="server" TextMode="MultiLine" Rows="3" ReadOnly="true" /></td></tr>
        <tr><td><asp:Label ID="tdv_parents_label" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_tps_parent_terms%>" /></td>
            <td><asp:ListBox ID="tdv_parents_content" runat="server" Rows="3" /></td></tr>
        <tr><td><asp:Label ID="tdv_children_label" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_tcs_child_terms%>" /></td>
            <td><asp:ListBox ID="tdv_children_content" runat="server" Rows="5" /></td></tr>
        <tr><td><asp:Label ID="tdv_custom_properties_label" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_custom_properties_tab%>" /></td>
            <td><asp:Table ID="tdv_custom_properties_content" runat="server" CssClass="grasp_tdv_custom_properties" /></td></tr>
    </table>
</div>
