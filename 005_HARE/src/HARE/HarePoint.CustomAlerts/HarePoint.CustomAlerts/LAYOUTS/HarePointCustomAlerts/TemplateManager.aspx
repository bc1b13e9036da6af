<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts.TemplateManager, HarePoint.CustomAlerts" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- The New form of the "HarePoint Custom Alert Templates" list. --%>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= GetLocalizedString("TemplateManagerTemplate") %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= GetLocalizedString("TemplateManagerTemplate") %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <script type="text/javascript">
        function ReceiveServerData(arg, context) { document.getElementById('preview').innerHTML = arg; }
    </script>
    <asp:HiddenField ID="createdLists" runat="server" />
    <asp:HiddenField ID="createdLists2" runat="server" />
    <table>
        <tr><td>Title</td><td><SharePoint:FormField ID="fieldTitle" runat="server" FieldName="Title" ControlMode="New" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerTemplateType") %></td><td><SharePoint:FormField ID="field_TemplateType" runat="server" FieldName="TemplateType" ControlMode="New" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerListItemContentType") %></td><td><SharePoint:FormField ID="field_ListType" runat="server" FieldName="ListType" ControlMode="New" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerListInstances") %></td><td><SharePoint:FormField ID="field_CTFieldList" runat="server" FieldName="CTFieldList" ControlMode="New" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerAlertType") %></td><td><SharePoint:FormField ID="field_AlertType" runat="server" FieldName="AlertType" ControlMode="New" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerTemplateName") %></td><td><SharePoint:FormField ID="field_TemplateName" runat="server" FieldName="TemplateName" ControlMode="New" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerTemplate") %></td><td><SharePoint:FormField ID="field_TemplateXml" runat="server" FieldName="TemplateXml" ControlMode="New" /></td></tr>
        <tr><td>Events</td><td><SharePoint:FormField ID="field_Events" runat="server" FieldName="Events" ControlMode="New" /></td></tr>
    </table>
    <asp:Panel ID="previewcontainerPanel" runat="server"><h3><%= GetLocalizedString("TemplateManagerPreview") %></h3><div id="preview"></div></asp:Panel>
    <SharePoint:SaveButton ID="savebutton" runat="server" ControlMode="New" />
    <SharePoint:GoBackButton ID="gobackbutton" runat="server" />
</asp:Content>
