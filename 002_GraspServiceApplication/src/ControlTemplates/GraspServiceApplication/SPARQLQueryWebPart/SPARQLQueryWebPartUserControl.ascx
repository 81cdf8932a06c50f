<%@ Control Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.SPARQLQueryWebPart.SPARQLQueryWebPartUserControl, GraspServiceApplication" %>
<%-- The query's result, printed into PanelResult. A click on a sent value (Scripts/sparql_webpart.js)
     writes "variable;value" into sparql_webpart_send_data and posts the page back, so that the part
     passes the value to connected parts. --%>
<asp:Panel ID="Panel1" runat="server" CssClass="grasp_sparql_webpart">
    <asp:HiddenField ID="sparql_webpart_send_data" runat="server" />
    <asp:Panel ID="PanelResult" runat="server" CssClass="grasp_sparql_webpart_result" />
</asp:Panel>
