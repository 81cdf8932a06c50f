<%@ Page Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.UploadOntologyErrorHandler, GraspServiceApplication" MasterPageFile="~/_layouts/application.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Ontology upload failed</asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Ontology upload failed</asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p>The ontology was not uploaded:</p>
    <asp:Label ID="ErrorText" runat="server" ForeColor="Red" />
</asp:Content>
