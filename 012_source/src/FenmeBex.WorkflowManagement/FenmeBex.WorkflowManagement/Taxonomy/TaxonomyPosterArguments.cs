using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace FenmeBex.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// A dictionary supposed to represent form data for Taxonomy Poster.
    /// Provides strongly-typed access to all properties and checks for invalid parameter values.
    /// </summary>
    class TaxonomyPosterArguments : Dictionary<string, string>
    {
        #region Construction

        /// <summary>
        /// Prepares a new dictionary for Taxonomy Poster event data.
        /// </summary>
        public TaxonomyPosterArguments()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        #endregion

        #region Specific properties

        /// <summary>
        /// Sets LCIDs of languages: the first one followed by "|", then each of the others followed by ";".
        /// </summary>
        public int[] LangList
        {
            set
            {
                if (value.Length < 2) throw new ArgumentException();
                var sb = new StringBuilder();
                sb.Append(value[0]);
                sb.Append("|");
                for (int i = 1; i < value.Length; i++)
                {
                    sb.Append(value[i]);
                    sb.Append(';');
                }
                Set("$otherSubmitData", sb.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the array of term store administrators (separated by semicolon).
        /// </summary>
        public string TermStoreAdministrators
        {
            get { return Get("$adminPicker$hiddenSpanData"); }
            set { Set("$adminPicker$hiddenSpanData", value); }
        }

        /// <summary>
        /// Gets or sets whether the members of a term set use the default sort order or a custom one.
        /// </summary>
        public bool IsDefaultSortOrder
        {
            get { return Get("$SortOrder").Equals("UseDefaultSort", StringComparison.OrdinalIgnoreCase); }
            set { Set("$SortOrder", value ? "UseDefaultSort" : "UseCustomSort"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the submission policy of the term set is open.
        /// </summary>
        public bool IsSubmissionPolicyOpen
        {
            get { return Get("$TermSetPolicy").Equals("termsetPolicyOpen", StringComparison.OrdinalIgnoreCase); }
            set { Set("$TermSetPolicy", value ? "termsetPolicyOpen" : "termsetPolicyClosed"); }
        }
        
        /// <summary>
        /// Gets or sets the group name.
        /// </summary>
        public string GroupName
        {
            get { return Get("$groupName"); }
            set { Set("$groupName", value); }
        }
        
        /// <summary>
        /// Gets or sets the group description.
        /// </summary>
        public string GroupDescription
        {
            get { return Get("$groupDescription"); }
            set { Set("$groupDescription", value); }
        }

        /// <summary>
        /// Gets or sets the array of group managers (separated by semicolon).
        /// </summary>
        public string GroupManagers
        {
            get { return Get("$groupMgrPicker$hiddenSpanData"); }
            set { Set("$groupMgrPicker$hiddenSpanData", value); }
        }
        
        /// <summary>
        /// Gets or sets the array of contributors (separated by semicolon).
        /// </summary>
        public string Contributors
        {
            get { return Get("$contributorPicker$hiddenSpanData"); }
            set { Set("$contributorPicker$hiddenSpanData", value); }
        }
        
        /// <summary>
        /// Gets or sets the term set name.
        /// </summary>
        public string TermSetName
        {
            get { return Get("$termsetName"); }
            set { Set("$termsetName", value); }
        }
        
        /// <summary>
        /// Gets or sets the term set description.
        /// </summary>
        public string TermSetDescription
        {
            get { return Get("$termsetDescription"); }
            set { Set("$termsetDescription", value); }
        }
        
        /// <summary>
        /// Gets or sets the term set contact.
        /// </summary>
        public string TermSetContact
        {
            get { return Get("$termsetContact"); }
            set { Set("$termsetContact", value); }
        }

        /// <summary>
        /// Gets or sets the array of stakeholders (separated by semicolon).
        /// </summary>
        public string Stakeholders
        {
            get { return Get("$stakeholderPicker$hiddenSpanData"); }
            set { Set("$stakeholderPicker$hiddenSpanData", value); }
        }

        /// <summary>
        /// Gets or sets the term store GUID.
        /// </summary>
        public Guid TermStoreId
        {
            get { return new Guid(Get("$sharedAppId")); }
            set
            {
                Set("$sharedAppId", value.ToString("N"));
                Set("$sharedAppSelector", value.ToString("N"));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a term set can be used for tagging.
        /// </summary>
        public bool IsTermSetAvailableForTagging
        {
            get { return Get("$termsetAvailableForTaggingCheckBox").Equals("on", StringComparison.OrdinalIgnoreCase); }
            set { Set("$termsetAvailableForTaggingCheckBox", value ? "on" : string.Empty); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a term can be used for tagging.
        /// </summary>
        public bool IsTermAvailableForTagging
        {
            get { return Get("$termAvailableForTaggingCheckBox").Equals("on", StringComparison.OrdinalIgnoreCase); }
            set { Set("$termAvailableForTaggingCheckBox", value ? "on" : string.Empty); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a keyword can be used for tagging.
        /// </summary>
        public bool IsKeywordAvailableForTagging
        {
            get { return Get("$keywordAvailableForTaggingCheckBox").Equals("on", StringComparison.OrdinalIgnoreCase); }
            set { Set("$keywordAvailableForTaggingCheckBox", value ? "on" : string.Empty); }
        }

        /// <summary>
        /// Gets or sets the term or keyword description.
        /// </summary>
        public string TermDescription
        {
            get { return Get("$termDescription"); }
            set { Set("$termDescription", value); }
        }
        
        /// <summary>
        /// Gets or sets the label for this term in the default language.
        /// </summary>
        public string TermDefaultLabel
        {
            get { return Get("$termDefaultLabel"); }
            set { Set("$termDefaultLabel", value); }
        }

        /// <summary>
        /// Gets or sets the working language.
        /// </summary>
        public int WorkingLanguage
        {
            get { return int.Parse(Get("$workingLanguage")); }
            set { Set("$workingLanguage", value.ToString()); }
        }

        /// <summary>
        /// Gets or sets the type code of an item being edited.
        /// </summary>
        public int ItemType
        {
            get { return int.Parse(Get("$selectedTaxItemType")); }
            set { Set("$selectedTaxItemType", value.ToString()); }
        }

        /// <summary>
        /// Gets or sets the ID of an item being edited.
        /// </summary>
        public Guid ItemGuid
        {
            get { return new Guid(Get("$selectedTaxItemGuid")); }
            set { Set("$selectedTaxItemGuid", value.ToString("D")); }
        }

        /// <summary>
        /// Gets or sets the ID of a term set to which the selected term belongs.
        /// </summary>
        public Guid TermSetGuid
        {
            get { return new Guid(Get("$selectedTermSetGuid")); }
            set { Set("$selectedTermSetGuid", value.ToString("D")); }
        }

        /// <summary>
        /// Gets or sets owner of the new term set.
        /// </summary>
        public string Owner
        {
            get { return Get("$ownerPicker$hiddenSpanData"); }
            set { Set("$ownerPicker$hiddenSpanData", value); }
        }

        /// <summary>
        /// Gets or sets the custom sort data.
        /// </summary>
        public string CustomSortData
        {
            get { return Get("$customSortData"); }
            set { Set("$customSortData", value); }
        }

        /// <summary>
        /// Gets or sets the other submit data.
        /// </summary>
        public string OtherSubmitData
        {
            get { return Get("$otherSubmitData"); }
            set { Set("$otherSubmitData", value); }
        }

        #endregion

        #region WCF Events related logic

        /// <summary>
        /// Creates a pair with given values in this dictionary, or sets or overrides the existing value of a pair; supposed to be case insensitive to names.
        /// If this dictionary already had a key which is case different from the given name, the original key is not changed.
        /// </summary>
        public void AddSafe(string name, string value)
        {
            if (!ContainsKey(name)) Add(name, value);
            else this[name] = value;
        }

        /// <summary>
        /// Gets a pair with given name in this dictionary; case insensitive to names.
        /// If the given name starts with "$", the value of the first key that ENDS with the given name is returned.
        /// </summary>
        public string Get(string name)
        {
            if (!name.StartsWith("$")) return this[name];
            else return this[Keys.Where(k => k.EndsWith(name, StringComparison.OrdinalIgnoreCase)).First()];
        }

        /// <summary>
        /// Sets a pair with given name in this dictionary; case insensitive to names.
        /// If the given name does not start with "$", the pair is overridden or created.
        /// Otherwise the first key that ENDS with the given name is overridden; if no match is found, an exception is thrown.
        /// </summary>
        public void Set(string name, string value)
        {
            if (!name.StartsWith("$"))
            {
                if (ContainsKey(name)) this[name] = value;
                else Add(name, value);
            }
            else
            {
                string key = Keys.Where(k => k.EndsWith(name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (key != null) this[key] = value;
                else throw new InvalidOperationException("Could not find a key with the specified name.");
            }
        }

        /// <summary>
        /// Sets the currently selected item Guid to 'TaxonomyRootID'.
        /// </summary>
        public void SetItemGuidToDefaultStoreId() { Set("$selectedTaxItemGuid", "TaxonomyRootID"); }

        /// <summary>
        /// Converts the key-value pairs from this dictionary to a <seealso cref="NameValueCollection"/>.
        /// </summary>
        /// <returns>A <seealso cref="NameValueCollection"/> containing key-value pairs from this dictionary.</returns>
        public NameValueCollection ToNameValue()
        {
            var components = new NameValueCollection();
            foreach (var entry in this) components.Add(entry.Key, entry.Value);
            return components;
        }
        
        #endregion
    }
}
