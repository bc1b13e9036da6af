<%@ Control Language="C#" Inherits="HarePoint.WorkflowMonitor.ControlTemplates.WorkflowMonitor.WFMLicensingStatus, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:UpdatePanel ID="UpdateStatus" runat="server" UpdateMode="Conditional">
    <ContentTemplate><SharePoint:SPPageStatusSetter ID="StatusLicensing" runat="server" /></ContentTemplate>
</asp:UpdatePanel>
