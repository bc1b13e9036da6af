<%@ Page Language="C#" Inherits="HarePoint.MFA.Layouts.JALTEREN.Default, HarePoint.MFA" %>
<%@ Register TagPrefix="JALTEREN" TagName="Enable" Src="~/_controltemplates/15/JALTEREN/Enable.ascx" %>
<%@ Register TagPrefix="JALTEREN" TagName="Verify" Src="~/_controltemplates/15/JALTEREN/Verify.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="ClaimsFormsPageTitle" runat="server" Text="Sign In" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="ClaimsFormsPageTitleInTitleArea" runat="server" Text="Sign In" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <SharePoint:EncodedLiteral ID="ClaimsFormsPageMessage" runat="server" />
    <asp:HiddenField ID="pageMode" runat="server" />
    <asp:Panel ID="licensingPanel" runat="server" Visible="false"><asp:Label ID="licensingStatus" runat="server" /></asp:Panel>
    <asp:Panel ID="loginControlPanel" runat="server">
        <asp:Panel ID="loginControl" runat="server">
            <asp:Panel ID="loginPanel" runat="server">
                <asp:Login ID="signInControl" runat="server" FailureAction="Refresh">
                    <LayoutTemplate>
                        <asp:Literal ID="FailureText" runat="server" />
                        <p>User name: <asp:TextBox ID="UserName" runat="server" /></p>
                        <p>Password: <asp:TextBox ID="password" runat="server" TextMode="Password" /></p>
                        <asp:Panel ID="rememberMePanel" runat="server"><asp:CheckBox ID="RememberMe" runat="server" /> <asp:Label ID="rememberMeText" runat="server" /></asp:Panel>
                        <asp:Panel ID="remeberLoginPanel" runat="server" Visible="false"><asp:CheckBox ID="rememberLogin" runat="server" /> <asp:Label ID="rememberLoginText" runat="server" /></asp:Panel>
                        <asp:Button ID="login" runat="server" CommandName="Login" Text="Sign In" />
                    </LayoutTemplate>
                </asp:Login>
            </asp:Panel>
        </asp:Panel>
    </asp:Panel>
    <asp:Panel ID="enableControlPanel" runat="server" Visible="false"><JALTEREN:Enable ID="enableControl" runat="server" /></asp:Panel>
    <asp:Panel ID="verifyControlPanel" runat="server" Visible="false"><JALTEREN:Verify ID="verifyControl" runat="server" /></asp:Panel>
</asp:Content>
