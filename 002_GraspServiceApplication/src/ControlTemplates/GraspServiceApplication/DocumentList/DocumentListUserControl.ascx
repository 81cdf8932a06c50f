<%@ Control Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.DocumentList.DocumentListUserControl, GraspServiceApplication" %>
<%-- The documents tagged with the term that a connected term tree sends (printContent). --%>
<div class="grasp_documentlist_webpart">
    <asp:Literal ID="Content" runat="server" />
    <asp:Label ID="ErrorMessage" runat="server" CssClass="grasp_documentlist_error" ForeColor="Red" Visible="false" />
</div>
