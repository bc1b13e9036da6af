<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor.WFMInformAssoc, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBar" Src="~/_controltemplates/ToolBar.ascx" %>
<%@ Register TagPrefix="wfm" TagName="LicensingStatus" Src="~/_controltemplates/WorkflowMonitor/WFMLicensingStatus.ascx" %>
<%@ Register TagPrefix="dxwgv" Namespace="DevExpress.Web.ASPxGridView" Assembly="DevExpress.Web.v12.2" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Workflow association" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Workflow association" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <wfm:LicensingStatus ID="statusLicensingControl" runat="server" />
    <wssuc:ToolBar ID="actionBar" runat="server" />
    <p><asp:Label ID="Label1" runat="server" Text="Association" Font-Bold="true" /></p>
    <table>
        <tr><td><asp:Label ID="Label2" runat="server" Text="Author:" /></td><td><asp:Label ID="authorField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label3" runat="server" Text="Created:" /></td><td><asp:Label ID="createdField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label4" runat="server" Text="Modified:" /></td><td><asp:Label ID="modifiedField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label5" runat="server" Text="Content type:" /></td><td><asp:Label ID="contentTypeField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label6" runat="server" Text="Association type:" /></td><td><asp:Label ID="wfTypeField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label7" runat="server" Text="Web application:" /></td><td><asp:Label ID="WAField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label8" runat="server" Text="Site collection:" /></td><td><asp:Label ID="SCField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label9" runat="server" Text="Site:" /></td><td><asp:Label ID="WField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label10" runat="server" Text="List:" /></td><td><asp:Label ID="LField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label11" runat="server" Text="Description:" /></td><td><asp:Label ID="DescField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label12" runat="server" Text="Running instances:" /></td><td><asp:Label ID="runInstField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label17" runat="server" Text="Template:" /></td><td><asp:Label ID="linkTemplate" runat="server" /></td></tr>
    </table>
    <asp:UpdatePanel ID="UpdatePanel1" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <table>
                <tr><td><asp:Label ID="Label13" runat="server" Text="Auto cleanup days:" /></td>
                    <td><asp:Label ID="AutoCleanupValue" runat="server" />
                        <asp:TextBox ID="autoCleanupDays" runat="server" Columns="5" Visible="false" />
                        <asp:LinkButton ID="autoCleanupButton" runat="server" Text="Change" Visible="false" OnClick="AutoCleanupButton_Click" />
                        <asp:RangeValidator ID="RangeValidACD" runat="server" ControlToValidate="autoCleanupDays" Type="Integer" MinimumValue="0" MaximumValue="9999" Text="A number of days from 0 to 9999" />
                        <asp:RequiredFieldValidator ID="RequiredFieldValidatorACD" runat="server" ControlToValidate="autoCleanupDays" Text="Required" /></td></tr>
                <tr><td><asp:Label ID="startCreateLabel" runat="server" Text="Start when an item is created:" Visible="false" /></td>
                    <td><asp:Label ID="StartCreateValue" runat="server" />
                        <asp:LinkButton ID="startCreateButton" runat="server" Text="Change" Visible="false" OnClick="StartCreateButton_Click" />
                        <asp:Label ID="startCreateError" runat="server" Text="The setting could not be changed." Visible="false" /></td></tr>
                <tr><td><asp:Label ID="startChangeLabel" runat="server" Text="Start when an item is changed:" Visible="false" /></td>
                    <td><asp:Label ID="StartChangeValue" runat="server" />
                        <asp:LinkButton ID="startChangeButton" runat="server" Text="Change" Visible="false" OnClick="StartChangeButton_Click" />
                        <asp:Label ID="startChangeError" runat="server" Text="The setting could not be changed." Visible="false" /></td></tr>
                <tr><td><asp:Label ID="actionsLabel" runat="server" Text="Actions:" /></td><td><asp:Label ID="actionsField" runat="server" /></td></tr>
            </table>
        </ContentTemplate>
    </asp:UpdatePanel>
    <p><asp:Label ID="Label15" runat="server" Text="Instances" Font-Bold="true" /></p>
    <asp:UpdatePanel ID="updatePanelGrid" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <dxwgv:ASPxGridView ID="instGrid" runat="server" KeyFieldName="Id" AutoGenerateColumns="false">
                <Columns>
                    <dxwgv:GridViewDataTextColumn FieldName="Id" Caption="Instance" Visible="false" />
                    <dxwgv:GridViewDataTextColumn FieldName="Name" Caption="Workflow" />
                    <dxwgv:GridViewDataTextColumn FieldName="ItemName" Caption="Item" />
                    <dxwgv:GridViewDataTextColumn FieldName="Item" Caption="Item address" />
                    <dxwgv:GridViewDataDateColumn FieldName="Started" Caption="Started" />
                    <dxwgv:GridViewDataDateColumn FieldName="Ended" Caption="Ended" />
                    <dxwgv:GridViewDataTextColumn FieldName="Status" Caption="Status" />
                    <dxwgv:GridViewDataTextColumn FieldName="State" Caption="State" />
                </Columns>
            </dxwgv:ASPxGridView>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
