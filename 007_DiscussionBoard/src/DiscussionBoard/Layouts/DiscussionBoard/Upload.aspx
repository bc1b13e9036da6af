<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.DiscussionBoard.Layouts.HarePoint.DiscussionBoard.Upload, HarePoint.DiscussionBoard" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Utilities" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= SPUtility.GetLocalizedString("$Resources:HarePointDiscussionBoard,UploadPageTitle", null, SPContext.Current.Web.Language) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= SPUtility.GetLocalizedString("$Resources:HarePointDiscussionBoard,UploadPageTitle", null, SPContext.Current.Web.Language) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:DropDownList ID="AvailableDocLibs" runat="server" /></p>
    <p>
        <input type="file" id="InputFile" runat="server" />
        <asp:CustomValidator ID="InputFileValidator" runat="server" ControlToValidate="InputFile" ValidateEmptyText="true" OnServerValidate="ValidateFile" Text="Choose a file with a legal name." />
    </p>
    <p><asp:CheckBox ID="OverwriteSingle" runat="server" Checked="true" Text="Overwrite existing files" /></p>
    <p><asp:TextBox ID="CheckInComment" runat="server" TextMode="MultiLine" /></p>
    <asp:Button ID="btnOK" runat="server" Text="OK" OnClick="OnSubmit" />
</asp:Content>
