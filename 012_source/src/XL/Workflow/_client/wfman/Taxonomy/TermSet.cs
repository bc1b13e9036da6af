using System;
using System.Runtime.Serialization;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// Represents the Term Set object in SharePoint
    /// </summary>
    [DataContract(Namespace = "")]
    public class TermSet : TermItem
    {
        internal readonly Microsoft.SharePoint.Client.Taxonomy.TermSet _termSet;

        [DataMember(Name = "HasChildren")]
        protected readonly bool _hasChildren;

        protected Term[] _terms;
        protected Guid[] _customSortOrder;
        private bool _isCustomSort;
        private CustomPropertyCollection _customProperties;

        // Term cache for fast lookup
        private Dictionary<Guid, Term> _guidCache;
        private Dictionary<String, Term> _nameCache;

        internal TermSet(TaxonomyService service, TaxonomyServiceJson.ResponseContent content, TermGroup parentTermGroup)
            :base(service, content, parentTermGroup.TermStore)
        {
            Parent = parentTermGroup;
            _hasChildren = content.ChildrenCount > 0;
            ContactEmail = content.ContactEmail;
            Owner = content.Owner;

            IsAvailableForTagging = content.IsAvailableForTagging;
            IsSubmissionOpen = content.IsSubmissionOpen;
            _isCustomSort = content.IsCustomSort;

            
            if (content.Stakeholders != null)
            {
                //stakeholders in the stakeholders API is split by semicolons, not commas,as documented
                Stakeholders = content.Stakeholders.Split(new char[] {';'},StringSplitOptions.RemoveEmptyEntries).Where(s=>!string.IsNullOrWhiteSpace(s)).Select(s=>s.Trim()).ToArray();
            }
        }
        internal TermSet(TaxonomyService service, Microsoft.SharePoint.Client.Taxonomy.TermSet termset, TermGroup parentTermGroup)
            : base(service, termset.Id, termset.Name, termset.Description, parentTermGroup.TermStore)
        {
            Parent = parentTermGroup;

            _hasChildren = true;
            _termSet = termset;
            ContactEmail = termset.Contact;
            Owner = termset.Owner;

            IsAvailableForTagging = termset.IsAvailableForTagging;
            IsSubmissionOpen = termset.IsOpenForTermCreation;
            _isCustomSort = true; // is always true for 2013
            if (termset.IsPropertyAvailable("CustomProperties") && termset.CustomProperties != null)
            {
                _customProperties = new CustomPropertyCollection(termset.CustomProperties);
            }
            if (termset.IsPropertyAvailable("CustomSortOrder") && termset.CustomSortOrder != null)
            {
                _customSortOrder = termset.CustomSortOrder.Split(new []{':'},StringSplitOptions.RemoveEmptyEntries).Select(g=>new Guid(g)).ToArray();
            }

            if (termset.Stakeholders != null)
            {
                Stakeholders = termset.Stakeholders.Select(s=>s.Trim()).Where(s=>!string.IsNullOrWhiteSpace(s)).ToArray();
            }
        }

        /// <summary>
        /// Creates a new Term Set
        /// </summary>
        public TermSet()
        { }

        /// <summary>
        /// Gets the parent Term Group
        /// </summary>
        public new TermGroup Parent
        {
            get { return (TermGroup)base.Parent; }
            protected set { base.Parent = value; }
        }

        /// <summary>
        /// Gets the Terms in the Term Set
        /// </summary>
        [DataMember]
        public new Term[] Children
        {
            get { return (Term[])base.Children; }
            internal set { base.Children = value; }
        }

        /// <summary>
        /// Gets the contact email
        /// </summary>
        [DataMember]
        public string ContactEmail { get; private set; }

        /// <summary>
        /// Gets whether this Term Set contains Child Items (Terms)
        /// </summary>
        public override bool HasChildren { get { return _hasChildren; } }

        /// <summary>
        /// Gets whether this Term Set is available for Tagging (only leaf Terms can be used for tagging)
        /// </summary>
        [DataMember]
        public bool IsAvailableForTagging { get; private set; }

        /// <summary>
        /// Gets whether this Term Set is available for submissions
        /// </summary>
        [DataMember]
        public bool IsSubmissionOpen { get; private set; }

        /// <summary>
        /// Gets whether the Terms are already leaded
        /// </summary>
        public bool IsTermsLoaded { get { return _terms != null; } }

        [DataMember]
        public Guid[] CustomSortOrder
        {
            get { LazyLoad(); return _customSortOrder; }
            set { _customSortOrder = value; }
        }

        [DataMember]
        public string Owner
        {
            get;
            private set;
        }

        [DataMember]
        public string[] Stakeholders
        {
            get;
            private set;
        }

        [DataMember]
        public CustomPropertyCollection CustomProperties
        {
            get { LazyLoad(); return _customProperties; }
            set { _customProperties = value; }
        }

        /// <summary>
        /// Gets the child Terms, loading them if needed
        /// </summary>
        /// <returns>Array of Terms</returns>
        protected override TermItem[] GetChildren()
        {
            LazyLoad();
            return _terms;
        }

        /// <summary>
        /// Gets a Term by it's id (from cache)
        /// </summary>
        /// <param name="id">Term id</param>
        /// <returns>Term or null</returns>
        public Term GetTermById(Guid id)
        {
            BuildTermCache();

            Term term;
            return _guidCache.TryGetValue(id, out term) ? term : null;
        }
        /// <summary>
        /// Gets a Term by it's title (from cache)
        /// </summary>
        /// <param name="title">Term title</param>
        /// <returns>Term or null</returns>
        public Term GetTermByName(string title)
        {
            BuildTermCache();

            Term term;
            return _nameCache.TryGetValue(title, out term) ? term : null;
        }

        private void BuildTermCache()
        {
            if (_guidCache == null || _nameCache == null)
            {
                _guidCache = new Dictionary<Guid, Term>();
                _nameCache = new Dictionary<String, Term>();

                if (HasChildren)
                {
                    foreach (var term in Children)
                    {
                        AddTermToCache(term);
                    }
                }
            }
        }

        private void AddTermToCache(Term term)
        {
            // Add term to caches
            if (!_guidCache.ContainsKey(term.Id))
                _guidCache.Add(term.Id, term);
            
            if (!_nameCache.ContainsKey(term.Title))
                _nameCache.Add(term.Title, term);

            if (term.HasChildren)
            {
                foreach (var childTerm in term.Children)
                {
                    AddTermToCache(childTerm);
                }
            }
        }

        protected override void SetChildren(TermItem[] children)
        {
            _terms = children.Cast<Term>().ToArray();
        }

        private void LazyLoad()
        {
            if (_terms == null)
            {
                if (_service != null)
                {
                    _terms = _service.GetTerms(this);
                }
                else
                {
                    _terms = new Term[0];
                }
            }
            if (_customSortOrder == null)
            {
                if (_isCustomSort && _service != null)
                {
                    _customSortOrder = _service.GetCustomSortOrder(this);
                }
                else
                {
                    _customSortOrder = new Guid[0];
                }
            }
            if (_customProperties == null)
            {
                if (_service != null)
                {
                    _customProperties = _service.GetCustomProperties(this);
                }
                else
                {
                    _customProperties = new CustomPropertyCollection();
                }
            }
        }

        /// <summary>
        /// Creates a new Term in the Term Set
        /// </summary>
        /// <param name="term">Term to be created</param>
        /// <returns>Returns the term as it exists after insertions, including the assigned Id</returns>
        public Term CreateTerm(Term term)
        {
            return _service.CreateTerm(this, term);
        }

        /// <summary>
        /// Uploads a Term Set
        /// </summary>
        /// <param name="options">Options for uploading a Term Set</param>
        public override void Upload(TermItemUploadOptions options)
        {
            var title = Title;
            try
            {
                EnsureUniqueName(options, options.TargetTerm);

                if (!String.IsNullOrEmpty(options.NewTermTitle))
                    Title = options.NewTermTitle;
                else
                    options.NewTermTitle = Title;

                var parentTermGroup = (TermGroup) options.TargetTerm;

                UpdateStoreLanguages(parentTermGroup.TermStore, TermStore);

                Upload(parentTermGroup, options);
            }
            finally
            {
                Title = title;
            }
        }

        internal void Upload(TermGroup targetParent, TermItemUploadOptions options)
        {
            var targetTermSet = targetParent.CreateTermSet(this);

            if (HasChildren)
            {
                foreach (var term in Children)
                {
                    term.Upload(targetTermSet, options);
                }

                UpdateSortOrder(targetTermSet);
            }
        }

        /// <summary>
        /// Copies Term Set properties from another Term Set.
        /// This does NOT copy child terms.
        /// </summary>
        /// <param name="termSet">Source Term Set</param>
        public void CopyFrom(TermSet termSet)
        {
            Title = termSet.Title;
            Description = termSet.Description;
            ContactEmail = termSet.ContactEmail; 
            Owner = termSet.Owner;
            IsAvailableForTagging = termSet.IsAvailableForTagging;
            IsSubmissionOpen = termSet.IsSubmissionOpen;

            Owner = termSet.Owner;
            Stakeholders = termSet.Stakeholders;

            CustomSortOrder = termSet.CustomSortOrder;
            CustomProperties = termSet.CustomProperties;
        }

        public override void InvalidateChildren()
        {
            _terms = null;
            _customSortOrder = null;
            _guidCache = null;
            _nameCache = null;
        }

        private void UpdateSortOrder(TermSet targetTermSet)
        {
            targetTermSet._service.UpdateSortOrder(this, targetTermSet);
        }


        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            if(_customProperties == null)
            {
                _customProperties = new CustomPropertyCollection();
            }
            if(_customSortOrder == null)
            {
                _customSortOrder = new Guid[0];
            }
        }
    }
}
