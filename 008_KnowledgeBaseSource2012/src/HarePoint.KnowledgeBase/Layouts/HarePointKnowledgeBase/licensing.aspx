<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.KnowledgeBase.Layouts.HarePointKnowledgeBase.Licensing, HarePoint.KnowledgeBase" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">HarePoint Knowledge Base licensing</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">HarePoint Knowledge Base licensing</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:Label ID="lblVersion" runat="server" /></p>
    <p>
        <asp:Label ID="lblTrialStatus" runat="server" />
        <asp:Label ID="lblLicenseStatus" runat="server" />
    </p>
    <p>License keys:<br />
        <asp:TextBox ID="txtLicenseKeys" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /><br />
        <asp:Label ID="lblChangesOfLicenses" runat="server" />
    </p>
    <asp:Button ID="cmdSave" runat="server" Text="Save" OnClick="cmdSave_Click" />
</asp:Content>
