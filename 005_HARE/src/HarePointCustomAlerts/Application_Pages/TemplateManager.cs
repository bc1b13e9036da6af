/*
 * Runs a SharePoint layouts page for editing alert templates and answers the page's client
 * callbacks, which read, preview, clear or load those templates. On every load, Page_Load copies
 * the template XML form field into the web property "TemplateTempValue" and registers a CallServer
 * script. That script sends its argument to RaiseCallbackEvent, and the result goes back to the
 * client function ReceiveServerData. RaiseCallbackEvent splits a semicolon-separated command, runs
 * the branch named by its first part and leaves the answer in resultPR, which GetCallbackResult
 * returns. Saved templates are kept as one serialized collection in a web property whose key ends
 * in "_AlertTemplates".
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.Collections;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using HarePoint.CustomAlerts.Lib;
namespace HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts
{
    /// <summary>
    /// Implements ICallbackEventHandler, so ASP.NET calls RaiseCallbackEvent and then
    /// GetCallbackResult for each client callback to this page.
    /// </summary>
    public class TemplateManagerEditor : LayoutsPageBase, System.Web.UI.ICallbackEventHandler
    {
        protected ListFormPageTitle ListFormPageTitle1;
        protected ListProperty ID_LinkTitle;
        protected CssRegistration CssRegistration1;
        protected CssRegistration CssRegistration2;
        protected ScriptLink ScriptLink1;
        protected ScriptLink ScriptLink2;

        protected Microsoft.SharePoint.WebControls.UIVersionedContent UIVersionedContent1;
        protected Microsoft.SharePoint.WebPartPages.WebPartZone Main;
        protected Microsoft.SharePoint.WebControls.FormToolBar FormToolBar1;
        protected Microsoft.SharePoint.WebControls.FormField FormField1fff;
        protected Microsoft.SharePoint.WebControls.FormField field_TemplateType;
        protected Microsoft.SharePoint.WebControls.FieldDescription FieldDescription1;
        protected Microsoft.SharePoint.WebControls.FormField field_ListType;
        protected Microsoft.SharePoint.WebControls.FieldDescription FieldDescription2;
        protected Microsoft.SharePoint.WebControls.FormField field_CTFieldList;
        protected Microsoft.SharePoint.WebControls.FormField field_AlertType;
        protected Microsoft.SharePoint.WebControls.FieldDescription FieldDescription3;
        protected Microsoft.SharePoint.WebControls.FieldDescription FieldDescription5;
        protected Microsoft.SharePoint.WebControls.FormField field_TemplateXml;

        protected System.Web.UI.WebControls.Panel previewcontainerPanel;
        protected Microsoft.SharePoint.WebControls.SaveButton savebutton;
        protected Microsoft.SharePoint.WebControls.GoBackButton gobackbutton;
        protected Microsoft.SharePoint.WebControls.UIVersionedContent UIVersionedContent2;
        protected Microsoft.SharePoint.WebControls.DelegateControl DelegateControl1;
        protected Microsoft.SharePoint.WebControls.UIVersionedContent UIVersionedContent3;

        /// <summary>
        /// Carries the answer from RaiseCallbackEvent to GetCallbackResult; it stays "" when a
        /// command has fewer than three parts.
        /// </summary>
        string resultPR = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            SPWeb CurrWeb = SPContext.Current.Web;
            // Keeps the web's previous setting so it can be restored after Update.
            bool bPrev = CurrWeb.AllowUnsafeUpdates;
            // A post back's value is the posted one: SharePoint checks its form digest.
            CurrWeb.AllowUnsafeUpdates = !Page.IsPostBack || bPrev;
            // SetProperty is used when the key already exists and AddProperty when it does not, so
            // either way the property ends up holding the field's current text; Convert.ToString
            // turns a null value into an empty string.
            if (CurrWeb.AllProperties.ContainsKey("TemplateTempValue"))
            {
                CurrWeb.SetProperty("TemplateTempValue", Convert.ToString(field_TemplateXml.Value));
            }
            else
            {
                CurrWeb.AddProperty("TemplateTempValue", Convert.ToString(field_TemplateXml.Value));
            }
            
            // Update saves the property bag change; AllowUnsafeUpdates is then set back to its
            // earlier value.
            CurrWeb.Update();
            CurrWeb.AllowUnsafeUpdates = bPrev;

            System.Web.UI.ClientScriptManager cs = Page.ClientScript;
            // Builds the client call that posts "arg" to this page and hands the reply to
            // ReceiveServerData; for example, CallServer("Preview;T1;Immediate") returns the
            // preview HTML of template T1.
            string cbReference = cs.GetCallbackEventReference(this, "arg", "ReceiveServerData", "");
            string DoCall = "function CallServer(arg, context) {" + cbReference + "; }";
            cs.RegisterClientScriptBlock(this.GetType(), "CallServer", DoCall, true);
            
        }

        public String GetLocalizedString(String source)
        {
            return HarePoint.CustomAlerts.Lib.Globals.GetLocalizedString(source, Microsoft.SharePoint.SPContext.Current.Web);
        }

        /// <summary>
        /// Deserializes the saved collection, finds the template by name and takes its variant for
        /// the given alert type. The body chosen by GetAlertPreviewString then goes through macro
        /// processing: "Immediate" uses ProcessMacrosFiledsPreviewI and any other type uses
        /// ProcessMacrosFiledsPreviewDW. Returns "" when the template has no variant of that type.
        /// </summary>
        public String GenereteAlertPreview(String TemplateName, String AlertType)
        {
            // The same key is built in every branch of RaiseCallbackEvent that reads or writes the
            // collection.
            string AlertTemplateCollectionListName = String.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");

            CustomAlertTemplateCollection templates = HarePoint.CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[AlertTemplateCollectionListName] as string);
            
            CustomAlertTemplate templat = templates.FindByTemplateName(TemplateName);
            AlertTemplate alertTemplate = templat.GetAlertTemplateByType(AlertType);

            if (alertTemplate != null)
            {
                String ProcAlerTemplate = GetAlertPreviewString(alertTemplate);
                MacrosFields mf = new MacrosFields(ProcAlerTemplate);
                if (AlertType == "Immediate")
                {
                    return mf.ProcessMacrosFiledsPreviewI();
                }
                else
                {
                    return mf.ProcessMacrosFiledsPreviewDW();
                }
            }

            return "";
        }

        /// <summary>
        /// Takes the first body that is neither empty nor exactly "&lt;DIV&gt;&lt;/DIV&gt;",
        /// checking newXml, ObjectAddedXml, ObjectModifyXml and ObjectDeletedXml in that order. For
        /// example, newXml "&lt;DIV&gt;&lt;/DIV&gt;" with ObjectAddedXml "&lt;p&gt;x&lt;/p&gt;"
        /// yields "&lt;p&gt;x&lt;/p&gt;". If all four are empty or the placeholder, the result is
        /// "". The comparison is case-sensitive.
        /// </summary>
        private static string GetAlertPreviewString(AlertTemplate templatesFindByTemplateNameGetAlertTemplateByType)
        {
            string res = "";

            if (!String.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.newXml) && templatesFindByTemplateNameGetAlertTemplateByType.newXml != "<DIV></DIV>")
                res = templatesFindByTemplateNameGetAlertTemplateByType.newXml;
            else if (!String.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.ObjectAddedXml) && templatesFindByTemplateNameGetAlertTemplateByType.ObjectAddedXml != "<DIV></DIV>")
                res = templatesFindByTemplateNameGetAlertTemplateByType.ObjectAddedXml;
            else if (!String.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.ObjectModifyXml) && templatesFindByTemplateNameGetAlertTemplateByType.ObjectModifyXml != "<DIV></DIV>")
                res = templatesFindByTemplateNameGetAlertTemplateByType.ObjectModifyXml;
            else if (!String.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.ObjectDeletedXml) && templatesFindByTemplateNameGetAlertTemplateByType.ObjectDeletedXml != "<DIV></DIV>")
                res = templatesFindByTemplateNameGetAlertTemplateByType.ObjectDeletedXml;
            return res;
        }

        /// <summary>
        /// Called after RaiseCallbackEvent within the same callback, so it returns whatever that
        /// call stored.
        /// </summary>
        public string GetCallbackResult()
        {
            return resultPR;
        }

        public void RaiseCallbackEvent(string eventArgument)
        {
            // Each part is trimmed, so "LR; T1 ; Daily" becomes "LR", "T1" and "Daily".
            String[] mArgs = eventArgument.Split(';');
            for (int idx = 0; idx < mArgs.Length; idx++)
                mArgs[idx] = mArgs[idx].Trim();
            // Only commands with three or more parts are handled. LS and PreviewL therefore still
            // need two placeholder parts even though they read only the command word.
            if (mArgs.Length > 2)
            {
                if (mArgs[0] == "LS")
                {
                    // LS reads the subject from the template XML posted in the form field, not
                    // from the saved collection.
                    AlertTemplate alertTemplate = XmlSerilizeUtility.XmlStr2Obj<AlertTemplate>(Convert.ToString(field_TemplateXml.Value));

                    resultPR = alertTemplate.Subject;
                }
                else if (mArgs[0] == "LR")
                {
                    string AlertTemplateCollectionListName = String.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");

                    CustomAlertTemplateCollection templates = HarePoint.CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[AlertTemplateCollectionListName] as string);

                    CustomAlertTemplate templat = templates.FindByTemplateName(mArgs[1]);
                    AlertTemplate alertTemplate = templat.GetAlertTemplateByType(mArgs[2]);
                    // Returns "" when the template has no variant of the requested type.
                    resultPR = alertTemplate == null ? "" : alertTemplate.Subject;
                }
                else if (mArgs[0] == "Preview")
                {
                    resultPR = GenereteAlertPreview(mArgs[1], mArgs[2]);
                }
                else if (mArgs[0] == "Clean")
                {
                    string AlertTemplateCollectionListName = String.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");

                    CustomAlertTemplateCollection templates = HarePoint.CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[AlertTemplateCollectionListName] as string);

                    CustomAlertTemplate templat = templates.FindByTemplateName(mArgs[1]);
                    // Clean calls SaveChanges with the type and five empty strings. The whole
                    // collection is then serialized back under the same key and saved.
                    templat.SaveChanges(mArgs[2], "", "", "", "", "");
                    

                    SPContext.Current.Web.SetProperty(AlertTemplateCollectionListName, HarePoint.CustomAlerts.Lib.XmlSerilizeUtility.Obj2XmlStr(templates));
                    SPContext.Current.Web.Update();
                }
                else if (mArgs[0] == "ListIstances")
                {
                    List<String> Lists = new List<string>();
                    // mArgs[1] is used as the content type key in AvailableContentTypes; each
                    // usage that points to a list adds that list's title once.
                    IList<SPContentTypeUsage> usages = SPContentTypeUsage.GetUsages(SPContext.Current.Web.AvailableContentTypes[mArgs[1]]);
                    for (int idx = 0; idx < usages.Count; idx++)
                    {
                        if (usages[idx].IsUrlToList)
                        {
                            // A usage whose list cannot be opened is left out, and the loop
                            // continues with the next one.
                            try
                            {
                                SPList list = SPContext.Current.Web.GetList(usages[idx].Url);
                                if (!Lists.Contains(list.Title))
                                {
                                    Lists.Add(list.Title);
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                    // Titles are joined with ";", for example "Tasks;Issues"; the result is ""
                    // when no list was found.
                    resultPR = String.Join(";", Lists.ToArray());
                }
                else if (mArgs[0] == "PreviewL")
                {

                    // PreviewL previews the posted field XML, and the preview routine is chosen by
                    // the template's own AlertType rather than by an argument.
                    AlertTemplate alertTemplate = XmlSerilizeUtility.XmlStr2Obj<AlertTemplate>(Convert.ToString(field_TemplateXml.Value));

                    String ProcAlerTemplate = GetAlertPreviewString(alertTemplate);
                    MacrosFields mf = new MacrosFields(ProcAlerTemplate);
                    if (alertTemplate.AlertType == "Immediate")
                    {
                        resultPR = mf.ProcessMacrosFiledsPreviewI();
                    }
                    else
                    {
                        resultPR = mf.ProcessMacrosFiledsPreviewDW();
                    }
                }
                else
                {
                    // Any other command word loads the named variant, returns it as XML and also
                    // stores it in "TemplateTempValue", the same property Page_Load writes.
                    string AlertTemplateCollectionListName = String.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");

                    CustomAlertTemplateCollection templates = HarePoint.CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[AlertTemplateCollectionListName] as string);

                    CustomAlertTemplate templat = templates.FindByTemplateName(mArgs[1]);
                    AlertTemplate alertTemplate = templat.GetAlertTemplateByType(mArgs[2]);
                    resultPR = XmlSerilizeUtility.Obj2XmlStr(alertTemplate);


                    SPWeb CurrWeb = SPContext.Current.Web;
                    bool bPrev = CurrWeb.AllowUnsafeUpdates;
                    // Unsafe updates are switched on here whatever their earlier state, and the
                    // saved value is restored after Update.
                    CurrWeb.AllowUnsafeUpdates = true;
                    if (CurrWeb.AllProperties.ContainsKey("TemplateTempValue"))
                    {
                        CurrWeb.SetProperty("TemplateTempValue", resultPR);
                    }
                    else
                    {
                        CurrWeb.AddProperty("TemplateTempValue", resultPR);
                    }
                    CurrWeb.Update();
                    CurrWeb.AllowUnsafeUpdates = bPrev;
                }

            }



        }
    }
}
