<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.WorkflowMonitor.Admin.HarePoint.wfmsetting, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wssuc" TagName="ToolBar" Src="~/_controltemplates/ToolBar.ascx" %>
<%@ Register TagPrefix="wfm" TagName="LicensingStatus" Src="~/_controltemplates/WorkflowMonitor/WFMLicensingStatus.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Workflow Monitor settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Workflow Monitor settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <wfm:LicensingStatus ID="statusLicensingControl" runat="server" />
    <wssuc:ToolBar ID="actionBar" runat="server" />
    <p>Run the minutely statistics job every <asp:TextBox ID="SpanStartJobValue" runat="server" Columns="3" /> minutes
        <asp:RangeValidator ID="RangeValid1" runat="server" ControlToValidate="SpanStartJobValue" Type="Integer" MinimumValue="0" MaximumValue="2147483647" Text="A number of minutes" />
        <asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="SpanStartJobValue" Text="Required" /></p>
    <p>Log limits: minutely <asp:TextBox ID="LogLimitMinutly" runat="server" Columns="6" />
        <asp:RangeValidator ID="RangeValidator1" runat="server" ControlToValidate="LogLimitMinutly" Type="Integer" MinimumValue="0" MaximumValue="2147483647" Text="A number of items" />
        <asp:RequiredFieldValidator ID="RequiredFieldValidator2" runat="server" ControlToValidate="LogLimitMinutly" Text="Required" />
        hourly <asp:TextBox ID="LogLimitHourly" runat="server" Columns="6" />
        <asp:RangeValidator ID="RangeValidator3" runat="server" ControlToValidate="LogLimitHourly" Type="Integer" MinimumValue="0" MaximumValue="2147483647" Text="A number of items" />
        <asp:RequiredFieldValidator ID="RequiredFieldValidator4" runat="server" ControlToValidate="LogLimitHourly" Text="Required" />
        daily <asp:TextBox ID="LogLimitDayly" runat="server" Columns="6" />
        <asp:RangeValidator ID="RangeValidator4" runat="server" ControlToValidate="LogLimitDayly" Type="Integer" MinimumValue="0" MaximumValue="2147483647" Text="A number of items" />
        <asp:RequiredFieldValidator ID="RequiredFieldValidator5" runat="server" ControlToValidate="LogLimitDayly" Text="Required" /></p>
    <p>Monitored web applications and site collections:</p>
    <asp:TreeView ID="TreeView1" runat="server" ShowCheckBoxes="All" />
    <p>Time zone: <asp:DropDownList ID="ddlTimeZone" runat="server" />
        <asp:Label ID="labelTZ" runat="server" Text="The logs are being rebuilt." /> <asp:Label ID="labelTZChange" runat="server" Visible="false" Text="The time zone has changed: the hourly and daily logs will be summed again in it." /></p>
    <p><asp:LinkButton ID="ClearLogsButton" runat="server" OnClick="ClearLogsButton_Click" Text="Clear logs" />
        <asp:Label ID="labelCL" runat="server" Text="The logs are being rebuilt." /> <asp:Label ID="labelClearRun" runat="server" /></p>
    <p>Weekly chart e-mail to: <asp:TextBox ID="txtSendMail" runat="server" Columns="60" />
        <asp:Label ID="IsNotConfigured" runat="server" Text="The outgoing e-mail server is not configured." /></p>
    <p><asp:Label ID="lblTrial" runat="server" /><br />
        <asp:Label ID="lblLicenseStatus" runat="server" /></p>
    <p>License keys:<br /><asp:TextBox ID="txtLicenseKeys" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /><br />
        <asp:Label ID="lblChangesOfLicense" runat="server" /></p>
    <asp:Button ID="cmdSave" runat="server" Text="OK" />
</asp:Content>
