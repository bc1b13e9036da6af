<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" Inherits="HarePoint.SelfService.Layouts.ChangePhoto, HarePoint.SelfService" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Change photo</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Change photo</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
    <script type="text/javascript">
        function closePopup(result) {
            if (window.frameElement && window.frameElement.commonModalDialogClose)
                window.frameElement.commonModalDialogClose(result == 'OK' ? 1 : 0, result);
            else
                window.close();
        }
    </script>
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:Table ID="mainTbl" runat="server">
        <asp:TableHeaderRow ID="rowHeader" runat="server">
            <asp:TableHeaderCell runat="server">Active Directory</asp:TableHeaderCell>
            <asp:TableHeaderCell runat="server" />
            <asp:TableHeaderCell runat="server">SharePoint</asp:TableHeaderCell>
        </asp:TableHeaderRow>
        <asp:TableRow ID="rowPhotos" runat="server">
            <asp:TableCell ID="cellPhoto1" runat="server">
                <asp:Image ID="img1" runat="server" /><br />
                <asp:Label ID="lblImageInfo1" runat="server" />
                <asp:Button ID="cmdDelete1" runat="server" Text="Delete" OnClick="cmdDelete1_Click" CausesValidation="false" />
            </asp:TableCell>
            <asp:TableCell ID="cellMoveButtons" runat="server">
                <asp:Button ID="cmd1to2" runat="server" Text="&gt;&gt;" OnClick="cmd1to2_Click" CausesValidation="false" /><br />
                <asp:Button ID="cmd2to1" runat="server" Text="&lt;&lt;" OnClick="cmd2to1_Click" CausesValidation="false" />
            </asp:TableCell>
            <asp:TableCell ID="cellPhoto2" runat="server">
                <asp:Image ID="img2" runat="server" /><br />
                <asp:Label ID="lblImageInfo2" runat="server" />
                <asp:Button ID="cmdDelete2" runat="server" Text="Delete" OnClick="cmdDelete2_Click" CausesValidation="false" />
            </asp:TableCell>
        </asp:TableRow>
        <asp:TableRow ID="rowPhotosRight" runat="server">
            <asp:TableCell runat="server" ColumnSpan="3">
                <asp:Label ID="lblNewPhotoRequest" runat="server" Text="Choose a new Active Directory photo:" />
                <asp:FileUpload ID="fileUpload" runat="server" />
                <asp:Button ID="cmdUpload" runat="server" Text="Upload" OnClick="cmdUpload_Click" />
            </asp:TableCell>
        </asp:TableRow>
        <asp:TableRow ID="rowChangeSize" runat="server">
            <asp:TableCell runat="server" ColumnSpan="3">
                Largest width: <asp:TextBox ID="txtMaxWidth" runat="server" Columns="5" />
                <asp:RequiredFieldValidator ID="maxWidthRequiredValidator" runat="server" ControlToValidate="txtMaxWidth" Display="Dynamic" Text="Enter the width." />
                <asp:RangeValidator ID="maxWidthRangeValidator" runat="server" ControlToValidate="txtMaxWidth" Type="Integer" MinimumValue="1" Display="Dynamic" />
                Largest height: <asp:TextBox ID="txtMaxHeight" runat="server" Columns="5" />
                <asp:RequiredFieldValidator ID="maxHeightRequiredValidator" runat="server" ControlToValidate="txtMaxHeight" Display="Dynamic" Text="Enter the height." />
                <asp:RangeValidator ID="maxHeightRangeValidator" runat="server" ControlToValidate="txtMaxHeight" Type="Integer" MinimumValue="1" Display="Dynamic" />
            </asp:TableCell>
        </asp:TableRow>
        <asp:TableRow runat="server">
            <asp:TableCell runat="server" ColumnSpan="3"><asp:Label ID="lblError" runat="server" /></asp:TableCell>
        </asp:TableRow>
        <asp:TableRow ID="rowPhotosButtons" runat="server">
            <asp:TableCell runat="server" ColumnSpan="3">
                <asp:Button ID="cmdOK" runat="server" Text="OK" OnClick="cmdOK_Click" CausesValidation="false" OnClientClick="document.getElementById('rowSubmit').style.display = ''; return false;" />
                <asp:Button ID="cmdCancel" runat="server" Text="Cancel" OnClick="cmdCancel_Click" CausesValidation="false" />
            </asp:TableCell>
        </asp:TableRow>
        <asp:TableRow ID="rowSubmit" runat="server" ClientIDMode="Static">
            <asp:TableCell ID="TableCell1" runat="server" ColumnSpan="3">
                <asp:Label ID="Label1" runat="server" Text="The administrator's account cannot change the directory. Your password:" />
                <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" />
                <asp:Button ID="cmdSubmit" runat="server" Text="Submit" OnClick="cmdSubmit_Click1" CausesValidation="false" />
                <asp:Button ID="cmdCancelSubmit" runat="server" Text="Cancel" CausesValidation="false" OnClientClick="document.getElementById('rowSubmit').style.display = 'none'; return false;" />
                <asp:Label ID="Label2" runat="server" Text="The photo is then changed with your own account." />
            </asp:TableCell>
        </asp:TableRow>
    </asp:Table>
</asp:Content>
