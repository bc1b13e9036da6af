<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor.WFMWorkflows, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBar" Src="~/_controltemplates/ToolBar.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBarButton" Src="~/_controltemplates/ToolBarButton.ascx" %>
<%@ Register TagPrefix="wfm" TagName="LicensingStatus" Src="~/_controltemplates/WorkflowMonitor/WFMLicensingStatus.ascx" %>
<%@ Register TagPrefix="ajax" Namespace="AjaxControlToolkit" Assembly="AjaxControlToolkit" %>
<%@ Register TagPrefix="dxwgv" Namespace="DevExpress.Web.ASPxGridView" Assembly="DevExpress.Web.v12.2" %>
<%@ Register TagPrefix="dxm" Namespace="DevExpress.Web.ASPxMenu" Assembly="DevExpress.Web.v12.2" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Workflow Monitor templates" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Workflow Monitor templates" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <wfm:LicensingStatus ID="statusLicensingControl" runat="server" />
    <SharePoint:SPPageStatusSetter ID="limitExceed" runat="server" />
    <asp:Button ID="ButtonStart" runat="server" Style="display: none" />
    <asp:Panel ID="Panel1" runat="server">
        <asp:Panel ID="Panel3" runat="server"><asp:Label ID="Label1" runat="server" Text="Grouping" /></asp:Panel>
        <asp:Label ID="Label2" runat="server" Text="Group the templates by:" />
        <asp:UpdatePanel ID="UpTable" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:Table ID="tableGroup" runat="server">
                    <asp:TableRow runat="server">
                        <asp:TableCell runat="server">Level 1</asp:TableCell>
                        <asp:TableCell runat="server"><asp:DropDownList ID="ddlLevel1" runat="server" /></asp:TableCell>
                    </asp:TableRow>
                    <asp:TableRow runat="server">
                        <asp:TableCell runat="server">Level 2</asp:TableCell>
                        <asp:TableCell runat="server"><asp:DropDownList ID="ddlLevel2" runat="server" /></asp:TableCell>
                    </asp:TableRow>
                    <asp:TableRow runat="server">
                        <asp:TableCell runat="server">Level 3</asp:TableCell>
                        <asp:TableCell runat="server"><asp:DropDownList ID="ddlLevel3" runat="server" /></asp:TableCell>
                    </asp:TableRow>
                </asp:Table>
            </ContentTemplate>
        </asp:UpdatePanel>
        <asp:Button ID="OkB" runat="server" Text="OK" OnClick="OkB_Click" />
        <asp:Button ID="CancelB" runat="server" Text="Ungroup" OnClick="CancelB_Click" />
    </asp:Panel>
    <ajax:ModalPopupExtender ID="ModalPopupExtender" runat="server" TargetControlID="ButtonStart" PopupControlID="Panel1" />
    <wssuc:ToolBar ID="actionBar" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel5" runat="server" UpdateMode="Conditional">
        <ContentTemplate><wssuc:ToolBarButton ID="buttonRefresh" runat="server" Text="Refresh" OnClick="buttonRefresh_Click" /></ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdatePanel ID="UpdatePanel6" runat="server" UpdateMode="Conditional">
        <ContentTemplate><wssuc:ToolBarButton ID="groupButton" runat="server" Text="Group" OnClick="groupButton_Click" /></ContentTemplate>
    </asp:UpdatePanel>
    <asp:Table ID="Table1" runat="server">
        <asp:TableRow ID="TableRow1" runat="server">
            <asp:TableCell ID="TableCell10" runat="server"><asp:Label ID="fetchTypes" runat="server" Text="Templates:" /></asp:TableCell>
            <asp:TableCell ID="TableCell9" runat="server"><asp:DropDownList ID="filterWFTTypes" runat="server" OnInit="filterWFTTypes_Init" /></asp:TableCell>
            <asp:TableCell ID="TableCell4" runat="server"><asp:Label ID="fetch" runat="server" Text="Show:" /></asp:TableCell>
            <asp:TableCell ID="TableCell1" runat="server"><asp:DropDownList ID="ddlWebApp" runat="server" />
                <ajax:CascadingDropDown ID="CascadingDropDown1" runat="server" TargetControlID="ddlWebApp" Category="WebApp" PromptText="All web applications" ServicePath="/_layouts/15/HarePoint/CascadingDropDownService.asmx" ServiceMethod="GetAllWebApp" /></asp:TableCell>
            <asp:TableCell ID="TableCell2" runat="server"><asp:DropDownList ID="ddlSiteCol" runat="server" />
                <ajax:CascadingDropDown ID="CascadingDropDown2" runat="server" TargetControlID="ddlSiteCol" ParentControlID="ddlWebApp" Category="SiteCol" PromptText="All site collections" ServicePath="/_layouts/15/HarePoint/CascadingDropDownService.asmx" ServiceMethod="GetAllSiteCol" /></asp:TableCell>
            <asp:TableCell ID="TableCell3" runat="server"><asp:DropDownList ID="ddlWeb" runat="server" />
                <ajax:CascadingDropDown ID="CascadingDropDown3" runat="server" TargetControlID="ddlWeb" ParentControlID="ddlSiteCol" Category="Web" PromptText="All webs" ServicePath="/_layouts/15/HarePoint/CascadingDropDownService.asmx" ServiceMethod="GetAllWeb" /></asp:TableCell>
            <asp:TableCell ID="TableCell8" runat="server">
                <asp:UpdatePanel ID="UpdatePanel7" runat="server" UpdateMode="Conditional">
                    <ContentTemplate><wssuc:ToolBarButton ID="ToolBarButton1" runat="server" Text="Show" OnClick="buttonRefresh_Click" /></ContentTemplate>
                </asp:UpdatePanel>
            </asp:TableCell>
            <asp:TableCell ID="TableCell5" runat="server"><asp:Image ID="Image1" runat="server" ImageUrl="/_layouts/images/WorkflowMonitor/icon_associations.png" /></asp:TableCell>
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
            <dxwgv:ASPxGridView ID="grid" runat="server" KeyFieldName="UniqId" AutoGenerateColumns="false">
                <Columns>
                    <dxwgv:GridViewDataComboBoxColumn FieldName="Id" Caption="Template ID" Visible="false" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="Name" Caption="Template" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="Type" Caption="Type" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="WebApp" Caption="Web application" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="SiteCol" Caption="Site collection" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="Web" Caption="Site" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="List" Caption="List" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="Author" Caption="Author" />
                    <dxwgv:GridViewDataDateColumn FieldName="Created" Caption="Created" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="ModifiedUser" Caption="Modified by" />
                    <dxwgv:GridViewDataDateColumn FieldName="Modified" Caption="Modified" />
                    <dxwgv:GridViewDataComboBoxColumn FieldName="IsPublish" Caption="Published" />
                    <dxwgv:GridViewDataTextColumn FieldName="AssociationCount" Caption="Associations" />
                </Columns>
            </dxwgv:ASPxGridView>
            <dxm:ASPxPopupMenu ID="menu" runat="server" ClientInstanceName="menu" />
            <asp:HiddenField ID="sborId" runat="server" />
            <asp:HiddenField ID="sborFlag" runat="server" />
            <asp:HiddenField ID="sborActiveFlag" runat="server" />
            <asp:Button ID="UpdateButton" runat="server" Style="display: none" OnClick="UpdateButton_Click" />
            <asp:Button ID="HiddenRefreshButton" runat="server" Style="display: none" OnClick="b_Click" />
            <asp:Button ID="HiddenHardRefreshButton" runat="server" Style="display: none" OnClick="hhrb_Click" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
