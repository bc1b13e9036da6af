<%@ Control Language="C#" Inherits="HarePoint.MFA.ControlTemplates.JALTEREN.Enable, HarePoint.MFA" %>
<asp:Panel ID="panelPanels" runat="server" EnableViewState="false">
    <asp:Panel ID="totpPanel" runat="server">
        <p>Scan the QR code with your authenticator app, or enter the key <asp:Label ID="secretCode" runat="server" />.</p>
        <asp:HiddenField ID="qrCodeUrl" runat="server" />
        <p>Code: <asp:TextBox ID="totpCode" runat="server" /> <asp:Button ID="totpButton" runat="server" Text="Verify" /></p>
    </asp:Panel>
    <asp:Panel ID="otpPanel" runat="server">
        <p>Phone number: <asp:TextBox ID="phoneNumber" runat="server" /> <asp:Button ID="sendSmsButton" runat="server" Text="Send code" /></p>
        <p>Code: <asp:TextBox ID="smsCode" runat="server" /> <asp:Button ID="smsButton" runat="server" Text="Verify" /></p>
    </asp:Panel>
    <asp:Panel ID="emailPanel" runat="server">
        <p>E-mail address: <asp:TextBox ID="emailInput" runat="server" /> <asp:Button ID="sendEmailButton" runat="server" Text="Send code" /></p>
        <p>Code: <asp:TextBox ID="emailCode" runat="server" /> <asp:Button ID="emailButton" runat="server" Text="Verify" /></p>
    </asp:Panel>
</asp:Panel>
<asp:Label ID="codeMessage" runat="server" />
