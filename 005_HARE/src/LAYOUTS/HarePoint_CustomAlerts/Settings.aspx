<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts.Settings, HarePoint.CustomAlerts" %>
<%@ Import Namespace="HarePoint.CustomAlerts.Lib" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= Globals.GetLocalizedString("SettingsPageTitle", SPContext.Current.Web) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= Globals.GetLocalizedString("SettingsCustomAlertsTitle", SPContext.Current.Web) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <script type="text/javascript">
        function viewTemplateList(url) { window.location.href = url; return false; }
        function ReceiveServerData(arg, context) { document.getElementById('stats').innerHTML = arg; }
    </script>
    <p><asp:Label ID="desc" runat="server" /><%= Globals.GetLocalizedString("SettingsCustomAlertsDescription", SPContext.Current.Web) %></p>
    <h3><%= Globals.GetLocalizedString("SettingsSummaryTitle", SPContext.Current.Web) %></h3>
    <p>
        <asp:Label ID="lblVersion" runat="server" /><br />
        <asp:Label ID="lblTotal" runat="server" /><br />
        <asp:Label ID="lblLastModified" runat="server" /><br />
        <asp:Label ID="lblPropError" runat="server" /><br />
        <span id="stats"></span>
        <asp:Button ID="cmdEditTemplates" runat="server" Text="Manage alerts templates" />
    </p>
    <p><asp:CheckBox ID="chkUseTemplatesAccrosSC" runat="server" Text="Use alert templates of the top-level site across the site collection" /></p>
    <h3><%= Globals.GetLocalizedString("SettingsLicensesTitle", SPContext.Current.Web) %></h3>
    <p>
        <asp:Label ID="lblLicenseStatus" runat="server" /><br />
        <asp:Label ID="lblTrial" runat="server" /><br />
        <asp:TextBox ID="txtLicenseKeys" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /><br />
        <asp:Label ID="lblChangesOfLicense" runat="server" />
    </p>
    <asp:Button ID="cmdOK" runat="server" Text="OK" OnClick="cmdOK_Click" />
</asp:Content>
