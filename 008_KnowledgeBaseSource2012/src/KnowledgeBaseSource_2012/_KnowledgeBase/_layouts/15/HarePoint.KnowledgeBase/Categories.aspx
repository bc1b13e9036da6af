<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase.Categories, HarePoint.KnowledgeBase" %>
<%@ Register TagPrefix="HKB" Namespace="HarePoint.KnowledgeBase.WebControls" Assembly="HarePoint.KnowledgeBase" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal ID="title" runat="server" Text="Categories" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal ID="titleAdd" runat="server" Text="Knowledge Base" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <HKB:CategoriesListClientControl ID="categoriesList" runat="server" />
    <HKB:ArticlesListFilteredClientControl ID="topRated" Mode="TopRated" runat="server" />
    <HKB:ArticlesListFilteredClientControl ID="mostViewed" Mode="MostViewed" runat="server" />
    <HKB:ArticlesListFilteredClientControl ID="recentlyAdded" Mode="RecentlyAdded" runat="server" />
</asp:Content>
