<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.MFA.Layouts.JALTEREN.MFASettings, HarePoint.MFA" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">HarePoint MFA Settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">HarePoint MFA Settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:CheckBox ID="chkEnabled" runat="server" Text="Multi-factor authentication for all users" /></p>
    <p><asp:CheckBox ID="chkSSAllowed" runat="server" Text="Users may turn it on and off themselves" /></p>
    <asp:HiddenField ID="factorSettingsState" runat="server" />
    <asp:Table ID="factorSettings" runat="server" />
    <p><asp:Label ID="lblFactorsError" runat="server" /></p>
    <p>SMS provider: <asp:DropDownList ID="providersDDL" runat="server" /></p>
    <p>Twilio: <asp:TextBox ID="twillioApiKeyTB" runat="server" /> <asp:TextBox ID="twillioSecretKeyTB" runat="server" /> <asp:TextBox ID="twillioFromNumberTB" runat="server" /></p>
    <p>Sinch: <asp:TextBox ID="sinchApiKeyTB" runat="server" /> <asp:TextBox ID="sinchSecretKeyTB" runat="server" /> <asp:TextBox ID="sinchFromNumberTB" runat="server" /></p>
    <p>Nexmo: <asp:TextBox ID="nexmoApiKeyTB" runat="server" /> <asp:TextBox ID="nexmoSecretKeyTB" runat="server" /> <asp:TextBox ID="nexmoFromNumberTB" runat="server" /></p>
    <p>aql: <asp:TextBox ID="aqlApiKeyTB" runat="server" /> <asp:TextBox ID="aqlOriginatorTB" runat="server" /></p>
    <p>SMSGlobal: <asp:TextBox ID="smsglobalApiKeyTB" runat="server" /> <asp:TextBox ID="smsglobalApiKeySecretTB" runat="server" /> <asp:TextBox ID="smsglobalOriginatorTB" runat="server" /></p>
    <p>SMSMKT: <asp:TextBox ID="smsmktApiKeyTB" runat="server" /> <asp:TextBox ID="smsmktSecretKeyTB" runat="server" /> <asp:TextBox ID="smsmktSenderNameTB" runat="server" /></p>
    <p><asp:Label ID="providerError" runat="server" /></p>
    <asp:HiddenField ID="panelState" runat="server" />
    <p>Test number: <asp:TextBox ID="smsNumber" runat="server" /> <asp:Button ID="sendButton" runat="server" Text="Send a test message" OnClick="sendButton_Click" /> <asp:Label ID="sendSMSStatus" runat="server" /></p>
    <p>SMS message: <asp:TextBox ID="messagePattern" runat="server" /> <asp:Label ID="messagePatternError" runat="server" /></p>
    <p>SMS timeout: <asp:TextBox ID="smsSendTimeout" runat="server" /> <asp:Label ID="smsSendTimeoutError" runat="server" /></p>
    <p>SMS code interval: <asp:TextBox ID="smsCodeInterval" runat="server" /> <asp:Label ID="smsCodeIntervalError" runat="server" /></p>
    <p>E-mail subject: <asp:TextBox ID="emailSubject" runat="server" /> <asp:Label ID="emailSubjectError" runat="server" /></p>
    <p>E-mail text: <asp:TextBox ID="emailBodyTextPattern" runat="server" TextMode="MultiLine" /> E-mail HTML: <asp:TextBox ID="emailBodyHtmlPattern" runat="server" TextMode="MultiLine" /></p>
    <asp:RadioButtonList ID="emailBodyPatternType" runat="server"><asp:ListItem Value="text">Text</asp:ListItem><asp:ListItem Value="html">HTML</asp:ListItem></asp:RadioButtonList>
    <p><asp:Label ID="emailBodyPatternError" runat="server" /></p>
    <p>E-mail timeout: <asp:TextBox ID="emailSendTimeout" runat="server" /> <asp:Label ID="emailSendTimeoutError" runat="server" /></p>
    <p>E-mail code interval: <asp:TextBox ID="emailCodeInterval" runat="server" /> <asp:Label ID="emailCodeIntervalError" runat="server" /></p>
    <asp:Button ID="cmdSave" runat="server" Text="OK" OnClick="cmdSave_Click" />
</asp:Content>
