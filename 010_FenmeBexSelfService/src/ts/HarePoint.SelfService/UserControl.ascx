<%@ Control Language="C#" Inherits="HarePoint.SelfService.UserControl, HarePoint.SelfService" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<script type="text/javascript">
    function selfServiceShowRow(id, show) { var row = document.getElementById(id); if (row) { row.style.display = show ? '' : 'none'; } }
    function attributesAreValid() { return typeof (Page_ClientValidate) != 'function' || Page_ClientValidate('HarePointSelfService'); }
    function passwordRequest(show) { selfServiceShowRow('<%= rowSubmit.ClientID %>', show); selfServiceShowRow('<%= rowBtns.ClientID %>', !show); return false; }
    function changeUserHide() {
        var shown = document.getElementById('<%= rowChangeUser.ClientID %>').style.display != 'none';
        selfServiceShowRow('<%= rowChangeUser.ClientID %>', true);
        selfServiceShowRow('<%= rowTabs.ClientID %>', false);
        return shown;
    }
    function addAccessDeniedStatus() {
        var status = document.getElementById('<%= lblStatus.ClientID %>');
        status.style.color = 'red';
        status.innerHTML = '<b><%= HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(GetGlobalResourceObject("HarePointSelfService", "AccessDeniedStatusTitle"))) %></b> <%= HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(GetGlobalResourceObject("HarePointSelfService", "AccessDeniedStatusDescription"))) %>';
        selfServiceShowRow('<%= rowTabs.ClientID %>', false);
        selfServiceShowRow('<%= rowBtns.ClientID %>', false);
    }
    function redirect(url) { window.location.href = url; }
</script>
<asp:HiddenField ID="hiddenFilterResult" runat="server" />
<asp:HyperLink ID="linkTrial" runat="server" />
<asp:Table ID="tblMain" runat="server" CellPadding="0" CellSpacing="0">
    <asp:TableRow ID="rowStatus" runat="server">
        <asp:TableCell><asp:Label ID="lblStatus" runat="server" /> <span id="lblCount" runat="server"></span></asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="rowTabs" runat="server">
        <asp:TableCell ID="cellTabs" runat="server" />
    </asp:TableRow>
    <asp:TableRow ID="rowBtns" runat="server">
        <asp:TableCell HorizontalAlign="Right">
            <asp:Button ID="cmdChangeUser" runat="server" Text="Change user" OnClientClick="return changeUserHide();" OnClick="btnChangeUser_Click" CausesValidation="false" />
            <asp:Button ID="cmdSave" runat="server" Text="Save" OnClientClick="return passwordRequest(true);" ValidationGroup="HarePointSelfService" />
            <asp:Button ID="cmdCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" CausesValidation="false" />
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="rowSubmit" runat="server">
        <asp:TableCell HorizontalAlign="Right">
            Enter your password to save the changes:
            <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" />
            <asp:Button ID="cmdSubmit" runat="server" Text="Submit" OnClientClick="return attributesAreValid();" OnClick="btnSubmit_Click" ValidationGroup="HarePointSelfService" />
            <asp:Button ID="cmdCancelSubmit" runat="server" Text="Cancel" OnClientClick="return passwordRequest(false);" CausesValidation="false" />
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="rowChangeUser" runat="server">
        <asp:TableCell>
            Select the user whose properties to change, then press Change user:
            <SharePoint:PeopleEditor ID="changeUserPicker" runat="server" MultiSelect="false" SelectionSet="User" />
        </asp:TableCell>
    </asp:TableRow>
</asp:Table>
