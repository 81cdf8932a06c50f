<%@ Page Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.TermStoreExportDialog, GraspServiceApplication" MasterPageFile="~/_layouts/application.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_dialog_term_export_title%>" /></asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_dialog_term_export_title%>" /></asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:Label ID="error_label" runat="server" /></p>
    <table class="grasp_dialog">
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="ts_dialog_termstore_name" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_termstore%>" /></td>
            <td><asp:DropDownList ID="ts_dialog_termstore_name" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="ts_dialog_group_name" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_group%>" /></td>
            <td><asp:DropDownList ID="ts_dialog_group_name" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="ts_dialog_termset_name" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_termset%>" /></td>
            <td><asp:DropDownList ID="ts_dialog_termset_name" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="ts_dialog_format" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_format%>" /></td>
            <td><asp:DropDownList ID="ts_dialog_format" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="ts_dialog_uriprefix" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_uriprefix%>" /></td>
            <td><asp:TextBox ID="ts_dialog_uriprefix" runat="server" Columns="50" /></td>
        </tr>
    </table>
    <asp:Button ID="ts_dialog_export_submitbutton" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_export_button%>" />
</asp:Content>
