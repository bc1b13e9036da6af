<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.MFA.Layouts.MFA.AdvancedSettings, HarePoint.MFA" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">HarePoint MFA Advanced Settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">HarePoint MFA Advanced Settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:CheckBox ID="enableCrypto" runat="server" Text="Encrypt the users' secrets" /> <asp:Label ID="enableEncryptionStatus" runat="server" /></p>
    <p>Phone properties: <asp:TextBox ID="phoneNumberProperties" runat="server" /> <asp:Label ID="phoneNumberPropertiesError" runat="server" /></p>
    <p>E-mail properties: <asp:TextBox ID="emailProperies" runat="server" /> <asp:Label ID="emailProperiesError" runat="server" /></p>
    <p><asp:CheckBox ID="enableRememberLogin" runat="server" Text="Remember the user name" />
        <asp:TextBox ID="remeberLoginNumberDays" runat="server" /> days <asp:HiddenField ID="remeberLoginNumberDaysHidden" runat="server" />
        <asp:Label ID="remeberLoginNumberDaysError" runat="server" /></p>
    <p><asp:CheckBox ID="hideRememberLogin" runat="server" Text="Remember it without asking" /></p>
    <asp:Button ID="cmdSave" runat="server" Text="OK" OnClick="cmdOK_Click" />
</asp:Content>
