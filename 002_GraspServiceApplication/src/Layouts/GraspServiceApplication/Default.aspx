<%@ Page Language="C#" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.Default, GraspServiceApplication" MasterPageFile="~/_layouts/dialog.master" %>
<%@ Register TagPrefix="wssuc" TagName="IisWebServiceApplicationPoolSection" Src="~/_admin/IisWebServiceApplicationPoolSection.ascx" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_default_title%>" /></asp:Content>
<asp:Content ID="DialogTitle" ContentPlaceHolderID="PlaceHolderDialogHeaderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_default_title%>" /></asp:Content>
<asp:Content ID="DialogDescription" ContentPlaceHolderID="PlaceHolderDialogDescription" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_default_description%>" /></asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderDialogBodyMainSection" runat="server">
    <fieldset>
        <legend><asp:Label runat="server" AssociatedControlID="serviceNameInput" Text="<%$Resources:Grasp_ServiceApplication,grasp_default_name%>" /></legend>
        <asp:TextBox ID="serviceNameInput" runat="server" Columns="40" />
        <asp:RequiredFieldValidator runat="server" ControlToValidate="serviceNameInput" ForeColor="Red" Display="Dynamic" ErrorMessage="<%$Resources:Grasp_ServiceApplication,grasp_default_name_required%>" />
    </fieldset>
    <wssuc:IisWebServiceApplicationPoolSection ID="applicationPoolSection" runat="server" />
    <SharePoint:FormDigest ID="FormDigest1" runat="server" />
</asp:Content>
