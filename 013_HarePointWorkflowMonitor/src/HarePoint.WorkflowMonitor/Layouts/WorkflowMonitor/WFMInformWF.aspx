<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor.WFMInformWF, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBar" Src="~/_controltemplates/ToolBar.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBarButton" Src="~/_controltemplates/ToolBarButton.ascx" %>
<%@ Register TagPrefix="wfm" TagName="LicensingStatus" Src="~/_controltemplates/WorkflowMonitor/WFMLicensingStatus.ascx" %>
<%@ Register TagPrefix="dxwgv" Namespace="DevExpress.Web.ASPxGridView" Assembly="DevExpress.Web.v12.2" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Workflow instance" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Workflow instance" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <wfm:LicensingStatus ID="statusLicensingControl" runat="server" />
    <wssuc:ToolBar ID="actionBar" runat="server" />
    <h3><asp:Label ID="Label1" runat="server" Text="Workflow instance" /></h3>
    <table>
        <tr><td><asp:Label ID="Label2" runat="server" Text="Started by:" /></td><td><asp:Label ID="execUserField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label3" runat="server" Text="Item:" /></td><td><asp:Label ID="ItemField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label4" runat="server" Text="Started:" /></td><td><asp:Label ID="execTimeField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label5" runat="server" Text="Status:" /></td><td><asp:Label ID="statusField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label6" runat="server" Text="State:" /></td><td><asp:Label ID="StateField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label7" runat="server" Text="Web application:" /></td><td><asp:Label ID="WAField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label8" runat="server" Text="Site collection:" /></td><td><asp:Label ID="SCField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label9" runat="server" Text="Web:" /></td><td><asp:Label ID="WField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label10" runat="server" Text="List:" /></td><td><asp:Label ID="LField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label11" runat="server" Text="Description:" /></td><td><asp:Label ID="DescField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label12" runat="server" Text="Duration:" /></td><td><asp:Label ID="durationField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label13" runat="server" Text="Association:" /></td><td><asp:Label ID="AssociationField" runat="server" /></td></tr>
        <tr><td><asp:Label ID="LastActionsLabel" runat="server" Text="Executed actions:" /></td><td><asp:Label ID="LastActionsField" runat="server" /></td></tr>
    </table>
    <asp:Panel ID="CancelPanel" runat="server" Visible="false">
        <asp:Image ID="Image1" runat="server" ImageUrl="/_layouts/images/WorkflowMonitor/Activity.png" />
        <asp:LinkButton ID="CancelButton" runat="server" Text="Cancel this workflow" OnClick="CancelWF_Click" />
    </asp:Panel>
    <asp:Panel ID="panelVisualization" runat="server" />
    <h3><asp:Label ID="Label14" runat="server" Text="Tasks" /></h3>
    <dxwgv:ASPxGridView ID="dxGridTask" runat="server" AutoGenerateColumns="false">
        <Columns>
            <dxwgv:GridViewDataTextColumn FieldName="AssignedTo" Caption="Assigned To" />
            <dxwgv:GridViewDataTextColumn FieldName="Title" Caption="Title" />
            <dxwgv:GridViewDataTextColumn FieldName="DueDate" Caption="Due Date" />
            <dxwgv:GridViewDataTextColumn FieldName="Status" Caption="Status" />
            <dxwgv:GridViewDataTextColumn FieldName="WorkflowOutcome" Caption="Outcome" />
        </Columns>
    </dxwgv:ASPxGridView>
    <h3><asp:Label ID="Label15" runat="server" Text="Workflow History" /></h3>
    <dxwgv:ASPxGridView ID="dxGridHistory" runat="server" AutoGenerateColumns="false">
        <Columns>
            <dxwgv:GridViewDataTextColumn FieldName="Occurred" Caption="Date Occurred" />
            <dxwgv:GridViewDataTextColumn FieldName="Event" Caption="Event Type" />
            <dxwgv:GridViewDataTextColumn FieldName="User" Caption="User ID" />
            <dxwgv:GridViewDataTextColumn FieldName="Description" Caption="Description" />
            <dxwgv:GridViewDataTextColumn FieldName="Outcome" Caption="Outcome" />
        </Columns>
    </dxwgv:ASPxGridView>
</asp:Content>
