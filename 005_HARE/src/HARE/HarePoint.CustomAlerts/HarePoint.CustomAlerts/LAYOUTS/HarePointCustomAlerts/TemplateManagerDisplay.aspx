<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts.TemplateManagerDisplay, HarePoint.CustomAlerts" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- The Display form of the "HarePoint Custom Alert Templates" list. --%>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= GetLocalizedString("TemplateManagerTemplate") %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= GetLocalizedString("TemplateManagerTemplate") %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <script type="text/javascript">
        function ReceiveServerData(arg, context) { document.getElementById('preview').innerHTML = arg; }
    </script>
    <table>
        <tr><td>Title</td><td><SharePoint:FormField ID="FormField1" runat="server" FieldName="Title" ControlMode="Display" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerTemplateType") %></td><td><SharePoint:FormField ID="field_TemplateType" runat="server" FieldName="TemplateType" ControlMode="Display" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerListItemContentType") %></td><td><SharePoint:FormField ID="field_ListType" runat="server" FieldName="ListType" ControlMode="Display" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerListInstances") %></td><td><SharePoint:FormField ID="field_CTFieldList" runat="server" FieldName="CTFieldList" ControlMode="Display" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerAlertType") %></td><td><SharePoint:FormField ID="field_AlertType" runat="server" FieldName="AlertType" ControlMode="Display" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerTemplateName") %></td><td><SharePoint:FormField ID="field_TemplateName" runat="server" FieldName="TemplateName" ControlMode="Display" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerTemplate") %></td><td><SharePoint:FormField ID="field_TemplateXml" runat="server" FieldName="TemplateXml" ControlMode="Display" /></td></tr>
    </table>
    <asp:Panel ID="previewcontainerPanel" runat="server"><h3><%= GetLocalizedString("TemplateManagerPreview") %></h3><div id="preview"></div></asp:Panel>
    
    <SharePoint:GoBackButton ID="gobackbutton" runat="server" />
</asp:Content>
