<%@ Page Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.TermTreeBrowserForSite, GraspServiceApplication" MasterPageFile="~/_layouts/application.master" %>
<%@ Register TagPrefix="GraspTree" Namespace="GraspServiceApplication.TermTreeView" Assembly="GraspServiceApplication" %>
<%@ Register TagPrefix="GraspDetails" Namespace="GraspServiceApplication.TermDetailsView" Assembly="GraspServiceApplication" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_treebrowser_title%>" /></asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal runat="server" Text="<%$Resources:Grasp_ServiceApplication,grasp_treebrowser_title%>" /></asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <%-- the tree (provider) and the details of its picked term (consumer); the page connects them --%>
    <table class="grasp_treebrowser" style="width: 100%">
        <tr>
            <td style="vertical-align: top; width: 45%">
                <WebPartPages:WebPartZone ID="CenterLeftColumn" runat="server" AllowPersonalization="false">
                    <ZoneTemplate>
                        <GraspTree:TermTreeView ID="TermTreeViewUserControl" runat="server" />
                    </ZoneTemplate>
                </WebPartPages:WebPartZone>
            </td>
            <td style="vertical-align: top">
                <WebPartPages:WebPartZone ID="CenterRightColumn" runat="server" AllowPersonalization="false">
                    <ZoneTemplate>
                        <GraspDetails:TermDetailsView ID="TermDetailsView" runat="server" />
                    </ZoneTemplate>
                </WebPartPages:WebPartZone>
            </td>
        </tr>
    </table>
</asp:Content>
