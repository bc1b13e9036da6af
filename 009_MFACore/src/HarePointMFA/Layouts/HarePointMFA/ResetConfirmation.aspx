<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.MFA.Layouts.JALTEREN.ResetConfirmation, HarePoint.MFA" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Reset</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Reset</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
</asp:Content>
