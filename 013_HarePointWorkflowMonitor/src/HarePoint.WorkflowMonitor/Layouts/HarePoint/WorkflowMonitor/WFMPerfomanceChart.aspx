<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor.WFMPerfomanceChart, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBar" Src="~/_controltemplates/ToolBar.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBarButton" Src="~/_controltemplates/ToolBarButton.ascx" %>
<%@ Register TagPrefix="wfm" TagName="LicensingStatus" Src="~/_controltemplates/WorkflowMonitor/WFMLicensingStatus.ascx" %>
<%@ Register TagPrefix="dxchart" Namespace="DevExpress.XtraCharts.Web" Assembly="DevExpress.XtraCharts.v12.2" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Workflow performance counters" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Workflow performance counters" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <wfm:LicensingStatus ID="statusLicensingControl" runat="server" />
    <wssuc:ToolBar ID="actionBar" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel5" runat="server" UpdateMode="Conditional">
        <ContentTemplate><wssuc:ToolBarButton ID="bRefresh" runat="server" Text="Refresh" OnClick="bRefresh_Click" /></ContentTemplate>
    </asp:UpdatePanel>
    <asp:Table ID="Table4" runat="server">
        <asp:TableRow runat="server">
            <asp:TableCell runat="server">Update every
                <asp:UpdatePanel ID="updateTimeSpanPanel" runat="server" UpdateMode="Conditional">
                    <ContentTemplate><asp:DropDownList ID="updateTimeSpan" runat="server" AutoPostBack="true" OnInit="updateTimeSpan_Init" OnSelectedIndexChanged="updateTimeSpan_SelectedIndexChanged" /></ContentTemplate>
                </asp:UpdatePanel></asp:TableCell>
            <asp:TableCell runat="server">Show the last
                <asp:UpdatePanel ID="durationTimeSpanPanel" runat="server" UpdateMode="Conditional">
                    <ContentTemplate><asp:DropDownList ID="durationTimeSpan" runat="server" AutoPostBack="true" OnInit="durationTimeSpan_Init" OnSelectedIndexChanged="durationTimeSpan_SelectedIndexChanged" /></ContentTemplate>
                </asp:UpdatePanel></asp:TableCell>
            <asp:TableCell runat="server"><asp:Image ID="Image4" runat="server" ImageUrl="/_layouts/images/WorkflowMonitor/Charts.png" /></asp:TableCell>
        </asp:TableRow>
    </asp:Table>
    <asp:Timer ID="timerUpdate" runat="server" Interval="5000" Enabled="false" OnTick="timerUpdate_OnTick" />
    <asp:UpdatePanel ID="UpdatePanel1" runat="server" UpdateMode="Conditional">
        <Triggers><asp:AsyncPostBackTrigger ControlID="timerUpdate" EventName="Tick" /></Triggers>
        <ContentTemplate>
            <dxchart:WebChartControl ID="Chart1" runat="server" />
            <asp:Button ID="activateRefresh" runat="server" Style="display: none" OnClick="activateRefresh_Click" />
            <asp:Button ID="activateReboot" runat="server" Style="display: none" OnClick="activateReboot_Click" />
            <asp:HiddenField ID="chartWidth" runat="server" Value="800" />
            <asp:HiddenField ID="chartHeight" runat="server" Value="500" />
        </ContentTemplate>
    </asp:UpdatePanel>
    <p>Counters:</p>
    <asp:CheckBoxList ID="counterCheck" runat="server" AutoPostBack="true" OnSelectedIndexChanged="counterCheck_SelectedIndexChanged" />
    <p>Servers:</p>
    <asp:CheckBoxList ID="machineCheck" runat="server" AutoPostBack="true" OnSelectedIndexChanged="machineCheck_SelectedIndexChanged" />
</asp:Content>
