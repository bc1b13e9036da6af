/*
 * Backs a display page for a single alert template and answers its client callbacks through the
 * same CallServer and ReceiveServerData pattern. RaiseCallbackEvent trims each semicolon-separated
 * part, picks a branch by the first part and leaves the answer in resultPR for GetCallbackResult.
 * Some branches read template XML posted in the field_TemplateXml control, while others load the
 * stored collection from the web property and look a template up by name and alert type.
 * GetAlertPreviewString chooses the body for both preview paths.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System.Collections.Generic;
using HarePoint.CustomAlerts.Lib;

namespace HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts
{
    public partial class TemplateManagerDisplay : LayoutsPageBase, System.Web.UI.ICallbackEventHandler
    {
        protected void Page_Load(object sender, EventArgs e)
        {
           ClientScriptManager clientScriptManager = Page.ClientScript;
            string reference = clientScriptManager.GetCallbackEventReference(this, "arg", "ReceiveServerData", "");
            string script = "function CallServer(arg, context) {" + reference + "; }";
            clientScriptManager.RegisterClientScriptBlock(GetType(), "CallServer", script, true);
        }

        public string GetLocalizedString(string source)
        {
            return Globals.GetLocalizedString(source, SPContext.Current.Web);
        }

        /// <summary>
        /// Unlike the manager page's preview, this one also calls SaveChanges with empty values for
        /// the alert type and writes the whole collection back to the web property. The preview
        /// body is read before that call, so it reflects the template as stored beforehand. The
        /// method returns "" without saving when the alert template is not found.
        /// </summary>
        public string GenereteAlertPreview( string TemplateName , string AlertType )
        {
            string key = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");
            CustomAlertTemplateCollection templates = CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[key] as string);
            CustomAlertTemplate templatesFindByTemplateName = templates.FindByTemplateName(TemplateName);
            AlertTemplate templatesFindByTemplateNameGetAlertTemplateByType = templatesFindByTemplateName.GetAlertTemplateByType(AlertType);
            if (templatesFindByTemplateNameGetAlertTemplateByType != null)
            {
                string buffer = GetAlertPreviewString(templatesFindByTemplateNameGetAlertTemplateByType);
                    
                templatesFindByTemplateName.SaveChanges(AlertType, "", "", "", "", "");

                SPContext.Current.Web.SetProperty(key, CustomAlerts.Lib.XmlSerilizeUtility.Obj2XmlStr(templates));
                SPContext.Current.Web.Update();
                MacrosFields macrosFields = new MacrosFields(buffer);
                if (AlertType == "Immediate") return macrosFields.ProcessMacrosFiledsPreviewI();
                else return macrosFields.ProcessMacrosFiledsPreviewDW(); 
            }
            return "";
        }

        /// <summary>
        /// Returns the first body that is neither empty nor "&lt;DIV&gt;&lt;/DIV&gt;", in the order
        /// newXml, ObjectAddedXml, ObjectModifyXml, ObjectDeletedXml, or "" when none qualifies.
        /// "&lt;DIV&gt;&amp;nbsp;&lt;/DIV&gt;" counts as content here.
        /// </summary>
        private static string GetAlertPreviewString(AlertTemplate templatesFindByTemplateNameGetAlertTemplateByType)
        {
            string buffer = "";
            if (!string.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.newXml) && templatesFindByTemplateNameGetAlertTemplateByType.newXml != "<DIV></DIV>")
            {
                buffer = templatesFindByTemplateNameGetAlertTemplateByType.newXml;
            }
            else if (!string.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.ObjectAddedXml) && templatesFindByTemplateNameGetAlertTemplateByType.ObjectAddedXml != "<DIV></DIV>")
            {
                buffer = templatesFindByTemplateNameGetAlertTemplateByType.ObjectAddedXml;
            }
            else if (!string.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.ObjectModifyXml) && templatesFindByTemplateNameGetAlertTemplateByType.ObjectModifyXml != "<DIV></DIV>")
            {
                buffer = templatesFindByTemplateNameGetAlertTemplateByType.ObjectModifyXml;
            }
            else if (!string.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.ObjectDeletedXml) && templatesFindByTemplateNameGetAlertTemplateByType.ObjectDeletedXml != "<DIV></DIV>")
            {
                buffer = templatesFindByTemplateNameGetAlertTemplateByType.ObjectDeletedXml;
            }
            return buffer;
        }

        private string resultPR = "";
        public string GetCallbackResult()
        {
            return resultPR;
        }

        public void RaiseCallbackEvent(string eventArgument)
        {
            string[] arps = eventArgument.Split(';');
            // Trimming lets " Preview ; MyTemplate ; Immediate " match the same branches as the
            // untrimmed form.
            for (int i = 0; i < arps.Length; i++ )
            {
                arps[i] = arps[i].Trim();
            }
            if (arps.Length > 2)
            {
                if (arps[0] == "LS")
                {
                    // Still requires three parts, but only the posted template XML is used, and
                    // its Subject is returned.
                    AlertTemplate Template = XmlSerilizeUtility.XmlStr2Obj<AlertTemplate>(Convert.ToString(field_TemplateXml.Value));
                    resultPR = Template.Subject;
                }
                else if (arps[0] == "Preview")
                {
                    resultPR = GenereteAlertPreview(arps[1], arps[2]);
                }
                else if (arps[0] == "ListIstances")
                {
                    List<string> availableLists = new List<string>();
                    // The second part names a content type among those available to the web.
                    // GetUsages lists where that content type is used, and only usages that point
                    // at a list are kept.
                    IList<SPContentTypeUsage> usages = SPContentTypeUsage.GetUsages(SPContext.Current.Web.AvailableContentTypes[arps[1]]);
                    for (int i = 0; i < usages.Count;i++ )
                    {
                        if (usages[i].IsUrlToList)
                        {
                            try
                            {
                                // A usage URL that fails to resolve is skipped so the remaining
                                // usages are still processed, and each list title is added once.
                                SPList list = SPContext.Current.Web.GetList(usages[i].Url);
                                if (!availableLists.Contains(list.Title))
                                {
                                    availableLists.Add(list.Title);
                                }
                            }
                            catch { }
                        }
                    }
                    resultPR = string.Join(";", availableLists.ToArray());
                }
                else if (arps[0] == "PreviewL")
                {
                    AlertTemplate nTemplate = XmlSerilizeUtility.XmlStr2Obj<AlertTemplate>(Convert.ToString(field_TemplateXml.Value));
                    string buffer = GetAlertPreviewString(nTemplate);
                    MacrosFields macrosFields = new MacrosFields(buffer);
                    // The posted template's own AlertType chooses the preview, not the third
                    // callback part.
                    if (nTemplate.AlertType == "Immediate") resultPR = macrosFields.ProcessMacrosFiledsPreviewI();
                    else resultPR = macrosFields.ProcessMacrosFiledsPreviewDW(); 
                }
                else
                {
                    // Any other command returns the stored alert template for the given name and
                    // type, serialized as XML.
                    string key = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");
                    CustomAlertTemplateCollection templates = CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[key] as string);
                    CustomAlertTemplate templatesFindByTemplateName = templates.FindByTemplateName(arps[1]);
                    AlertTemplate templatesFindByTemplateNameGetAlertTemplateByType = templatesFindByTemplateName.GetAlertTemplateByType(arps[2]);
                    resultPR = CustomAlerts.Lib.XmlSerilizeUtility.Obj2XmlStr(templatesFindByTemplateNameGetAlertTemplateByType);
                }
            }
        }
    }
}
