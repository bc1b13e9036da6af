<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.MFA.Layouts.JALTEREN.ChangeUserSettingsForAdmin, HarePoint.MFA" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Change User Settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Change User Settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:Panel ID="notAllowedPagePanel" runat="server" Visible="false" />
    <asp:Panel ID="changeEmailPanel" runat="server" Visible="false">
        <p><asp:Label ID="userNameLabel1" runat="server" />: <asp:TextBox ID="emailInput" runat="server" /> <asp:Label ID="emailVerifyStatus" runat="server" /></p>
    </asp:Panel>
    <asp:Panel ID="changePhonePanel" runat="server" Visible="false">
        <p><asp:Label ID="userNameLabel2" runat="server" />: <asp:TextBox ID="phoneNumber" runat="server" /> <asp:Label ID="phoneNumberVerifyStatus" runat="server" /></p>
    </asp:Panel>
    <asp:Button ID="okButton" runat="server" Text="OK" Enabled="false" />
    <asp:Button ID="cancelButton" runat="server" Text="Cancel" />
</asp:Content>
