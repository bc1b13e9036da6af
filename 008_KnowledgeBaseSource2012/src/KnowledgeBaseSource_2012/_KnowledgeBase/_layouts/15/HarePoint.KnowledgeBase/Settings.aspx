<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase.Settings, HarePoint.KnowledgeBase" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Knowledge Base settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Knowledge Base settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:PlaceHolder ID="settings" runat="server" />
    <asp:Label ID="message" runat="server" />
</asp:Content>
