<%@ Control Language="C#" Inherits="HarePoint.MFA.ControlTemplates.JALTEREN.Verify, HarePoint.MFA" %>
<asp:Panel ID="panelPanels" runat="server" />
<asp:Panel ID="totpPanel" runat="server"><p>Enter the code of your authenticator app.</p></asp:Panel>
<asp:Panel ID="otpPanel" runat="server"><p>Enter the code sent to your phone.</p></asp:Panel>
<asp:Panel ID="emailPanel" runat="server"><p>Enter the code sent to your e-mail address.</p></asp:Panel>
