<%@ Control Language="C#" Inherits="HarePoint.WorkflowMonitor.ControlTemplates.WorkflowMonitor.WFMVisualization, HarePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="Visio" Namespace="Microsoft.Office.Visio.Server.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Panel ID="panelTitle" runat="server" Visible="false">
    <h3><asp:Label ID="Label14" runat="server" Text="Workflow Visualization" /></h3>
</asp:Panel>
<Visio:VisioWebAccess ID="VisioWebAccess1" runat="server" Qualifier="WFMVisualization" />
<input type="hidden" id="WFInstanceID" runat="server" />
<asp:Label ID="errorMessage" runat="server" Visible="false" />
