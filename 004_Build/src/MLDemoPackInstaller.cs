/*
 * Fills a SharePoint web with demo help desk data. It first resolves the configured technician and
 * user principals into pools of user IDs. It then makes sure a support page carries the client web
 * part and stores that page's URLs in the configuration. Next it creates SLA rules from XML files
 * and replays list XML files, in the order the sequence builder gives, into the matching lists.
 * Finally it back-dates requests whose status is above zero, together with their comments. The
 * requestsUsers, requestsSupportRep and requestsExists maps are filled while Requests rows are
 * deployed and read by comment rows, so request rows must be deployed before their comment rows.
 */
namespace ValtaLia
{
    using System;
    using System.Collections.Generic;
    using Microsoft.SharePoint;
    using System.IO;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebPartPages;
    using System.Threading;
    using System.Globalization;
    using HarePoint.SharePoint.HelpDesk.Extensions;
    using HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings;

    internal partial class MLDemoPackInstaller
    {
        /// <summary>
        /// Gets the SLA settings list.
        /// </summary>
        /// <value>The SLA settings list.</value>
        public SPList SLASettingsList
        {
            get
            {
                // The list is looked up again on every access and is not cached; TryGetList yields
                // null when the web has no such list.
                return this.Web.TryGetList(HarePoint.SharePoint.HelpDesk.Utils.MLBuiltInLists.SLASettings);
            }
        }

        #region Constructors
        /// <summary>
        /// Only stores the web; Config and MyContext are resolved lazily on first use.
        /// </summary>
        public MLDemoPackInstaller(SPWeb web)
        {
            this.Web = web;
        }

        private SPWeb web;
        /// <summary>
        /// Stays null until Deploy assigns it, just before DeployDemoData walks it.
        /// </summary>
        private List<MLDemoPackSequenceBuilder.MLListEntry> deploySequence;
        /// <summary>
        /// DeployListData sets this to false and then to true around two DeployField calls for a
        /// lookup field. False creates or rewrites the field's schema without its list binding, and
        /// true binds it to the target list.
        /// </summary>
        private bool binding;
        private SPContext context;
        private HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings.MLHelpDeskConfig config;
        /// <summary>
        /// Set by CheckUrlsAndWebPartPage and used to build the request form template URL.
        /// </summary>
        private Guid requestsListGuid;
        /// <summary>
        /// Keyed by the inner text of a Requests row's first child node, with the value being the
        /// user ID put into that row's User field. A comment row looks up the same key, so its
        /// first child's text must equal that of its request row.
        /// </summary>
        private Dictionary<string, int> requestsUsers = new Dictionary<string, int>();
        /// <summary>
        /// Same keying as requestsUsers, but holds the technician ID chosen for each request row.
        /// </summary>
        private Dictionary<string, int> requestsSupportRep = new Dictionary<string, int>();
        /// <summary>
        /// Pool for random requesters: the configured users who are not technicians, or all
        /// configured users when that leaves nobody.
        /// </summary>
        private List<int> acceptableUsers = new List<int>();
        /// <summary>
        /// Technician IDs with site groups expanded to their members and duplicates removed.
        /// </summary>
        private List<int> fullListTechs = new List<int>();
        /// <summary>
        /// Titles of Requests rows skipped because an item with that title already existed; comment
        /// rows with one of these titles are skipped as well.
        /// </summary>
        private List<string> requestsExists = new List<string>();

        protected SPContext MyContext
        {
            get
            {
                // Cached after the first read; SPContext.Current is null when no SharePoint
                // request context exists.
                if (context == null)
                    context = SPContext.Current;

                return context;
            }
        }

        protected HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings.MLHelpDeskConfig Config
        {
            get
            {
                if (config == null)
                {
                    // The site ID comes from SPContext.Current rather than from Web, so the first
                    // access needs a current context.
                    config = HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings.MLHelpDeskConfig.GetConfig(SPContext.Current.Site.ID, this.Web.ID);
                }
                return config;
            }
        }

        protected SPWeb Web
        {
            get
            {
                return web;
            }
            set
            {
                web = value;
            }
        }
        #endregion
        #region validation
        private bool IsTechniciansEstablished()
        {
            // Counts configured principals, not resolved users; a group with no members still
            // counts here.
            if (Config.UserPermissions.Technicians.Count == 0)
            {
                return false;
            }
            return true;
        }

        private bool isUsersEstablished()
        {
            if (Config.UserPermissions.Users.Count == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns null when the demo pack may be installed, otherwise a localized message.
        /// Existing requests win over everything else, then both lists missing, then technicians,
        /// then users. For example, 0 technicians and 2 users gives the
        /// DemoPackErrorTechniciansUndefined text.
        /// </summary>
        public string CheckSettings()
        {
            string errorMessage = null;

            // Any item at all in Requests blocks installation, so existing data is never mixed
            // with demo rows at this check.
            if (Web.TryGetList(HarePoint.SharePoint.HelpDesk.Utils.MLBuiltInLists.Requests).ItemCount > 0)
            {
                errorMessage = HarePoint.SharePoint.HelpDesk.Utils.MLUtils.GetLocalizedString("DemoDataRequestsExist");
                return errorMessage;
            }

            if (!IsTechniciansEstablished() && !isUsersEstablished())
            {
                errorMessage = this.GetLocalizedString("DemoPackErrorListsUndefined");
            }
            else
            {
                if (!IsTechniciansEstablished())
                {
                    errorMessage = this.GetLocalizedString("DemoPackErrorTechniciansUndefined");
                }
                else
                {
                    if (!isUsersEstablished())
                    {
                        errorMessage = this.GetLocalizedString("DemoPackErrorUsersUndefined");
                    }
                }
            }
            return errorMessage;
        }
        #endregion
        #region Deploy methods

        /// <summary>
        /// MakeUserAndTechFullLists runs first because it throws MLNoUsersException when a pool is
        /// empty, and that stops everything before any list is written. ChangeStatusFromOpen runs
        /// last because it finds request items by title and queries their comments, and both must
        /// already have been deployed.
        /// </summary>
        public void Deploy()
        {
            MakeUserAndTechFullLists();
            CheckUrlsAndWebPartPage();
            deploySequence = MLDemoPackSequenceBuilder.BuildSequence();
            CreateSlaRules();
            DeployDemoData();
            ChangeStatusFromOpen();
        }

        /// <summary>
        /// Copies the raw UTF-16 code units in machine byte order, two bytes per character and with
        /// no byte order mark; "ab" becomes 4 bytes.
        /// </summary>
        private static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * 2];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Does nothing more if both URL properties are already set. Otherwise it ensures
        /// Support.aspx exists at the web root and adds the client web part when the page looks
        /// untouched and has no parts, then writes both URLs and saves the config. Any exception is
        /// logged through MLULS and swallowed so Deploy continues.
        /// </summary>
        private void CheckUrlsAndWebPartPage()
        {
            SPList requestsList = this.Web.TryGetList(HarePoint.SharePoint.HelpDesk.Utils.MLBuiltInLists.Requests);
            if (requestsList == null)
            {
                return;
            }
            requestsListGuid = requestsList.ID;
            try
            {
                if (Config.properties.ContainsKey("userrequestviewformtemplate") && Config.properties.ContainsKey("userrequestview") && !string.IsNullOrEmpty( Config.properties["userrequestviewformtemplate"].ToString()) && !string.IsNullOrEmpty( Config.properties["userrequestview"].ToString()))
                {
                    return;
                }
                // The page markup comes from a localized resource and is written with the raw
                // UTF-16 encoding of GetBytes.
                byte[] file = GetBytes(HarePoint.SharePoint.HelpDesk.Utils.MLUtils.GetLocalizedString("DemoDataDefaultAspx"));
                SPFile aspxFile = Web.GetFile("Support.aspx");
                if (!aspxFile.Exists)
                {
                    aspxFile = Web.RootFolder.Files.Add("Support.aspx", file);
                }

                // Treats the page as customized when it was last modified 5 or more minutes after
                // creation. Created 10:00 and modified 10:07 gives 10:05 <= 10:07, so the method
                // returns; modified at 10:02 lets it continue. Returning here also skips writing
                // the URL properties.
                if (DateTime.Compare(aspxFile.TimeCreated.AddMinutes(5), aspxFile.TimeLastModified) <= 0)
                {
                    return;
                }
                else
                {
                    SPLimitedWebPartManager manager = aspxFile.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
                    if (manager != null)
                    {
                        // A page that already holds web parts likewise ends the method before the
                        // URLs are written.
                        if (manager.WebParts.Count > 0)
                        {
                            return;
                        }
                        // The using block disposes the manager once the part has been added.
                        using (manager)
                        {
                            HarePoint.SharePoint.HelpDesk.WebPart.MLClientWebPart clientWebPart = new HarePoint.SharePoint.HelpDesk.WebPart.MLClientWebPart();
                            clientWebPart.ZoneID = "Top";
                            clientWebPart.HelpDeskWebUrl = this.Web.Url;
                            clientWebPart.Title = "HarePoint HelpDesk Web Part";
                            clientWebPart.Description = "Web Part to view, create and manage requests";
                            manager.AddWebPart(clientWebPart, "Top", 0);
                        }
                    }
                }
                // The [%RequestID%] token is kept literally in the stored URL; nothing here
                // substitutes it.
                string listRelativeUrl = string.Format("Support.aspx?mlwebpartmode=Request&ContextListID={0}&ContextID=[%RequestID%]", requestsListGuid.ToString());
                SetPropertyValue("userrequestviewformtemplate", SPUtility.ConcatUrls(this.Web.Url, listRelativeUrl));
                SetPropertyValue("userrequestview", SPUtility.ConcatUrls(this.Web.Url, "Support.aspx"));
                // Saves both property changes; SetPropertyValue alone only changes the in-memory
                // dictionary.
                Config.UpdateConfig();
            }
            catch (Exception ex)
            {
                MLULS.SendException(ex);
            }
        }

        /// <summary>
        /// Adds the key or overwrites its value, in memory only; Config.UpdateConfig persists it.
        /// </summary>
        private void SetPropertyValue(string propKey, string propValue)
        {
            if (Config.properties.ContainsKey(propKey))
            {
                Config.properties[propKey] = propValue;
            }
            else
            {
                Config.properties.Add(propKey, propValue);
            }
        }

        /// <summary>
        /// Resolves each sequence entry's file under listDir in the SharePoint setup directory and
        /// skips missing files without a message. The text goes through StripXmlNamespace before
        /// parsing, and the XPath queries later use unprefixed names such as /List.
        /// </summary>
        private void DeployDemoData()
        {
            string listPath = SPUtility.GetGenericSetupPath(MLDemoPackInstaller.listDir);
            foreach (MLDemoPackSequenceBuilder.MLListEntry item in deploySequence)
            {
                string filePath = Path.Combine(listPath, item.resName);
                if (File.Exists(filePath))
                {
                    DeployList(File.ReadAllText(filePath).StripXmlNamespace());
                }
            }
        }

        private void ChangeStatusFromOpen()
        {
            // Reads the same Requests XML a second time, once all lists have been deployed.
            string filePath = Path.Combine(SPUtility.GetGenericSetupPath(MLDemoPackInstaller.listDir), "HHDRequests.xml");
            if (File.Exists(filePath))
            {
                ReplaceStatusValues(File.ReadAllText(filePath).StripXmlNamespace());
            }
        }

        /// <summary>
        /// For each row, the Title child must come before RequestStatus, because title is reset to
        /// empty per row and is read while the children are walked. Only a title that matches
        /// exactly one item is updated; zero or several matches are skipped.
        /// </summary>
        private void ReplaceStatusValues(String xml)
        {
            SPList list = this.Web.TryGetList(HarePoint.SharePoint.HelpDesk.Utils.MLBuiltInLists.Requests);
            if (list == null)
            {
                return;
            }
            SPField field = list.Fields.GetFieldByInternalName("RequestStatus");
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(xml);
            foreach (System.Xml.XmlNode rowNode in xmlDoc.SelectNodes("/List/Data/Rows/Row"))
            {
                string title = "";
                foreach (System.Xml.XmlNode itemNode in rowNode.ChildNodes)
                {
                    string fieldName = itemNode.Attributes["Name"].Value;
                    if (fieldName == "Title")
                        title = itemNode.InnerText;
                    if (fieldName == "RequestStatus")
                    {
                        string statusValue = itemNode.InnerText;
                        SPQuery query = new SPQuery();
                        query.Query = string.Format("<Where><Eq><FieldRef Name=\"Title\"/><Value Type=\"Text\">{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(title));
                        SPListItemCollection res = list.GetItems(query);
                        if (res.Count == 1)
                        {
                            SPListItem item = res[0];
                            // Passing "true" makes SetLookupFieldValue resolve the status by
                            // static ID rather than by title; any failure there leaves the field
                            // unchanged.
                            SetLookupFieldValue(field as SPFieldLookup, item, statusValue, "true");
                            // A non-numeric status text makes Convert.ToInt32 throw here.
                            if (Convert.ToInt32(statusValue) > 0) //resolved, completed
                            {
                                DateTime createDate = (DateTime)item["Created"];
                                Random random = new Random();
                                // Random.Next excludes its upper bound, so an item is moved back 2
                                // to 6 days plus 50 to 299 minutes. For example, days 3 and
                                // minutes 100 move Created back by 3 days 1 hour 40 minutes.
                                int days = random.Next(2, 7);
                                int minutes = random.Next(50, 300);
                                item["Created"] = createDate.AddDays(0 - days).AddMinutes(0 - minutes);
                                SPList commentsList = this.Web.TryGetList(HarePoint.SharePoint.HelpDesk.Utils.MLBuiltInLists.RequestComments);
                                SPQuery commentsQuery = new SPQuery();
                                commentsQuery.Query = string.Format("<Where><Eq><FieldRef Name='Request' LookupId='TRUE' /><Value Type='Integer'>{0}</Value></Eq></Where>", item.ID);
                                SPListItemCollection comments = commentsList.GetItems(commentsQuery);
                                if (comments.Count > 0)
                                {
                                    int counter = 0;
                                    // Spreads the comments over the back-dated span. With days 3,
                                    // minutes 100 and 2 comments, the interval is (4320 - 100) / 2
                                    // = 2110 minutes. minutes is then redrawn in [1, 2110), say
                                    // 10, so each comment lands 2100 minutes after the previous
                                    // date.
                                    int commentInterval = (days * 24 * 60 - minutes) / comments.Count;
                                    minutes = random.Next(1, commentInterval);
                                    DateTime newDate = (DateTime)item["Created"];
                                    foreach (SPListItem comment in comments)
                                    {
                                        counter++;
                                        comment["Created"] = newDate.AddMinutes(commentInterval).AddMinutes(0 - minutes);
                                        // The update runs inside a DisableItemEvents scope, and
                                        // AllowUnsafeUpdates is restored to its saved value
                                        // afterwards.
                                        using (DisableItemEvents events = new DisableItemEvents())
                                        {
                                            bool unsafe_updates = Web.AllowUnsafeUpdates;
                                            Web.AllowUnsafeUpdates = true;
                                            comment.Update();
                                            commentsList.Update();
                                            Web.AllowUnsafeUpdates = unsafe_updates;
                                        }
                                        // Reads back the stored date so the next comment builds on
                                        // it; the first comment's date becomes the request's
                                        // responded date.
                                        newDate = (DateTime)comment["Created"];
                                        if (counter == 1)
                                            item["RequestRespondedDate"] = newDate;
                                    }
                                    // Status 1 gets only a responded date, while status 2 and
                                    // higher also get a completed date equal to the last comment's
                                    // date.
                                    if (Convert.ToInt32(statusValue) > 1) //completed
                                        item["RequestCompletedDate"] = newDate;
                                    // Modified is moved only when comments exist; otherwise only
                                    // Created is shifted.
                                    item["Modified"] = newDate;
                                }
                            }
                            // Every item that was matched is saved, including status 0, so the
                            // status lookup set above is stored as well.
                            using (DisableItemEvents events = new DisableItemEvents())
                            {
                                bool unsafe_updates = Web.AllowUnsafeUpdates;
                                Web.AllowUnsafeUpdates = true;
                                item.Update();
                                list.Update();
                                Web.AllowUnsafeUpdates = unsafe_updates;
                            }
                        }
                    }

                }
            }
        }

        private void DeployList(string xml)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(xml);

            // The list's site-relative URL comes from the root's Url attribute; lists absent from
            // the web are skipped silently.
            string listUrl = xmlDoc.SelectSingleNode("/List").Attributes["Url"].Value;

            SPList list = this.Web.TryGetList(listUrl);
            if (list != null)
            {
                if (listUrl == "Lists/HHDSignature")
                {
                    DeploySignaturesForTechnicians(list, xmlDoc);
                }
                else
                {
                    DeployListData(list, xmlDoc);
                }
            }
        }

        // {0} - name placeholder
        private void DeploySignaturesForTechnicians(SPList list, System.Xml.XmlDocument xmlDoc)
        {
            string url = xmlDoc.SelectSingleNode("/List").Attributes["Url"].Value;
            System.Xml.XmlNodeList xmlRows = xmlDoc.SelectNodes("/List/Data/Rows/Row");
            // Only the first child of the first row is used, as a template whose {0} is replaced
            // by each technician's name.
            System.Xml.XmlNode itemNode = xmlRows[0].ChildNodes[0];
            string fieldValue = itemNode.InnerText;
            string fieldName = itemNode.Attributes["Name"].Value;
            // Creates one signature per technician and skips any technician who already owns an
            // item titled "Demo signature", so running again adds no duplicates.
            foreach (int i in fullListTechs)
            {
                SPQuery query = new SPQuery();
                query.Query = string.Format("<Where><And><Eq><FieldRef Name=\"Title\"/><Value Type=\"Text\">Demo signature</Value></Eq><Eq><FieldRef Name=\"SignatureOwner\" LookupId=\"TRUE\"/><Value Type=\"Integer\">{0}</Value></Eq></And></Where>", i.ToString());
                if (list.GetItems(query).Count <= 0)
                {
                    // IDToName returns an empty string for an ID that is not a site user, so the
                    // placeholder then becomes empty.
                    string name = IDToName(i);
                    string specifiedFieldValue = string.Format(fieldValue, name);
                    SPListItem newListItem = list.AddItem();
                    SPField field = list.Fields.GetFieldByInternalName(fieldName);
                    newListItem[field.Id] = field.GetFieldValue(specifiedFieldValue);
                    newListItem["Title"] = "Demo signature";
                    SpecifyUserValue(newListItem, HarePoint.SharePoint.HelpDesk.Utils.MLBuiltInFields.SignatureOwner, i);
                    bool unsafe_updates = Web.AllowUnsafeUpdates;
                    Web.AllowUnsafeUpdates = true;
                    // SystemUpdate saves the item without changing its Modified and Editor values
                    // or creating a new version.
                    newListItem.SystemUpdate();
                    list.Update();
                    Web.AllowUnsafeUpdates = unsafe_updates;
                }
            }
        }

        /// <summary>
        /// Every row creates a new in-memory item, and it is saved only if no duplicate was found.
        /// Title acts as the key: outside the comments list, an existing item with the same title
        /// skips the row. Comment rows are skipped when their Title is in requestsExists.
        /// </summary>
        private void DeployListData(SPList list, System.Xml.XmlDocument xmlDoc)
        {
            string listUrl = xmlDoc.SelectSingleNode("/List").Attributes["Url"].Value;
            foreach (System.Xml.XmlNode rowNode in xmlDoc.SelectNodes("/List/Data/Rows/Row"))
            {
                bool insertingNewRow = true; // new row will be inserted 

                // Fields set before the Title check are lost when the row is skipped, since the
                // item is never saved.
                SPListItem newListItem = list.AddItem();
                string currentTechName = "";

                foreach (System.Xml.XmlNode itemNode in rowNode.ChildNodes)
                {
                    string fieldName = "";
                    string isStaticId = "";
                    try
                    {
                        fieldName = itemNode.Attributes["Name"].Value;
                        // not adding row if already exist
                        if (fieldName == "Title")// title is a primary key
                        {
                            if (listUrl != "Lists/HHDRequestComments")
                            {
                                SPQuery query = new SPQuery();
                                // The title is escaped so that characters such as < or & keep the
                                // CAML valid.
                                query.Query = string.Format("<Where><Eq><FieldRef Name=\"Title\"/><Value Type=\"Text\">{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(itemNode.InnerText));
                                if (list.GetItems(query).Count > 0)
                                {
                                    if (listUrl == "Lists/HHDRequests")
                                    {
                                        requestsExists.Add(itemNode.InnerText);
                                    }
                                    insertingNewRow = false;
                                    // Leaves the field loop, and the unsaved item is discarded.
                                    break;
                                }
                            }
                            else
                            {
                                if (requestsExists.Contains(itemNode.InnerText))
                                {
                                    insertingNewRow = false;
                                    break;
                                }
                            }
                        }

                        try
                        {
                            // A missing Type attribute throws, and the empty catch ignores it; any
                            // value other than StaticId is cleared to empty.
                            isStaticId = itemNode.Attributes["Type"].Value;
                            if (isStaticId != "StaticId")
                            {
                                isStaticId = "";
                            }
                        }
                        catch
                        {
                        }
                        // if fieldName is Empty then throw exception
                        if (string.IsNullOrEmpty(fieldName))
                        {
                            throw new InvalidOperationException(string.Format("Name is empty: {0}", fieldName));
                        }
                    }
                    catch (System.Exception exc)
                    {
                        // Any failure in this block, including a missing Name attribute, is
                        // rethrown with the node's XML attached.
                        throw new InvalidOperationException(string.Format("Required attribute Name is empty. Field: {0};", itemNode.OuterXml), exc);
                    }

                    // get field (column)
                    SPField field = null;
                    // deploy field from XML if not found
                    if (!list.Fields.ContainsField(fieldName))
                    {
                        System.Xml.XmlNodeList xmlFields = xmlDoc.SelectNodes("/List/MetaData/Fields/Field");
                        foreach (System.Xml.XmlNode fieldNode in xmlFields)
                        {
                            if (fieldNode.Attributes["Name"].Value == fieldName)
                            {
                                if (fieldNode.Attributes["Type"].Value == "Lookup" || fieldNode.Attributes["Type"].Value == "LookupMulti")
                                {
                                    this.binding = false;
                                    DeployField(fieldNode, list.Fields, list);
                                    this.binding = true;
                                    DeployField(fieldNode, list.Fields, list);
                                }
                                else
                                {
                                    DeployField(fieldNode, list.Fields, list);
                                }
                            }
                        }
                    }
                    field = list.Fields.GetFieldByInternalName(fieldName);
                    try
                    {
                        DeployItemFieldsValues(listUrl, rowNode, newListItem, itemNode, fieldName, isStaticId, field, ref currentTechName);
                    }
                    catch (KeyNotFoundException kEx)
                    {
                        // Raised when a comment row's key was not recorded by an earlier Requests
                        // row; it is logged and then thrown again.
                        MLULS.SendException(new Exception(string.Format("KeyNotFoundException deploying FieldName:{0}, ListUrl:{1}", fieldName, listUrl)));
                        throw kEx;
                    }
                } //fields

                if (insertingNewRow)
                {
                    bool unsafe_updates = Web.AllowUnsafeUpdates;
                    this.Web.AllowUnsafeUpdates = true;
                    newListItem.SystemUpdate();
                    list.Update();
                    this.Web.AllowUnsafeUpdates = unsafe_updates;
                }
            }//rows
        }

        /// <summary>
        /// Read-only fields are skipped. For user fields, only the texts Technician and User pick
        /// an ID, and any other text leaves the field empty. Other lookups go to
        /// SetLookupFieldValue, and remaining fields are set from non-empty text.
        /// </summary>
        private void DeployItemFieldsValues(string listUrl, System.Xml.XmlNode rowNode, SPListItem listItem, System.Xml.XmlNode itemNode, string fieldName, string IsStaticId, SPField field, ref string currentTechName)
        {
            // if column is ReadOnly (non editable) than nothing to deploy. go to next
            if (!field.ReadOnlyField)
            {
                string fieldValue = itemNode.InnerText;

                //
                //  Lookup field
                //
                if (field is SPFieldLookup)
                {
                    //
                    //  User field
                    //
                    if (field is SPFieldUser)
                    {
                        if (fieldValue == "Technician")
                        {
                            // The returned name carries over to later fields of the same row, so a
                            // technician field must come before the comment body for the body to
                            // be wrapped.
                            currentTechName = SpecifyTechnician(listUrl, rowNode, listItem, fieldName, currentTechName);
                        }
                        if (fieldValue == "User")
                        {
                            SpecifyUser(listUrl, rowNode, listItem, fieldName);
                        }
                    }
                    else
                    {
                        SetLookupFieldValue((SPFieldLookup)field, listItem, fieldValue, IsStaticId);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(fieldValue))
                    {
                        if (!string.IsNullOrEmpty(currentTechName))
                        {
                            // Wraps a comment body with a localized greeting and signature, but
                            // only when a technician was chosen earlier in the same row.
                            if (field.InternalName == HarePoint.SharePoint.HelpDesk.Utils.MLBuiltInFields.RequestCommentBody)
                            {
                                // Example: if the first child's text is "Printer",
                                // requestsUsers["Printer"] gives the requester's ID, whose name
                                // goes into the greeting.
                                int techID = (int)requestsUsers[rowNode.FirstChild.InnerText];
                                string userName = Web.SiteUsers.GetByID(techID).Name;
                                string helloString = string.Format(HarePoint.SharePoint.HelpDesk.Utils.MLUtils.GetLocalizedString("DemoPackHellloFromTechnician"), userName);
                                string signatureString = string.Format(HarePoint.SharePoint.HelpDesk.Utils.MLUtils.GetLocalizedString("DemoPackTechSignature"), currentTechName);
                                string completeFieldValue = helloString + fieldValue + signatureString;
                                listItem[field.Id] = field.GetFieldValue(completeFieldValue);
                                return;
                            }
                        }
                        listItem[field.Id] = field.GetFieldValue(fieldValue);
                    }
                }
            }
        }

        /// <summary>
        /// Comment rows reuse the requester recorded for their request row, and other lists get a
        /// random user. Only Requests rows record the pick, and the first row with a given key
        /// wins.
        /// </summary>
        private void SpecifyUser(string listUrl, System.Xml.XmlNode rowNode, SPListItem listItem, string fieldName)
        {
            int userID;
            if (listUrl == "Lists/HHDRequestComments")
            {
                userID = requestsUsers[rowNode.FirstChild.InnerText];
            }
            else
            {
                userID = GetRandomUser();
            }
            this.SpecifyUserValue(listItem, fieldName, userID);

            if (listUrl == "Lists/HHDRequests")
            {
                if (!requestsUsers.ContainsKey(rowNode.FirstChild.InnerText))
                {
                    requestsUsers.Add(rowNode.FirstChild.InnerText, userID);
                }
            }
        }

        /// <summary>
        /// Same pattern as SpecifyUser, using requestsSupportRep and the technician pool. It
        /// returns the chosen technician's display name for the row's later fields.
        /// </summary>
        private string SpecifyTechnician(string listUrl, System.Xml.XmlNode rowNode, SPListItem listItem, string fieldName, string currentTechName)
        {
            int techID;
            if (listUrl == "Lists/HHDRequestComments")
            {
                techID = (int)requestsSupportRep[rowNode.FirstChild.InnerText];
            }
            else
            {
                techID = GetRandomTechnician();
            }
            this.SpecifyUserValue(listItem, fieldName, techID);

            currentTechName = Web.SiteUsers.GetByID(techID).Name;
            if (listUrl == "Lists/HHDRequests")
            {
                if (!requestsSupportRep.ContainsKey(rowNode.FirstChild.InnerText))
                {
                    requestsSupportRep.Add(rowNode.FirstChild.InnerText, techID);
                }
            }
            return currentTechName;

        }

        /// <summary>
        /// Ensures the principal by the login name from IDToAccount and stores its current ID and
        /// name. If that throws, the value is built from the raw ID with the login name as its
        /// text.
        /// </summary>
        private void SpecifyUserValue(SPListItem listItem, string fieldName, int id)
        {
            try
            {
                SPUser userForField = Web.EnsureUser(IDToAccount(id));
                SPFieldUserValue value = new SPFieldUserValue(Web, userForField.ID, userForField.Name);
                listItem[fieldName] = value;
            }
            catch
            {
                string userAccount = IDToAccount(id);
                SPFieldUserValue value = new SPFieldUserValue(Web, id, userAccount);
                listItem[fieldName] = value;
            }
        }

        /// <summary>
        /// Each configured ID is first tried as a site group and expanded to its members; when
        /// GetByID throws, the ID itself is used. Example: technician group members {5,6} and users
        /// {6,7} give fullListTechs {5,6} and acceptableUsers {7}; users {6} alone give
        /// acceptableUsers {6}.
        /// </summary>
        private void MakeUserAndTechFullLists()
        {
            List<int> tempUserList = new List<int>();

            foreach (int techID in this.Config.UserPermissions.Technicians)
            {
                try
                {
                    SPGroup group = this.Web.SiteGroups.GetByID(techID);
                    if (group != null)
                    {
                        foreach (SPUser user in group.Users)
                        {
                            if (!fullListTechs.Contains(user.ID))
                            {
                                fullListTechs.Add(user.ID);
                            }
                        }
                    }
                }
                catch
                {
                    if (!fullListTechs.Contains(techID))
                    {
                        fullListTechs.Add(techID);
                    }
                }
            }
            // Reached, for example, when every technician entry is a group without members; it
            // throws before any users are read.
            if (fullListTechs.Count == 0)
            {
                throw new MLNoUsersException(this.GetLocalizedString("TechsNotFoundError"));
            }

            foreach (int userID in this.Config.UserPermissions.Users)
            {
                try
                {
                    SPGroup group = this.Web.SiteGroups.GetByID(userID);
                    if (group != null)
                    {
                        foreach (SPUser user in group.Users)
                        {
                            if (!tempUserList.Contains(user.ID))
                            {
                                tempUserList.Add(user.ID);
                            }
                        }
                    }
                }
                catch
                {
                    if (!tempUserList.Contains(userID))
                    {
                        tempUserList.Add(userID);
                    }
                }
            }
            if (tempUserList.Count == 0)
            {
                throw new MLNoUsersException(this.GetLocalizedString("UsersNotFoundError"));
            }

            foreach (int id in tempUserList)
            {
                if (!fullListTechs.Contains(id))
                {
                    acceptableUsers.Add(id);
                }
            }

            // Falls back to all configured users, so requesters may then also be technicians.
            if (acceptableUsers.Count == 0)
            {
                foreach (int id in tempUserList)
                {
                    acceptableUsers.Add(id);
                }
            }
        }

        private string IDToName(int Id)
        {
            try
            {
                return Web.SiteUsers.GetByID(Id).Name;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Tries site groups before site users and returns an empty string when neither knows the
        /// ID.
        /// </summary>
        private string IDToAccount(int Id)
        {
            try
            {
                return Web.SiteGroups.GetByID(Id).LoginName;
            }
            catch { }
            try
            {
                return Web.SiteUsers.GetByID(Id).LoginName;
            }
            catch { }
            return string.Empty;
        }

        private int GetRandomTechnician()
        {
            Random random = new Random();
            // Picks a uniform index from 0 to Count - 1; MakeUserAndTechFullLists has already made
            // sure the pool is not empty.
            return fullListTechs[random.Next(0, fullListTechs.Count)];
        }

        private int GetRandomUser()
        {
            Random random = new Random();
            // Same pick over acceptableUsers, which has at least one entry after
            // MakeUserAndTechFullLists.
            return acceptableUsers[random.Next(0, acceptableUsers.Count)];
        }

        /// <summary>
        /// When binding is false, it creates the field or rewrites its schema, removing List and
        /// RelationshipDeleteBehavior from a clone of a lookup field so the field can exist before
        /// it is bound. When binding is true, it only binds lookup fields, which requires the List
        /// attribute, the field and the target list to exist. It does nothing for other types.
        /// </summary>
        private void DeployField(System.Xml.XmlNode fieldNode, SPFieldCollection fields, SPList listToUpdate)
        {
            Guid id = new Guid(fieldNode.Attributes["ID"].Value);
            string type = fieldNode.Attributes["Type"].Value;
            if (!this.binding)
            {
                string schemaXml;
                if (type == "Lookup" || type == "LookupMulti")
                {
                    // Works on a clone so that the node still has List for the binding pass that
                    // follows.
                    System.Xml.XmlNode fieldNodeCopy = fieldNode.Clone();
                    fieldNodeCopy.Attributes.Remove(fieldNodeCopy.Attributes["List"]);
                    fieldNodeCopy.Attributes.Remove(fieldNodeCopy.Attributes["RelationshipDeleteBehavior"]);
                    schemaXml = fieldNodeCopy.OuterXml;
                }
                else
                {
                    schemaXml = fieldNode.OuterXml;
                }
                if (fields.Contains(id))
                {
                    SPField field = fields[id];
                    field.SchemaXml = schemaXml;
                    field.Update(true);
                    listToUpdate.Update();
                }
                else
                {
                    fields.AddFieldAsXml(schemaXml);
                    listToUpdate.Update();
                }

            }
            else if (type == "Lookup" || type == "LookupMulti")
            {
                string lookupListName = fieldNode.Attributes["List"].Value;
                if (string.IsNullOrEmpty(lookupListName))
                {
                    throw new ApplicationException(string.Format("List attribute of lookup field {0} is null or empty", id.ToString()));
                }
                if (!fields.Contains(id))
                {
                    throw new ApplicationException(string.Format("Field {0} not found while binding", id.ToString()));
                }
                SPRelationshipDeleteBehavior deleteBehavior = ExtractRelationshipDeleteBehavior(fieldNode);
                SPList lookupList = Web.TryGetList(lookupListName);
                if (lookupList == null)
                {
                    throw new ApplicationException(string.Format("Reffered list {0} not found", lookupListName));
                }
                SPFieldLookup field = (SPFieldLookup)fields[id];
                // LookupList is written as the target list's GUID in braces, the "B" format.
                field.LookupList = lookupList.ID.ToString("B");
                field.RelationshipDeleteBehavior = deleteBehavior;
                field.UpdateCamlDefaultValue(Web);
                field.Update(true);
                listToUpdate.Update();
            }
        }

        /// <summary>
        /// A missing attribute means None. Parsing ignores case, so "cascade" gives Cascade, and an
        /// unknown value throws InvalidOperationException.
        /// </summary>
        private static SPRelationshipDeleteBehavior ExtractRelationshipDeleteBehavior(System.Xml.XmlNode fieldNode)
        {
            SPRelationshipDeleteBehavior deleteBehavior = SPRelationshipDeleteBehavior.None;
            System.Xml.XmlAttribute deleteAttr = fieldNode.Attributes["RelationshipDeleteBehavior"];
            if (deleteAttr != null)
            {
                string deleteAttrValue = deleteAttr.Value;
                try
                {
                    deleteBehavior = (SPRelationshipDeleteBehavior)Enum.Parse(typeof(SPRelationshipDeleteBehavior), deleteAttrValue, true);
                }
                catch (Exception)
                {
                    throw new InvalidOperationException(string.Format("Unexpected value of RelationshipDeleteBehavior attribute: {0};", deleteAttrValue ?? "<null>"));
                }
            }

            return deleteBehavior;
        }
        /// <summary>
        /// Multi-value lookups take comma-separated titles with empty entries dropped, so "A,,B"
        /// looks up "A" and "B"; spaces are not trimmed. Single lookups resolve by title, or by
        /// static ID when isStaticId is non-empty. Any failure, including a value that is not
        /// found, is swallowed and leaves the field unset.
        /// </summary>
        private void SetLookupFieldValue(SPFieldLookup field, SPListItem listItem, string fieldValue, string isStaticId)
        {
            try
            {
                // The target list must be in this web, since it is taken from Web.Lists by the
                // field's LookupList GUID.
                SPList lookupList = Web.Lists[new Guid(field.LookupList)];
                if (field.AllowMultipleValues)
                {
                    string[] stringLookupValues = fieldValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    SPFieldLookupValueCollection lookupValues = new SPFieldLookupValueCollection();
                    foreach (string stringLookupValue in stringLookupValues)
                    {
                        SPListItem lookupItem = null;
                        lookupItem = GetItemByName(lookupList, stringLookupValue);

                        SPFieldLookupValue lookupValue = new SPFieldLookupValue();
                        lookupValue.LookupId = lookupItem.ID;
                        lookupValues.Add(lookupValue);
                    }
                    listItem[field.Id] = lookupValues;
                }
                else
                {
                    SPListItem lookupItem = null;
                    if (string.IsNullOrEmpty(isStaticId))
                        lookupItem = GetItemByName(lookupList, fieldValue);
                    else
                        lookupItem = lookupList.GetItemByStaticId(fieldValue);

                    if (lookupItem == null)
                    {
                        throw new InvalidOperationException(string.Format("List item with specified StaticId not found. List: {0}; Field: {1}; Value: {2};", field.ParentList.Title, field.InternalName, fieldValue));
                    }
                    SPFieldLookupValue lookupValue = new SPFieldLookupValue();
                    lookupValue.LookupId = lookupItem.ID;
                    listItem[field.Id] = lookupValue;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first item whose Title equals the value, or null when there is none.
        /// </summary>
        private SPListItem GetItemByName(SPList lookupList, string nameValue)
        {
            SPListItem lookupItem = null;
            SPQuery getLookupValueQuery = GetIDByTitleQuery(nameValue);
            SPListItemCollection getLookupValueCollection = lookupList.GetItems(getLookupValueQuery);
            if (getLookupValueCollection.Count > 0)
            {
                lookupItem = getLookupValueCollection[0];
            }
            return lookupItem;
        }

        private static SPQuery GetIDByTitleQuery(string title)
        {
            SPQuery queryForList = new SPQuery();
            // Escaping keeps titles with XML special characters from breaking the CAML.
            queryForList.Query = string.Format("<Where><Eq><FieldRef Name=\"Title\"/><Value Type=\"Text\">{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(title));
            return queryForList;
        }
        #endregion


        #region sla
        /// <summary>
        /// Every file in SLADir is deserialized as an SLA rule and passed to CreateSLARule. The
        /// loop stops at the first false, so the remaining files are not processed, and a
        /// deserialization error ends Deploy.
        /// </summary>
        private void CreateSlaRules()
        {
            List<HarePoint.SharePoint.HelpDesk.ProductRules.MLSLARule> SLArules = new List<HarePoint.SharePoint.HelpDesk.ProductRules.MLSLARule>();
            string SLARulesPath = SPUtility.GetGenericSetupPath(MLDemoPackInstaller.SLADir);
            string[] fileEntries = Directory.GetFiles(SLARulesPath);
            HarePoint.SharePoint.HelpDesk.ProductRules.MLSLARule newRule = null;
            foreach (string fileName in fileEntries)
            {
                newRule = null;
                // The using block closes the file stream once the rule has been read.
                using (StreamReader sr = new StreamReader(File.Open(fileName, FileMode.Open, FileAccess.Read)))
                {
                    newRule = HarePoint.SharePoint.HelpDesk.Utils.MLXmlSerializerHelper.DeserializeXml<HarePoint.SharePoint.HelpDesk.ProductRules.MLSLARule>(sr.ReadToEnd());

                    System.DateTime removeDate = newRule.ResolutionEscalation;
                    bool success = CreateSLARule(newRule);
                    if (!success)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Matches the four rule titles exactly and case-sensitively; any other title gives null.
        /// </summary>
        private string SLARuleDescription(string ruleTitle)
        {
            string result = null;
            switch (ruleTitle)
            {
                case "High and Urgent requests":
                    result = "Rules for high and urgent requests. If Priority of request is high or urgent, then response time is 10 hours and resolution time - 2 days 5 hours.";
                    break;
                case "Medium requests":
                    result = "If Priority of request is equal Medium, then response time 3 days and resolution time also 3 days.If respond time is up, request gets another priority and another technician immediately, and the same actions in a case of  resolution time is out.";
                    break;
                case "Low requests":
                    result = "If Priority of request is Low, then response time is 4 days and resolution time is 6 days. If respond time is up,one day after request gets another priority and another technician immediately, and the same actions in a case of  resolution time is out.";
                    break;
                case "Urgent requests with complex level":
                    result = "Resolution time for Urgent and high requests with complex level can be longer than two day.";
                    break;
                default:
                    break;
            }
            return result;
        }
        #endregion

        #region Resources
        /// <summary>
        /// Tries the global web resource first, swallowing its exceptions. Next it tries the
        /// SharePoint resource for the current UI culture's LCID. If neither gives text, the key
        /// itself is returned, so an unknown key "X" yields "X".
        /// </summary>
        public string GetLocalizedString(string resource)
        {
            string resu = string.Empty;
            try
            {
                resu = System.Web.HttpContext.GetGlobalResourceObject("HarePointDemoPack", resource) as string;
            }
            catch { }
            if (string.IsNullOrEmpty(resu))
            {
                CultureInfo cultureInfo = Thread.CurrentThread.CurrentUICulture;
                resu = SPUtility.GetLocalizedString(string.Format("$Resources:{0}", resource), "HarePointDemoPack", (uint)cultureInfo.LCID);
            }
            if (string.IsNullOrEmpty(resu))
            {
                resu = resource;
            }
            return resu;
        }
        #endregion
        /// <summary>
        /// Relative to the SharePoint setup root; list data is read only from the en-US folder.
        /// </summary>
        static string listDir = @"HarePoint\HelpDesk\Deployment\DemoPack\Lists\en-US";
        static string SLADir = @"HarePoint\HelpDesk\Deployment\DemoPack\SLARules";
    }
}
