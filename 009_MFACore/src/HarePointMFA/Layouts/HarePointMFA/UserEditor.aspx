<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.MFA.Layouts.JALTEREN.UserEditor, HarePoint.MFA" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">HarePoint MFA User Management</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">HarePoint MFA User Management</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:Table ID="Table1" runat="server">
        <asp:TableRow ID="TableRow11" runat="server"><asp:TableCell ID="TableCell17" runat="server"><SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="Selector_ContextChange" /></asp:TableCell></asp:TableRow>
    </asp:Table>
    <p><asp:Label ID="webApplicationStatus" runat="server" /></p>
    <p>User: <SharePoint:PeopleEditor ID="spPeoplePicker" runat="server" /></p>
    <asp:Panel ID="userStatus" runat="server">
        <p>MFA: <asp:Label ID="mfaStatus" runat="server" /></p>
        <p>Self-service: <asp:Label ID="selfServiceStatus" runat="server" /></p>
        <asp:Panel ID="phoneRow" runat="server"><p>Phone: <asp:Label ID="userPhone" runat="server" /></p></asp:Panel>
        <asp:Panel ID="emailRow" runat="server"><p>E-mail: <asp:Label ID="userEmail" runat="server" /></p></asp:Panel>
        <p>Last updated: <asp:Label ID="lastUpdated" runat="server" /></p>
    </asp:Panel>
    <asp:HiddenField ID="changeValue" runat="server" />
    <asp:HiddenField ID="changeValueType" runat="server" />
    <asp:Button ID="changeButton" runat="server" Text="Change" />
    <asp:Button ID="enableButton" runat="server" Text="Enable MFA" OnClick="enableButton_Click" />
    <asp:Button ID="disableButton" runat="server" Text="Disable MFA" OnClick="disableButton_Click" />
    <asp:Button ID="allowSSButton" runat="server" Text="Allow self-service" OnClick="allowSSButton_Click" />
    <asp:Button ID="notAllowSSButton" runat="server" Text="Forbid self-service" OnClick="notAllowSSButton_Click" />
    <asp:Button ID="resetButton" runat="server" Text="Reset" OnClick="resolveButton_Click" />
    <asp:Button ID="Button1" runat="server" Text="Show" />
</asp:Content>
