<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.MFA.Layouts.JALTEREN.PersonalSettings, HarePoint.MFA" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">My Multi-Factor Authentication</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">My Multi-Factor Authentication</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:Label ID="MFAStatus" runat="server" /></p>
    <asp:Panel ID="MFAStatusManagePanel" runat="server">
        <asp:Button ID="enableMFA" runat="server" Text="Turn on" OnClick="enableMFA_Click" />
        <asp:Button ID="disableMFA" runat="server" Text="Turn off" OnClick="disableMFA_Click" />
    </asp:Panel>
    <asp:Table ID="Table1" runat="server">
        <asp:TableRow ID="totpSection" runat="server" Visible="false"><asp:TableCell runat="server">Authenticator app
            <asp:Button ID="changeTotpButton" runat="server" Text="Set up" /><asp:Button ID="disableTotpButton" runat="server" Text="Remove" /></asp:TableCell></asp:TableRow>
        <asp:TableRow ID="smsSection" runat="server" Visible="false"><asp:TableCell runat="server">SMS
            <asp:Label ID="Label1" runat="server" Text="Phone:" /> <asp:Label ID="phoneLabel" runat="server" />
            <asp:Button ID="changeOtpButton" runat="server" Text="Set up" /><asp:Button ID="disableOtpButton" runat="server" Text="Remove" /></asp:TableCell></asp:TableRow>
        <asp:TableRow ID="emailSection" runat="server" Visible="false"><asp:TableCell runat="server">E-mail
            <asp:Label ID="Label2" runat="server" Text="Address:" /> <asp:Label ID="emailLabel" runat="server" />
            <asp:Button ID="changeEmailButton" runat="server" Text="Set up" /><asp:Button ID="disableEmailButton" runat="server" Text="Remove" /></asp:TableCell></asp:TableRow>
    </asp:Table>
</asp:Content>
