<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.MFA.Layouts.JALTEREN.Status, HarePoint.MFA" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Web Applications Status</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Web Applications Status</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:HiddenField ID="statusJson" runat="server" />
</asp:Content>
