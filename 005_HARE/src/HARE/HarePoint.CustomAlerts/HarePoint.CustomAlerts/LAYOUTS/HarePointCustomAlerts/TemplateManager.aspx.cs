/*
 * Runs a SharePoint layouts page that manages alert templates and answers its client-side
 * callbacks. On load it queries the template list twice, once for content-type templates and once
 * for list-instance templates, and writes the combinations already created into two hidden fields
 * as semicolon-joined keys. It also registers a CallServer script that posts to
 * RaiseCallbackEvent. Each callback argument is a semicolon-separated command whose first part
 * picks a branch, and that branch leaves its answer in resultPR, which GetCallbackResult returns
 * to ReceiveServerData. Templates are kept as serialized XML in a web property, and every branch
 * that needs them deserializes that property and looks a template up by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using HarePoint.CustomAlerts.Lib;

namespace HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts
{
    public partial class TemplateManager : LayoutsPageBase, System.Web.UI.ICallbackEventHandler
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // The CAML query keeps only items whose TemplateType choice equals "Content Type"; the
            // second query below does the same for "List Instance".
            SPQuery query = new SPQuery();
            query.Query = "<Where><Eq><FieldRef Name='TemplateType' /><Value Type='Choice'>Content Type</Value></Eq></Where>";
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists["HarePoint Custom Alert Templates"];
            SPListItemCollection items = list.GetItems(query);

            List<string> alreadycreatedalertstemplates = new List<string>();
            foreach (SPListItem item in items)
            {
                string ListType = (string)item["List Type"];
                // Each key is "ListType-AlertType", so list type Task with alert type Immediate
                // gives "Task-Immediate".
                alreadycreatedalertstemplates.Add(string.Format("{0}-{1}", ListType, item["Alert Type"]));
            }
            // With no matching items, the join yields an empty string, so the hidden field is
            // empty rather than missing.
            createdLists.Value = string.Join(";", alreadycreatedalertstemplates.ToArray());

            SPQuery query2 = new SPQuery();
            query2.Query = "<Where><Eq><FieldRef Name='TemplateType' /><Value Type='Choice'>List Instance</Value></Eq></Where>";
            SPListItemCollection items2 = list.GetItems(query2);
            List<string> alreadycreatedalertstemplates2 = new List<string>();
            foreach (SPListItem item in items2)
            {
                string ListType = (string)item["List Type"];
                string ListInstance = (string)item["List Instances"];
                
                // List-instance keys carry three parts, "ListType-ListInstance-AlertType", such as
                // "Task-Projects-Immediate".
                alreadycreatedalertstemplates2.Add(string.Format("{0}-{1}-{2}", ListType, ListInstance, item["Alert Type"]));
            }
            createdLists2.Value = string.Join(";", alreadycreatedalertstemplates2.ToArray());

            ClientScriptManager clientScriptManager = Page.ClientScript;
            // The client call sends "arg" to the server and passes the server's reply to the
            // script function ReceiveServerData, with an empty context expression.
            string reference = clientScriptManager.GetCallbackEventReference(this, "arg", "ReceiveServerData", "");
            string script = "function CallServer(arg, context) {" + reference + "; }";
            // The final true makes ASP.NET wrap the function in script tags, and the type plus
            // "CallServer" key keeps the block from being registered twice.
            clientScriptManager.RegisterClientScriptBlock(GetType(), "CallServer", script, true);
        }

        /// <summary>
        /// Deserializes the stored template collection, finds the template by name and its alert
        /// template by type, then picks the first body that is neither empty nor
        /// "&lt;DIV&gt;&lt;/DIV&gt;", in the order newXml, ObjectAddedXml, ObjectModifyXml,
        /// ObjectDeletedXml. If all four are blank, an empty buffer still goes through the macro
        /// preview. The method returns "" only when the template has no alert template of that
        /// type.
        /// </summary>
        public string GenereteAlertPreview(string TemplateName, string AlertType)
        {
            // The same property key is built in every branch that reads or writes the stored
            // templates, so all of them must stay in step.
            string key = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");
            CustomAlertTemplateCollection templates = CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[key] as string);
            CustomAlertTemplate templatesFindByTemplateName = templates.FindByTemplateName(TemplateName);
            AlertTemplate templatesFindByTemplateNameGetAlertTemplateByType = templatesFindByTemplateName.GetAlertTemplateByType(AlertType);
            if (templatesFindByTemplateNameGetAlertTemplateByType != null)
            {
                string buffer = "";
                
                if (!string.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.newXml) && templatesFindByTemplateNameGetAlertTemplateByType.newXml!="<DIV></DIV>")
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
                
                MacrosFields macrosFields = new MacrosFields(buffer);
                // Only the exact string "Immediate" selects the immediate preview; every other
                // alert type goes through ProcessMacrosFiledsPreviewDW.
                if (AlertType == "Immediate") return macrosFields.ProcessMacrosFiledsPreviewI();
                else return macrosFields.ProcessMacrosFiledsPreviewDW(); 
            }
            return "";
        }

        /// <summary>
        /// Holds the callback answer between RaiseCallbackEvent and GetCallbackResult, which
        /// ASP.NET calls in that order within one request. A branch that sets nothing leaves it as
        /// "".
        /// </summary>
        private string resultPR = "";
        public string GetCallbackResult()
        {
            return resultPR;
        }
        
        public string GetLocalizedString(string source)
        {
            return Globals.GetLocalizedString(source, SPContext.Current.Web);
        }

        /// <summary>
        /// The argument has the form "Command;Name;Type", for example
        /// "Preview;MyTemplate;Immediate". Fewer than three parts does nothing, so the client
        /// receives "".
        /// </summary>
        public void RaiseCallbackEvent(string eventArgument)
        {
            string[] arps = eventArgument.Split(';');
            if (arps.Length > 2)
            {
                if (arps[0] == "Preview")
                {
                    resultPR = GenereteAlertPreview(arps[1], arps[2]);
                }
                else if (arps[0] == "ListIstances")
                {
                    // GetListinstances reads the alert type from the third part and writes
                    // resultPR itself.
                    GetListinstances(arps);
                }
                else if (arps[0] == "ListCT")
                {
                    SPWeb currWeb = SPContext.Current.Web;
                    // TryGetList returns null for an unknown title, so a missing list yields an
                    // empty answer.
                    SPList List = currWeb.Lists.TryGetList(arps[1]);
                    
                    if(List != null)
                    {
                        // Reports the parent content type name of each content type on the list,
                        // joined with ";".
                        resultPR = string.Join(";",List.ContentTypes.Cast<SPContentType>().Select(ct=>ct.Parent.Name ).ToArray());
                    }
                }
                else if (arps[0] == "Events")
                {
                    string key = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");
                    CustomAlertTemplateCollection templates = CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[key] as string);
                    CustomAlertTemplate templatesFindByTemplateName = templates.FindByTemplateName(arps[1]);
                    // For "Digest", nothing is assigned, so the answer stays "".
                    if (arps[2] != "Digest")
                    {
                        AlertTemplate templatesFindByTemplateNameGetAlertTemplateByType = templatesFindByTemplateName.GetAlertTemplateByType(arps[2]);
                        if (templatesFindByTemplateNameGetAlertTemplateByType == null) return;
                        // Unlike the preview, this check also treats "<DIV>&nbsp;</DIV>" as blank,
                        // so a body holding only a non-breaking space is not listed.
                        if(!string.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.newXml) && templatesFindByTemplateNameGetAlertTemplateByType.newXml!="<DIV></DIV>" && templatesFindByTemplateNameGetAlertTemplateByType.newXml !="<DIV>&nbsp;</DIV>")
                        {
                            resultPR = "All";
                        }
                        if (!string.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.ObjectAddedXml) && templatesFindByTemplateNameGetAlertTemplateByType.ObjectAddedXml !="<DIV></DIV>"  && templatesFindByTemplateNameGetAlertTemplateByType.ObjectAddedXml !="<DIV>&nbsp;</DIV>")
                        {
                            resultPR += ", Add";
                        }
                        if (!string.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.ObjectModifyXml) && templatesFindByTemplateNameGetAlertTemplateByType.ObjectModifyXml !="<DIV></DIV>"  && templatesFindByTemplateNameGetAlertTemplateByType.ObjectModifyXml!="<DIV>&nbsp;</DIV>") 
                        {
                            resultPR += ", Modified";
                        }
                        if (!string.IsNullOrEmpty(templatesFindByTemplateNameGetAlertTemplateByType.ObjectDeletedXml) && templatesFindByTemplateNameGetAlertTemplateByType.ObjectDeletedXml!="<DIV></DIV>"  && templatesFindByTemplateNameGetAlertTemplateByType.ObjectDeletedXml!="<DIV>&nbsp;</DIV>")
                        {
                            resultPR += ", Deleted";
                        }
                        // The leading separator appears only when newXml is blank; for example,
                        // Add and Deleted alone give ", Add, Deleted", which becomes "Add,
                        // Deleted", while a filled newXml with Modified gives "All, Modified".
                        if (resultPR.StartsWith(", "))
                        {
                            resultPR = resultPR.Remove(0, 2);
                        }
                        // The answer is "Subject;Events", for example "New item;All, Modified";
                        // the client splits it on the first ";".
                        resultPR = templatesFindByTemplateNameGetAlertTemplateByType.Subject + ";" + resultPR;
                        return;
                    }
                    
                }
                else if (arps[0] == "Clean")
                {
                    string key = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");
                    CustomAlertTemplateCollection templates = CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[key] as string);
                    CustomAlertTemplate templatesFindByTemplateName = templates.FindByTemplateName(arps[1]);


                    // Passes the alert type from the third part plus five empty strings to
                    // SaveChanges on the named template.
                    templatesFindByTemplateName.SaveChanges(arps[2], "", "", "", "", "");

                    // The collection is serialized back into the same property, and Update is
                    // needed for the changed property to be saved on the web.
                    SPContext.Current.Web.SetProperty(key, CustomAlerts.Lib.XmlSerilizeUtility.Obj2XmlStr(templates));
                    SPContext.Current.Web.Update();
                }
                else
                {
                    // Any other command returns the selected alert template serialized as XML.
                    string key = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");
                    CustomAlertTemplateCollection templates = CustomAlerts.Lib.XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[key] as string);
                    CustomAlertTemplate templatesFindByTemplateName = templates.FindByTemplateName(arps[1]);
                    AlertTemplate templatesFindByTemplateNameGetAlertTemplateByType = templatesFindByTemplateName.GetAlertTemplateByType(arps[2]);
                    resultPR = CustomAlerts.Lib.XmlSerilizeUtility.Obj2XmlStr(templatesFindByTemplateNameGetAlertTemplateByType);
                }
            }
        }

        /// <summary>
        /// Builds the list titles for which list-instance templates of the given alert type do not
        /// yet cover every content type. First it groups the existing templates by list instance,
        /// then it checks each list in the current web against that grouping.
        /// </summary>
        private void GetListinstances(string[] paramsPR)
        {
            SPList ctPcktempl = SPContext.Current.Web.Lists["HarePoint Custom Alert Templates"];
            SPQuery queryPR = new SPQuery();
            // The alert type is trimmed and XML-escaped before going into the CAML, so characters
            // such as "<" or "&" cannot break the query.
            queryPR.Query = string.Concat(new string[]
				{
					"<Where><And>", 
					"<Eq>", 
					"<FieldRef Name='TemplateType' />", 
					"<Value Type='CHOICE'>List Instance</Value>", 
					"</Eq>", 
					"<Eq>", 
					"<FieldRef Name='AlertType' />", 
					string.Format("<Value Type='CHOICE'>{0}</Value>", System.Security.SecurityElement.Escape(paramsPR[2].Trim())), 
					"</Eq>", 
					"</And>", 
					"</Where>"
				});

            SPListItemCollection items = ctPcktempl.GetItems(queryPR);
            // Maps each list instance name to the distinct list types that already have a template
            // for this alert type.
            Dictionary<string, List<string>> alreadycreatedalertstemplates = new Dictionary<string, List<string>>();
            if (items.Count > 0)
            {
                foreach (SPListItem item in items)
                {
                    string ListInstance = (string)item["List Instances"];
                    if (!alreadycreatedalertstemplates.ContainsKey(ListInstance))
                    {
                        alreadycreatedalertstemplates.Add(ListInstance, new List<string>());
                    }
                    List<string> currentalertstypes = alreadycreatedalertstemplates[ListInstance];
                    string ListType = (string)item["List Type"];
                    if (!currentalertstypes.Contains(ListType))
                    {
                        currentalertstypes.Add(ListType);
                    }
                }
            }

            List<string> availableLists = new List<string>();
            SPListCollection lists = SPContext.Current.Web.Lists;
            for(int i=0; i < lists.Count;i++)
            {
                IEnumerable<string> listscollectionContentTypeNames = lists[i].ContentTypes.Cast<SPContentType>().Select(ct => ct.Parent.Name);
                string listscollectionTitle = lists[i].Title;
                // A list with no template yet is offered directly.
                if (!availableLists.Contains(listscollectionTitle) && !alreadycreatedalertstemplates.ContainsKey(listscollectionTitle))
                {
                    availableLists.Add(listscollectionTitle);
                }
                else if (listscollectionContentTypeNames.Any(lctn => !alreadycreatedalertstemplates[listscollectionTitle].Contains(lctn)))
                {
                    availableLists.Add(listscollectionTitle);
                }
            }
            
            // The available titles are returned joined with ";", which is an empty string when
            // none qualify.
            resultPR = string.Join(";", availableLists.ToArray());
        }
    }
}
