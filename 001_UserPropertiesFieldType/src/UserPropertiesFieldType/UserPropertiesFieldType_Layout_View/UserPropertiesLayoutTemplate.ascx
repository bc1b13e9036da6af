<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- The rendering template of the properties layout field's control in New mode (UserPropertiesLayoutControl):
     the properties available, Add and Remove, and the properties chosen, in order. --%>
<SharePoint:RenderingTemplate ID="PropertiesLayout" runat="server">
    <Template>
        <table>
            <tr>
                <td><asp:ListBox ID="lstBoxADProperties" runat="server" Rows="10" /></td>
                <td><asp:Button ID="btnADAdd" runat="server" Text="Add" /><br /><asp:Button ID="btnADRemove" runat="server" Text="Remove" /></td>
                <td><asp:ListBox ID="lstBoxSelectedProperties" runat="server" Rows="10" /></td>
            </tr>
        </table>
    </Template>
</SharePoint:RenderingTemplate>
