/*
 * Holds fixed data for a SharePoint solution package: XPath expressions for web.config entries,
 * relative GAC-style assembly paths, the .wsp and global resource file names, and feature IDs
 * paired with display names. GetRightWebConfMods picks one of two expression lists by its admin
 * flag, and every other member is a public static field read directly. Nothing here does I/O, and
 * all values are built once when the type is first used.
 */
using System.Collections.Generic;

namespace LorvoDor
{
    internal static class MLInstallationVars
    {
        /// <summary>
        /// Returns one of the two static arrays itself, not a copy, so writing into the returned
        /// array changes what every later caller gets. With admin true the result has 7 entries and
        /// with false it has 11; the difference is exactly the four system.webServer modules and
        /// handlers entries, which the administrative list leaves out.
        /// </summary>
        public static string[] GetRightWebConfMods(bool admin)
        {
            if (admin)
                return webConfigModificationsAdministrative;
            else
                return webConfigModifications;
        }

        /// <summary>
        /// Each entry is an XPath expression that selects one web.config element by all of its
        /// attribute values, so a match needs every attribute, including assembly version and
        /// public key token, to agree exactly. For example, the first entry matches a SafeControl
        /// under /configuration/SharePoint/SafeControls only if Assembly, Namespace, TypeName='*'
        /// and Safe='True' are all present with these values.
        /// </summary>
        private static readonly string[] webConfigModifications = {
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='DevExpress.Web.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=68ae36514de36b27'][@Namespace='DevExpress.Web.ASPxEditors'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='DevExpress.Web.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=68ae36514de36b27'][@Namespace='DevExpress.Web.ASPxGridView'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='DevExpress.Web.ASPxHtmlEditor.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=68ae36514de36b27'][@Namespace='DevExpress.Web.ASPxHtmlEditor'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='HarePoint.SharePoint.HelpDesk, Version=14.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db'][@Namespace='HarePoint.SharePoint.HelpDesk.WebControls'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='HarePoint.SharePoint.HelpDesk, Version=14.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db'][@Namespace='HarePoint.SharePoint.HelpDesk.WebPart'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='HarePoint.SharePoint.HelpDesk, Version=14.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db'][@Namespace='HarePoint.SharePoint.HelpDesk.WebPartMobile'][@TypeName='*'][@Safe='True']",
            "/configuration/system.webServer/modules/add[@name='HarePointDevexpressFixModule'][@type='HarePoint.DevExpressSupport.MLDXModule, HarePoint.DevExpressSupport, Version=1.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db']",
            "/configuration/system.webServer/modules/add[@name='HarePointHelpDeskASPxHttpHandlerModule'][@type='DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=68ae36514de36b27']",
            "/configuration/system.webServer/modules/add[@name='HarePointHelpDeskRedirectModule'][@type='HarePoint.SharePoint.HelpDesk.WebControls.MLRedirectModule, HarePoint.SharePoint.HelpDesk, Version=14.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db']",
            "/configuration/system.webServer/handlers/add[@name='HarePointHelpDeskASPxHttpHandlerModule'][@type='DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=68ae36514de36b27'][@verb='GET'][@path='DX.ashx']",
            "/configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes/authorizedType[@Assembly='HarePoint.SharePoint.HelpDesk, Version=14.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db'][@Namespace='HarePoint.SharePoint.HelpDesk.Workflows.Extensions'][@TypeName='*'][@Authorized='True']"
        };

        /// <summary>
        /// Holds the same expressions as the list above minus the three module registrations and
        /// the DX.ashx handler. The six SafeControl entries and the workflow authorizedType entry
        /// are duplicated text, so a change to a shared entry must be made in both lists.
        /// </summary>
        private static readonly string[] webConfigModificationsAdministrative = {
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='DevExpress.Web.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=68ae36514de36b27'][@Namespace='DevExpress.Web.ASPxEditors'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='DevExpress.Web.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=68ae36514de36b27'][@Namespace='DevExpress.Web.ASPxGridView'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='DevExpress.Web.ASPxHtmlEditor.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=68ae36514de36b27'][@Namespace='DevExpress.Web.ASPxHtmlEditor'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='HarePoint.SharePoint.HelpDesk, Version=14.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db'][@Namespace='HarePoint.SharePoint.HelpDesk.WebControls'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='HarePoint.SharePoint.HelpDesk, Version=14.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db'][@Namespace='HarePoint.SharePoint.HelpDesk.WebPart'][@TypeName='*'][@Safe='True']",
            "/configuration/SharePoint/SafeControls/SafeControl[@Assembly='HarePoint.SharePoint.HelpDesk, Version=14.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db'][@Namespace='HarePoint.SharePoint.HelpDesk.WebPartMobile'][@TypeName='*'][@Safe='True']",
            "/configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes/authorizedType[@Assembly='HarePoint.SharePoint.HelpDesk, Version=14.0.0.0, Culture=neutral, PublicKeyToken=bc9ab9113e6369db'][@Namespace='HarePoint.SharePoint.HelpDesk.Workflows.Extensions'][@TypeName='*'][@Authorized='True']"
        };

        public static readonly string[] mlAssembliesPath = {
            @"HarePoint.DevExpressSupport\1.0.0.0__bc9ab9113e6369db\HarePoint.DevExpressSupport.dll",
            @"HarePoint.SharePoint.HelpDesk\14.0.0.0__bc9ab9113e6369db\HarePoint.SharePoint.HelpDesk.dll",
            @"HarePoint.SharePoint.HelpDesk.ExportOpenXML\1.0.0.0__bc9ab9113e6369db\HarePoint.SharePoint.HelpDesk.ExportOpenXML.dll"
        };

        public static readonly string[] otherAssembliesPath = {
            @"DevExpress.Charts.v12.2.Core\12.2.12.0__68ae36514de36b27\DevExpress.Charts.v12.2.Core.dll",
            @"DevExpress.Data.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.Data.v12.2.dll",
            @"DevExpress.Printing.v12.2.Core\12.2.12.0__68ae36514de36b27\DevExpress.Printing.v12.2.Core.dll",
            @"DevExpress.SpellChecker.v12.2.Core\12.2.12.0__68ae36514de36b27\DevExpress.SpellChecker.v12.2.Core.dll",
            @"DevExpress.Utils.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.Utils.v12.2.dll",
            @"DevExpress.Web.ASPxHtmlEditor.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.Web.ASPxHtmlEditor.v12.2.dll",
            @"DevExpress.Web.ASPxSpellChecker.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.Web.ASPxSpellChecker.v12.2.dll",
            @"DevExpress.Web.ASPxThemes.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.Web.ASPxThemes.v12.2.dll",
            @"DevExpress.Web.ASPxTreeList.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.Web.ASPxTreeList.v12.2.dll",
            @"DevExpress.Web.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.Web.v12.2.dll",
            @"DevExpress.XtraCharts.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.XtraCharts.v12.2.dll",
            @"DevExpress.XtraCharts.v12.2.Web\12.2.12.0__68ae36514de36b27\DevExpress.XtraCharts.v12.2.Web.dll",
            @"DevExpress.XtraPrinting.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.XtraPrinting.v12.2.dll",
            @"DevExpress.XtraReports.v12.2\12.2.12.0__68ae36514de36b27\DevExpress.XtraReports.v12.2.dll",
            @"ValtaLia\1.0.0.0__bc9ab9113e6369db\ValtaLia.dll",
            @"Newtonsoft.Json\8.0.0.0__30ad4fe6b2a6aeed\Newtonsoft.Json.dll",
            @"Rebex.Common\2.0.4546.0__bc9ab9113e6369db\Rebex.Common.dll",
            @"Rebex.Imap\2.0.4546.0__bc9ab9113e6369db\Rebex.Imap.dll",
            @"Rebex.Mail\2.0.4546.0__bc9ab9113e6369db\Rebex.Mail.dll",
            @"Rebex.Networking\3.0.4546.0__bc9ab9113e6369db\Rebex.Networking.dll",
            @"Rebex.Pop3\2.0.4546.0__bc9ab9113e6369db\Rebex.Pop3.dll",
            @"Rebex.Smtp\2.0.4546.0__bc9ab9113e6369db\Rebex.Smtp.dll"
        };

        /// <summary>
        /// Holds the file name of the SharePoint solution package as a lower-case literal, so an
        /// ordinal comparison only matches a name written in the same case.
        /// </summary>
        public static readonly string solutionName = "harepointhelpdesk.wsp";

        /// <summary>
        /// Lists the base resource file first, then its en-US variant, following the
        /// Name.culture.resx convention that .NET resource lookup uses for culture fallback.
        /// </summary>
        public static readonly string[] globalResourcesNames = { "HarePointHelpDesk.resx", "HarePointHelpDesk.en-US.resx" };

        /// <summary>
        /// Ordered pairs of feature ID and display name: a List of KeyValuePair keeps declaration
        /// order and is searched by scanning, not by key. Each Guid is parsed from its literal when
        /// the type initialises.
        /// </summary>
        public static readonly List<KeyValuePair<System.Guid, string>> features = new List<KeyValuePair<System.Guid, string>>
        {
            new KeyValuePair<System.Guid, string>(new System.Guid("f11858a5-a9bd-4a26-bfe7-56d470ecead5"), "HarePoint HelpDesk"),
            new KeyValuePair<System.Guid, string>(new System.Guid("6b351280-b27b-4225-b543-06bfe4fcea04"), "HarePoint HelpDesk Client Web Part"),
            new KeyValuePair<System.Guid, string>(new System.Guid("801ac611-9cfe-49d1-a9f9-3333e40d8a9f"), "HarePoint HelpDesk E-mail Support"),
            new KeyValuePair<System.Guid, string>(new System.Guid("a8ee8790-293f-4030-8066-7a54fd5423d6"), "HarePoint HelpDesk E-mail Templates"),
            new KeyValuePair<System.Guid, string>(new System.Guid("a3737bbc-c589-4827-99b0-bac5d640e0d5"), "HarePoint HelpDesk Large Lists Compatibility"),
            new KeyValuePair<System.Guid, string>(new System.Guid("7b718a02-c4c0-4bac-a1c1-30706c197d1e"), "HarePoint HelpDesk WebApplication Timer Jobs")
        };
    }
}
