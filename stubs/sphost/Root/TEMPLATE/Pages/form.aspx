<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Stand-in for SharePoint's list form page, the New and Edit forms of every list (LIST/NewForm.aspx,
     LIST/EditForm.aspx?ID=n): the item's fields, each rendered by its field's control, and Save. --%>
<script runat="server">
    // The form posts back to the list's form URL, not to this page's.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Form.Action = Request.RawUrl;
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= SPContext.Current.List.Title %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= SPContext.Current.List.Title %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <SharePoint:ListFieldIterator ID="Fields" runat="server" />
    <SharePoint:SaveButton ID="Save" runat="server" />
    <SharePoint:GoBackButton ID="Cancel" runat="server" />
</asp:Content>
