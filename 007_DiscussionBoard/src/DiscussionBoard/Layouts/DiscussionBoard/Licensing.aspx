<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.DiscussionBoard.Layouts.MeldaTo.Licensing, HarePoint.DiscussionBoard" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Utilities" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= SPUtility.GetLocalizedString("$Resources:HarePointDiscussionBoard,LicensingPageTitle", null, SPContext.Current.Web.Language) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= SPUtility.GetLocalizedString("$Resources:HarePointDiscussionBoard,LicensingTitle", null, SPContext.Current.Web.Language) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><%= SPUtility.GetLocalizedString("$Resources:HarePointDiscussionBoard,LicensingDescription", null, SPContext.Current.Web.Language) %></p>
    <p>
        <asp:Label ID="lblTrial" runat="server" /><br />
        <asp:Label ID="lblLicenseStatus" runat="server" /><br />
        <asp:TextBox ID="txtLicenseKeys" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /><br />
        <asp:Label ID="lblChangesOfLicense" runat="server" />
    </p>
    <asp:Button ID="cmdSave" runat="server" Text="Save" />
</asp:Content>
