<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.CentralAdministration.Layouts.SoftwareManagement, HarePoint.WorkflowMonitor" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Software management</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Software management</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
</asp:Content>
