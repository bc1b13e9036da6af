<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Stand-in for a site's home page: its web part manager and zones (the web parts are kept with the page's file). --%>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= SPContext.Current.Web.Title %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= SPContext.Current.Web.Title %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <%= SPContext.Current.Web.Url %>
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <WebPartPages:SPWebPartManager ID="m" runat="server" />
    <WebPartPages:WebPartZone ID="Main" runat="server" />
    <WebPartPages:WebPartZone ID="Left" runat="server" />
    <WebPartPages:WebPartZone ID="Right" runat="server" />
</asp:Content>
