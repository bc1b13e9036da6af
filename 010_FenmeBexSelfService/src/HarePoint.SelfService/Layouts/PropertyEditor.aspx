<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.SelfService.Layouts.PropertyEditor, HarePoint.SelfService" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Property of the self service form</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Property of the self service form</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <script type="text/javascript">
        var guiReady = false;
        var dataReady = false;
        var usedDisplayNames = [];
        var additionalProperties = {};
        var readonlyProperties = {};

        function byId(id) { return document.getElementById(id); }
        function showRow(id, visible) { byId(id).style.display = visible ? '' : 'none'; }
        function contains(values, value) {
            for (var i = 0; values && i < values.length; i++) if (values[i] == value) return true;
            return false;
        }

        // Shows the property list of the chosen storage, keeps the chosen property in the hidden field and shows the
        // rows the chosen editor type and read-only state take (the data of the properties comes with the first load).
        function refreshInterface(propertyChanged) {
            if (!guiReady) return;
            var storage = byId('<%= listStorage.ClientID %>').value;
            var lists = byId('<%= pnlPropertyLists.ClientID %>').getElementsByTagName('select');
            var hidden = byId('<%= hiddenSelectedProperty.ClientID %>');
            for (var i = 0; i < lists.length; i++) {
                var own = (' ' + lists[i].className + ' ').indexOf(' list-' + storage + ' ') >= 0;
                lists[i].style.display = own ? '' : 'none';
                lists[i].onchange = function () { refreshInterface(true); };
                if (own && !lists[i].disabled && lists[i].value) hidden.value = lists[i].value;
            }
            var parts = hidden.value.split(/[()]/);
            var name = parts[0], syntax = parts[1];
            var editorType = byId('<%= listEditorType.ClientID %>');
            if (propertyChanged) editorType.value = syntax;
            var readOnly = byId('<%= chkReadOnly.ClientID %>');
            if (propertyChanged && contains(readonlyProperties[storage], name)) readOnly.checked = true;

            var editor = editorType.value;
            var editable = !readOnly.checked;
            var choice = editor == 'Choice' || editor == 'MultiChoice' || editor == 'Lookup';
            var additional = storage == 'ActiveDirectory' ? additionalProperties[name] : null;
            byId('<%= lblUseAdditionalProperty.ClientID %>').innerHTML = additional || '';
            showRow('<%= rowEditorType.ClientID %>', editable);
            showRow('<%= rowRequired.ClientID %>', editable);
            showRow('<%= rowAdditionalProperty.ClientID %>', editable && !!additional);
            showRow('<%= rowPredefinedValues.ClientID %>', editable && choice && syntax != 'Choice');
            showRow('<%= childRowExplicitPredefinedValues.ClientID %>', editor != 'Lookup');
            showRow('<%= childRowListOfPredefinedValues.ClientID %>', editor == 'Lookup');
            showRow('<%= rowRegularExpression.ClientID %>', editable && (editor == 'Text' || editor == 'Url' || (choice && byId('<%= chkAllowFillInChoices.ClientID %>').checked)));
            showRow('<%= rowNumberOfRows.ClientID %>', editable && contains(['Text', 'RichText', 'MultiChoice', 'User', 'DN', 'Photo'], editor));
        }

        // A field of the tree of lists: its link (#web/list/field) is the lookup's source.
        function treeViewListsClick(e) {
            var target = e.target || e.srcElement;
            while (target && target.tagName != 'A') target = target.parentNode;
            if (target && target.getAttribute('href') && target.getAttribute('href').charAt(0) == '#') {
                byId('<%= hiddenTreeViewListsSelectedNodeValuePath.ClientID %>').value = target.getAttribute('href').substring(1);
                return false;
            }
            return true;
        }

        function usePredefinedRegex(list) {
            if (list.value) byId('<%= txtRegex.ClientID %>').value = list.value;
        }

        function checkDisplayName() {
            var displayName = byId('<%= txtDisplayName.ClientID %>').value.replace(/^\s+|\s+$/g, '');
            if (!displayName) { alert('Enter the display name.'); return false; }
            if (contains(usedDisplayNames, displayName)) { alert('A property of this display name exists.'); return false; }
            return true;
        }

        window.onload = function () { guiReady = true; refreshInterface(false); };
    </script>
    <table>
        <tr><td>Display name:</td><td><asp:TextBox ID="txtDisplayName" runat="server" Columns="50" /></td></tr>
        <tr><td>Description:</td><td><asp:TextBox ID="txtDescription" runat="server" TextMode="MultiLine" Rows="3" Columns="50" /></td></tr>
        <tr><td>Source:</td><td><asp:DropDownList ID="listStorage" runat="server" onchange="refreshInterface(true)" /></td></tr>
        <tr><td>Property:</td><td><asp:Panel ID="pnlPropertyLists" runat="server" /></td></tr>
        <tr id="rowReadOnly" runat="server"><td>Read only:</td><td><asp:CheckBox ID="chkReadOnly" runat="server" onclick="refreshInterface(false)" /></td></tr>
        <tr id="rowEditorType" runat="server"><td>Editor type:</td><td><asp:DropDownList ID="listEditorType" runat="server" onchange="refreshInterface(false)" /></td></tr>
        <tr id="rowRequired" runat="server"><td>Required:</td><td><asp:CheckBox ID="chkRequired" runat="server" /></td></tr>
        <tr id="rowAdditionalProperty" runat="server"><td>Additional values:</td><td><asp:CheckBox ID="chkUseAdditionalProperty" runat="server" /> <asp:Label ID="lblUseAdditionalProperty" runat="server" /></td></tr>
        <tr id="rowPredefinedValues" runat="server"><td>Predefined values:</td><td>
            <table>
                <tr id="childRowExplicitPredefinedValues" runat="server"><td>
                    <asp:Label ID="lblPredefinedValues" runat="server" Text="Values, separated by semicolons:" />
                    <asp:TextBox ID="txtPredefinedValues" runat="server" Columns="60" /></td></tr>
                <tr id="childRowListOfPredefinedValues" runat="server"><td>
                    The values of a column (site, list, column):
                    <asp:TreeView ID="treeViewLists" runat="server" OnTreeNodePopulate="TreeViewListsNodePopulate" ExpandDepth="0" PopulateNodesFromClient="false" onclick="return treeViewListsClick(event)">
                        <Nodes>
                            <asp:TreeNode Value="Site" PopulateOnDemand="true" SelectAction="Expand" />
                        </Nodes>
                    </asp:TreeView>
                    <asp:HiddenField ID="hiddenTreeViewListsSelectedNodeValuePath" runat="server" /></td></tr>
                <tr id="childRowAllowFillIn" runat="server"><td>
                    <asp:CheckBox ID="chkAllowFillInChoices" runat="server" onclick="refreshInterface(false)" />
                    <asp:Label ID="lblAllowFillInChoices" runat="server" Text="Allow other values" /></td></tr>
            </table></td></tr>
        <tr id="rowRegularExpression" runat="server"><td>Validation:</td><td>
            <asp:Label ID="lblRegex" runat="server" Text="Regular expression:" /> <asp:TextBox ID="txtRegex" runat="server" Columns="40" />
            <asp:DropDownList ID="lstPredefinedRegexes" runat="server" onchange="usePredefinedRegex(this)">
                <asp:ListItem Value="" Text="(choose a predefined one)" />
                <asp:ListItem Value="^([a-zA-Z0-9_\.\-])+\@(([a-zA-Z0-9\-])+\.)+([a-zA-Z0-9]{2,4})+$" Text="E-mail" />
                <asp:ListItem Value="^[0-9\(\)\+ \-]*$" Text="Phone" />
                <asp:ListItem Value="^(https?|ftp)://[^\s/$.?#].[^\s]*$" Text="URL" />
            </asp:DropDownList><br />
            <asp:Label ID="lblRegexErrorMessage" runat="server" Text="Error message:" /> <asp:TextBox ID="txtRegexErrorMessage" runat="server" Columns="50" /></td></tr>
        <tr id="rowNumberOfRows" runat="server"><td>Number of rows:</td><td><asp:TextBox ID="txtNumberOfRows" runat="server" Columns="3" /></td></tr>
    </table>
    <asp:HiddenField ID="hiddenSelectedProperty" runat="server" />
    <asp:Button ID="cmdSave" runat="server" Text="Save" OnClick="CmdSaveClick" OnClientClick="return checkDisplayName()" />
    <input type="button" id="cmdCancel" runat="server" value="Cancel" onclick="window.history.back()" />
</asp:Content>
