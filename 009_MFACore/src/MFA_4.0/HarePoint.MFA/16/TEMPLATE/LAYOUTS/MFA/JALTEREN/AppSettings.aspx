<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.MFA.Layouts.JALTEREN.AppSettings, HarePoint.MFA" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">HarePoint MFA Licensing</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">HarePoint MFA Licensing</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:Label ID="lblVersion" runat="server" /></p>
    <p><asp:Label ID="lblTrialStatus" runat="server" /></p>
    <p><asp:Label ID="lblLicenseStatus" runat="server" /></p>
    <p><asp:TextBox ID="txtLicenseKeys" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /></p>
    <p><asp:Label ID="lblChangesOfLicense" runat="server" /></p>
    <asp:Button ID="cmdSave" runat="server" Text="OK" OnClick="cmdOK_Click" />
</asp:Content>
