<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%-- Stand-in for SharePoint's "Manage features" page: the web's features (?Scope=Site: the site collection's),
     activated or deactivated by posting FeatureId and Action (Activate or Deactivate). --%>
<script runat="server">
    private string message = string.Empty;

    private SPFeatureScope Scope
    {
        get { return Request.QueryString["Scope"] == "Site" ? SPFeatureScope.Site : SPFeatureScope.Web; }
    }

    private SPFeatureCollection Features
    {
        get { return Scope == SPFeatureScope.Site ? SPContext.Current.Site.Features : SPContext.Current.Web.Features; }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod == "POST" && !string.IsNullOrEmpty(Request.Form["FeatureId"]))
        {
            try
            {
                Guid id = new Guid(Request.Form["FeatureId"]);
                if (Request.Form["Action"] == "Deactivate")
                {
                    Features.Remove(id);
                }
                else
                {
                    Features.Add(id);
                }

                message = Request.Form["Action"] + ": done.";
            }
            catch (Exception ex)
            {
                message = "Error: " + ex.Message;
            }
        }
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Manage features</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p id="message"><%= HttpUtility.HtmlEncode(message) %></p>
    <table>
    <% foreach (SPFeatureDefinition definition in SPFarm.Local.FeatureDefinitions.Where(d => d.Scope == Scope)) { %>
        <tr>
            <td><%= HttpUtility.HtmlEncode(definition.DisplayName) %></td>
            <td><%= Features[definition.Id] != null ? "Active" : string.Empty %></td>
            <td><button type="submit" name="FeatureId" value="<%= definition.Id %>" onclick="this.form.Action.value='<%= Features[definition.Id] != null ? "Deactivate" : "Activate" %>'"><%= Features[definition.Id] != null ? "Deactivate" : "Activate" %></button></td>
        </tr>
    <% } %>
    </table>
    <input type="hidden" name="Action" value="Activate" />
</asp:Content>
