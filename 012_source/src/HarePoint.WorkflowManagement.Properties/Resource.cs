namespace HarePoint.WorkflowManagement.Properties
{
    /// <summary>
    /// Texts and page templates used when a workflow is uploaded.
    /// </summary>
    public static class Resource
    {
        /// <summary>
        /// Error: the workflow's reusable content type (name) was not found.
        /// </summary>
        public static readonly string StrNoContentType = "The content type '{0}' was not found on the target site.";

        /// <summary>
        /// The initiation form page of a SharePoint Designer workflow: a web part page with a data form web part
        /// bound to the workflow. Placeholders: %%Title%% (workflow title), %%BaseTemplateId%% (workflow template ID),
        /// %%ListId%% (associated list ID), %%FieldXml%% (the encoded initiation Fields XML), %%datafields%%
        /// (the data fields, "@Name,Display Name;"), %%Table%% (the form rows of the initiation fields).
        /// </summary>
        public static readonly string InitiationFormTemplate =
@"<%@ Page Language=""C#"" MasterPageFile=""~masterurl/default.master"" Inherits=""Microsoft.SharePoint.WebPartPages.WebPartPage, Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c"" meta:webpartpageexpansion=""full"" meta:progid=""SharePoint.WebPartPage.Document"" %>
<%@ Register Tagprefix=""SharePoint"" Namespace=""Microsoft.SharePoint.WebControls"" Assembly=""Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c"" %>
<%@ Register Tagprefix=""Utilities"" Namespace=""Microsoft.SharePoint.Utilities"" Assembly=""Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c"" %>
<%@ Register Tagprefix=""WebPartPages"" Namespace=""Microsoft.SharePoint.WebPartPages"" Assembly=""Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c"" %>
<%@ Import Namespace=""Microsoft.SharePoint"" %>
<asp:Content ContentPlaceHolderId=""PlaceHolderPageTitle"" runat=""server"">%%Title%%</asp:Content>
<asp:Content ContentPlaceHolderId=""PlaceHolderPageTitleInTitleArea"" runat=""server"">%%Title%%</asp:Content>
<asp:Content ContentPlaceHolderId=""PlaceHolderMain"" runat=""server"">
	<WebPartPages:WebPartZone runat=""server"" FrameType=""None"" ID=""Main"" Title=""Main"">
		<ZoneTemplate>
			<WebPartPages:DataFormWebPart runat=""server"" IsIncluded=""True"" FrameType=""None"" NoDefaultStyle=""TRUE"" ViewFlag=""0"" Title=""%%Title%%"" __markuptype=""vsattributemarkup"" __WebPartId=""{2E1A49C9-3F6E-4C54-8A2B-7B0A3F1D5E11}"" id=""g_2e1a49c9_3f6e_4c54_8a2b_7b0a3f1d5e11"">
				<DataSources>
					<SharePoint:SPWorkflowDataSource runat=""server"" id=""SPWorkflowDataSource1"" BaseTemplateID=""%%BaseTemplateId%%"" ListID=""%%ListId%%"" WorkflowFields=""%%FieldXml%%"">
						<SelectParameters>
							<WebPartPages:DataFormParameter Name=""ListID"" ParameterKey=""ListID"" PropertyName=""ParameterValues"" DefaultValue=""%%ListId%%"" />
							<asp:QueryStringParameter Name=""ItemID"" QueryStringField=""ID"" DefaultValue=""0"" />
						</SelectParameters>
					</SharePoint:SPWorkflowDataSource>
				</DataSources>
				<ParameterBindings>
					<ParameterBinding Name=""ListID"" Location=""QueryString(List)"" DefaultValue=""%%ListId%%"" />
					<ParameterBinding Name=""ItemID"" Location=""QueryString(ID)"" DefaultValue=""0"" />
					<ParameterBinding Name=""Source"" Location=""QueryString(Source)"" DefaultValue="""" />
				</ParameterBindings>
				<datafields>%%datafields%%</datafields>
				<XSL>
<xsl:stylesheet xmlns:x=""http://www.w3.org/2001/XMLSchema"" xmlns:d=""http://schemas.microsoft.com/sharepoint/dsp"" version=""1.0"" exclude-result-prefixes=""xsl msxsl ddwrt"" xmlns:ddwrt=""http://schemas.microsoft.com/WebParts/v2/DataView/runtime"" xmlns:asp=""http://schemas.microsoft.com/ASPNET/20"" xmlns:__designer=""http://schemas.microsoft.com/WebParts/v2/DataView/designer"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"" xmlns:msxsl=""urn:schemas-microsoft-com:xslt"" xmlns:SharePoint=""Microsoft.SharePoint.WebControls"" xmlns:ddwrt2=""urn:frontpage:internal"">
	<xsl:output method=""html"" indent=""no"" />
	<xsl:param name=""Source"" />
	<xsl:template match=""/"">
		<xsl:for-each select=""/dsQueryResponse/Rows/Row"">
			<xsl:variable name=""Pos"" select=""position()"" />
			<table border=""0"" cellpadding=""2"" width=""100%"">
%%Table%%
				<tr>
					<td colspan=""2"" class=""ms-separator"">&#160;</td>
				</tr>
				<tr>
					<td colspan=""2"" align=""right"">
						<input type=""button"" value=""Start"" name=""btnStart"" onclick=""javascript: {ddwrt:GenFireServerEvent('__workflowStart={};__redirectsource')}"" />
						<input type=""button"" value=""Cancel"" name=""btnCancel"" onclick=""javascript: {ddwrt:GenFireServerEvent('__cancel;__redirectsource')}"" />
					</td>
				</tr>
			</table>
		</xsl:for-each>
	</xsl:template>
</xsl:stylesheet>
				</XSL>
			</WebPartPages:DataFormWebPart>
		</ZoneTemplate>
	</WebPartPages:WebPartZone>
</asp:Content>
";
    }
}
