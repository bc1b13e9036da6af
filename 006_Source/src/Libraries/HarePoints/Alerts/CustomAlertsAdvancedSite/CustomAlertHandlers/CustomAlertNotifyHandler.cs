/*
 * Handles SharePoint alert notifications by swapping the default mail body and subject for a
 * custom template when the feature and license allow it, and then sends the mail itself.
 * OnNotification restores settings from the alert's web, or from the root web when the feature is
 * active only there and isActiveForSC is set, and then calls CheckLicenseAndApply. That method
 * runs ApplyAlert only for a licensed or trial state. ApplyAlert finds the template through
 * GetAlertTemplateXml, chooses markup by event type for immediate alerts or newXml for daily and
 * weekly digests, and runs macro processing on body and subject, returning both through ref
 * parameters. When no template applies or an exception occurs, the body SharePoint generated is
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using HarePoint.CustomAlerts.Lib;
using System.Data;
using System.Net.Mail;
using Microsoft.SharePoint.Utilities;
using System.Threading;
using System.Globalization;

namespace HarePoint.CustomAlerts.AlertsHandler
{
    public partial class CustomAlertNotifyHandler : IAlertNotifyHandler
    {
        /// <summary>
        /// This id serves both as the key into web.Features and as the prefix of the root web
        /// property key "&lt;id&gt;_AlertTemplates".
        /// </summary>
        private const string FeatureId = "8415c204-302c-436c-9f10-e8aefe3d0fed";

        /// <summary>
        /// Sending happens in the finally block, so mail goes out even when template processing
        /// throws. Only failures before the try, such as opening the site or web or restoring
        /// settings, prevent it.
        /// </summary>
        public bool OnNotification(SPAlertHandlerParams ahp)
        {
            using (SPSite site = new SPSite(ahp.siteId))
            {
                using (SPWeb web = site.OpenWeb(ahp.webId))
                {                    
                    Globals.LogULS.WriteInformation("HarePoint Handler is being used.");
                    Globals.EventLog.WriteInformation("HarePoint Handler is being used.");
                    Globals.LogULS.WriteInformation("Trying to load settings.");
                    Settings alertsettings = new Settings();

                    // These settings come from the alert's web. When the feature is only on the
                    // root web, they are restored again from the root web, which replaces them.
                    alertsettings.RestoreSettings(web);

                    Globals.LogULS.WriteInformation("Settings loaded successfully.");

                    CustomAlertTemplateCollection _templates = new CustomAlertTemplateCollection ();
                    // The body starts as SharePoint's own generated body and the subject starts
                    // empty. ApplyAlert replaces them only when it finds a usable template.
                    string bodytosend = ahp.body;
                    string subject = "";
                    try
                    {
                        if (web.Features[new Guid(FeatureId)] == null)
                        {
                            //feature is not activated on a web level, check for root web 
                            SPWeb RootWeb = site.RootWeb;
                            Globals.LogULS.WriteInformation(string.Format("Feature is not activated on a web {0}.", web.Url));
                            if (RootWeb.Features[new Guid(FeatureId)] != null)
                            {
                                Globals.LogULS.WriteInformation(string.Format("Getting settings for the Root Web {0}.", RootWeb.Url));
                                alertsettings.RestoreSettings(RootWeb);
                                // Without isActiveForSC, subwebs lacking the feature keep the
                                // default mail even though the root web has it.
                                if (alertsettings.isActiveForSC)
                                {
                                    CheckLicenseAndApply(ref ahp, site, web, RootWeb,alertsettings,  ref _templates, ref bodytosend, ref subject);
                                }
                            }
                            else
                            {
                                Globals.LogULS.WriteInformation(string.Format("Feature is not activated on a root web {0}.", RootWeb.Url));
                            }
                        }
                        else
                        {
                            // With the feature active on this web, the web itself is passed as the
                            // root web, so the template collection and the template list are read
                            // from it.
                            CheckLicenseAndApply(ref ahp, site, web, web, alertsettings, ref _templates, ref bodytosend, ref subject);                            
                        }

                        //from name change
                        string fromName = string.Format("=?UTF-8?B?{0}?=", Convert.ToBase64String(Encoding.UTF8.GetBytes(web.Title)));
                        // The display name is the web title as a UTF-8 Base64 encoded-word, so
                        // non-ASCII titles survive in the header. For example, the title "Team"
                        // gives =?UTF-8?B?VGVhbQ==?=<address>. This runs whether or not a template
                        // was applied.
                        string from = ahp.headers["From"];
                        ahp.headers["From"] = fromName + "<" + from + ">";
                        // The Subject header changes only when a template supplied a non-empty
                        // subject.
                        if (String.IsNullOrEmpty(subject) == false)
                        {
                            ahp.headers["Subject"] = subject;
                        }
                    }
                    catch (Exception ex)
                    {
                        Globals.LogULS.WriteError(String.Format("Error while applying template. Error message: {0}. Stack Trace: {1}. InnerException: {2}", ex.Message, Environment.NewLine + ex.StackTrace, Environment.NewLine + ex.InnerException));
                        Globals.EventLog.WriteError(String.Format("Error while applying template. Error message: {0}. Stack Trace: {1}. InnerException: {2}", ex.Message, Environment.NewLine + ex.StackTrace, Environment.NewLine + ex.InnerException));
                    }
                    finally
                    {
                        // The first attempt passes the whole header collection. If it fails, the
                        // second attempt passes only To, Subject and the body, so other headers
                        // such as the rewritten From are not included.
                        bool emailToBeSent = SPUtility.SendEmail(web, ahp.headers, bodytosend);
                        if (!emailToBeSent)
                        {
                            Globals.LogULS.WriteInformation("SPUtility.SendEmail(web, ahp.headers, bodytosend) failed. Try SPUtility.SendEmail(web, bool, bool, email, sbj, body).");
                            Globals.LogULS.WriteInformation("Email To = " + ahp.headers["To"]);
                            Globals.LogULS.WriteInformation("Email Subject = " + ahp.headers["Subject"]);
                            emailToBeSent = SPUtility.SendEmail(web, false, false, ahp.headers["To"], ahp.headers["Subject"], bodytosend);
                            if (emailToBeSent == false)
                            {
                                Globals.LogULS.WriteInformation("SPUtility.SendEmail(web, bool, bool, email, sbj, body) failed. Email was NOT delivered.");
                            }
                            else
                            {
                                Globals.LogULS.WriteInformation("SPUtility.SendEmail(web, bool, bool, email, sbj, body) succeeded. Email was delivered.");
                            }
                        }
                        else
                        {
                            Globals.LogULS.WriteInformation("SPUtility.SendEmail(web, ahp.headers, bodytosend) succeeded. Email was delivered.");
                        }
                    }
                }
            }
            // Returns false whatever the send result.
            return false;
        }
        /// <summary>
        /// Any license state other than Licensed or Trial leaves body and subject untouched, so the
        /// default SharePoint mail is sent.
        /// </summary>
        private static void CheckLicenseAndApply(ref SPAlertHandlerParams ahp, SPSite site, SPWeb web, SPWeb RootWeb, Settings alertsettings, ref CustomAlertTemplateCollection _templates, ref string bodytosend, ref string subject)
        {


            if ((alertsettings.LicenseInfo.State == Licensing.State.Licensed) || (alertsettings.LicenseInfo.State == Licensing.State.Trial))
            {  
                Globals.LogULS.WriteInformation(String.Format("License OK, starting..."));
                ApplyAlert(ref ahp, site, web, RootWeb,  ref _templates, ref bodytosend, ref subject);
            }
            else
            {
                Globals.LogULS.WriteInformation(String.Format("Trial version has expired. Using standart Sharepoint templates for notification E-mails." ));
            }
        }
        /// <summary>
        /// RootWeb holds the template collection property and the template list. The web argument
        /// is the alert's web and supplies the list, the content types and the language.
        /// </summary>
        private static void ApplyAlert(ref SPAlertHandlerParams ahp, SPSite site, SPWeb web, SPWeb RootWeb, ref CustomAlertTemplateCollection _templates, ref string bodytosend, ref string subject)
        {
            // A missing list throws here. OnNotification catches the exception and sends the
            // default body.
            SPList list = web.Lists[ahp.a.ListID];
            SPAlert alert = ahp.a;
            // The UI culture is switched to the web's language before macro processing and
            // restored at the end of the method.
            CultureInfo CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            Globals.LogULS.WriteInformation(String.Format("Current Thread culture {0}.", CurrentCulture.Name));
            // web.Language is an LCID; for example, 1033 gives en-US.
            CultureInfo WebCulture = new CultureInfo(Convert.ToInt32(web.Language));
            Globals.LogULS.WriteInformation(String.Format("Web {0} culture {1}.", web.Url, WebCulture.Name));

            if (CurrentCulture.LCID != web.Language)
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(Convert.ToInt32(web.Language));
            }
            
            string settingsKeyName = string.Format("{0}_AlertTemplates", FeatureId);
            // When the key is absent, _templates keeps the empty collection created in
            // OnNotification.
            if (RootWeb.AllProperties.ContainsKey(settingsKeyName) )           
            {
                Globals.LogULS.WriteInformation(String.Format("Templates collection is found."));
                _templates = XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(RootWeb.AllProperties[settingsKeyName] as string);
            }
            else
            {
                Globals.LogULS.WriteInformation(String.Format("Templates collection is not found."));
            }

            string ContentTypeName = "";
            string ListName = "";
            // Only Immediate, Daily and Weekly frequencies enter a branch. Any other frequency
            // keeps the default body and subject.
            if (alert.AlertFrequency == SPAlertFrequency.Immediate) // immidiate alerts templates should be verified
            {
                Globals.LogULS.WriteInformation(String.Format("Alert type is Immediate."));
                string alertBody = "";
                string strItemContentTypeId = "";
                strItemContentTypeId = MacrosFields.GetItemContentTypeS(site, alert, ref ahp);

                Globals.LogULS.WriteInformation(String.Format("Item content type is {0}", strItemContentTypeId));

                // When the event item yields no content type id, the list's first content type is
                // used instead.
                if (String.IsNullOrEmpty(strItemContentTypeId) && list.ContentTypes.Count > 0)
                {
                    strItemContentTypeId = list.ContentTypes[0].Id.ToString();
                }
                SPContentTypeId contentTypeId = new SPContentTypeId(strItemContentTypeId);

                // The parent of the item's content type id is looked up among the web's available
                // content types, so a list content type resolves to the one it was derived from.
                // That name is matched against the template list's ListType field.
                string CTName = web.AvailableContentTypes[contentTypeId.Parent].Name;

                Globals.LogULS.WriteInformation(String.Format("Item content type from web is {0}", CTName));
                ContentTypeName = CTName;
                ListName = list.Title;
                string templateXML = "";

                // "System" and "Person" map to "Item", so those items use the Item templates.
                if ((ContentTypeName == "System" ) || (ContentTypeName == "Person"))
                {
                    ContentTypeName = "Item";
                }
                // templateXML goes in empty and comes back unchanged when no template item
                // matches.
                templateXML = GetAlertTemplateXml(RootWeb, alert, ContentTypeName, ListName, templateXML);

                if (string.IsNullOrEmpty(templateXML) == false)
                {
                    Globals.LogULS.WriteInformation(String.Format("Template is found."));
                    // The template item's XML holds a serialized AlertTemplate.
                    AlertTemplate current_template = XmlSerilizeUtility.XmlStr2Obj<AlertTemplate>(templateXML);
                    subject = current_template.Subject;
                
                // Only the first event's type chooses the markup. Empty markup, or one of the
                // trimmed placeholders <DIV></DIV>, <P>&nbsp;</P> or <DIV>&nbsp;</DIV>, falls back
                // to newXml. Any other event type leaves alertBody empty.
                switch ((SPEventType)ahp.eventData[0].eventType)
                {
                    case SPEventType.Add :
                        Globals.LogULS.WriteInformation(String.Format("Applying alert for Add event."));
                        if (string.IsNullOrEmpty(current_template.ObjectAddedXml) || current_template.ObjectAddedXml.Trim() == "<DIV></DIV>" || current_template.ObjectAddedXml.Trim() == "<P>&nbsp;</P>" || current_template.ObjectAddedXml.Trim() == "<DIV>&nbsp;</DIV>")
                        {
                            current_template.ObjectAddedXml = current_template.newXml;
                        }

                        alertBody = current_template.ObjectAddedXml;
                        break;
                    case SPEventType.Modify :
                        Globals.LogULS.WriteInformation(String.Format("Applying alert for Modify event."));
                        if (string.IsNullOrEmpty(current_template.ObjectModifyXml) || current_template.ObjectModifyXml.Trim() == "<DIV></DIV>" || current_template.ObjectModifyXml.Trim() == "<P>&nbsp;</P>" || current_template.ObjectModifyXml.Trim() == "<DIV>&nbsp;</DIV>")
                        {
                            current_template.ObjectModifyXml = current_template.newXml;
                        }

                        alertBody = current_template.ObjectModifyXml;
                        break;
                    case SPEventType.Delete :
                        Globals.LogULS.WriteInformation(String.Format("Applying alert for Delete event."));
                        if (string.IsNullOrEmpty(current_template.ObjectDeletedXml) || current_template.ObjectDeletedXml.Trim() == "<DIV></DIV>" || current_template.ObjectDeletedXml.Trim() == "<P>&nbsp;</P>" || current_template.ObjectDeletedXml.Trim() == "<DIV>&nbsp;</DIV>")
                        {
                            current_template.ObjectDeletedXml = current_template.newXml;
                        }
                        alertBody = current_template.ObjectDeletedXml;
                        break;
                }

                // The same placeholder test runs on the result, including the newXml fallback. If
                // it fails, the body stays SharePoint's default while the subject is already the
                // template's unprocessed Subject, which OnNotification still applies when
                // non-empty.
                if (String.IsNullOrEmpty(alertBody) == false && alertBody.Trim() != "<DIV></DIV>" && alertBody.Trim() != "<P>&nbsp;</P>" && alertBody.Trim() != "<DIV>&nbsp;</DIV>") 
                {
                    Globals.LogULS.WriteInformation(String.Format("Starting Macros Processing..."));
                    // Macros in the body and in the subject are processed separately against the
                    // same site, alert and handler parameters.
                    MacrosFields mfbodytosend = new MacrosFields(alertBody, site, alert, ahp);
                    bodytosend = mfbodytosend.ProcessMacrosFileds();
                    Globals.LogULS.WriteInformation(String.Format("Starting Macros Processing in subject line..."));
                    MacrosFields mfsubject = new MacrosFields(subject, site, alert, ahp);
                    subject = mfsubject.ProcessMacrosFileds();
                }
                }
                else
                {
                    // No template was found, so body and subject stay unchanged.
                    Globals.LogULS.WriteInformation(String.Format("Template not found."));
                }
            }
            else if (alert.AlertFrequency == SPAlertFrequency.Daily || alert.AlertFrequency == SPAlertFrequency.Weekly) //digest templates should be verified
            {
                Globals.LogULS.WriteInformation(String.Format("Alert type is Digest."));
                // Digests always use the list's first content type, not a per-item one. With no
                // content types, the default SPContentTypeId is used, and the "System" and
                // "Person" mapping is not applied here.
                SPContentTypeId ctid = new SPContentTypeId();
                if (list.ContentTypes.Count > 0)
                {
                    ctid = list.ContentTypes[0].Id;
                }
                
                ContentTypeName = web.AvailableContentTypes[ctid.Parent].Name;
                ListName = list.Title;
                string templateXML = "";
                templateXML = GetAlertTemplateXml(RootWeb, alert,ContentTypeName, ListName,  templateXML);

                if (string.IsNullOrEmpty(templateXML) == false)
                {
                    AlertTemplate current_template = XmlSerilizeUtility.XmlStr2Obj<AlertTemplate>(templateXML);
                    subject = current_template.Subject;
                    // Digests use only newXml, with the same placeholder test. When that test
                    // fails, the body stays default but the raw template subject is kept.
                    if (!String.IsNullOrEmpty(current_template.newXml) && current_template.newXml.Trim() != "<DIV></DIV>" && current_template.newXml.Trim() != "<P>&nbsp;</P>" && current_template.newXml.Trim() != "<DIV>&nbsp;</DIV>")
                    {
                        Globals.LogULS.WriteInformation(String.Format("Starting Macros Processing..."));
                        MacrosFields mf = new MacrosFields(current_template.newXml, site, alert, ahp);
                        bodytosend = mf.ProcessMacrosFileds();
                        Globals.LogULS.WriteInformation(String.Format("Starting Macros Processing in subject line..."));
                        MacrosFields mfsubject = new MacrosFields(subject, site, alert, ahp);
                        subject = mfsubject.ProcessMacrosFileds();

                    }

                }
            }
            // CultureInfo is compared by reference, so the original UI culture is restored only if
            // it was replaced above.
            if (CurrentCulture != System.Threading.Thread.CurrentThread.CurrentUICulture)
                System.Threading.Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        }
        /// <summary>
        /// Reads the fixed-name template list from the given web; the indexer throws if the list is
        /// missing. A "List Instance" template matching content type name, alert type and list
        /// title is tried first. If none exists, a "Content Type" template matching content type
        /// name and alert type is tried. The first item's "Template Xml" is returned; otherwise the
        /// templatexml argument passes through.
        /// </summary>
        private static string GetAlertTemplateXml(SPWeb web, SPAlert alert, string contenttypename , string listname , string templatexml)
        {
            Globals.LogULS.WriteInformation(String.Format("Getting Template List...."));
            SPList alerttemplatelist = web.Lists["HarePoint Custom Alert Templates"];
            Globals.LogULS.WriteInformation(String.Format("Template List has been loaded."));

            SPQuery spquery = new SPQuery();
            
            string AlertType = "";
            // Immediate gives "Immediate", and every other frequency gives "Digest", matching the
            // AlertType keys used by CustomAlertTemplate.
            if (alert.AlertFrequency == SPAlertFrequency.Immediate)
            {
                AlertType = alert.AlertFrequency.ToString();
            }
            else
            {
                AlertType = "Digest";
            }

            // Names are XML-escaped so characters such as & or < can't break the CAML. For
            // example, "R&D Tasks" becomes "R&amp;D Tasks".
            string safeContentTypeName = System.Security.SecurityElement.Escape(contenttypename);
            string safeListName = System.Security.SecurityElement.Escape(listname);

            Globals.LogULS.WriteInformation(String.Format("Getting template for List Instance..."));
            // Nested And: ListType equals the content type name, TemplateType equals "List
            // Instance", AlertType matches, and CTFieldList equals the list title.
            spquery.Query =
               string.Concat(new string[] { "<Where><And>", "<Eq>", "<FieldRef Name='ListType' />", string.Format("<Value Type='CHOICE'>{0}</Value>", safeContentTypeName), "</Eq>", "<And><Eq>", "<FieldRef Name='TemplateType' />", string.Format("<Value Type='CHOICE'>{0}</Value>", "List Instance"), "</Eq>", "<And><Eq>", "<FieldRef Name='AlertType' />", string.Format("<Value Type='CHOICE'>{0}</Value>", AlertType), "</Eq>", "<Eq>", "<FieldRef Name='CTFieldList' />", string.Format("<Value Type='Text'>{0}</Value>", safeListName), "</Eq>", "</And>", "</And>", "</And></Where>" });
            SPListItemCollection spiCollection = alerttemplatelist.GetItems(spquery);
            if (spiCollection.Count == 0)
            {
                Globals.LogULS.WriteInformation(String.Format("Getting template for List content type..."));
                spquery = new SPQuery();
                spquery.Query =
                    string.Concat(new string[] { "<Where><And>", "<Eq>", "<FieldRef Name='ListType' />", string.Format("<Value Type='CHOICE'>{0}</Value>", safeContentTypeName), "</Eq>", "<And><Eq>", "<FieldRef Name='TemplateType' />", string.Format("<Value Type='CHOICE'>{0}</Value>", "Content Type"), "</Eq>", 
                     "<Eq>", "<FieldRef Name='AlertType' />", string.Format("<Value Type='CHOICE'>{0}</Value>", AlertType), "</Eq>",
                     "</And></And></Where>" });
                spiCollection = alerttemplatelist.GetItems(spquery);
            }
            // The query sets no order, so when several items match, whichever comes first is used.
            if (spiCollection.Count > 0)
            {
                SPListItem spitem = spiCollection[0];
                // Convert.ToString turns a null field value into "", so the caller treats it as no
                // template.
                templatexml = Convert.ToString(spitem["Template Xml"]);
            }
            return templatexml;
        }
    }
}
