<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.MFA.Layouts.JALTEREN.DisableMethod, HarePoint.MFA" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Disable</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Disable</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
</asp:Content>
