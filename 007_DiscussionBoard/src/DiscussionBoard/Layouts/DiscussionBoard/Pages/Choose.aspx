<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="Microsoft.SharePoint.WebControls.LayoutsPageBase, Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Utilities" %>
<%@ Register TagPrefix="HarePoint" Namespace="HarePoint.DiscussionBoard" Assembly="HarePoint.DiscussionBoard" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= SPUtility.GetLocalizedString("$Resources:HarePointDiscussionBoard,ChooseEntryPointPageTitle", null, SPContext.Current.Web.Language) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= SPUtility.GetLocalizedString("$Resources:HarePointDiscussionBoard,ChooseEntryPointPageTitle", null, SPContext.Current.Web.Language) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server"><HarePoint:CustomViewHPDB runat="server" ChooseMode="true" /></asp:Content>
