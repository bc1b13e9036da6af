<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.ToolBarButton, Microsoft.SharePoint" %>
<%-- Stand-in for SharePoint's tool bar button control template. --%>
