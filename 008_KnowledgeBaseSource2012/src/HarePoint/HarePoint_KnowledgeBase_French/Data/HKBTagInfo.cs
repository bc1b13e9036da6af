/*
 * Loads, formats and saves the tags of knowledge-base items. Tags live in a tag list whose Title
 * holds the lower-cased, HTML-encoded text, and items refer to them through a multi-value lookup
 * field. Items also keep a parallel text field with the tags wrapped in semicolons.
 * SaveTagsFromString finds or creates each tag in the tag list and then writes both the lookup
 * field and the text field. The Load methods read the lookup field back in two shapes: as a keyed
 * collection or as display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint.Administration;
using System.Web;

namespace HarePoint.KnowledgeBase.Data
{
    public class HKBTagInfo
    {
        public Int32 ListItemId { get; set; }
        public string Tag { get; set; }
    }

    /// <summary>
    /// Keyed by the tag list item ID, so two tags with the same ID cannot be added to one
    /// collection.
    /// </summary>
    public class HKBTagInfoCollection : System.Collections.ObjectModel.KeyedCollection<int, HKBTagInfo>
    {
        protected override int GetKeyForItem(HKBTagInfo item)
        {
            return item.ListItemId;
        }

        public static HKBTagInfoCollection LoadAllTags(SPWeb kbWeb)
        {
            if (kbWeb == null)
                throw new ArgumentNullException("kbWeb");

            HKBTagInfoCollection result = new HKBTagInfoCollection();

            // A missing tag list is logged and then raised as InvalidOperationException.
            SPList list = kbWeb.TryGetList("Lists/HKBTag");
            if (list == null)
            {
                string msg = string.Format("Unable to find list: {0}", "Lists/HKBTag");
                HKBLog.WriteVerbose(TraceSeverity.High, msg);
                throw new InvalidOperationException(msg);
            }
            SPQuery query = new SPQuery();
            SPListItemCollection items = list.GetItems(query);

            foreach (SPListItem item in items)
            {
                object tag = item["Title"];

                HKBTagInfo tagInfo = new HKBTagInfo
                {
                    ListItemId = item.ID,
                    Tag = (tag != null) ? tag.ToString() : string.Empty
                };
                result.Add(tagInfo);
            }

            return result;
        }

        /// <summary>
        /// Returns an empty collection when the field is empty or does not hold a List of
        /// SPFieldLookupValue. Stored tag text is HTML-decoded here, which reverses the encoding
        /// applied on save.
        /// </summary>
        public static HKBTagInfoCollection LoadTags(SPListItem listItem, string propertyTagsName)
        {
            HKBTagInfoCollection result = new HKBTagInfoCollection();
            
            object tags = listItem[propertyTagsName];
            if (tags == null)
            {
                return result;
            }

            List<SPFieldLookupValue> tagList = tags as List<SPFieldLookupValue>;
            if (tagList == null)
            {
                return result;
            }

            foreach (SPFieldLookupValue tag in tagList)
            {
                string lookupValue = HttpUtility.HtmlDecode(tag.LookupValue);
                HKBTagInfo tagInfo = new HKBTagInfo
                {
                    ListItemId = tag.LookupId,
                    Tag = lookupValue
                };
                result.Add(tagInfo);
            }

            return result;
        }

        /// <summary>
        /// Builds the display text with "; " after each tag, so tags "a" and "b" give "a; b; ".
        /// Values are not HTML-decoded here.
        /// </summary>
        public static string LoadTagsAsString(SPListItem listItem, string propertyTagsName)
        {
            if (listItem == null)
                throw new ArgumentNullException("listItem");
            if (string.IsNullOrEmpty(propertyTagsName))
                throw new ArgumentNullException("propertyTagsName");

            object tags = listItem[propertyTagsName];
            if (tags == null)
            {
                return string.Empty;
            }

            StringBuilder tagString = new StringBuilder();
            List<SPFieldLookupValue> tagList = tags as List<SPFieldLookupValue>;
            if (tagList == null)
            {
                return string.Empty;
            }

            foreach (SPFieldLookupValue tag in tagList)
            {
                tagString.AppendFormat("{0}; ", tag.LookupValue);
            }

            return tagString.ToString();
        }

        /// <summary>
        /// Produces the same form as the text field written on save. For example, input ["Foo",
        /// "A&amp;B"] gives ";foo;a&amp;amp;b;". If no tags are given, only the leading ';' is
        /// present, so an empty string is returned.
        /// </summary>
        public static string MakeTagsString(IEnumerable<string> tags)
        {
            StringBuilder result = new StringBuilder();
            result.Append(';');
            foreach (string tag in tags)
            {
                string tagValue = tag.ToLower();
                tagValue = HttpUtility.HtmlEncode(tagValue);
                result.AppendFormat("{0};", tagValue);
            }
            if (result.Length > 1)
                return result.ToString();
            return string.Empty;
        }

        /// <summary>
        /// The item's fields are only assigned here; the caller must update the item to store them.
        /// Tags that are not yet in the tag list are created and saved immediately.
        /// </summary>
        public static void SaveTagsFromString(string textTags,
                                              SPListItem listItem,
                                              string propertyTagsName,
                                              string propertyTagsStringName)
        {
            if (listItem == null)
                throw new ArgumentNullException("listItem");
            if (string.IsNullOrEmpty(propertyTagsName))
                throw new ArgumentNullException("propertyTagsName");
            if (string.IsNullOrEmpty(propertyTagsStringName))
                throw new ArgumentNullException("propertyTagsStringName");

            SPWeb kbWeb = listItem.Web;

            if (string.IsNullOrEmpty(textTags))
            {
                // Empty input clears both the lookup field and the text field.
                listItem[propertyTagsName] = new SPFieldMultiChoiceValue();
                listItem[propertyTagsStringName] = string.Empty;
                return;
            }

            // Spaces, commas and semicolons all separate tags, and empty pieces are dropped, so
            // "Foo, bar;;baz" gives three tags.
            string[] tags = textTags.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);


            SPFieldMultiChoiceValue lookupValues = new SPFieldMultiChoiceValue();

            SPList tagList = kbWeb.TryGetList("Lists/HKBTag");

            StringBuilder sbTags = new StringBuilder(); 
            sbTags.Append(';');

            foreach (string tag in tags)
            {
                // Lower-casing and encoding come before the lookup, so the Title query matches the
                // exact text that earlier saves stored.
                string tagValue = tag.ToLower();
                tagValue = HttpUtility.HtmlEncode(tagValue);
                SPQuery query = new SPQuery();
                string queryText = string.Format("<Where><Eq><FieldRef Name='{0}' /><Value Type='Text'>{1}</Value></Eq></Where>",
                                                    "Title", tagValue);
                query.Query = queryText;
                SPListItem foundItem = null;
                SPListItemCollection tagItems = tagList.GetItems(query);
                // When the tag is not found, a new tag item is added and updated at once so that
                // it has an ID for the lookup value below. When it is found, the first match is
                // used.
                if (tagItems.Count == 0)
                {
                    foundItem = tagList.AddItem();
                    foundItem["Title"] = tagValue;
                    foundItem.Update();
                }
                else
                    foundItem = tagItems[0];

                sbTags.AppendFormat("{0};", tagValue);
                SPFieldLookupValue lookupValue = new SPFieldLookupValue(foundItem.ID, tagValue);
                lookupValues.Add(lookupValue.ToString());
            }

            listItem[propertyTagsName] = lookupValues;
            // If every piece was empty, only the leading ';' remains, and the text field is
            // cleared instead.
            if (sbTags.Length > 1)
                listItem[propertyTagsStringName] = sbTags.ToString();
            else
                listItem[propertyTagsStringName] = String.Empty;
        }
    }
}
