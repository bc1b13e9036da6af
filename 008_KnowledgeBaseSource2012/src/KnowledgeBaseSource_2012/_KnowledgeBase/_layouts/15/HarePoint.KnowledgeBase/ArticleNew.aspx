<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase.ArticleNew, HarePoint.KnowledgeBase" %>
<%@ Register TagPrefix="HKB" Namespace="HarePoint.KnowledgeBase.WebControls" Assembly="HarePoint.KnowledgeBase" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal ID="title" runat="server" Text="New Article" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal ID="titleAdd" runat="server" Text="Knowledge Base" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <HKB:ArticleEditClientControl ID="articleEdit" runat="server" />
</asp:Content>
