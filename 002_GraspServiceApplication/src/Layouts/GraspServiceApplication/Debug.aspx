<%@ Page Language="C#" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.Debug, GraspServiceApplication" MasterPageFile="~/_layouts/application.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_debug_title%>" /></asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_debug_title%>" /></asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:Label ID="DebugLabel" runat="server" /></p>
</asp:Content>
