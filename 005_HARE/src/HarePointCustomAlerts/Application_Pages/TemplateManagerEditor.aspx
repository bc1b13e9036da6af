<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts.TemplateManagerEditor, HarePoint.CustomAlerts" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- The Edit form of the "HarePoint Custom Alert Templates" list. --%>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= GetLocalizedString("TemplateManagerTemplate") %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= GetLocalizedString("TemplateManagerTemplate") %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <script type="text/javascript">
        function ReceiveServerData(arg, context) { document.getElementById('preview').innerHTML = arg; }
    </script>
    <table>
        <tr><td>Title</td><td><SharePoint:FormField ID="FormField1fff" runat="server" FieldName="Title" ControlMode="Edit" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerTemplateType") %></td><td><SharePoint:FormField ID="field_TemplateType" runat="server" FieldName="TemplateType" ControlMode="Edit" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerListItemContentType") %></td><td><SharePoint:FormField ID="field_ListType" runat="server" FieldName="ListType" ControlMode="Edit" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerListInstances") %></td><td><SharePoint:FormField ID="field_CTFieldList" runat="server" FieldName="CTFieldList" ControlMode="Edit" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerAlertType") %></td><td><SharePoint:FormField ID="field_AlertType" runat="server" FieldName="AlertType" ControlMode="Edit" /></td></tr>
        <tr><td><%= GetLocalizedString("TemplateManagerTemplate") %></td><td><SharePoint:FormField ID="field_TemplateXml" runat="server" FieldName="TemplateXml" ControlMode="Edit" /></td></tr>
    </table>
    <asp:Panel ID="previewcontainerPanel" runat="server"><h3><%= GetLocalizedString("TemplateManagerPreview") %></h3><div id="preview"></div></asp:Panel>
    <SharePoint:SaveButton ID="savebutton" runat="server" ControlMode="Edit" />
    <SharePoint:GoBackButton ID="gobackbutton" runat="server" />
</asp:Content>
