<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor.WFMLogManager, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBar" Src="~/_controltemplates/ToolBar.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBarButton" Src="~/_controltemplates/ToolBarButton.ascx" %>
<%@ Register TagPrefix="wfm" TagName="LicensingStatus" Src="~/_controltemplates/WorkflowMonitor/WFMLicensingStatus.ascx" %>
<%@ Register TagPrefix="ajax" Namespace="AjaxControlToolkit" Assembly="AjaxControlToolkit" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Workflow Monitor log management</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Workflow Monitor log management</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <wfm:LicensingStatus ID="statusLicensingControl" runat="server" />
    <asp:UpdatePanel ID="UpWellcome" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <asp:Button ID="ButtonStart" runat="server" Style="display: none" />
            <asp:Panel ID="Panel1" runat="server">
                <asp:Panel ID="Panel3" runat="server">
                    <asp:Label ID="Label1" runat="server" Text="Welcome to HarePoint Workflow Monitor." /><br />
                    <asp:Label ID="Label2" runat="server" Text="Build the statistics from the workflows that have run before?" />
                    <asp:RadioButtonList ID="RadioButtonList1" runat="server">
                        <asp:ListItem Text="Build the log history now" Selected="True" />
                        <asp:ListItem Text="Later" />
                    </asp:RadioButtonList>
                    <asp:Panel ID="oldLogPanel" runat="server"><asp:CheckBox ID="oldLogCheck" runat="server" /></asp:Panel>
                    <asp:RadioButtonList ID="RadioButtonList2" runat="server">
                        <asp:ListItem Text="Start the statistics jobs" Selected="True" />
                        <asp:ListItem Text="Later" />
                    </asp:RadioButtonList>
                    <asp:Button ID="OkB" runat="server" Text="OK" OnClick="OkB_Click" />
                </asp:Panel>
            </asp:Panel>
            <ajax:ModalPopupExtender ID="ModalPopupExtender" runat="server" TargetControlID="ButtonStart" PopupControlID="Panel1" />
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:Timer ID="Timer1" runat="server" Interval="3000" Enabled="false" OnTick="Timer1_Tick" />
    <wssuc:ToolBar ID="actionBar" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel5" runat="server" UpdateMode="Conditional">
        <ContentTemplate><wssuc:ToolBarButton ID="b" runat="server" Text="Refresh" OnClick="b_Click" /></ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdatePanel ID="UpdatePanel4" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <wssuc:ToolBarButton ID="Button1" runat="server" Text="Build the log history from the workflows that have run" OnClick="Button1_Click" />
            <asp:CheckBox ID="rewrite" runat="server" Text="writing the logs anew" Checked="true" />
            <wssuc:ToolBarButton ID="CancelButton" runat="server" Text="Cancel" OnClick="CancelButton_Click" />
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdatePanel ID="UpdatePanel1" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <wssuc:ToolBarButton ID="StartJobButton" runat="server" Text="Start the statistics jobs" OnClick="StartJob_Click" />
            <asp:CheckBox ID="CheckBox1" runat="server" Visible="false" />
            <wssuc:ToolBarButton ID="StopJobButton" runat="server" Text="Stop the statistics jobs" OnClick="StopJob_Click" />
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdatePanel ID="UpdatePanel2" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <asp:Table ID="InformTable" runat="server">
                <asp:TableRow ID="TableRow1" runat="server">
                    <asp:TableCell ID="TableCell1" runat="server" Text="Log" />
                    <asp:TableCell ID="TableCell2" runat="server" Text="Items" />
                    <asp:TableCell ID="TableCell3" runat="server" Text="Limit" />
                    <asp:TableCell ID="TableCell4" runat="server" Text="First" />
                    <asp:TableCell ID="TableCell8" runat="server" Text="Last" />
                    <asp:TableCell ID="TableCell5" runat="server" Text="Modified" />
                    <asp:TableCell ID="TableCell6" runat="server" Text="Schedule" />
                    <asp:TableCell ID="TableCell7" runat="server" Text="State" />
                </asp:TableRow>
            </asp:Table>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdatePanel ID="UpdatePanel20" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <asp:Label ID="TimeLabel" runat="server" />
            <asp:HiddenField ID="myInput" runat="server" />
            <asp:HiddenField ID="flagValue" runat="server" />
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdatePanel ID="UpdatePanel10" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <asp:Label ID="labelLog" runat="server" Text="Last run:" /><br />
            <asp:TextBox ID="ClStatusLog" runat="server" TextMode="MultiLine" Rows="10" Columns="80" ReadOnly="true" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
