<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="Microsoft.SharePoint.WebControls.LayoutsPageBase, Microsoft.SharePoint" %>
<%@ Import Namespace="HarePoint.SelfService" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Register TagPrefix="HarePoint" TagName="SelfService" Src="~/_controltemplates/HarePointSelfService/UserControl.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= HttpUtility.HtmlEncode(AppSettings.Restore(SPContext.Current.Site.Url).PageTitle) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= HttpUtility.HtmlEncode(AppSettings.Restore(SPContext.Current.Site.Url).PageTitle) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <HarePoint:SelfService ID="selfService" runat="server" />
</asp:Content>
