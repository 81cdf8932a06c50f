<%@ Page Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.TermStoreSelectDialog, GraspServiceApplication" MasterPageFile="~/_layouts/application.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_tss_dialog_title%>" /></asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_tss_dialog_title%>" /></asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <%-- tree, basket and buttons are driven by Scripts/use_mmd_property.js --%>
    <div class="grasp_tss_bar">
        <asp:Label ID="tss_termstore_label" runat="server" AssociatedControlID="tss_termstore" Text="<%$Resources:Grasp_ServiceApplication,grasp_ts_dialog_termstore%>" />
        <asp:DropDownList ID="tss_termstore" runat="server" />
        <asp:Label ID="tss_search_label" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_tss_search%>" />
        <input type="text" id="grasp_search" />
    </div>
    <div id="grasp_message" class="grasp_message"></div>
    <div class="grasp_tss_panes">
        <div id="grasp_tree" class="grasp_tss_tree"></div>
        <div class="grasp_tss_basket">
            <div><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_tss_selected_terms%>" /></div>
            <asp:ListBox ID="tss_basket" runat="server" SelectionMode="Multiple" Rows="12" />
        </div>
    </div>
    <p class="grasp_hint"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_tss_hint%>" /></p>
    <asp:HiddenField ID="tss_termstoreguid" runat="server" />
    <asp:HiddenField ID="tss_selectedtermset" runat="server" />
    <asp:HiddenField ID="tss_selectedterm" runat="server" />
    <div class="grasp_tss_buttons">
        <asp:Button ID="tss_dialog_ok_button" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_ok%>" />
        <asp:Button ID="tss_dialog_cancel_button" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_cancel%>" />
    </div>
</asp:Content>
