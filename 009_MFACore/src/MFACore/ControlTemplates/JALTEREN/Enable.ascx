<%@ Control Language="C#" Inherits="HarePoint.MFA.ControlTemplates.JALTEREN.Enable, HarePoint.MFA" %>
<asp:Panel ID="panelPanels" runat="server" />
<asp:Panel ID="totpPanel" runat="server">
    <p>Scan the QR code with your authenticator app, or enter the key <asp:Label ID="secretCode" runat="server" />.</p>
    <asp:HiddenField ID="qrCodeUrl" runat="server" />
</asp:Panel>
<asp:Panel ID="otpPanel" runat="server"><p>Phone number: <asp:TextBox ID="phoneNumber" runat="server" /></p></asp:Panel>
<asp:Panel ID="emailPanel" runat="server"><p>E-mail address: <asp:TextBox ID="emailInput" runat="server" /></p></asp:Panel>
