<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor.WFMInformTemplate, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBar" Src="~/_controltemplates/ToolBar.ascx" %>
<%@ Register TagPrefix="wfm" TagName="LicensingStatus" Src="~/_controltemplates/WorkflowMonitor/WFMLicensingStatus.ascx" %>
<%@ Register TagPrefix="dxwgv" Namespace="DevExpress.Web.ASPxGridView" Assembly="DevExpress.Web.v12.2" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Workflow template" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Workflow template" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <wfm:LicensingStatus ID="statusLicensingControl" runat="server" />
    <wssuc:ToolBar ID="actionBar" runat="server" />
    <asp:Panel ID="informPanel" runat="server" Visible="false">
        <p><asp:Label ID="Label1" runat="server" Text="Template" Font-Bold="true" /></p>
        <table>
            <tr><td><asp:Label ID="Label2" runat="server" Text="Author:" /></td><td><asp:Label ID="authorField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label3" runat="server" Text="Created:" /></td><td><asp:Label ID="createdField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label4" runat="server" Text="Modified by:" /></td><td><asp:Label ID="modifiedByField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label5" runat="server" Text="Modified:" /></td><td><asp:Label ID="modifiedField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label6" runat="server" Text="Description:" /></td><td><asp:Label ID="descField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label7" runat="server" Text="Web application:" /></td><td><asp:Label ID="WAField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label8" runat="server" Text="Site collection:" /></td><td><asp:Label ID="SCField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label9" runat="server" Text="Site:" /></td><td><asp:Label ID="WField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label10" runat="server" Text="List:" /></td><td><asp:Label ID="LField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label11" runat="server" Text="Published:" /></td><td><asp:Label ID="isPublishField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label12" runat="server" Text="Template type:" /></td><td><asp:Label ID="wfTypeField" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label14" runat="server" Text="Activity details:" /></td>
                <td><asp:Label ID="activityDetalsField" runat="server" />
                    <asp:LinkButton ID="activityDetalsButton" runat="server" Text="Change" />
                    <asp:Label ID="activityDetalsError" runat="server" Visible="false" /></td></tr>
        </table>
        <p><asp:Label ID="Label13" runat="server" Text="Associations" Font-Bold="true" /></p>
        <dxwgv:ASPxGridView ID="grid" runat="server" KeyFieldName="Id" AutoGenerateColumns="false">
            <Columns>
                <dxwgv:GridViewDataComboBoxColumn FieldName="Id" Caption="Association ID" Visible="false" />
                <dxwgv:GridViewDataTextColumn FieldName="Name" Caption="Association" />
                <dxwgv:GridViewDataComboBoxColumn FieldName="Type" Caption="Type" />
                <dxwgv:GridViewDataComboBoxColumn FieldName="Web" Caption="Site" />
                <dxwgv:GridViewDataComboBoxColumn FieldName="List" Caption="List" />
                <dxwgv:GridViewDataComboBoxColumn FieldName="ContentType" Caption="Content type" />
                <dxwgv:GridViewDataComboBoxColumn FieldName="Author" Caption="Author" />
                <dxwgv:GridViewDataDateColumn FieldName="Created" Caption="Created" />
                <dxwgv:GridViewDataDateColumn FieldName="Modified" Caption="Modified" />
                <dxwgv:GridViewDataTextColumn FieldName="RunningInstances" Caption="Running instances" />
                <dxwgv:GridViewDataTextColumn FieldName="LinkAssoc" Caption="Details" />
            </Columns>
        </dxwgv:ASPxGridView>
    </asp:Panel>
</asp:Content>
