using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.XPath;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// Represents the Term Store collection in SharePoint
    /// </summary>
    [DebuggerDisplay("Title = {Title}")]
    [DataContract(Namespace = "")]
    public class TermStore : TermItem
    {
        internal readonly Microsoft.SharePoint.Client.Taxonomy.TermStore _termStore;

        private TermGroup[] _groups;

        internal TermStore(TaxonomyService service, TaxonomyServiceJson.ResponseContent content)
            :base(service, content, null)
        {
            DefaultLanguage = content.DefaultLanguage;

            if (content.Languages != null)
            {
                var languages = new List<int>();
                foreach (var language in content.Languages.Split(new[]{'|'}, StringSplitOptions.RemoveEmptyEntries))
                {
                    var str = language.Split(new[]{';'}, StringSplitOptions.RemoveEmptyEntries);
                    int l;
                    if (str.Length == 2 && int.TryParse(str[0], out l))
                    {
                        languages.Add(l);
                    }
                }
                Languages =  languages.ToArray();
            }

            if (content.ManagerAccount != null)
            {
                Administrators = content.ManagerAccount.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries)
                                        .Where(str => !string.IsNullOrWhiteSpace(str))
                                        .Select(str => str.Trim())
                                        .ToArray();
            }
            DownloadGroups();
        }

        /// <summary>
        /// Creates a new Term Store
        /// </summary>
        public TermStore() { }

        private void DownloadGroups()
        {
            _groups = _service.GetGroups(this);
        }

        internal TermStore(TaxonomyService service, Microsoft.SharePoint.Client.Taxonomy.TermStore store)
            : base(service, store.Id, store.Name, string.Empty, null)
        {
            _termStore = store;
            _groups = (from g in store.Groups.ToArray()
                       select new TermGroup(service, g, this)
                      ).ToArray();
            DefaultLanguage = store.DefaultLanguage;
            Languages = store.Languages.ToArray();
            Administrators = new string[] { };
        }

        /// <summary>
        /// Gets the Term Groups in the Term Store
        /// </summary>
        [DataMember]
        public new TermGroup[] Children
        {
            get { return (TermGroup[])base.Children; }
            internal set { base.Children = value; }
        }

        /// <summary>
        /// Gets whether this Term Store contains Term Groups
        /// </summary>
        public override bool HasChildren { get { return _groups != null && _groups.Length > 0; } }

        /// <summary>
        /// Gets the Default Language LCID  such as 1033 for English.
        /// This Language has the default Labels for the Terms.
        /// </summary>
        [DataMember]
        public int DefaultLanguage { get; private set; }

        /// <summary>
        /// Gets the supported Language LCIDs such as 1033 for English.
        /// These Languages can have Terms assigned (term set tagging).
        /// </summary>
        [DataMember]
        public int[] Languages { get; internal set; }

        /// <summary>
        /// Gets the Administrators of the Term Store
        /// </summary>
        [DataMember]
        public string[] Administrators { get; private set; }

        /// <summary>
        /// Gets the child Term Groups
        /// </summary>
        /// <returns>Array of TermGroups or an empty array</returns>
        protected override TermItem[] GetChildren()
        {
            return _groups;
        }

        protected override void SetChildren(TermItem[] children)
        {
            _groups = children.Cast<TermGroup>().ToArray();
        }

        /// <summary>
        /// Creates a Term Group in the Term Store
        /// </summary>
        /// <param name="group">Term Group to be created</param>
        /// <returns>Returns the Term Group as it exists after insertions, including the assigned Id</returns>
        public TermGroup CreateGroup(TermGroup group)
        {
            return _service.CreateTermGroup(this, group);
        }

        public void CopyFrom(TermStore other)
        {
            Title = other.Title;
            Description = other.Description;
            DefaultLanguage = other.DefaultLanguage;
            Languages = other.Languages;
            Administrators = other.Administrators;
        }

        /// <summary>
        /// Reloads the Term Store from the Term Store Manager
        /// </summary>
        public void Refresh()
        {
            var stores = _service.GetTermStores(null);
            var store = stores.Where(s => s.Id == Id).First();
            CopyFrom(store);
        }

        public override void InvalidateChildren()
        {
            DownloadGroups();
        }

        public TermGroup GetGroup(Guid id)
        {
            return Children.Where(g => g.Id == id).FirstOrDefault();
        }

        public TermGroup GetGroup(string title)
        {
            return Children.Where(g => g.Title.Equals(title, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        public TermSet GetTermSet(Guid id)
        {
            foreach (var group in Children)
            {
                foreach (var termset in group.Children)
                {
                    if (termset.Id == id)
                    {
                        return termset;
                    }
                }
            }
            return null;
        }

        public TermSet GetTermSet(string groupTitle, string title)
        {
            var group = !String.IsNullOrEmpty(groupTitle) ? GetGroup(groupTitle) : null;

            if (group != null)
            {
                return group.Children.Where(s => s.Title.Equals(title, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            }
            else
            {
                var allChildTermSets = new List<TermSet>();

                foreach (var childGroup in Children)
                    allChildTermSets.AddRange(
                        childGroup.Children.Where(s => s.Title.Equals(title, StringComparison.OrdinalIgnoreCase))
                    );

                if (allChildTermSets.Count == 1)
                    return allChildTermSets[0];

                return null;
            }
        }
    }
}
