<%@ Page Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.CreateSPARQLBDCModel, GraspServiceApplication" MasterPageFile="~/_layouts/application.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_title%>" /></asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_title%>" /></asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:Label ID="bdc_introduction" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_introduction%>" /></p>
    <table class="grasp_bdc_endpoint">
        <tr>
            <td><asp:Label ID="bdc_label_endpoint_type" runat="server" AssociatedControlID="bdc_endpoint_type" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_endpoint_type%>" /></td>
            <td><asp:DropDownList ID="bdc_endpoint_type" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="bdc_endpoint_url" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_endpoint_url%>" /></td>
            <td><asp:TextBox ID="bdc_endpoint_url" runat="server" Columns="60" /> <asp:Label ID="bdc_query_error_label" runat="server" /></td>
        </tr>
    </table>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_query%>" /></h3>
    <asp:TextBox ID="bdc_sparqlquery" runat="server" TextMode="MultiLine" Rows="10" Columns="80" />
    <p><asp:Button ID="bdc_send_query" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_send_query%>" /></p>
    <p><asp:Label ID="bdc_query_error_label2" runat="server" /></p>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_results%>" /> <asp:Label ID="bdc_result_info" runat="server" /></h3>
    <p><asp:CheckBox ID="bdc_show_all_results" runat="server" AutoPostBack="true" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_show_all_results%>" /></p>
    <asp:Label ID="bdc_no_results_text" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_no_results%>" />
    <div class="grasp_bdc_results"><asp:Literal ID="bdc_results" runat="server" /></div>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_raw_response%>" /></h3>
    <asp:Label ID="bdc_no_results_text2" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_no_raw_response%>" />
    <asp:TextBox ID="bdc_sparqlxml_results" runat="server" TextMode="MultiLine" Rows="12" Columns="100" ReadOnly="true" />

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_model%>" /></h3>
    <table class="grasp_bdc_model">
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="bdc_modelName" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_model_name%>" /></td>
            <td><asp:TextBox ID="bdc_modelName" runat="server" Columns="40" /></td>
        </tr>
        <tr>
            <td><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_column_types%>" /></td>
            <td><asp:Table ID="bdc_variable_mapping" runat="server" /></td>
        </tr>
    </table>
    <p>
        <asp:Button ID="bdc_createBDCFile" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_download_model%>" />
        <asp:Button ID="bdc_createModel" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_bdc_create_model%>" />
    </p>
</asp:Content>
