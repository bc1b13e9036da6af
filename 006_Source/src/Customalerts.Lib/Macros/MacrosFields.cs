/*
 * Expands macro tokens of the form "#!Name!#" in an alert template, either into live SharePoint
 * alert data or into fixed sample values for previews. ProcessMacrosFileds works in three passes:
 * it repeats each Items block once per cached item, then resolves if/changed/endif blocks, then
 * replaces the tokens that remain. Each token name goes through PerformOperation, which either
 * calls the resolver registered in Fields or reads Field[...], OldField[...] and NewField[...]
 * from the list item or the event XML. The indexer field selects which event the resolvers read.
 * When live data fails, most resolvers fall back to the daily/weekly rows in _items, which the
 * four-argument constructor loads and aligns with the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using System.Globalization;
using Microsoft.SharePoint.Taxonomy;

namespace HarePoint.CustomAlerts.Lib
{
    public class MacrosFields
    {

        #region dictionary & lists

        /// <summary>
        /// Signature shared by every standard-field resolver, so all of them can be registered in
        /// one dictionary and called the same way.
        /// </summary>
        private delegate String OperationDelegate(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params);
		
        /// <summary>
        /// Maps bare macro names (without the "#!" and "!#" markers) to their resolvers.
        /// PerformOperation checks this map before it tries any Field[...] prefix, and
        /// GetStandartFields lists its keys.
        /// </summary>
        Dictionary<String, OperationDelegate> Fields;
        /// <summary>
        /// Sample values for the immediate-alert preview, keyed by the full token including its
        /// markers, so they can be passed straight to StringBuilder.Replace.
        /// </summary>
        Dictionary<String, String> PreviewFiledsI;
        /// <summary>
        /// Sample list-level values for a daily/weekly preview.
        /// </summary>
        Dictionary<String, String> PreviewFiledsDW;
        /// <summary>
        /// Two sample item rows for a daily/weekly preview; the Items block is repeated once for
        /// each row.
        /// </summary>
        List<Dictionary<String, String>> PreviewFiledsDWItems;
        /// <summary>
        /// Builds the lookup tables. Every constructor calls it first, because the processing
        /// methods read these fields without checking them for null.
        /// </summary>
        private void Init()
        {
            Fields = new Dictionary<String, OperationDelegate>()
                {
                    { "SiteUrl", GetSiteUrl },
                    { "SiteName", GetSiteName },
                    { "SiteLanguage", GetSiteLanguage },
                    { "AlertFrequency", GetAlertFrequency },
                    { "ListUrl", GetListUrl },
                    { "ListName", GetListName },
                    { "ItemUrl", GetItemUrl },
                    { "ItemName", GetItemName },
                    { "EventType", GetEventType },
                    { "CreatedBy", GetCreatedBy },
                    { "ModifiedBy", GetModifiedBy },
                    { "TimeLastModified", GetTimeLastModified },
                    { "MySubsUrl", GetMySubsUrl },
                };
            PreviewFiledsI = new Dictionary<String, String>()
                {
                    { "#!SiteUrl!#", "http://company.com" },
                    { "#!SiteName!#", "Company Extranet Portal" },
                    { "#!SiteLanguage!#", "US English" },
                    { "#!AlertFrequency!#", "Immediate" },
                    { "#!ListUrl!#", "http://company.com/Lists/Sales%20Representatives/" },
                    { "#!ListName!#", "Sales Representatives" },
                    { "#!ItemUrl!#", "http://company.com/Lists/Sales Representatives/2_.000" },
                    { "#!ItemName!#", "Johnson" },
                    { "#!EventType!#", "Added" },
                    { "#!CreatedBy!#", "Steven Cooper" },
                    { "#!ModifiedBy!#", "Albert Forester" },
                    { "#!TimeLastModified!#", "8/16/2012 1:14 PM" },
                    { "#!MySubsUrl!#", "http://company.com/_layouts/mysubs.aspx" },
                };
            PreviewFiledsDW = new Dictionary<String, String>()
                {
                    { "#!SiteUrl!#", "http://company.com" },
                    { "#!SiteName!#", "Company Extranet Portal" },
                    { "#!SiteLanguage!#", "US English" },
                    { "#!AlertFrequency!#", "Immediate" },
                    { "#!ListUrl!#", "http://company.com/Lists/Sales%20Representatives/" },
                    { "#!ListName!#", "Sales Representatives" },
                    { "#!MySubsUrl!#", "http://company.com/_layouts/mysubs.aspx" },
                };
            PreviewFiledsDWItems = new List<Dictionary<string, string>>()
                {
                    new Dictionary<String, String>()
                    { 
                        { "#!ItemUrl!#", "http://company.com/Lists/Sales Representatives/2_.000" },
                        { "#!ItemName!#", "Johnson" },
                        { "#!EventType!#", "Added" },
                        { "#!CreatedBy!#", "Steven Cooper" },
                        { "#!ModifiedBy!#", "Albert Forester" },
                        { "#!TimeLastModified!#", "8/16/2012 1:14 PM" },
                        { "#!SiteUrl!#", "http://company.com" },
                        { "#!SiteName!#", "Company Extranet Portal" },
                        { "#!SiteLanguage!#", "US English" },
                        { "#!AlertFrequency!#", "Immediate" },
                        { "#!MySubsUrl!#", "http://company.com/_layouts/mysubs.aspx" },
                    },
                    new Dictionary<String, String>()
                    { 
                        { "#!ItemUrl!#", "http://company.com/Lists/Sales Representatives/3_.000" },
                        { "#!ItemName!#", "Forester" },
                        { "#!EventType!#", "Changed" },
                        { "#!CreatedBy!#", "Steven Cooper" },
                        { "#!ModifiedBy!#", "Steve Kleiner" },
                        { "#!TimeLastModified!#", "8/12/2012 12:14 PM" },
                        { "#!SiteUrl!#", "http://company.com" },
                        { "#!SiteName!#", "Company Extranet Portal" },
                        { "#!SiteLanguage!#", "US English" },
                        { "#!AlertFrequency!#", "Immediate" },
                        { "#!MySubsUrl!#", "http://company.com/_layouts/mysubs.aspx" },
                    }
                };
        }
        #endregion

        #region variables and constructors

        /// <summary>
        /// Template text that the processing methods expand. It is never changed by them; each call
        /// works on a copy in a StringBuilder.
        /// </summary>
        String _currentxml = "";
        SPSite _siteCollection;
        SPAlert _alert;
        SPAlertHandlerParams _Params;
        /// <summary>
        /// Cached rows for daily/weekly alerts. After construction, row i is meant to describe
        /// eventData[i], and GetDailyWeeklyFields reads rows by the same index.
        /// </summary>
        List<Dictionary<String, String>> _items = new List<Dictionary<string, string>>();

        /// <summary>
        /// Full constructor used when a real alert is sent. For Daily or Weekly alerts it loads the
        /// cached rows and lines them up with Params.eventData, so that index i means the same
        /// event in both.
        /// </summary>
        public MacrosFields(String AlertXml, SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            Init();
            _currentxml = AlertXml;
            _alert = alert;
            _siteCollection = siteCollection;
            _Params = Params;
            using (SPWeb web = siteCollection.OpenWeb(_Params.webUrl))
            {
                if (_alert.AlertFrequency == SPAlertFrequency.Daily || _alert.AlertFrequency == SPAlertFrequency.Weekly)
                {
                    // For item alerts only that item's rows are loaded. The indexer field has not
                    // been set yet, so its default of 0 picks the first event's itemId.
                    if (_alert.AlertType == SPAlertType.Item) _items = Helpers.GetDBItems(_alert.ListID, _alert.AlertFrequency, web, _Params.eventData[indexer].itemId);
                    else if (_alert.AlertFrequency == SPAlertFrequency.Daily || _alert.AlertFrequency == SPAlertFrequency.Weekly)
                    {
                        _items = Helpers.GetDBItems(_alert.ListID, _alert.AlertFrequency, web);
                    }
                }
                // Copies ItemId from a cached row whose FileRef equals the event's full URL into
                // eventData[i].itemId. Later, GetItemById uses these ids for every event, not only
                // the first.
                if (Params.eventData != null &&
                    (_alert.AlertFrequency == SPAlertFrequency.Daily || _alert.AlertFrequency == SPAlertFrequency.Weekly))
                {
                    for (Int32 i = 0; i < Params.eventData.Length; i++)
                        foreach (Dictionary<String, String> tstItem in _items)
                        {
                            if (tstItem.ContainsKey("FileRef") && Params.eventData[i].itemFullUrl.Equals(tstItem["FileRef"]) && tstItem.ContainsKey("ItemId"))
                            {
                                Params.eventData[i].itemId = Int32.Parse(tstItem["ItemId"]);
                                break;
                            }
                        }
                    // When the counts differ, the rows are rebuilt in event order by matching each
                    // event's eventTime string to a row's EventTime. Any event without a match
                    // gets an empty row, so positions stay aligned.
                    if (_Params.eventData.Length != _items.Count)
                    {
                        Globals.LogULS.WriteInformation(String.Format("EventData != _items."));
                        List<Dictionary<String, String>> tst = new List<Dictionary<string, string>>();
                        for (Int32 i = 0; i < Params.eventData.Length; i++)
                        {
                            foreach (Dictionary<String, String> tstItem in _items)
                            {
                                if (tstItem.ContainsKey("EventTime") && Params.eventData[i].eventTime.ToString().Equals(tstItem["EventTime"]))
                                {
                                    tst.Add(tstItem);
                                    break;
                                }
                            }
                            // tst.Count equals i exactly when no row was added for event i. For
                            // example, with three events where only the second matches, tst ends
                            // as [empty, match, empty].
                            if (tst.Count == i)
                                tst.Add(new Dictionary<String, String>());
                        }
                        _items = tst;
                        // Pads with empty rows so that every eventData index has a row in _items.
                        while (_Params.eventData.Length > _items.Count)
                            _items.Add(new Dictionary<String, String>());
                    }
                }
            }
        }

        /// <summary>
        /// Constructor for preview use: the processing methods here only read the template and the
        /// sample tables, not SharePoint objects.
        /// </summary>
        public MacrosFields(String AlertXml)
        {
            Init();
            _currentxml = AlertXml;
        }

        /// <summary>
        /// Constructor that only builds the tables; enough for GetStandartFields.
        /// </summary>
        public MacrosFields() 
        {
            Init();
        }

        #endregion

        #region public methods 

        /// <summary>
        /// Returns the bare names of the standard macros in the order they were added to Fields,
        /// for example "SiteUrl".
        /// </summary>
        public List<String> GetStandartFields()
        {
            return Fields.Keys.ToList<String>();
        }


        /// <summary>
        /// Builds a daily/weekly preview. It drops each if/changed block entirely, repeats each
        /// Items block once per sample row, and then replaces the remaining tokens with the
        /// immediate-preview sample values, or with an empty string when a token has no sample.
        /// </summary>
        public String ProcessMacrosFiledsPreviewDW()
        {
            Dictionary<String, String> changedAlerts = new Dictionary<String, String>();
            Dictionary<String, String> tmp = new Dictionary<String, String>();
            // [^##] is a character class that excludes '#'. The trailing [^~]+ is greedy, so one
            // match runs from an if marker to the last endif marker, unless a '~' comes in
            // between.
            String lookforif = @"!#if#![^##]+!#changed#![^~]+!#endif#!"; // RegEx for if-else statements
            // Because [^~]+ is greedy, two Items blocks in one template are taken as a single
            // match, from the first opening tag to the last closing tag.
            String lookforitems = @"#!Items[^##]*!#[^~]+#!/Items!#"; // RegEx for items inside og if-else statements
            String lookformacros = @"#![^##]+!#"; // RegEx for Macros
            StringBuilder returnStringBuilder = new StringBuilder(_currentxml);
           
            Regex IfChanged = new Regex(lookforif);
            MatchCollection matches = IfChanged.Matches(_currentxml);
            // Matches are taken from the original template but removed from the builder. This
            // works because Replace removes every copy of the matched text.
            foreach (Match m in matches)
            {
                returnStringBuilder = returnStringBuilder.Replace(m.Value, "");
            }

            Regex items = new Regex(lookforitems);
            {
                MatchCollection matches3 = items.Matches(_currentxml);
                {
                    foreach (Match m in matches3)
                    {
                        String rawString = m.Value;
                        // Strips the nine-character opening tag and the ten-character closing tag.
                        // This assumes the opening tag is exactly "#!Items!#", with nothing
                        // between "Items" and "!#".
                        rawString = rawString.Remove(0, ("#!Items!#").Length);
                        rawString = rawString.Remove(rawString.Length - ("#!/Items!#").Length, ("#!/Items!#").Length);
                        StringBuilder tmpSB = new StringBuilder();

                        for (Int32 i = 0; i < PreviewFiledsDWItems.Count; i++)
                        {
                            Regex lookInItemsM = new Regex(lookformacros);
                            MatchCollection macrosLookingInItems = lookInItemsM.Matches(rawString);
                            Dictionary<String, String> lookingInItemsTmp = new Dictionary<String, String>();
                            StringBuilder tet = new StringBuilder(rawString);

                            // The sample row is assigned, not copied. Tokens missing from the row
                            // are therefore added to the shared sample dictionary with empty
                            // values, and stay there for later calls on this instance.
                            lookingInItemsTmp = PreviewFiledsDWItems[i];

                            foreach (Match MacrosLookingInItems in macrosLookingInItems)
                            {
                                if (!lookingInItemsTmp.ContainsKey(MacrosLookingInItems.Value))
                                    lookingInItemsTmp.Add(MacrosLookingInItems.Value, "");
                            }
                            foreach (KeyValuePair<String, String> pair in lookingInItemsTmp)
                            {
                                tet.Replace(pair.Key, pair.Value);
                            }
                            tmpSB.Append(tet.ToString());
                            // Each repeated row is followed by an HTML line break, so two sample
                            // rows give two lines.
                            tmpSB.Append("<BR>");
                        }

                        // The expanded text is keyed by the whole matched block, so a block that
                        // occurs twice is expanded only once and Replace then substitutes every
                        // copy.
                        if (!changedAlerts.ContainsKey(m.Value))
                            changedAlerts.Add(m.Value, tmpSB.ToString());
                    }

                    foreach (KeyValuePair<String, String> pair in changedAlerts)
                        returnStringBuilder.Replace(pair.Key, pair.Value);

                    Regex regularMaros = new Regex(lookformacros);
                    // As with the item rows, this shares the immediate sample dictionary, so
                    // tokens without a sample are added to it with empty values.
                    tmp = PreviewFiledsI;
                    MatchCollection matches2 = regularMaros.Matches(returnStringBuilder.ToString());
                    foreach (Match m in matches2)
                    {
                        if (!tmp.ContainsKey(m.Value))
                        {
                            tmp.Add(m.Value, "");
                        }
                    }

                    foreach (KeyValuePair<String, String> pair in tmp)
                        returnStringBuilder = returnStringBuilder.Replace(pair.Key, pair.Value);

                    return returnStringBuilder.ToString();
                }
            }
        }
        
        /// <summary>
        /// Builds an immediate-alert preview. It removes if/changed blocks and Items blocks
        /// completely, then replaces the standard tokens with their samples. Any Field[...] token
        /// without a sample becomes empty.
        /// </summary>
        public String ProcessMacrosFiledsPreviewI()
        {
            String lookforitems = @"#!Items[^##]*!#[^~]+#!/Items!#"; // RegEx for items inside og if-else statements
            String lookforif = @"!#if#![^##]+!#changed#![^~]+!#endif#!"; // RegEx for if-else statements
            // Only Field[...] tokens are collected as unknowns here. Standard tokens are still
            // replaced, because the sample dictionary lists them as keys.
            String lookformacros = @"#!Field[^##]+!#"; // RegEx for Macros
            StringBuilder returnStringBuilder = new StringBuilder(_currentxml);

            Regex IfChanged = new Regex(lookforif);
            MatchCollection matches = IfChanged.Matches(_currentxml);
            foreach (Match m in matches)
            {
                returnStringBuilder = returnStringBuilder.Replace(m.Value, "");
            }

            Regex items = new Regex(lookforitems);
            MatchCollection matches3 = items.Matches(_currentxml);
            foreach (Match m in matches3)
            {
                returnStringBuilder = returnStringBuilder.Replace(m.Value, "");
            }

            Regex regularMaros = new Regex(lookformacros);
            Dictionary<String, String> tmp = new Dictionary<String, String>();
            if (_currentxml == null) return "";
            tmp = PreviewFiledsI;
            {
                MatchCollection matches2 = regularMaros.Matches(returnStringBuilder.ToString());
                foreach (Match m in matches2)
                {
                    if (!tmp.ContainsKey(m.Value))
                    {
                        tmp.Add(m.Value, "");
                    }
                }
                foreach (KeyValuePair<String, String> pair in tmp)
                    returnStringBuilder = returnStringBuilder.Replace(pair.Key, pair.Value);

                return returnStringBuilder.ToString();
            }
        }

        /// <summary>
        /// Index into Params.eventData (and _items) that the resolvers read. ProcessMacrosFileds
        /// sets it before expanding each item, and it keeps the last value it was given.
        /// </summary>
        private Int32 indexer;

        /// <summary>
        /// Expands the template for a real alert. Items blocks are expanded first, with indexer set
        /// per item; then if/changed blocks outside items are resolved; then the remaining tokens
        /// are resolved through PerformOperation.
        /// </summary>
        public String ProcessMacrosFileds()
        {
            Dictionary<String, String> changedAlerts = new Dictionary<String, String>();
            Dictionary<String, String> tmp = new Dictionary<String, String>(); 
            String lookforitems = @"#!Items[^##]*!#[^~]+#!/Items!#"; // RegEx for items inside og if-else statements
            String lookformacros = @"#![^##]+!#"; // RegEx for Macros
            StringBuilder returnStringBuilder = new StringBuilder(_currentxml);

            Regex looksForItems = new Regex(lookforitems);
            MatchCollection m1 = looksForItems.Matches(_currentxml);
            foreach (Match m in m1)
            {
                StringBuilder tmpStringItemsSB = new StringBuilder();
                // Repeats the block once per cached row. With no rows (immediate alerts) the block
                // is replaced by an empty string.
                for (Int32 i = 0; i < _items.Count; i++) 
                {
                    String rawString = m.Value;
                    rawString = rawString.Remove(0, ("#!Items!#").Length);
                    rawString = rawString.Remove(rawString.Length - ("#!/Items!#").Length, ("#!/Items!#").Length);
                    // Setting indexer before PerformIfElseMacros makes the OldField/NewField
                    // lookups inside the block read the event for this row.
                    indexer = i;
                    rawString = PerformIfElseMacros(rawString);

                    Regex lookInItemsM = new Regex(lookformacros);
                    MatchCollection macrosLookingInItems = lookInItemsM.Matches(rawString);
                    Dictionary<String, String> lookingInItemsTmp = new Dictionary<String, String>();
                    StringBuilder lookingInItemsReturnStringBuilder = new StringBuilder(rawString);
                    
                    foreach (Match MacrosLookingInItems in macrosLookingInItems)
                    {
                        // Strips the markers from the token. For "#!SiteUrl!#" (11 characters),
                        // removing the first 2 gives "SiteUrl!#" (9 characters); removing 2
                        // characters at index 11 - 4 = 7 then gives "SiteUrl".
                        String fieldnameLookingInItems = MacrosLookingInItems.Value.Remove(0, ("#!").Length).Remove(MacrosLookingInItems.Value.Length - ("#!").Length * 2, ("!#").Length);
                        // List- and site-level standard macros are resolved live. The
                        // item-specific ones, and every non-standard name such as Field[...], are
                        // read from the cached row for this item.
                        if (!lookingInItemsTmp.ContainsKey(MacrosLookingInItems.Value))
                            if (Fields.ContainsKey(fieldnameLookingInItems) &&
                                !"ItemName".Equals(fieldnameLookingInItems) &&
                                !"ItemUrl".Equals(fieldnameLookingInItems) &&
                                !"EventType".Equals(fieldnameLookingInItems) &&
                                !"ModifiedBy".Equals(fieldnameLookingInItems) &&
                                !"ModifiedBy".Equals(fieldnameLookingInItems) &&
                                !"TimeLastModified".Equals(fieldnameLookingInItems))
                                lookingInItemsTmp.Add(MacrosLookingInItems.Value, PerformOperation(fieldnameLookingInItems, _siteCollection, _alert, _Params) ?? String.Empty);
                            else
                                lookingInItemsTmp.Add(MacrosLookingInItems.Value, GetDailyWeeklyFields(fieldnameLookingInItems, i));
                    }
                    foreach (KeyValuePair<String, String> pair in lookingInItemsTmp)
                    {
                        lookingInItemsReturnStringBuilder.Replace(pair.Key, pair.Value);
                    }
                    tmpStringItemsSB.Append(lookingInItemsReturnStringBuilder.ToString());
                    // Each expanded item is followed by an HTML line break.
                    tmpStringItemsSB.Append("<BR>");
                }
                
                if (!changedAlerts.ContainsKey(m.Value))
                    changedAlerts.Add(m.Value, tmpStringItemsSB.ToString());
            }

            foreach (KeyValuePair<String, String> pair in changedAlerts)
                returnStringBuilder.Replace(pair.Key, pair.Value);

            //After resolving Items since that would be a nightmear otherwise
            returnStringBuilder = new StringBuilder(PerformIfElseMacros(returnStringBuilder.ToString()));

            // Items have already been expanded, so what remains are the template-wide tokens. They
            // resolve against whatever event indexer last pointed to: the last item's index, or
            // its earlier value if there were no items.
            Regex regularMaros = new Regex(lookformacros);
            MatchCollection matches2 = regularMaros.Matches(returnStringBuilder.ToString());
            foreach (Match m in matches2)
            {
                if (!tmp.ContainsKey(m.Value))
                {
                    String fieldname = m.Value.Remove(0, ("#!").Length).Remove(m.Value.Length - ("#!").Length * 2, ("!#").Length);
                    tmp.Add(m.Value, PerformOperation(fieldname, _siteCollection, _alert, _Params) ?? String.Empty);
                }
            }

            foreach (KeyValuePair<String, String> pair in tmp)
                returnStringBuilder = returnStringBuilder.Replace(pair.Key, pair.Value);

            return returnStringBuilder.ToString();
        }
        #endregion

        #region private method logic

        /// <summary>
        /// Resolves blocks written as "!#if#! Field[X] !#changed#! text !#endif#!". If OldField[X]
        /// and NewField[X] differ and neither is null, the text is kept without the markers;
        /// otherwise the whole block is removed.
        /// </summary>
        private String PerformIfElseMacros(String templateText)
        {
            /*
            Look for IfElse field in given variable
             */
            try
            {
                // Each pass handles the first set of markers found, so the count caps the number
                // of blocks. The loop also stops as soon as any of the three markers is missing.
                for (Int32 runAwayIfTryingTooMuch = 0; runAwayIfTryingTooMuch < 10000; runAwayIfTryingTooMuch++)
                {
                    Int32 indexOfIFStart = templateText.IndexOf("!#if#!");
                    Int32 indexOfChangedField = templateText.IndexOf("!#changed#!");
                    Int32 indexOfIFend = templateText.IndexOf("!#endif#!");

                    if (indexOfIFStart == -1 || indexOfChangedField == -1 || indexOfIFend == -1)
                        break;

                    // The text between the if marker and the changed marker, trimmed, is used as
                    // the field name. "#!if#!" has the same six-character length as the "!#if#!"
                    // marker it measures.
                    String fieldToLookFor = templateText.Substring(indexOfIFStart + ("#!if#!").Length, indexOfChangedField - indexOfIFStart - ("#!if#!").Length).Trim();

                    // The prefixes turn "Field[Status]" into "OldField[Status]" and
                    // "NewField[Status]", which match PerformOperation's event-XML branches.
                    String oldValue = PerformOperation("Old" + fieldToLookFor, _siteCollection, _alert, _Params);
                    String newValue = PerformOperation("New" + fieldToLookFor, _siteCollection, _alert, _Params);

                    if (oldValue == newValue || oldValue == null || newValue == null) {
                        templateText = templateText.Remove(indexOfIFStart, (indexOfIFend - indexOfIFStart + "!#endif#!".Length));
                    } else {
                        // The endif marker is removed before the if marker so that removing the
                        // later text does not shift indexOfIFStart.
                        templateText = templateText.Remove(indexOfIFend, "!#endif#!".Length);
                        templateText = templateText.Remove(indexOfIFStart, indexOfChangedField - indexOfIFStart + ("#!changed#!").Length);
                    }
                }
            } catch { Globals.LogULS.WriteInformation("PerformIfElseMacros failed. Fix your template and try again."); }
             
            return templateText;
        }
        
        /// <summary>
        /// For managed-metadata fields, replaces the raw value with the LookupNewF or LookupOldF
        /// attribute of the matching event-XML node, with '#' turned into spaces. Other field types
        /// return FieldValue unchanged.
        /// </summary>
        private static String ProccessOldOrNewFieldAndConvertToTaxonomyValidValue(
            XDocument doc,
            String FieldName,
            String FieldValue,
            SPSite siteCollection,
            SPAlert alert,
            SPAlertHandlerParams Params,
            Boolean isNew)
        {
            try
            {
                using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
                {
                    SPList l = web.Lists[alert.ListID];
                    SPField f = l.Fields.GetField(FieldName);
                    if (f.FieldValueType.Name.Equals("TaxonomyFieldValue")
                        ||
                        f.FieldValueType.Name.Equals("TaxonomyFieldValueCollection"))
                    {

                        var field = (from node in doc.Root.Descendants()
                                      where node.Attribute("Name").Value == FieldName
                                      select node.Attribute(isNew ? "LookupNewF" : "LookupOldF"));
                        // When no node has this name, or the node lacks the attribute, the raw
                        // value is kept.
                        if (field.Count() > 0 && field.First() != null)
                        {
                            return field.First().Value.Replace("#", " ");
                        }
                    }
                }
            }
            catch { }
            return FieldValue; 
        }

        /// <summary>
        /// Resolves a bare macro name. Standard names are checked first; otherwise the Field[...],
        /// OldField[...] or NewField[...] wrapper is stripped and the inner name is resolved. An
        /// unrecognised name yields an empty string.
        /// </summary>
        private String PerformOperation(String FieldName, SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            if (Fields.ContainsKey(FieldName))
                return Fields[FieldName].Invoke(siteCollection, alert, Params);
            String returnvalue = "";
            // The "OldField" and "NewField" names do not start with "Field", so at most one of the
            // three prefix branches runs.
            if (FieldName.StartsWith("Field"))
            {
                // For "Field[Title]", removing six characters gives "Title]", and dropping the
                // final character gives "Title".
                String fieldname = FieldName.Remove(0, "Field[".Length);
                fieldname = fieldname.Remove(fieldname.Length - ("]").Length, ("]").Length);
                returnvalue = ResolveItemField(fieldname, siteCollection, alert, Params);
            }
            if (FieldName.StartsWith("OldField"))
            {
                String fieldname = FieldName.Remove(0, "OldField[".Length);
                fieldname = fieldname.Remove(fieldname.Length - ("]").Length, ("]").Length);

                string eventData = Params.eventData[indexer].eventXml;
                XDocument doc = XDocument.Parse(eventData);
                if (doc.Root.Descendants().Count() > 0)
                {
                    var field = from node in doc.Root.Descendants()
                                where node.Attribute("Name").Value == fieldname
                                select node.Attribute("Old");
                    // When a node named after the field exists but has no Old attribute, the
                    // result is null; when no node has that name, it stays an empty string.
                    // PerformIfElseMacros treats null as "not changed".
                    if (field.Count() > 0)
                    {
                        if (field.First() != null)
                        {
                            returnvalue = field.First().Value;
                        }
                        else
                        {
                            returnvalue = null;
                        }
                    }
                }

                //after trying if-else processing
                returnvalue = ProccessOldOrNewFieldAndConvertToTaxonomyValidValue(doc, fieldname, returnvalue, siteCollection, alert, Params, false);
            }
            if (FieldName.StartsWith("NewField"))
            {
                String fieldname = FieldName.Remove(0, "NewField[".Length);
                fieldname = fieldname.Remove(fieldname.Length - ("]").Length, ("]").Length);

                string eventData = Params.eventData[indexer].eventXml;
                XDocument doc = XDocument.Parse(eventData);
                if (doc.Root.Descendants().Count() > 0)
                {
                    var field = from node in doc.Root.Descendants()
                                where node.Attribute("Name").Value == fieldname
                                select node.Attribute("New");
                    if (field.Count() > 0)
                    {
                        if (field.First() != null)
                        {
                            returnvalue = field.First().Value;
                        }
                        else
                        {
                            returnvalue = null;
                        }
                    }
                }  
                //after trying if-else processing
                returnvalue = ProccessOldOrNewFieldAndConvertToTaxonomyValidValue(doc, fieldname, returnvalue, siteCollection, alert, Params, true);
            }

            // Turns a fraction into a percentage. For example, "0.25" times 100 gives 25, returned
            // as "25".
            if (FieldName.Contains("{PercentComplete}"))
            {
                returnvalue = (Convert.ToInt32(Convert.ToDecimal(returnvalue) * 100)).ToString();
            }

            return returnvalue;
        }

        /// <summary>
        /// Reads a value from the cached row at Indexer. Indexer must be within _items. Short names
        /// are mapped to the column names, and a missing column gives an empty string.
        /// </summary>
        private String GetDailyWeeklyFields(String FieldName, Int32 Indexer)
        {
            // The prefix check ignores case, so "field[ID]" is stripped the same way as
            // "Field[ID]", leaving "ID".
            if (FieldName.StartsWith("field", StringComparison.InvariantCultureIgnoreCase))
            {
                FieldName = FieldName.Remove(0, "Field[".Length);
                FieldName = FieldName.Remove(FieldName.Length - ("]").Length, ("]").Length);
            }
            if (FieldName == "ID")
                FieldName = "ItemId";
            if (FieldName == "Url" || FieldName == "ItemUrl")
                FieldName = "ItemFullUrl";
            if (FieldName == "Type")
                FieldName = "EventType";
            if (FieldName == "ContentType")
                FieldName = "ContentTypeId";
            Dictionary<String, String> tmp = _items[Indexer];
            if (tmp.ContainsKey(FieldName))
                return tmp[FieldName];
            return "";
        }

        /// <summary>
        /// Resolves a list field for the current event and returns an empty string if every source
        /// fails.
        /// </summary>
        private String ResolveItemField(String FieldName, SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            ResolveFieldInternal(FieldName, siteCollection, alert, ref Params, ref returnvalue, 0);

            return returnvalue;
        }

        /// <summary>
        /// Tries three sources in turn: the live list item named by the current event's itemId;
        /// then that event's XML (which covers deleted items); then the cached daily/weekly row.
        /// </summary>
        private void ResolveFieldInternal(String FieldName, SPSite siteCollection, SPAlert alert, ref SPAlertHandlerParams Params, ref String returnvalue, Int32 indexValue)
        {
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                SPList list = web.Lists[alert.ListID];
                try
                {
                    SPListItem item = list.GetItemById(Params.eventData[indexer].itemId);

                    returnvalue = Helpers.getFieldValue(item, FieldName);

                }
                catch
                {
                    try
                    {
                        GetFieldsValueFromXml(FieldName, siteCollection, alert, ref Params, ref returnvalue);
                    }
                    catch
                    {
                        returnvalue = GetDailyWeeklyFields(FieldName, indexer);
                    }
                }
            }
        }

        /// <summary>
        /// Static counterpart used when no instance exists. It always reads the first event, and it
        /// has no cached-row fallback because _items belongs to an instance.
        /// </summary>
        private static void ResolveFieldInternalS(String FieldName, SPSite siteCollection, SPAlert alert, ref SPAlertHandlerParams Params, ref String returnvalue, Int32 indexValue)
        {
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                Globals.LogULS.WriteInformation(String.Format("Getting List..."));
                SPList list = web.Lists[alert.ListID];
                try
                {
                    Globals.LogULS.WriteInformation(String.Format("Getting Item by id...", Params.eventData[0].itemId));
                    SPListItem item = list.GetItemById(Params.eventData[0].itemId);
                    Globals.LogULS.WriteInformation(String.Format("Getting field value..."));

                    returnvalue = Helpers.getFieldValue(item, FieldName);

                }
                catch
                {
                    Globals.LogULS.WriteInformation(String.Format("Trying filed Xml..."));
                    GetFieldsValueFromXmlS(FieldName, siteCollection, alert, ref Params, ref returnvalue);
                }
            }
        }

        /// <summary>
        /// Returns the current event item's content type id, using the same fallbacks as
        /// ResolveFieldInternal.
        /// </summary>
        public String GetItemContentType(SPSite siteCollection, SPAlert alert, ref SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            ResolveFieldInternal("ContentTypeId", siteCollection, alert, ref Params, ref returnvalue, 0);
            return returnvalue;
        }

        /// <summary>
        /// Static version for callers without an instance; it reads the first event only.
        /// </summary>
        public static String GetItemContentTypeS(SPSite siteCollection, SPAlert alert, ref SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            ResolveFieldInternalS("ContentTypeId", siteCollection, alert, ref Params, ref returnvalue, 0);
            return returnvalue;
        }

        /// <summary>
        /// Static form of GetFieldsValueFromXml that reads the first event.
        /// </summary>
        private static void GetFieldsValueFromXmlS(String FieldName, SPSite siteCollection, SPAlert alert, ref SPAlertHandlerParams Params, ref String returnvalue)
        {
            String fieldname = FieldName;
            // Parsing fails if there is no first event or its XML is malformed. The caller logs
            // this and keeps the value it had.
            string eventData = Params.eventData[0].eventXml;
            Globals.LogULS.WriteInformation(String.Format("XML Raw Data:", eventData));
            XDocument doc = XDocument.Parse(eventData);

            if (doc.Root.Descendants().Count() > 0)
            {
                String attributevalue = "";
                if (Params.eventData[0].eventType == (int)SPEventType.Delete || Params.eventData[0].eventType == (int)SPEventType.Modify)
                {
                    attributevalue = "Old";
                }
                else if (Params.eventData[0].eventType == (int)SPEventType.Add)
                {
                    attributevalue = "New";
                }


                var field = from node in doc.Root.Descendants()
                            where node.Attribute("Name").Value == fieldname
                            select node.Attribute(attributevalue);
                if (field.Count() > 0 && field.First() != null)
                {
                    returnvalue = field.First().Value;
                }

                DateTime dt;
                if (DateTime.TryParse(returnvalue, out dt))
                {
                    returnvalue = dt.ToString();
                }

                returnvalue = ProccessOldOrNewFieldAndConvertToTaxonomyValidValue(doc, fieldname, returnvalue, siteCollection, alert, Params, attributevalue == "New");
            }
        }
        /// <summary>
        /// Reads a field from the current event's XML. Deletes and modifications take the Old
        /// attribute and additions take the New one. Values that parse as dates are reformatted,
        /// then managed-metadata values are converted.
        /// </summary>
        private void GetFieldsValueFromXml(String FieldName, SPSite siteCollection, SPAlert alert, ref SPAlertHandlerParams Params, ref String returnvalue)
        {
            String fieldname = FieldName;
            string eventData = Params.eventData[indexer].eventXml;
            XDocument doc = XDocument.Parse(eventData);


            if (doc.Root.Descendants().Count() > 0)
            {
                String attributevalue = "";
                if (Params.eventData[indexer].eventType == (int)SPEventType.Delete || Params.eventData[indexer].eventType == (int)SPEventType.Modify)
                {
                    attributevalue = "Old";
                }
                else if (Params.eventData[indexer].eventType == (int)SPEventType.Add)
                {
                    attributevalue = "New";
                }


                var field = from node in doc.Root.Descendants()
                            where node.Attribute("Name").Value == fieldname
                            select node.Attribute(attributevalue);
                if (field.Count() > 0 && field.First() != null)
                {
                    returnvalue = field.First().Value;
                }

                DateTime dt;
                // Any value that DateTime.TryParse accepts is rewritten with the current culture's
                // default format, so text that merely looks like a date is reformatted as well.
                if (DateTime.TryParse(returnvalue, out dt))
                {
                    returnvalue = dt.ToString();
                }

                // The isNew flag is true only for Add events, matching the attribute chosen above.
                returnvalue = ProccessOldOrNewFieldAndConvertToTaxonomyValidValue(doc, fieldname, returnvalue, siteCollection, alert, Params, attributevalue == "New");
            }
        }
        /// <summary>
        /// Returns the URL of the web the alert belongs to.
        /// </summary>
        private String GetSiteUrl(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                returnvalue = String.Format("{0}", web.Url);
            }
            return returnvalue;
        }

        private String GetSiteName(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                returnvalue = web.Title;
            }
            return returnvalue;

        }

        /// <summary>
        /// Turns the web's locale id into that culture's native name; for example, 1033 gives
        /// "English (United States)".
        /// </summary>
        private String GetSiteLanguage(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                CultureInfo y = new CultureInfo(Convert.ToInt32(web.Language));
                returnvalue = y.NativeName;
            }
            return returnvalue;
        }

        private String GetAlertFrequency(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            returnvalue = alert.AlertFrequency.ToString();
            return returnvalue;
        }

        /// <summary>
        /// Returns the site URL followed by the default view path with the site's server-relative
        /// prefix cut off. For a root site, ServerRelativeUrl is "/" (length 1), so
        /// "/Lists/Tasks/AllItems.aspx" becomes "Lists/Tasks/AllItems.aspx". Any failure gives an
        /// empty string.
        /// </summary>
        private String GetListUrl(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                try
                {
                    returnvalue = web.Site.Url + "/" + web.Lists[alert.ListID].DefaultViewUrl.Substring(web.Site.ServerRelativeUrl.Length);
                }
                catch { returnvalue = ""; }
            }
            return returnvalue;
        }

        /// <summary>
        /// Server-relative URL of the list's display form, or an empty string if the list cannot be
        /// read. GetItemUrl cuts the site prefix off it.
        /// </summary>
        private String GetListDisplayForm(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                try { returnvalue = web.Lists[alert.ListID].DefaultDisplayFormUrl; }
                catch { }
            }
            return returnvalue;
        }

        /// <summary>
        /// Static counterpart of GetListName for callers without an instance.
        /// </summary>
        public static String GetAlertListName(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                try { returnvalue = web.Lists[alert.ListID].Title; }
                catch { }
            }
            return returnvalue;
        }
        private String GetListName(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        { 
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                try { returnvalue = web.Lists[alert.ListID].Title; }
                catch { }
            }
            return returnvalue;
        }

        /// <summary>
        /// For document libraries, builds the link from the first event's file path; for other
        /// lists, from the display form plus "?ID=" and the current event's item id. For daily or
        /// weekly alerts the result is always replaced by the cached ItemFullUrl.
        /// </summary>
        private String GetItemUrl(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                SPList list = web.Lists[alert.ListID];
                if (list.BaseType == SPBaseType.DocumentLibrary)
                {
                    try
                    {
                        String lower1 = web.Site.ServerRelativeUrl.ToLower();
                        // Both sides are lower-cased so the site prefix is found whatever its
                        // case. As a result, the returned path is lower case too.
                        String val = "/" + Params.eventData[0].itemFullUrl.ToLower();

                        returnvalue = String.Format("{0}/{1}", web.Site.Url, val.StartsWith(lower1) ? val.Substring(lower1.Length) : val);

                    }
                    catch
                    {
                        try
                        {
                            returnvalue = String.Format("{0}/{1}?ID={2}", web.Site.Url, GetListDisplayForm(siteCollection, alert, Params).Substring(web.Site.ServerRelativeUrl.Length), Params.eventData[indexer].itemId);
                        }
                        catch { }
                    }
                }
                else
                {
                    returnvalue = String.Format("{0}/{1}?ID={2}", web.Site.Url, GetListDisplayForm(siteCollection, alert, Params).Substring(web.Site.ServerRelativeUrl.Length), Params.eventData[indexer].itemId);
                }
                if (alert.AlertFrequency == SPAlertFrequency.Daily || alert.AlertFrequency == SPAlertFrequency.Weekly)
                    returnvalue = GetDailyWeeklyFields("ItemFullUrl", indexer);
            }
            return returnvalue;
        }

        /// <summary>
        /// Resolves the item's name through GetItemNameInternal. For immediate alerts on document
        /// libraries, an empty result falls back to the last path segment of the first event's URL;
        /// for example, "Shared Documents/report.docx" gives "report.docx".
        /// </summary>
        private String GetItemName(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                SPList list = web.Lists[alert.ListID];
                GetItemNameInternal(ref Params, ref returnvalue, list, 0);

                if (list.BaseType == SPBaseType.DocumentLibrary && String.IsNullOrEmpty(returnvalue) && alert.AlertFrequency.Equals(SPAlertFrequency.Immediate))
                {
                    try
                    {
                        returnvalue = Params.eventData[0].itemFullUrl.Split('/').LastOrDefault();
                    }
                    catch { }
                }
            }

            return returnvalue;
        }
        /// <summary>
        /// Tries the live item's Name first. If the item cannot be loaded, for example after a
        /// delete, it uses the New Title from the event XML, then the Old Title, and for
        /// daily/weekly alerts finally the cached ItemName.
        /// </summary>
        private void GetItemNameInternal(ref SPAlertHandlerParams Params, ref String returnvalue, SPList list, Int32 itemIndex)
        {
            try
            {
                SPListItem item = list.GetItemById(Params.eventData[indexer].itemId);

                returnvalue = item.Name;

            }
            catch
            {
                try
                {
                    string eventData = Params.eventData[indexer].eventXml;
                    XDocument doc = XDocument.Parse(eventData);


                    if (doc.Root.Descendants().Count() > 0)
                    {
                        var field = from node in doc.Root.Descendants()
                                    where node.Attribute("Name").Value == "Title"
                                    select node.Attribute("New");
                        if (field.Count() > 0)
                        {
                            if (field.First() != null)
                            {
                                returnvalue = field.First().Value;
                            }
                            else
                            {
                                OldF(ref returnvalue, doc, ref field);
                            }

                        }
                        else // if filed item do no thist = deleted item and using old field
                        {
                            OldF(ref returnvalue, doc, ref field);
                        }
                    }
                }
                catch { }
                if (String.IsNullOrEmpty(returnvalue) && (_alert.AlertFrequency == SPAlertFrequency.Daily || _alert.AlertFrequency == SPAlertFrequency.Weekly))
                    returnvalue = GetDailyWeeklyFields("ItemName", indexer);
            }
        }

        /// <summary>
        /// Gets a localized label for the current event's type. If the event cannot be read, it
        /// uses the cached EventType. Raw values such as "Add", "Update" or "Delete" are then
        /// localized as well.
        /// </summary>
        private String GetEventType(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            try
            {
                GetEventTypeInternal(ref Params, ref returnvalue, 0, siteCollection);
            }
            catch
            {
                // This fallback requires a cached row at indexer. Without one, the list indexer
                // throws, and that exception is not caught here.
                returnvalue = GetDailyWeeklyFields("EventType", indexer);

            }
            if (returnvalue.Equals(SPChangeType.Add.ToString()))
                returnvalue = Globals.GetLocalizedString("ATEEventTypeAdded", siteCollection);
            else if (returnvalue.Equals(SPChangeType.Update.ToString()))
                returnvalue = Globals.GetLocalizedString("ATEEventTypeModified", siteCollection);
            else if (returnvalue.Equals(SPChangeType.Delete.ToString()))
                returnvalue = Globals.GetLocalizedString("ATEEventTypeDeleted", siteCollection);
            return returnvalue;
        }

        /// <summary>
        /// Sets the label only for Add, Modify and Delete. Any other event type leaves returnvalue
        /// unchanged.
        /// </summary>
        private void GetEventTypeInternal(ref SPAlertHandlerParams Params, ref String returnvalue, Int32 itemIndex, SPSite siteCollection)
        {
            if (Params.eventData[indexer].eventType == (int)SPEventType.Add)
            {
                returnvalue = Globals.GetLocalizedString("ATEEventTypeAdded", siteCollection);
                return;
            }
            if (Params.eventData[indexer].eventType == (int)SPEventType.Modify)
            {
                returnvalue = Globals.GetLocalizedString("ATEEventTypeModified", siteCollection);
                return;
            }
            if (Params.eventData[indexer].eventType == (int)SPEventType.Delete)
            {
                returnvalue = Globals.GetLocalizedString("ATEEventTypeDeleted", siteCollection);
                return;
            }
        }

        /// <summary>
        /// Parses a date and formats it with the root web's regional locale. Input that cannot be
        /// parsed is returned unchanged.
        /// </summary>
        private string ConvertDateTimeBySiteCollectionRegionalSettings(SPSite siteCollection, string date)
        {
            try
            {
                CultureInfo info = new CultureInfo(Convert.ToInt32(siteCollection.RootWeb.RegionalSettings.LocaleId));
                DateTime x = DateTime.Parse(date);
                return x.ToString(info);
            }
            catch { return date; }
        }

        /// <summary>
        /// Reads the current event's modifiedBy, or the cached value if the event cannot be read.
        /// The result is passed through the date formatter, which returns non-date text unchanged.
        /// </summary>
        private string GetModifiedBy(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            string res = "";
            try
            {
                res = Params.eventData[indexer].modifiedBy;
            }
            catch
            {
                res = GetDailyWeeklyFields ("ModifiedBy", indexer);
            }
            return ConvertDateTimeBySiteCollectionRegionalSettings(siteCollection, res); 
           
        }

        /// <summary>
        /// Resolves the Author field through the usual live-item, event-XML and cache fallbacks.
        /// </summary>
        private String GetCreatedBy(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = ResolveItemField("Author", siteCollection, alert, Params);
            return returnvalue;
        }

        /// <summary>
        /// Converts the current event's time to local time before formatting it with the site
        /// locale. If the event cannot be read, it uses the cached EventTime string.
        /// </summary>
        private String GetTimeLastModified(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            try
            {
                returnvalue = Params.eventData[indexer].eventTime.ToLocalTime().ToString();
            }
            catch { returnvalue = GetDailyWeeklyFields("EventTime", indexer); }
            return ConvertDateTimeBySiteCollectionRegionalSettings(siteCollection, returnvalue); 
        }

        /// <summary>
        /// Link to the subscriptions page under the alert's web.
        /// </summary>
        private String GetMySubsUrl(SPSite siteCollection, SPAlert alert, SPAlertHandlerParams Params)
        {
            String returnvalue = "";
            using (SPWeb web = siteCollection.OpenWeb(Params.webUrl))
            {
                returnvalue = web.Url + "/_layouts/mysubs.aspx";
            }
            return returnvalue;
        }
        #endregion

        /// <summary>
        /// Replaces the caller's query with one that selects the Old attribute of Title nodes, and
        /// sets returnvalue only if the first such node has that attribute.
        /// </summary>
        private static void OldF(ref string returnvalue, XDocument doc, ref IEnumerable<XAttribute> field)
        {
            field = from node in doc.Root.Descendants()
                    where node.Attribute("Name").Value == "Title"
                    select node.Attribute("Old");
            if (field.Count() > 0 && field.First() != null)
            {
                returnvalue = field.First().Value;

            }
        }
    }
}
