<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.SelfService.Layouts.SettingsPage, HarePoint.SelfService" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">HarePoint Active Directory Self Service settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">HarePoint Active Directory Self Service settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <script type="text/javascript">
        function viewTabList(url) { window.location = url; return false; }
        function viewPropertyList(url) { window.location = url; return false; }
        function viewLogList(url) { window.location = url; return false; }
        function showPersonalActionUrl(relative, absolute) {
            document.getElementById('<%= txtPersonalActionRelativeUrl.ClientID %>').style.display = relative ? '' : 'none';
            document.getElementById('<%= txtPersonalActionAbsoluteUrl.ClientID %>').style.display = absolute ? '' : 'none';
        }
    </script>
    <h3>Active Directory connection</h3>
    <p><asp:Label ID="adConnectionDesc" runat="server" Text="The account the self service reads and writes the directory with (DOMAIN\name)." /></p>
    <p>Login: <asp:TextBox ID="txtAdminName" runat="server" />
        Password: <asp:TextBox ID="txtAdminPassword" runat="server" TextMode="Password" />
        <asp:CustomValidator runat="server" OnServerValidate="ValidateCredentials" /></p>
    <h3>Self service page and menu item</h3>
    <p><asp:CheckBox ID="chkRedirectToPreviousPage" runat="server" Text="Go back to the previous page once the changes are saved" /></p>
    <p>Page title: <asp:TextBox ID="txtPageTitle" runat="server" Columns="50" /></p>
    <p>Menu item title: <asp:TextBox ID="txtPersonalActionTitle" runat="server" Columns="50" /></p>
    <p>Menu item description: <asp:TextBox ID="txtPersonalActionDescription" runat="server" Columns="50" /></p>
    <p>Menu item opens:
        <asp:RadioButton ID="radioPersonalActionDefaultUrl" runat="server" GroupName="PersonalActionUrl" Text="the self service page" onclick="showPersonalActionUrl(false, false)" />
        <asp:RadioButton ID="radioPersonalActionRelativeUrl" runat="server" GroupName="PersonalActionUrl" Text="a page of the web:" onclick="showPersonalActionUrl(true, false)" />
        <asp:TextBox ID="txtPersonalActionRelativeUrl" runat="server" Columns="40" />
        <asp:RadioButton ID="radioPersonalActionAbsoluteUrl" runat="server" GroupName="PersonalActionUrl" Text="this URL:" onclick="showPersonalActionUrl(false, true)" />
        <asp:TextBox ID="txtPersonalActionAbsoluteUrl" runat="server" Columns="40" /></p>
    <p>Menu item in the personal actions menu: <asp:Button ID="cmdShowHideIcon" runat="server" OnClick="ShowOrHideIconInMenu" CausesValidation="false" /></p>
    <h3>Tabs and properties</h3>
    <p><asp:Button ID="cmdEditTabList" runat="server" Text="Edit tabs" CausesValidation="false" /> <asp:Label ID="lblTabsError" runat="server" ForeColor="Red" /></p>
    <p><asp:Button ID="cmdEditPropertyList" runat="server" Text="Edit properties" CausesValidation="false" /> <asp:Label ID="lblPropertiesError" runat="server" ForeColor="Red" /></p>
    <p><asp:Button ID="cmdUpdateAvailablePropertyList" runat="server" Text="Update available properties" OnClick="cmdUpdateAvailableProperties_Click" CausesValidation="false" /> <asp:Label ID="lblAvailableProperties" runat="server" /></p>
    <h3>Photos</h3>
    <p>Show: <asp:DropDownList ID="lstShowPhotos" runat="server">
            <asp:ListItem Value="all" Text="the photos of every storage" />
            <asp:ListItem Value="one" Text="one photo" />
        </asp:DropDownList>
        Update: <asp:DropDownList ID="lstUpdatePhotos" runat="server">
            <asp:ListItem Value="all" Text="every storage" />
            <asp:ListItem Value="Active Directory" Text="Active Directory" />
            <asp:ListItem Value="SharePoint" Text="SharePoint" />
            <asp:ListItem Value="User Profile Service" Text="User Profile Service" />
        </asp:DropDownList></p>
    <p><asp:CheckBox ID="chkAllowUsersChangePhotoSize" runat="server" Text="Users may make their photo smaller" /></p>
    <p>Largest width: <asp:TextBox ID="txtMaxPhotoWidth" runat="server" Columns="5" />
        <asp:RequiredFieldValidator ID="maxPhotoWidthRequiredValidator" runat="server" ControlToValidate="txtMaxPhotoWidth" Display="Dynamic" />
        <asp:RangeValidator ID="maxPhotoWidthRangeValidator" runat="server" ControlToValidate="txtMaxPhotoWidth" Type="Integer" MinimumValue="16" MaximumValue="1024" Display="Dynamic" />
        height: <asp:TextBox ID="txtMaxPhotoHeight" runat="server" Columns="5" />
        <asp:RequiredFieldValidator ID="maxPhotoHeightRequiredValidator" runat="server" ControlToValidate="txtMaxPhotoHeight" Display="Dynamic" />
        <asp:RangeValidator ID="maxPhotoHeightRangeValidator" runat="server" ControlToValidate="txtMaxPhotoHeight" Type="Integer" MinimumValue="16" MaximumValue="768" Display="Dynamic" />
        pixels; largest size: <asp:TextBox ID="txtMaxPhotoSize" runat="server" Columns="8" /> bytes
        <asp:RequiredFieldValidator ID="photoSizeRequiredValidator" runat="server" ControlToValidate="txtMaxPhotoSize" Display="Dynamic" />
        <asp:RangeValidator ID="photoSizeRangeValidator" runat="server" ControlToValidate="txtMaxPhotoSize" Type="Integer" MinimumValue="0" MaximumValue="2147483647" Display="Dynamic" /></p>
    <h3>Users</h3>
    <p><asp:RadioButton ID="radioIncludeFilter" runat="server" GroupName="Filter" Text="Only these users may use the self service:" />
        <asp:RadioButton ID="radioExcludeFilter" runat="server" GroupName="Filter" Text="These users may not use the self service:" /></p>
    <p><SharePoint:PeopleEditor ID="usersEditor" runat="server" SelectionSet="User,SecGroup,SPGroup" />
        <asp:CustomValidator runat="server" OnServerValidate="ValidateFilter" Text="Active Directory groups and distribution lists cannot be used here." /></p>
    <p>Administrators, who may change the properties of other users:
        <SharePoint:PeopleEditor ID="adminsEditor" runat="server" SelectionSet="User,SecGroup,SPGroup" />
        <asp:CustomValidator runat="server" OnServerValidate="ValidateAdmins" Text="Active Directory groups and distribution lists cannot be used here." /></p>
    <asp:Table runat="server">
        <asp:TableRow ID="rowWorkflowSettings" runat="server">
            <asp:TableCell>Workflow started when a user's properties change:</asp:TableCell>
            <asp:TableCell><asp:DropDownList ID="lstWorkflow" runat="server"><asp:ListItem Value="None" Text="None" /></asp:DropDownList></asp:TableCell>
        </asp:TableRow>
    </asp:Table>
    <h3>Logs</h3>
    <p><asp:CheckBox ID="chkEnableLogs" runat="server" Text="Log the changes" /></p>
    <p>Keep log entries for <asp:TextBox ID="txtLogEntryMaxAge" runat="server" Columns="5" /> days, at most <asp:TextBox ID="txtLogEntryMaxCount" runat="server" Columns="6" /> entries.</p>
    <p>Send a summary of the log:
        <asp:RadioButton ID="radioLogSummaryNever" runat="server" GroupName="LogSummary" Text="never" />
        <asp:RadioButton ID="radioLogSummaryImmediately" runat="server" GroupName="LogSummary" Text="immediately" />
        <asp:RadioButton ID="radioLogSummaryDaily" runat="server" GroupName="LogSummary" Text="daily" />
        <asp:RadioButton ID="radioLogSummaryWeekly" runat="server" GroupName="LogSummary" Text="weekly" />
        <asp:RadioButton ID="radioLogSummaryMonthly" runat="server" GroupName="LogSummary" Text="monthly" /></p>
    <p><asp:Label ID="lblLogSummaryMail" runat="server" AssociatedControlID="txtLogSummaryMail" Text="To (e-mail addresses, separated by commas):" />
        <asp:TextBox ID="txtLogSummaryMail" runat="server" Columns="60" />
        <asp:CustomValidator ID="txtLogSummaryMailValidator" runat="server" ControlToValidate="txtLogSummaryMail" Text="Enter the e-mail addresses." /></p>
    <p><asp:Button ID="cmdViewLogs" runat="server" Text="View the log" CausesValidation="false" /> <asp:Label ID="lblLogsError" runat="server" ForeColor="Red" /></p>
    <h3>Licence</h3>
    <p><asp:Label ID="lblVersion" runat="server" /> <asp:Label ID="lblTrial" runat="server" /> <asp:Label ID="lblLicenseStatus" runat="server" /></p>
    <p>License keys: <asp:TextBox ID="txtLicenseKeys" runat="server" TextMode="MultiLine" Rows="3" Columns="60" /> <asp:Label ID="lblChangesOfLicense" runat="server" /></p>
    <asp:Button ID="cmdSave" runat="server" Text="Save" OnClick="cmdSave_Click" />
    <asp:Button ID="cmdCancel" runat="server" Text="Cancel" OnClick="cmdCancel_Click" CausesValidation="false" />
</asp:Content>
