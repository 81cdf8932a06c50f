<%@ Page Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.TermStoreImportDialog, GraspServiceApplication" MasterPageFile="~/_layouts/application.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_dialog_term_import_title%>" /></asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_dialog_term_import_title%>" /></asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:Label ID="error_label" runat="server" /></p>
    <table class="grasp_dialog">
        <tr>
            <td><asp:Label ID="Label3" runat="server" AssociatedControlID="ts_dialog_termstore_name" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_termstore%>" /></td>
            <td><asp:DropDownList ID="ts_dialog_termstore_name" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Label2" runat="server" AssociatedControlID="ts_dialog_termstore_group" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_group%>" /></td>
            <td><asp:DropDownList ID="ts_dialog_termstore_group" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Label1" runat="server" AssociatedControlID="ts_dialog_group_name" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_new_group_name%>" /></td>
            <td><asp:TextBox ID="ts_dialog_group_name" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_options%>" /></td>
            <td>
                <asp:CheckBox ID="ts_dialog_ignoreconstraints" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_ignoreconstraints%>" /><br />
                <asp:CheckBox ID="ts_dialog_moveTerms" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_moveterms%>" /><br />
                <asp:CheckBox ID="ts_dialog_deleteObsoleteTerms" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_deleteobsoleteterms%>" /><br />
                <asp:CheckBox ID="ts_dialog_deleteManuallyCreatedTerms" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_deletemanuallycreatedterms%>" /><br />
                <asp:CheckBox ID="ts_dialog_deleteObsoleteLabels" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_deleteobsoletelabels%>" />
            </td>
        </tr>
    </table>
    <asp:HiddenField ID="FileSize" runat="server" />
    <%-- handled in the browser (Scripts/dialogs.js): it hands the choice back to the list page --%>
    <asp:Button ID="ts_dialog_import_submitbutton" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_import_button%>" />
</asp:Content>
