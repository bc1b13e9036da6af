<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor.WFMQueryWF, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBar" Src="~/_controltemplates/ToolBar.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBarButton" Src="~/_controltemplates/ToolBarButton.ascx" %>
<%@ Register TagPrefix="wfm" TagName="LicensingStatus" Src="~/_controltemplates/WorkflowMonitor/WFMLicensingStatus.ascx" %>
<%@ Register TagPrefix="ajax" Namespace="AjaxControlToolkit" Assembly="AjaxControlToolkit" %>
<%@ Register TagPrefix="dxwgv" Namespace="DevExpress.Web.ASPxGridView" Assembly="DevExpress.Web.v12.2" %>
<%@ Register TagPrefix="dxm" Namespace="DevExpress.Web.ASPxMenu" Assembly="DevExpress.Web.v12.2" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Workflow Monitor search" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Workflow Monitor search" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <wfm:LicensingStatus ID="statusLicensingControl" runat="server" />
    <SharePoint:SPPageStatusSetter ID="limitExceed" runat="server" />
    <asp:Button ID="ButtonStart" runat="server" Style="display: none" />
    <asp:Panel ID="Panel1" runat="server">
        <asp:Panel ID="Panel3" runat="server"><asp:Label ID="Label1" runat="server" Text="Grouping" /></asp:Panel>
        <asp:Label ID="Label2" runat="server" Text="Group the workflows by:" />
        <asp:UpdatePanel ID="UpTable" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:Table ID="tableGroup" runat="server">
                    <asp:TableRow runat="server">
                        <asp:TableCell runat="server"><asp:Label ID="Label3" runat="server" Text="Level 1" /></asp:TableCell>
                        <asp:TableCell runat="server"><asp:DropDownList ID="ddlLevel1" runat="server" /></asp:TableCell>
                    </asp:TableRow>
                    <asp:TableRow runat="server">
                        <asp:TableCell runat="server"><asp:Label ID="Label4" runat="server" Text="Level 2" /></asp:TableCell>
                        <asp:TableCell runat="server"><asp:DropDownList ID="ddlLevel2" runat="server" /></asp:TableCell>
                    </asp:TableRow>
                    <asp:TableRow runat="server">
                        <asp:TableCell runat="server"><asp:Label ID="Label5" runat="server" Text="Level 3" /></asp:TableCell>
                        <asp:TableCell runat="server"><asp:DropDownList ID="ddlLevel3" runat="server" /></asp:TableCell>
                    </asp:TableRow>
                </asp:Table>
            </ContentTemplate>
        </asp:UpdatePanel>
        <asp:Button ID="OkB" runat="server" Text="OK" OnClick="OkB_Click" />
        <asp:Button ID="CancelB" runat="server" Text="Ungroup" OnClick="CancelB_Click" />
    </asp:Panel>
    <ajax:ModalPopupExtender ID="ModalPopupExtender" runat="server" TargetControlID="ButtonStart" PopupControlID="Panel1" />
    <asp:Button ID="ShowFind" runat="server" Style="display: none" />
    <asp:Panel ID="FindWindow" runat="server">
        <asp:Panel ID="FindTitle" runat="server">Find workflows</asp:Panel>
        <asp:Table ID="table2" runat="server">
            <asp:TableRow runat="server">
                <asp:TableCell runat="server"><asp:Label ID="Label6" runat="server" Text="Name" /></asp:TableCell>
                <asp:TableCell runat="server" ColumnSpan="2"><asp:TextBox ID="name" runat="server" /></asp:TableCell>
            </asp:TableRow>
            <asp:TableRow runat="server">
                <asp:TableCell runat="server"><asp:Label ID="Label7" runat="server" Text="Created" /></asp:TableCell>
                <asp:TableCell runat="server"><asp:Label ID="Label8" runat="server" Text="from" /> <asp:CheckBox ID="createdFromCheck" runat="server" /> <SharePoint:DateTimeControl ID="createdFromDate" runat="server" /></asp:TableCell>
                <asp:TableCell runat="server"><asp:Label ID="Label9" runat="server" Text="to" /> <asp:CheckBox ID="createdToCheck" runat="server" /> <SharePoint:DateTimeControl ID="createdToDate" runat="server" /></asp:TableCell>
            </asp:TableRow>
            <asp:TableRow runat="server">
                <asp:TableCell runat="server"><asp:Label ID="Label10" runat="server" Text="Started" /></asp:TableCell>
                <asp:TableCell runat="server"><asp:Label ID="Label11" runat="server" Text="from" /> <asp:CheckBox ID="execFromCheck" runat="server" /> <SharePoint:DateTimeControl ID="execFromDate" runat="server" /></asp:TableCell>
                <asp:TableCell runat="server"><asp:Label ID="Label12" runat="server" Text="to" /> <asp:CheckBox ID="execToCheck" runat="server" /> <SharePoint:DateTimeControl ID="execToDate" runat="server" /></asp:TableCell>
            </asp:TableRow>
            <asp:TableRow runat="server">
                <asp:TableCell runat="server"><asp:Label ID="Label13" runat="server" Text="Last activity" /></asp:TableCell>
                <asp:TableCell runat="server"><asp:Label ID="Label14" runat="server" Text="from" /> <asp:CheckBox ID="activityFromCheck" runat="server" /> <SharePoint:DateTimeControl ID="activityFromDate" runat="server" /></asp:TableCell>
                <asp:TableCell runat="server"><asp:Label ID="Label15" runat="server" Text="to" /> <asp:CheckBox ID="activityToCheck" runat="server" /> <SharePoint:DateTimeControl ID="activityToDate" runat="server" /></asp:TableCell>
            </asp:TableRow>
            <asp:TableRow runat="server">
                <asp:TableCell runat="server"><asp:Label ID="Label16" runat="server" Text="Author" /></asp:TableCell>
                <asp:TableCell runat="server" ColumnSpan="2"><asp:TextBox ID="author" runat="server" /></asp:TableCell>
            </asp:TableRow>
            <asp:TableRow runat="server">
                <asp:TableCell runat="server"><asp:Label ID="Label17" runat="server" Text="Initiator" /></asp:TableCell>
                <asp:TableCell runat="server" ColumnSpan="2"><asp:TextBox ID="initiator" runat="server" /></asp:TableCell>
            </asp:TableRow>
            <asp:TableRow runat="server">
                <asp:TableCell runat="server"><asp:Label ID="Label18" runat="server" Text="State" /></asp:TableCell>
                <asp:TableCell runat="server" ColumnSpan="2"><asp:DropDownList ID="state" runat="server" /></asp:TableCell>
            </asp:TableRow>
        </asp:Table>
        <asp:Button ID="FindOk" runat="server" Text="Find" OnClick="FindOk_Click" />
        <asp:Button ID="FindCancel" runat="server" Text="Cancel" OnClick="FindCancel_Click" />
    </asp:Panel>
    <ajax:ModalPopupExtender ID="FindPopupExtender" runat="server" TargetControlID="ShowFind" PopupControlID="FindWindow" />
    <wssuc:ToolBar ID="actionBar" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel5" runat="server" UpdateMode="Conditional">
        <ContentTemplate><wssuc:ToolBarButton ID="buttonRefresh" runat="server" Text="Refresh" OnClick="buttonRefresh_Click" /></ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdatePanel ID="UpdatePanel6" runat="server" UpdateMode="Conditional">
        <ContentTemplate><wssuc:ToolBarButton ID="groupButton" runat="server" Text="Group" OnClick="groupButton_Click" /></ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdatePanel ID="UpdatePanel4" runat="server" UpdateMode="Conditional">
        <ContentTemplate><wssuc:ToolBarButton ID="CancelWFButton" runat="server" Text="Cancel the selected workflows" OnClick="CancelWFButton_Click" /></ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdatePanel ID="UpdatePanel9" runat="server" UpdateMode="Conditional">
        <ContentTemplate><wssuc:ToolBarButton ID="findButton" runat="server" Text="Find" OnClick="findButton_Click" /></ContentTemplate>
    </asp:UpdatePanel>
    <asp:Table ID="Table1" runat="server">
        <asp:TableRow runat="server">
            <asp:TableCell runat="server">
                <asp:UpdatePanel ID="findUpdatePanel" runat="server" UpdateMode="Conditional">
                    <ContentTemplate><asp:Label ID="findQuery" runat="server" /></ContentTemplate>
                </asp:UpdatePanel>
            </asp:TableCell>
            <asp:TableCell ID="TableCell5" runat="server"><asp:Image ID="Image1" runat="server" ImageUrl="/_layouts/images/WorkflowMonitor/Activity.png" /></asp:TableCell>
            <asp:TableCell ID="TableCell7" runat="server">
                <asp:UpdatePanel ID="UpdatePanel3" runat="server" UpdateMode="Conditional">
                    <ContentTemplate><wssuc:ToolBarButton ID="WFFilterButton" runat="server" Text="Filter" OnClick="FilterButton_Click" /></ContentTemplate>
                </asp:UpdatePanel>
            </asp:TableCell>
            <asp:TableCell ID="TableCell6" runat="server">
                <asp:UpdatePanel ID="UpdatePanel2" runat="server" UpdateMode="Conditional">
                    <ContentTemplate><wssuc:ToolBarButton ID="CustomizationButton" runat="server" Text="Columns" OnClick="CustomizationButton_Click" /></ContentTemplate>
                </asp:UpdatePanel>
            </asp:TableCell>
        </asp:TableRow>
    </asp:Table>
    <asp:LinkButton ID="stopButton" runat="server" Text="Stop" />
    <asp:UpdatePanel ID="UpdatePanel1" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <dxwgv:ASPxGridView ID="grid" runat="server" KeyFieldName="Id" AutoGenerateColumns="false" OnCustomCallback="grid_CustomCallback">
                <ClientSideEvents ContextMenu="function(s, e) { if (e.objectType == 'row') { document.getElementById('ctl00_PlaceHolderMain_selectedGridIndex').value = e.index; menu.ShowAtPos(e.htmlEvent.pageX, e.htmlEvent.pageY); } }" />
                <Columns>
                    <dxwgv:GridViewCommandColumn ShowSelectCheckbox="true" ShowInCustomizationForm="false">
                        <HeaderTemplate><asp:CheckBox ID="selectCheck" runat="server" AutoPostBack="true" OnCheckedChanged="selectCheck_CheckedChanged" /></HeaderTemplate>
                    </dxwgv:GridViewCommandColumn>
                    <dxwgv:GridViewDataComboBoxColumn FieldName="Id" Caption="Instance" Visible="false"><PropertiesComboBox ValueField="Id" TextField="Id" /></dxwgv:GridViewDataComboBoxColumn>
                    <dxwgv:GridViewDataComboBoxColumn FieldName="Name" Caption="Workflow"><PropertiesComboBox ValueField="NameId" TextField="Name" /></dxwgv:GridViewDataComboBoxColumn>
                    <dxwgv:GridViewDataComboBoxColumn FieldName="WebApp" Caption="Web application"><PropertiesComboBox ValueField="WebAppId" TextField="WebApp" /></dxwgv:GridViewDataComboBoxColumn>
                    <dxwgv:GridViewDataComboBoxColumn FieldName="SiteCol" Caption="Site collection"><PropertiesComboBox ValueField="SiteColId" TextField="SiteCol" /></dxwgv:GridViewDataComboBoxColumn>
                    <dxwgv:GridViewDataComboBoxColumn FieldName="Web" Caption="Site"><PropertiesComboBox ValueField="WebId" TextField="Web" /></dxwgv:GridViewDataComboBoxColumn>
                    <dxwgv:GridViewDataComboBoxColumn FieldName="List" Caption="List"><PropertiesComboBox ValueField="ListId" TextField="List" /></dxwgv:GridViewDataComboBoxColumn>
                    <dxwgv:GridViewDataDateColumn FieldName="Created" Caption="Association created" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="ExecUser" Caption="Initiator"><PropertiesComboBox ValueField="ExecUser" TextField="ExecUser" /></dxwgv:GridViewDataComboBoxColumn>
                    <dxwgv:GridViewDataDateColumn FieldName="ExecTime" Caption="Started" />
                    <dxwgv:GridViewDataTextColumn FieldName="Duration" Caption="Duration" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="State" Caption="State"><PropertiesComboBox ValueField="State" TextField="State" /></dxwgv:GridViewDataComboBoxColumn>
                    <dxwgv:GridViewDataComboBoxColumn FieldName="Status" Caption="Status"><PropertiesComboBox ValueField="Status" TextField="Status" /></dxwgv:GridViewDataComboBoxColumn>
                </Columns>
            </dxwgv:ASPxGridView>
            <asp:HiddenField ID="selectFlag" runat="server" />
            <asp:HiddenField ID="selectedGridIndex" runat="server" />
            <asp:HiddenField ID="sborId" runat="server" />
            <asp:HiddenField ID="sborFlag" runat="server" />
            <asp:HiddenField ID="sborActiveFlag" runat="server" />
            <dxm:ASPxPopupMenu ID="menu" runat="server" ClientInstanceName="menu" OnItemClick="menu_OnItemClick">
                <Items>
                    <dxm:MenuItem Name="showInform" Text="Show information" />
                    <dxm:MenuItem Name="cancelWF" Text="Cancel workflow" />
                </Items>
            </dxm:ASPxPopupMenu>
            <asp:Button ID="UpdateButton" runat="server" Style="display: none" OnClick="UpdateButton_Click" />
            <asp:Button ID="HiddenRefreshButton" runat="server" Style="display: none" OnClick="b_Click" />
            <asp:Button ID="HiddenHardRefreshButton" runat="server" Style="display: none" OnClick="hhrb_Click" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
