/*
 * Turns SharePoint list data into display text for alert messages. It maps an alert template type
 * to the visible fields of a root-web content type, renders one field of an item as a display
 * string, and gathers recent list changes as key/value dictionaries. GetDBItems asks the list for
 * item changes within a frequency window and reads each change's hidden change number by
 * reflection. It then loads the matching raw event row from the content database and splits its
 * binary payload into pairs. CleanPropertyValue and CheckValidValue filter those pairs, and
 * SafeDictionaryAdd stores them. The static publishing assembly handle is shared by every call to
 * getFieldValue.
 */
namespace HarePoint.CustomAlerts.Lib
{
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Reflection;
    using System.Text;
    using Microsoft.SharePoint.Taxonomy;
    using Microsoft.SharePoint.Administration;

    public static partial class Helpers
    {
        /// <summary>
        /// Loaded once when the class is first used. It is null when the publishing assembly can't
        /// be found; getFieldValue then skips its image and link handling and sends every field
        /// through the generic conversion chain.
        /// </summary>
        static Assembly asm = Assembly.LoadWithPartialName("Microsoft.SharePoint.Publishing");
        /// <summary>
        /// Insert spaces between words
        /// </summary>
        /// <param name="ConnectedString"></param>
        /// <returns></returns>
        public static string InsertSpaceBetwinCapitalLetters(string ConnectedString)
        {
            // Splits before an uppercase letter only when text is pending and the capital starts a
            // new word, meaning it is the last character or the next character is not uppercase.
            // This keeps acronym runs whole: "ItemName" gives "Item Name", "HTMLPage" gives "HTML
            // Page" (at P the pending part is "HTML" and 'a' follows), and "ItemA" gives "Item A".
            // Empty input returns an empty string; null throws on Length.
            string originalString = ConnectedString;
            List<string> partsList = new List<string>();

            // index marks where the word being collected starts; it moves only when a part is
            // committed to the list.
            int index = 0;
            for (int i = 0; i < originalString.Length; i++)
            {
                if (Char.IsUpper(originalString[i]))
                {
                    // The part runs from index up to, not including, the current capital. At i = 0
                    // it is empty and skipped, so a leading capital never yields an empty word.
                    string stringPart = originalString.Substring(index, (i - index));
                    if (!string.IsNullOrEmpty(stringPart))
                    {
                        if ((i + 1) == originalString.Length)
                        {
                            partsList.Add(stringPart);
                            index = i;
                        }
                        else
                        {
                            // A capital followed by another capital is treated as inside an
                            // acronym, so no split happens here.
                            if (!Char.IsUpper(originalString[i + 1]))
                            {
                                partsList.Add(stringPart);
                                index = i;
                            }
                        }
                    }
                }
            }
            // Whatever remains after the last split becomes the final word, including a whole
            // string that had no split, such as "lowercase".
            if (index < originalString.Length)
            {
                string stringPart = originalString.Substring(index, originalString.Length - index);
                if (!string.IsNullOrEmpty(stringPart))
                {
                    partsList.Add(stringPart);
                }
            }

            return string.Join(" ", partsList.ToArray());
        }

        /// <summary>
        /// Return the fields of the content type that corresponds to the assigned Generic Alert type
        /// </summary>
        /// <param name="TemplateType"></param>
        /// <returns></returns>
        public static List<ContentTypeField> GetFields(SPAlertTemplateType TemplateType, SPWeb spWeb)
        {
            // Content types are always read from the site collection's root web, so a subweb gets
            // the same field list as its root.
            SPWeb webGlobal = null;
            
            if (spWeb.IsRootWeb)
            {
                webGlobal = spWeb;
            }
            else
            {
                webGlobal = spWeb.Site.RootWeb;
            }

            List<ContentTypeField> fields = new List<ContentTypeField>();
            // Several template types share the "Item" content type: generic list, survey, data
            // connection library and assigned-to notification. Any template type not listed falls
            // to default and returns the empty list created above. Each content type is looked up
            // by display name and must exist on the root web for the helper to read its fields.
            switch (TemplateType)
            {
                case SPAlertTemplateType.Announcements:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Announcement"]);
                    break;
                case SPAlertTemplateType.AssignedToNotification:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Item"]);
                    break;
                case SPAlertTemplateType.CallTrack:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Phone Call Memo"]);
                    break;
                case SPAlertTemplateType.Circulation:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Circulation"]);
                    break;
                case SPAlertTemplateType.Contacts:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Contact"]);
                    break;
                case SPAlertTemplateType.DataConnectionLibrary:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Item"]);
                    break;
                case SPAlertTemplateType.DiscussionBoard:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Discussion"]);
                    break;
                case SPAlertTemplateType.DocumentLibrary:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Document"]);
                    break;
                case SPAlertTemplateType.Events:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Event"]);
                    break;
                case SPAlertTemplateType.GenericList:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Item"]);
                    break;
                case SPAlertTemplateType.Links:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Link"]);
                    break;
                case SPAlertTemplateType.PictureLibrary:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Picture"]);
                    break;
                case SPAlertTemplateType.Survey:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Item"]);
                    break;
                case SPAlertTemplateType.Tasks:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Task"]);
                    break;
                case SPAlertTemplateType.WebPageLibrary:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Basic Page"]);
                    break;
                case SPAlertTemplateType.XMLForm:
                    fields = GetContentTypeFileds(webGlobal.ContentTypes["Form"]);
                    break;
                default:
                    break;
            }

            return fields;
        }

        /// <summary>
        /// Get the fields of the given content type
        /// </summary>
        /// <param name="ct">Content type</param>
        /// <returns></returns>
        private static List<ContentTypeField> GetContentTypeFileds(SPContentType ct)
        {
            List<ContentTypeField> fields = new List<ContentTypeField>();
            // Only non-hidden fields are kept, in the content type's own field order. Each one is
            // copied into a ContentTypeField with its title, id and static name.
            foreach (SPField field in ct.Fields)
            {
                if (!field.Hidden)
                {
                    ContentTypeField sitefield = new ContentTypeField();
                    sitefield.DispalyName = field.Title;
                    sitefield.Guid = field.Id;
                    sitefield.Name = field.StaticName;
                    fields.Add(sitefield);
                }
            }
            return fields;
        }
        
        /// <summary>
        /// Check if the field is lookup / taxonomy field
        /// </summary>
        /// <param name="obj">object to check</param>
        /// <returns>true - if it is lookup, else - false</returns>
        private static bool IsFieldValueLookup(object obj)
        {
            // Any exception, including one from obj being null, yields false.
            try
            {
                int lookupInt = -1;
                // Plain integer text is rejected first, so a numeric value such as "42" is shown
                // as a number and not treated as a lookup.
                bool res = Int32.TryParse(obj.ToString(), out lookupInt);
                if (res)
                    return false;
                // The value is built only to test whether the text parses as a lookup value.
                // Reaching the next line means it did; the object itself is not used.
                SPFieldLookupValue lookupValue = new SPFieldLookupValue(obj.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Return the value of the given field from the given item
        /// </summary>
        /// <param name="listItem"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static string getFieldValue(SPListItem listItem, string fieldName)
        {
            // Works in three stages: publishing image and link fields by reflection, then a
            // generic conversion chain chosen by runtime type names, then text fix-ups applied to
            // every result. An empty fieldName skips the first two stages and returns an empty
            // string.
            string value = string.Empty;
            if (fieldName != string.Empty)
            {
                bool fieldProcessed = false;

                SPField field = listItem.Fields.GetField(fieldName);
                // The publishing types are resolved by name through reflection on every call, so
                // this library needs no compile-time reference to the publishing assembly.
                if (asm != null)
                {
                    Type typeImageField = asm.GetType("Microsoft.SharePoint.Publishing.Fields.ImageField");
                    Type typeImageFieldValue = asm.GetType("Microsoft.SharePoint.Publishing.Fields.ImageFieldValue");
                    Type typeLinkField = asm.GetType("Microsoft.SharePoint.Publishing.Fields.LinkField");
                    Type typeLinkFieldValue = asm.GetType("Microsoft.SharePoint.Publishing.Fields.LinkFieldValue");

                    // Special handling of ImageField
                    if (typeImageField.IsAssignableFrom(field.GetType()))
                    {
                        Convert.ChangeType(field, typeImageField);
                        string cvalue = field.GetFieldValueAsHtml(listItem[field.StaticName]);
                        object obj = listItem[field.StaticName];
                        if (obj != null)
                        {
                            object imageFieldValue = Convert.ChangeType(obj, typeImageFieldValue);
                            object imageUrl = imageFieldValue.GetType().GetProperty("ImageUrl").GetValue(imageFieldValue, null);
                            string imageUrlValue = (string)imageUrl;
                            if (!string.IsNullOrEmpty(imageUrlValue))
                                cvalue = cvalue.Replace(imageUrlValue, CombineUrl(listItem.Web.Url, imageUrlValue));
                            value = cvalue;
                            fieldProcessed = true;
                        }
                    }

                    // Checked independently of the image branch. A field matching neither branch
                    // leaves fieldProcessed false.
                    if (typeLinkField.IsAssignableFrom(field.GetType()))
                    {
                        object obj = listItem[field.StaticName];
                        if (obj != null)
                        {
                            object linkFieldValue = Convert.ChangeType(obj, typeLinkFieldValue);
                            // Takes the link value's text form, then makes both its icon and
                            // target URLs absolute inside it by string replacement. Every
                            // occurrence of each URL is replaced.
                            string cvalue = linkFieldValue.ToString();
                            string iconUrl = (string)linkFieldValue.GetType().GetProperty("IconUrl").GetValue(linkFieldValue, null);
                            string navigateUrl = (string)linkFieldValue.GetType().GetProperty("NavigateUrl").GetValue(linkFieldValue, null);
                            if (!string.IsNullOrEmpty(iconUrl))
                                cvalue = cvalue.Replace(iconUrl, CombineUrl(listItem.Web.Url, iconUrl));
                            if (!string.IsNullOrEmpty(navigateUrl))
                                cvalue = cvalue.Replace(navigateUrl, CombineUrl(listItem.Web.Url, navigateUrl));
                            value = cvalue;
                            fieldProcessed = true;                            
                        }
                    }
                }

                if (!fieldProcessed)
                {
                    try
                    {
                        // Reads the raw value by the name the caller passed, whereas the
                        // publishing branches above read by the field's static name.
                        object resultValue = listItem[fieldName];

                        // These checks compare exact runtime type names, so a subclass of any of
                        // these types does not match its branch. A calculated field gets its text
                        // from the field itself. On the other branches a null raw value throws on
                        // GetType, and the catch returns an empty string.
                        if (field.GetType().Name.Equals("SPFieldCalculated"))
                        {
                            SPFieldCalculated calculatedfield = (SPFieldCalculated)field;
                            value = calculatedfield.GetFieldValueAsText(resultValue);
                        }
                        else if (resultValue.GetType().Name.Equals("TaxonomyFieldValue"))
                        {
                            // The bool argument is false for single values and true for their
                            // collection types, in both the taxonomy and lookup branches.
                            value = ConvertToTaxonomyFieldValue(resultValue, false);
                        }
                        else if (resultValue.GetType().Name.Equals("TaxonomyFieldValueCollection"))
                        {
                            value = ConvertToTaxonomyFieldValue(resultValue, true);
                        }
                        else if (resultValue.GetType().Name.Equals("SPFieldLookupValueCollection"))
                        {
                            value = ConvertToLookupFieldValue(resultValue, true);
                        }
                        else if (IsFieldValueLookup(resultValue))
                        {
                            // Reached only for non-collection values that pass IsFieldValueLookup,
                            // for example text such as "3;#Title".
                            value = ConvertToLookupFieldValue(resultValue, false);
                        }
                        else
                        {
                            if (resultValue != null)
                                value = resultValue.ToString();
                        }
                    }
                    catch
                    {
                        // Any failure in the conversion chain returns an empty string straight
                        // away, so the fix-ups below are skipped.
                        return string.Empty;
                    }
                }
            }
            
            //Cut the lookup prefix (;#) from RelatedIssues values
            if (fieldName == "RelatedIssues" && value.Contains(";#"))
                value = value.Substring(value.IndexOf(";#") + 2);
            //do the same for AssignedTo
            if (fieldName == "AssignedTo" && value.Contains(";#"))
                value = value.Substring(value.IndexOf(";#") + 2);

            //Show boolean values as Yes and No
            if (value == "True")
                value = "Yes";
            // Only exact, case-sensitive matches are rewritten, and for any field, so a text field
            // whose value is literally "True" also shows "Yes".
            if (value == "False")
                value = "No";
            
            // By this point RelatedIssues and AssignedTo values have lost everything up to and
            // including their first ";#": "12;#Admin" becomes "Admin". Later separators in
            // multi-value text remain.
            return value;
        }

        /// <summary>
        /// Unsafe method to read data from event log
        /// </summary>
        /// <param name="ListID">List Guid</param>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetDBItems(Guid ListID, SPAlertFrequency Frequency, SPWeb Web)
        {
            // Returns one dictionary per item change in the list within the frequency window. If
            // the list can't be found, or looking it up throws, the result is an empty list and no
            // exception escapes.
            SPList list = null;
            try
            {
                list = Web.Lists.GetList(ListID, false);
            }
            catch { }
            
            List<Dictionary<string, string>> dbItems = new List<Dictionary<string, string>>();
            // The window is counted in days back from now: -1 for Daily, -7 for Weekly and 0 for
            // any other frequency, in which case the change token starts at the current instant.
            int DateOffset = 0;
            if (Frequency == SPAlertFrequency.Daily)
            {
                DateOffset = -1;
            }
            if (Frequency == SPAlertFrequency.Weekly)
            {
                DateOffset = -7;
            }

            if (list != null)
            {
                SPChangeToken sPChangeToken;
                
                //start from the list creation time if the list is newer than the period
                if (list.Created > DateTime.UtcNow.AddDays(DateOffset))
                    sPChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.List, list.ID, list.Created);
                else
                    sPChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.List, list.ID, DateTime.UtcNow.AddDays(DateOffset));

                // Only item adds, updates and deletes are requested; alert changes are excluded.
                SPChangeQuery sPChangeQuery = new SPChangeQuery(false, false);
                sPChangeQuery.Item = true;
                sPChangeQuery.Alert = false;
                sPChangeQuery.Delete = true;
                sPChangeQuery.Add = true;
                sPChangeQuery.Update = true;
                sPChangeQuery.ChangeTokenStart = sPChangeToken;
                // The token above uses the later of the list's creation time and the window start.
                // A Weekly query on a list created two days ago therefore starts from
                // list.Created, not seven days back.
                SPChangeCollection sPChangeCollection = list.GetChanges(sPChangeQuery);
                
                string connectionString = Web.Site.ContentDatabase.DatabaseConnectionString;

                for (int i = 0; i < sPChangeCollection.Count; i++)
                {
                    Dictionary<string, string> dictionary = new Dictionary<string, string>();
                    SPChange sPChange = sPChangeCollection[i];
                    // ChangeNumber is a non-public property of SPChange, read by reflection. Its
                    // value is used as the id of the matching row in the content database's event
                    // table, which holds the raw event data that the public change object doesn't
                    // expose.
                    PropertyInfo propertyInfo = typeof(SPChange).GetProperty("ChangeNumber", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty);
                    int ChangeNumber = Convert.ToInt32(propertyInfo.GetValue(sPChange, null));
                    string SqlCommandText = "Select [EventData],[ItemName],[ItemFullUrl],[ModifiedBy],[TimeLastModified],[ItemId],[EventTime] from EventLog where id=@id";
                    //if Sharepoint 2013 search in eventcache
                    if (SPFarm.Local.BuildVersion.Major >= 15)
                    {
                        // The version check only chooses the table name; both queries select the
                        // same columns, so the reading code below serves either.
                        SqlCommandText = "Select [EventData],[ItemName],[ItemFullUrl],[ModifiedBy],[TimeLastModified],[ItemId],[EventTime] from EventCache where id=@id";
                    }
                    // A new connection is opened for each change and closed by the using block
                    // once its rows are read.
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        connection.Open();
                        SqlCommand command = new SqlCommand(SqlCommandText, connection);
                        command.Parameters.AddWithValue("@id", ChangeNumber);
                        SqlDataReader reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            // EventData is decoded as UTF-8 and every pair of NUL characters is
                            // removed before splitting. Character 0x01 then separates records, and
                            // a remaining single NUL separates the pieces inside a record. Empty
                            // pieces are discarded at both levels.
                            byte[] eventData = reader["EventData"] as byte[];
                            if (eventData != null)
                            {
                                string str2 = Encoding.UTF8.GetString(eventData, 0, eventData.Length);
                                str2 = str2.Replace("\0\0", "");

                                string[] split = str2.Split(new char[] { Convert.ToChar(0x01) }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var item in split)
                                {
                                    string[] subSplit = item.Split(new char[] { Convert.ToChar(0x00) }, StringSplitOptions.RemoveEmptyEntries);
                                    if (subSplit.Length > 0)
                                    {
                                        // The key is the first piece after CleanPropertyValue
                                        // drops its first character and trims it. If that leaves
                                        // nothing, or the key still begins with character 2, the
                                        // second piece, cleaned the same way, is used instead when
                                        // there is one.
                                        string dicKey = subSplit[0];
                                        int dicValuePosition = 0;
                                        if (dicKey.Length > 0)
                                        {
                                            dicKey = CleanPropertyValue(dicKey);
                                            //take second element if key empty
                                            if ((string.IsNullOrEmpty(dicKey)) || (dicKey == "\u0002 ") || (System.Convert.ToInt32(dicKey[0]) == 2))
                                            {
                                                if (subSplit.Length > 1)
                                                {
                                                    dicKey = CleanPropertyValue(subSplit[1]);
                                                }
                                            }
                                        }
                                        // With two pieces the value is piece 1. With three or
                                        // more, piece 2 is preferred and piece 1 is the fallback.
                                        // When neither passes CheckValidValue the key is stored
                                        // with an empty value. A record with a single piece adds
                                        // nothing. dicValuePosition stays 0, so these indexes are
                                        // fixed.
                                        if ((subSplit.Length > 1) && (subSplit.Length < 3))
                                        {
                                            string dicValue = subSplit[dicValuePosition + 1].Trim();
                                            //add check here to eliminate non-present in schema fields
                                            if (CheckValidValue(dicValue))
                                                dictionary.SafeDictionaryAdd(dicKey, dicValue);
                                            else
                                                dictionary.SafeDictionaryAdd(dicKey, "");
                                        }
                                        else if (subSplit.Length > 2)
                                        {
                                            string dicValue = subSplit[dicValuePosition + 2].Trim();
                                            //add check here to eliminate non-present in schema fields
                                            if (CheckValidValue(dicValue))
                                                dictionary.SafeDictionaryAdd(dicKey, dicValue);
                                            else
                                            {
                                                dicValue = subSplit[dicValuePosition + 1].Trim();
                                                if (CheckValidValue(dicValue))
                                                    dictionary.SafeDictionaryAdd(dicKey, dicValue);
                                                else
                                                    dictionary.SafeDictionaryAdd(dicKey, "");
                                            }
                                        }
                                    }
                                }
                            }

                            // The fixed columns are added after the parsed pairs. Because
                            // SafeDictionaryAdd keeps the first value for a key, a pair from
                            // EventData with the same name, such as ItemName, wins over the
                            // column.
                            int DictionaryItemID = Convert.ToInt32(reader["ItemId"]);
                            dictionary.SafeDictionaryAdd("ItemId", DictionaryItemID.ToString());

                            string DictionaryItemFullUrl = CombineUrl(Web.Url, list.DefaultDisplayFormUrl) + "?ID=" + DictionaryItemID.ToString();
                            dictionary.SafeDictionaryAdd("ItemFullUrl", DictionaryItemFullUrl);

                            dictionary.SafeDictionaryAdd("ItemName", reader["ItemName"] as string);
                            dictionary.SafeDictionaryAdd("ModifiedBy", reader["ModifiedBy"] as string);
                            // EventTime is stored as read, while TimeLastModified goes through
                            // ToLocalTime, which treats a value of unspecified kind as UTC. Both
                            // are formatted with the current culture.
                            if (!(reader["EventTime"] is DBNull))
                            {
                                DateTime localItemEventTime = Convert.ToDateTime(reader["EventTime"]);

                                dictionary.SafeDictionaryAdd("EventTime", localItemEventTime.ToString());
                            }

                            if (!(reader["TimeLastModified"] is DBNull))
                            {
                                DateTime localItemTimeLastModified = Convert.ToDateTime(reader["TimeLastModified"]);
                                localItemTimeLastModified = localItemTimeLastModified.ToLocalTime();

                                dictionary.SafeDictionaryAdd("TimeLastModified", localItemTimeLastModified.ToString());
                            }
                        }

                        // Added for every change, even when no event row was found; in that case
                        // it is the dictionary's only entry. If several rows come back, they share
                        // one dictionary and the first row's values win.
                        dictionary.SafeDictionaryAdd("EventType", sPChange.ChangeType.ToString());

                        dbItems.Add(dictionary);
                    }
                }
            }
            return dbItems;
        }

        /// <summary>
        /// Unsafe method to read data from event log for given item.
        /// </summary>
        /// <param name="ListID">List Guid</param>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetDBItems(Guid ListID, SPAlertFrequency Frequency, SPWeb Web, int ItemId)
        {
            // Returns the same dictionary shape as the list-wide overload, restricted to changes
            // whose before or after id equals ItemId. Its window is not clamped to the list's
            // creation time.
            SPList list = null;
            try
            {
                list = Web.Lists.GetList(ListID, false);
            }
            catch 
            {
            }

            List<Dictionary<string, string>> dbItems = new List<Dictionary<string, string>>();
            
            // The default window is the last 30 minutes, widened to one or seven days for Daily
            // and Weekly.
            TimeSpan targetOffset = TimeSpan.FromMinutes(-30);
            if (Frequency == SPAlertFrequency.Daily)
            {
                targetOffset = TimeSpan.FromDays(-1);
            }
            if (Frequency == SPAlertFrequency.Weekly)
            {
                targetOffset = TimeSpan.FromDays(-7);
            }

            if (list != null)
            {
                SPChangeToken sPChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.List, list.ID, DateTime.UtcNow.Add(targetOffset));
                SPChangeQuery sPChangeQuery = new SPChangeQuery(false, false);
                sPChangeQuery.Item = true;
                sPChangeQuery.Alert = false;
                sPChangeQuery.Delete = true;
                sPChangeQuery.Add = true;
                sPChangeQuery.Update = true;
                sPChangeQuery.ChangeTokenStart = sPChangeToken;
                SPChangeCollection sPChangeCollection = list.GetChanges(sPChangeQuery);

                string connectionString = Web.Site.ContentDatabase.DatabaseConnectionString;

                for (int i = 0; i < sPChangeCollection.Count; i++)
                {
                    Dictionary<string, string> dictionary = new Dictionary<string, string>();
                    SPChange sPChange = sPChangeCollection[i];

                    // The query asks for item changes only, and this cast depends on that.
                    SPChangeItem sPChangeItem = (SPChangeItem)sPChange;

                    // Only process if ItemId matches either the before or after item id
                    if (sPChangeItem.BeforeId == ItemId || sPChangeItem.AfterId == ItemId)
                    {
                        // From here the event lookup and EventData parsing match the list-wide
                        // overload step for step, so any change to the parsing must be made in
                        // both places.
                        PropertyInfo propertyInfo = typeof(SPChange).GetProperty("ChangeNumber", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty);
                        int ChangeNumber = Convert.ToInt32(propertyInfo.GetValue(sPChange, null));
                        string SqlCommandText = "Select [EventData],[ItemName],[ItemFullUrl],[ModifiedBy],[TimeLastModified],[ItemId],[EventTime] from EventLog where id=@id";
                        //if Sharepoint 2013 search in eventcache
                        if (SPFarm.Local.BuildVersion.Major >= 15)
                        {
                            SqlCommandText = "Select [EventData],[ItemName],[ItemFullUrl],[ModifiedBy],[TimeLastModified],[ItemId],[EventTime] from EventCache where id=@id";
                        }

                        using (SqlConnection connection = new SqlConnection(connectionString))
                        {
                            connection.Open();
                            SqlCommand command = new SqlCommand(SqlCommandText, connection);
                            command.Parameters.AddWithValue("@id", ChangeNumber);
                            SqlDataReader reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                byte[] eventData = reader["EventData"] as byte[];
                                if (eventData != null)
                                {
                                    string str2 = Encoding.UTF8.GetString(eventData, 0, eventData.Length);
                                    str2 = str2.Replace("\0\0", "");

                                    string[] split = str2.Split(new char[] { Convert.ToChar(0x01) }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (var item in split)
                                    {
                                        string[] subSplit = item.Split(new char[] { Convert.ToChar(0x00) }, StringSplitOptions.RemoveEmptyEntries);
                                        if (subSplit.Length > 0)
                                        {
                                            string dicKey = subSplit[0];
                                            int dicValuePosition = 0;
                                            if (dicKey.Length > 0)
                                            {
                                                dicKey = CleanPropertyValue(dicKey);
                                                //take second element if key empty
                                                if ((string.IsNullOrEmpty(dicKey)) || (dicKey == "\u0002 ") || (System.Convert.ToInt32(dicKey[0]) == 2))
                                                {
                                                    if (subSplit.Length > 1)
                                                    {
                                                        dicKey = CleanPropertyValue(subSplit[1]);
                                                    }
                                                }
                                            }
                                            if ((subSplit.Length > 1) && (subSplit.Length < 3))
                                            {
                                                string dicValue = subSplit[dicValuePosition + 1].Trim();
                                                //add check here to eliminate non-present in schema fields
                                                if (CheckValidValue(dicValue))
                                                    dictionary.SafeDictionaryAdd(dicKey, dicValue);
                                                else
                                                    dictionary.SafeDictionaryAdd(dicKey, "");
                                            }
                                            else if (subSplit.Length > 2)
                                            {
                                                string dicValue = subSplit[dicValuePosition + 2].Trim();
                                                //add check here to eliminate non-present in schema fields
                                                if (CheckValidValue(dicValue))
                                                    dictionary.SafeDictionaryAdd(dicKey, dicValue);
                                                else
                                                {
                                                    dicValue = subSplit[dicValuePosition + 1].Trim();
                                                    if (CheckValidValue(dicValue))
                                                        dictionary.SafeDictionaryAdd(dicKey, dicValue);
                                                    else
                                                        dictionary.SafeDictionaryAdd(dicKey, "");
                                                }
                                            }
                                        }
                                    }
                                }

                                int DictionaryItemID = Convert.ToInt32(reader["ItemId"]);
                                dictionary.SafeDictionaryAdd("ItemId", DictionaryItemID.ToString());

                                string DictionaryItemFullUrl = CombineUrl(Web.Url, list.DefaultDisplayFormUrl) + "?ID=" + DictionaryItemID.ToString();
                                dictionary.SafeDictionaryAdd("ItemFullUrl", DictionaryItemFullUrl);

                                dictionary.SafeDictionaryAdd("ItemName", reader["ItemName"] as string);
                                dictionary.SafeDictionaryAdd("ModifiedBy", reader["ModifiedBy"] as string);
                                if (!(reader["EventTime"] is DBNull))
                                {
                                    DateTime localItemEventTime = Convert.ToDateTime(reader["EventTime"]);

                                    dictionary.SafeDictionaryAdd("EventTime", localItemEventTime.ToString());
                                }

                                if (!(reader["TimeLastModified"] is DBNull))
                                {
                                    DateTime localItemTimeLastModified = Convert.ToDateTime(reader["TimeLastModified"]);
                                    localItemTimeLastModified = localItemTimeLastModified.ToLocalTime();

                                    dictionary.SafeDictionaryAdd("TimeLastModified", localItemTimeLastModified.ToString());
                                }
                            }

                            // Only changes that match ItemId reach this point, so changes to other
                            // items leave no entry in the result.
                            dictionary.SafeDictionaryAdd("EventType", sPChange.ChangeType.ToString());

                            dbItems.Add(dictionary);
                        }
                    }
                }
            }

            return dbItems;
        }

        /// <summary>
        /// Clean Value symbols
        /// </summary>
        /// <param name="propertyname"></param>
        /// <returns></returns>
        static string CleanPropertyValue(string propertyname)
        {
            // Drops the first character only when there are at least two, then trims. "XTitle "
            // gives "Title", a single "X" stays "X", and an empty string stays empty; null throws
            // on Length.
            if (propertyname.Length > 1)
            {
                propertyname = propertyname.Remove(0, 1);
            }
            propertyname = propertyname.Trim();
            return propertyname;
        }

        /// <summary>
        /// Check for formatting chars
        /// </summary>
        /// <param name="RawValue"></param>
        /// <returns></returns>
        static bool CheckValidValue(string RawValue)
        {
            // Encoding.ASCII turns each non-ASCII character into '?' (63), so accented or other
            // non-ASCII text passes. Any control character, tab and newline included, makes the
            // whole value invalid; an empty string counts as valid.
            bool result = true;
            var encoding = System.Text.Encoding.ASCII;
            byte[] bytes = encoding.GetBytes(RawValue);
            foreach (byte item in bytes)
            {
                //ASCII 32-127 are normal characters
                if (item < 32)
                {
                    result = false;
                }
            }
            return result;
        }

        static string CombineUrl(string baseUrl, string relativeUrl)
        {
            Uri relativeUri;

            if (Uri.TryCreate(relativeUrl, UriKind.RelativeOrAbsolute, out relativeUri))
            {
                if (!relativeUri.IsAbsoluteUri)
                {
                    Uri baseUri = new Uri(baseUrl);
                    Uri absoluteUri = new Uri(baseUri, relativeUrl);

                    return absoluteUri.AbsoluteUri;
                }
            }

            return relativeUrl;
        }
    }

    public static class DictionaryExtention
    {
        /// <summary>
        /// Keeps the first value stored for a key and silently ignores later ones, so the order of
        /// calls decides which value wins. A null key throws from ContainsKey.
        /// </summary>
        public static void SafeDictionaryAdd<T, U>(this Dictionary<T, U> d, T key, U value)
        {
            if (d.ContainsKey(key))
                return;
            d.Add(key, value);
        }
    }
}
