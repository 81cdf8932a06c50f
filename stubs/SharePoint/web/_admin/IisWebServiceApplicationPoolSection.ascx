<%-- Stand-in for SharePoint's application-pool section of the create pages (see README): one of
     the farm's pools, or a new one by name. --%>
<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.IisWebServiceApplicationPoolSection, Microsoft.SharePoint" %>
<fieldset>
  <legend>Application pool</legend>
  <asp:RadioButton ID="useExistingPool" runat="server" GroupName="pool" Text="Use existing application pool" />
  <asp:DropDownList ID="existingPools" runat="server" /><br />
  <asp:RadioButton ID="createNewPool" runat="server" GroupName="pool" Text="Create new application pool" />
  <asp:TextBox ID="newPoolName" runat="server" />
</fieldset>
