<%@ Control Language="C#" Inherits="HarePoint.CustomAlerts.CONTROLTEMPLATES.HarepointCusomAlerts.AlertEditor, HarePoint.CustomAlerts" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Label ID="Label1" runat="server" Text="Event" />
<asp:DropDownList ID="drpEventType" runat="server" />
<asp:DropDownList ID="drpMacrosFields" runat="server" />
<SharePoint:InputFormTextBox ID="htmlEditor" runat="server" TextMode="MultiLine" Rows="15" Columns="80" RichText="true" />
