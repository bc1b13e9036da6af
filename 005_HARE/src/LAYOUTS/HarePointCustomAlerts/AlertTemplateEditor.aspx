<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts.AlertTemplateEditor, HarePoint.CustomAlerts" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Alert template: <%= AlertTemplate %> <%= AlertTemplateType %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
    <% Page.ClientScript.GetPostBackEventReference(this, string.Empty); %>
    <script type="text/javascript">
        var fields = ['AllField', 'AddedField', 'ModField', 'DeletedField'];
        function field(name) { return document.getElementById(document.getElementById('ids').getAttribute('data-' + name)); }
        function keepBody() { field(fields[field('sel').value || 0]).value = field('htmlEditor').value; }
        function showBody() { keepBody(); field('sel').value = field('drpEventType').selectedIndex; field('htmlEditor').value = field(fields[field('sel').value]).value; }
        function insertMacro() { field('htmlEditor').value += field('drpMacrosFields').value; return false; }
        function saveTemplate() { keepBody(); __doPostBack('', fields.map(function (f) { return field(f).value; }).join('#!!#')); return false; }
    </script>
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <span id="ids" data-AllField="<%= AllField.ClientID %>" data-AddedField="<%= AddedField.ClientID %>" data-ModField="<%= ModField.ClientID %>" data-DeletedField="<%= DeletedField.ClientID %>"
        data-sel="<%= sel.ClientID %>" data-htmlEditor="<%= htmlEditor.ClientID %>" data-drpEventType="<%= drpEventType.ClientID %>" data-drpMacrosFields="<%= drpMacrosFields.ClientID %>"></span>
    <p>Subject: <asp:TextBox ID="txtSubject" runat="server" Columns="60" /></p>
    <p>
        <asp:Label ID="lblEvent" runat="server" Text="Event" />
        <asp:DropDownList ID="drpEventType" runat="server" onchange="showBody()">
            <asp:ListItem Text="When items are added, modified or deleted" />
            <asp:ListItem Text="Item is added" />
            <asp:ListItem Text="Item is modified" />
            <asp:ListItem Text="Item is deleted" />
        </asp:DropDownList>
    </p>
    <p>
        <asp:DropDownList ID="drpMacrosIfElse" runat="server">
            <asp:ListItem Text="If field changed" Value="!#if#!Field[Title]!#changed#! !#endif#!" />
        </asp:DropDownList>
        <asp:DropDownList ID="drpMacrosFields" runat="server" />
        <button onclick="return insertMacro()">Add field</button>
    </p>
    <SharePoint:InputFormTextBox ID="htmlEditor" runat="server" TextMode="MultiLine" Rows="15" Columns="80" RichText="true" />
    <asp:HiddenField ID="AllField" runat="server" />
    <asp:HiddenField ID="AddedField" runat="server" />
    <asp:HiddenField ID="ModField" runat="server" />
    <asp:HiddenField ID="DeletedField" runat="server" />
    <asp:HiddenField ID="sel" runat="server" Value="0" />
    <asp:Button ID="cmdOK" runat="server" Text="OK" OnClientClick="return saveTemplate()" />
</asp:Content>
