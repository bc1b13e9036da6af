<%@ Control Language="C#" Inherits="HarePoint.MFA.ControlTemplates.JALTEREN.Verify, HarePoint.MFA" %>
<asp:Panel ID="panelPanels" runat="server" EnableViewState="false">
    <asp:Panel ID="totpPanel" runat="server">
        <p>Enter the code of your authenticator app.</p>
        <p>Code: <asp:TextBox ID="totpCode" runat="server" /> <asp:Button ID="totpButton" runat="server" Text="Verify" /></p>
    </asp:Panel>
    <asp:Panel ID="otpPanel" runat="server">
        <p>Enter the code sent to your phone. <asp:Button ID="sendSmsButton" runat="server" Text="Send code" /></p>
        <p>Code: <asp:TextBox ID="smsCode" runat="server" /> <asp:Button ID="smsButton" runat="server" Text="Verify" /></p>
    </asp:Panel>
    <asp:Panel ID="emailPanel" runat="server">
        <p>Enter the code sent to your e-mail address. <asp:Button ID="sendEmailButton" runat="server" Text="Send code" /></p>
        <p>Code: <asp:TextBox ID="emailCode" runat="server" /> <asp:Button ID="emailButton" runat="server" Text="Verify" /></p>
    </asp:Panel>
</asp:Panel>
<asp:Label ID="codeMessage" runat="server" />
