<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.ToolBar, Microsoft.SharePoint" %>
<%-- Stand-in for SharePoint's tool bar control template. --%>
