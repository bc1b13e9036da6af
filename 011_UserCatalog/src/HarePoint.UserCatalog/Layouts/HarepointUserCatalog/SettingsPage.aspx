<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.UserCatalog.Layouts.HarepointUserCatalog.SettingsPage, HarePoint.UserCatalog" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">HarePoint User Catalog settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">HarePoint User Catalog settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <script type="text/javascript">
        function viewLayoutList(url) { window.location = url; return false; }
        function viewPropertyList(url) { window.location = url; return false; }
        function viewSearchPropertyList(url) { window.location = url; return false; }
        function ReceiveServerData(result) { document.getElementById('<%= previewDiv.ClientID %>').innerHTML = result; }
    </script>
    <h3>Active Directory connection</h3>
    <p><asp:Label ID="adConnectionDesc" runat="server" Text="The account the catalog reads the directory with (DOMAIN\name)." /></p>
    <p>Login: <asp:TextBox ID="txtAdminName" runat="server" />
        <asp:RegularExpressionValidator ID="RegularExpressionValidator1" runat="server" ControlToValidate="txtAdminName" ValidationExpression="^[^\\]+\\[^\\]+$" Text="Enter the login as DOMAIN\name." />
        Password: <asp:TextBox ID="txtAdminPassword" runat="server" TextMode="Password" />
        <asp:CustomValidator ID="CustomValidator1" runat="server" OnServerValidate="ValidateCredentials" /></p>
    <h3>Search</h3>
    <p><asp:Label ID="SearchDesc" runat="server" Text="The display name" />
        <asp:RadioButton ID="rdbBeginning" runat="server" GroupName="Search" Text="starts with the text" />
        <asp:RadioButton ID="rdbEnd" runat="server" GroupName="Search" Text="ends with the text" />
        <asp:RadioButton ID="rdbContains" runat="server" GroupName="Search" Text="contains the text" /></p>
    <p><asp:Label ID="Label1" runat="server" Text="Properties the search looks in:" /> <asp:Button ID="btnSearchProperties" runat="server" Text="Edit search properties" /></p>
    <h3>Grouping</h3>
    <p><asp:Label ID="lblDefaultGroup" runat="server" Text="Default grouping:" /> <asp:Label ID="groupingtitle" runat="server" />
        <asp:DropDownList ID="drpDefaultGrouping" runat="server">
            <asp:ListItem Value="idSite" Text="Site" />
            <asp:ListItem Value="idOrganization" Text="Organizational unit" />
            <asp:ListItem Value="idAlphabetical" Text="Alphabetical" />
        </asp:DropDownList>
        <asp:CheckBox ID="chkGroupingChange" runat="server" Text="Users may change the grouping" /></p>
    <h3>Users</h3>
    <p><asp:RadioButton ID="radioInclideSite" runat="server" GroupName="Source" Text="Site collection users" />
        <asp:RadioButton ID="radioIcludeContainers" runat="server" GroupName="Source" Text="Active Directory containers" />
        <asp:RadioButton ID="radioInclideBoth" runat="server" GroupName="Source" Text="Both" />
        <asp:CustomValidator ID="WebAppLocalValidator" runat="server" OnServerValidate="WebAppLocalValidator_ServerValidate" Text="The application pool account is local: Active Directory cannot be read." /></p>
    <p>Containers (canonical names, separated by semicolons): <asp:TextBox ID="txtContainers" runat="server" Columns="60" /> <asp:Label ID="lblCNError" runat="server" /></p>
    <p>LDAP filter: <asp:TextBox ID="txtLDAPFilter" runat="server" Columns="60" />
        <asp:RegularExpressionValidator ID="RegularExpressionValidator2" runat="server" ControlToValidate="txtLDAPFilter" ValidationExpression="^(\(.*\))?$" Text="The filter is enclosed in parentheses." />
        <asp:Label ID="lblLDAPFilterError" runat="server" /></p>
    <p><asp:RadioButton ID="radioIncludeFilter" runat="server" GroupName="Filter" Text="Show the catalog only to" />
        <asp:RadioButton ID="radioExcludeFilter" runat="server" GroupName="Filter" Text="Hide the catalog from" />
        <SharePoint:PeopleEditor ID="usersEditor" runat="server" /></p>
    <h3>Properties</h3>
    <p><asp:Button ID="cmdEditProperties" runat="server" Text="Edit properties" /> <asp:Button ID="cmdEditLayoutList" runat="server" Text="Edit layout" /> <asp:Label ID="lblPropError" runat="server" /></p>
    <p>Online status: <asp:Button ID="btnActivateFeature" runat="server" OnClick="ActivateFeature" /></p>
    <p>Maximum photo height: <asp:TextBox ID="txtMaxPhotoHeight" runat="server" Columns="5" /> <asp:CheckBox ID="chkDispalyUPStub" runat="server" Text="Show a picture stub for users without a photo" /></p>
    <h3>Appearance</h3>
    <p>Theme: <asp:DropDownList ID="drdTheme" runat="server" onchange="CallServer('', '')" />
        Group row: <asp:DropDownList ID="lstGRBackgroundColor" runat="server" onchange="CallServer('', '')" />
        Title cells: <asp:DropDownList ID="lstTitleBackgroundColor" runat="server" onchange="CallServer('', '')" />
        Rows: <asp:DropDownList ID="lstBackgroundColor" runat="server" onchange="CallServer('', '')" /></p>
    <p><asp:Label ID="Label4" runat="server" Text="Preview:" /></p>
    <div id="previewDiv" runat="server"></div>
    <p><asp:CheckBox ID="chkDebugMode" runat="server" Text="Debug mode (log to HarePointUserCatalog.log)" /></p>
    <h3>Licence</h3>
    <p><asp:Label ID="lblTrial" runat="server" /> <asp:Label ID="lblLicenseStatus" runat="server" /></p>
    <p>License keys: <asp:TextBox ID="txtLicenseKeys" runat="server" TextMode="MultiLine" Rows="3" Columns="60" /> <asp:Label ID="lblChangesOfLicense" runat="server" /></p>
    <asp:Button ID="cmdSave" runat="server" Text="Save" OnClick="cmdSave_Click" />
</asp:Content>
