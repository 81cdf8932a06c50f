<%@ Page Language="C#" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.Manage, GraspServiceApplication" MasterPageFile="~/_layouts/application.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_title%>" /></asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_title%>" /></asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:Label ID="VersionInfo" runat="server" /></p>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_triplestore%>" /></h3>
    <table>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="gm_triplestore_type" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_triplestore_type%>" /></td>
            <td><asp:DropDownList ID="gm_triplestore_type" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="gm_triplestore_url" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_triplestore_url%>" /></td>
            <td><asp:TextBox ID="gm_triplestore_url" runat="server" Columns="60" /></td>
        </tr>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="gm_triplestore_user" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_triplestore_user%>" /></td>
            <td><asp:TextBox ID="gm_triplestore_user" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="gm_triplestore_password" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_triplestore_password%>" /></td>
            <td><asp:TextBox ID="gm_triplestore_password" runat="server" TextMode="Password" /></td>
        </tr>
    </table>
    <p><asp:Button ID="btnConnectionTest" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_connection_test%>" /> <asp:Label ID="gm_ConnectionTestLabel" runat="server" /></p>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_memcached%>" /></h3>
    <p>
        <asp:Label ID="gm_memcached_url_label" runat="server" AssociatedControlID="gm_memcached_url" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_memcached_url%>" />
        <asp:TextBox ID="gm_memcached_url" runat="server" />
        <asp:Button ID="gm_memcached_test_button" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_memcached_test%>" />
        <asp:Label ID="gm_memcached_url_info_label" runat="server" />
    </p>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_ontology_library%>" /></h3>
    <table>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="gm_sharepoint_site_for_init" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_site%>" /></td>
            <td><asp:DropDownList ID="gm_sharepoint_site_for_init" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label runat="server" AssociatedControlID="gm_grasp_library" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_library_name%>" /></td>
            <td><asp:TextBox ID="gm_grasp_library" runat="server" /></td>
        </tr>
    </table>
    <p><asp:Button ID="gm_init_datamodel" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_initialize%>" /> <asp:Label ID="ErrorLabel" runat="server" /></p>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_loaded_ontologies%>" /></h3>
    <p>
        <asp:DropDownList ID="gm_loaded_ontologies" runat="server" />
        <asp:Button ID="gm_show_loaded_ontologies" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_show_loaded_ontologies%>" />
        <asp:Label ID="ErrorLabel2" runat="server" />
    </p>
    <p><asp:Button ID="gm_sync_ontologies" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_sync%>" /> <asp:Label ID="ErrorLabel3" runat="server" /></p>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_license%>" /></h3>
    <p>
        <asp:Label runat="server" AssociatedControlID="gm_uploadlicensepath" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_license_file%>" />
        <asp:FileUpload ID="gm_uploadlicensepath" runat="server" />
        <asp:Label ID="gm_LicenseTestLabel" runat="server" />
    </p>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_bcs%>" /></h3>
    <p>
        <asp:Label runat="server" AssociatedControlID="bdc_sparql_site" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_bcs_site%>" />
        <asp:DropDownList ID="bdc_sparql_site" runat="server" />
    </p>

    <p><asp:Button ID="btnSubmit" runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_save%>" /></p>

    <h3><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_manage_debug%>" /></h3>
    <p><asp:Label ID="DebugLabel" runat="server" /></p>
</asp:Content>
