<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.WorkflowMonitor.Admin.HarePoint.WFMChart, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBar" Src="~/_controltemplates/ToolBar.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBarButton" Src="~/_controltemplates/ToolBarButton.ascx" %>
<%@ Register TagPrefix="wfm" TagName="LicensingStatus" Src="~/_controltemplates/WorkflowMonitor/WFMLicensingStatus.ascx" %>
<%@ Register TagPrefix="ajax" Namespace="AjaxControlToolkit" Assembly="AjaxControlToolkit" %>
<%@ Register TagPrefix="dxchart" Namespace="DevExpress.XtraCharts.Web" Assembly="DevExpress.XtraCharts.v12.2" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Workflow Monitor statistics" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Workflow Monitor statistics" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <wfm:LicensingStatus ID="statusLicensingControl" runat="server" />
    <asp:UpdatePanel ID="UpdateStatus" runat="server" UpdateMode="Conditional">
        <ContentTemplate><SharePoint:SPPageStatusSetter ID="MessageControl" runat="server" /></ContentTemplate>
    </asp:UpdatePanel>
    <wssuc:ToolBar ID="actionBar" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel5" runat="server" UpdateMode="Conditional">
        <ContentTemplate><wssuc:ToolBarButton ID="bRefresh" runat="server" Text="Refresh" OnClick="bRefresh_Click" /></ContentTemplate>
    </asp:UpdatePanel>
    <asp:Table ID="Table5" runat="server">
        <asp:TableRow ID="TableRow2" runat="server">
            <asp:TableCell ID="TableCell14" runat="server"><asp:Label ID="displaydata" runat="server" Text="Show:" /></asp:TableCell>
            <asp:TableCell ID="TableCell4" runat="server"><asp:DropDownList ID="ddlWebApp" runat="server" />
                <ajax:CascadingDropDown ID="CascadingDropDown1" runat="server" TargetControlID="ddlWebApp" Category="WebApp" PromptText="All web applications" ServicePath="/_layouts/15/HarePoint/CascadingDropDownService.asmx" ServiceMethod="GetWebApp" /></asp:TableCell>
            <asp:TableCell ID="TableCell5" runat="server"><asp:DropDownList ID="ddlSiteCol" runat="server" />
                <ajax:CascadingDropDown ID="CascadingDropDown2" runat="server" TargetControlID="ddlSiteCol" ParentControlID="ddlWebApp" Category="SiteCol" PromptText="All site collections" ServicePath="/_layouts/15/HarePoint/CascadingDropDownService.asmx" ServiceMethod="GetSiteCol" /></asp:TableCell>
            <asp:TableCell ID="TableCell6" runat="server"><asp:DropDownList ID="ddlWeb" runat="server" />
                <ajax:CascadingDropDown ID="CascadingDropDown3" runat="server" TargetControlID="ddlWeb" ParentControlID="ddlSiteCol" Category="Web" PromptText="All webs" ServicePath="/_layouts/15/HarePoint/CascadingDropDownService.asmx" ServiceMethod="GetAllWeb" /></asp:TableCell>
            <asp:TableCell ID="TableCell10" runat="server"><asp:DropDownList ID="ddlWFL" runat="server" />
                <ajax:CascadingDropDown ID="CascadingDropDown6" runat="server" TargetControlID="ddlWFL" ParentControlID="ddlWeb" Category="WFL" PromptText="All workflows" ServicePath="/_layouts/15/HarePoint/CascadingDropDownService.asmx" ServiceMethod="GetWFL" /></asp:TableCell>
            <asp:TableCell ID="TableCell11" runat="server"><asp:DropDownList ID="ddlList" runat="server" />
                <ajax:CascadingDropDown ID="CascadingDropDown4" runat="server" TargetControlID="ddlList" ParentControlID="ddlWFL" Category="WFLPost" PromptText="All lists" ServicePath="/_layouts/15/HarePoint/CascadingDropDownService.asmx" ServiceMethod="GetWFLPost" /></asp:TableCell>
            <asp:TableCell ID="TableCell12" runat="server"><asp:DropDownList ID="ddlAssoc" runat="server" />
                <ajax:CascadingDropDown ID="CascadingDropDown5" runat="server" TargetControlID="ddlAssoc" ParentControlID="ddlList" Category="Assoc" PromptText="All associations" ServicePath="/_layouts/15/HarePoint/CascadingDropDownService.asmx" ServiceMethod="GetAssoc" /></asp:TableCell>
            <asp:TableCell ID="TableCell111" runat="server"><asp:Image ID="Image1" runat="server" ImageUrl="/_layouts/images/WorkflowMonitor/Charts.png" /></asp:TableCell>
            <asp:TableCell ID="TableCell1" runat="server">
                <asp:UpdatePanel ID="UpdatePanel13" runat="server" UpdateMode="Conditional">
                    <ContentTemplate><wssuc:ToolBarButton ID="WFSettingsButton" runat="server" Text="Settings" OnClick="SettingsButton_Click" /></ContentTemplate>
                </asp:UpdatePanel>
            </asp:TableCell>
        </asp:TableRow>
    </asp:Table>
    <asp:Table ID="Table2" runat="server">
        <asp:TableRow runat="server">
            <asp:TableCell runat="server"><asp:Label ID="Label3" runat="server" Text="Period:" /> <asp:DropDownList ID="ddlPeriodView" runat="server" /></asp:TableCell>
            <asp:TableCell runat="server"><asp:Label ID="LabelFrom" runat="server" Text="From" /> <asp:CheckBox ID="checkAfter" runat="server" /> <SharePoint:DateTimeControl ID="after" runat="server" /></asp:TableCell>
            <asp:TableCell runat="server"><asp:Label ID="LabelTo" runat="server" Text="To" /> <asp:CheckBox ID="checkBefore" runat="server" /> <SharePoint:DateTimeControl ID="before" runat="server" /></asp:TableCell>
        </asp:TableRow>
    </asp:Table>
    <asp:Table ID="Table4" runat="server">
        <asp:TableRow runat="server">
            <asp:TableCell runat="server"><asp:Label ID="Label2" runat="server" Text="Series:" />
                <asp:CheckBox ID="totalCheck" runat="server" Text="Total" Checked="true" />
                <asp:CheckBox ID="complCheck" runat="server" Text="Succeeded" Checked="true" />
                <asp:CheckBox ID="errorCheck" runat="server" Text="Error" Checked="true" />
                <asp:CheckBox ID="cancCheck" runat="server" Text="Canceled" Checked="true" />
                <asp:CheckBox ID="logCheck" runat="server" Text="Logarithmic scale" />
                <asp:Image ID="Image4" runat="server" ImageUrl="/_layouts/images/WorkflowMonitor/Charts.png" /></asp:TableCell>
        </asp:TableRow>
    </asp:Table>
    <asp:UpdatePanel ID="UpdatePanel1" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <dxchart:WebChartControl ID="Chart1" runat="server" />
            <asp:HiddenField ID="localErrorString" runat="server" />
            <asp:Button ID="activateRefresh" runat="server" Style="display: none" OnClick="activateRefresh_Click" />
            <asp:Button ID="activateReboot" runat="server" Style="display: none" OnClick="activateReboot_Click" />
            <asp:HiddenField ID="chartWidth" runat="server" Value="800" />
            <asp:HiddenField ID="chartHeight" runat="server" Value="500" />
            <asp:HiddenField ID="flagLoading" runat="server" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
