using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// Represents a Term of a Term Set (or a child Term of a Term).
    /// </summary>
    [DataContract(Namespace = "")]
    public class Term : TermItem
    {
        internal readonly Microsoft.SharePoint.Client.Taxonomy.Term _term;

        [DataMember(Name = "HasChildren")]
        protected readonly bool _hasChildren;

        private Term[] _terms;
        private Guid[] _customSortOrder;
        private CustomPropertyCollection _customProperties;

        internal Term(TaxonomyService service, Microsoft.SharePoint.Client.Taxonomy.Term term, TermSet termSet, Term parent)
            : base(service, term.Id, term.Name, term.Description, termSet.TermStore)
        {
            Parent = (TermItem)parent ?? termSet;
            _term = term;
            TermSet = termSet;
            IsDeprecated = term.IsDeprecated;
            IsAvailableForTagging = term.IsAvailableForTagging;
            _hasChildren = !term.IsPropertyAvailable("TermsCount") || term.TermsCount > 0;
            if (term.IsPropertyAvailable("CustomProperties") && term.CustomProperties != null)
            {
                _customProperties = new CustomPropertyCollection(term.CustomProperties);
            }
            if (term.IsPropertyAvailable("CustomSortOrder"))
            {
                _customSortOrder = term.CustomSortOrder == null
                    ? new Guid[0]
                    : term.CustomSortOrder.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(g => new Guid(g)).ToArray();
            }
            if (term.IsObjectPropertyInstantiated("Labels"))
            {
                var defaultLanguage = termSet.TermStore != null ? termSet.TermStore.DefaultLanguage : 0;
                Labels = term.Labels.ToArray()
                    .GroupBy(l => l.Language)
                    .Select(g => new TermLabels
                    {
                        Lcid = g.Key,
                        Description = g.Key == defaultLanguage ? term.Description : null,
                        Labels = g.OrderByDescending(l => l.IsDefaultForLanguage).Select(l => l.Value).ToArray()
                    })
                    .ToArray();
            }
        }

        internal Term(TaxonomyService service, TaxonomyServiceJson.ResponseContent content, TermSet termSet, Term parent)
            : base(service, content, termSet.TermStore)
        {
            Parent = (TermItem)parent ?? termSet;
            TermSet = termSet;
            IsDeprecated = content.IsDeprecated;
            IsAvailableForTagging = content.IsAvailableForTagging;
            _hasChildren = content.ChildrenCount > 0;
            Labels = content.Labels;
        }

        /// <summary>
        /// Creates a new Term
        /// </summary>
        public Term()
        {
        }

        /// <summary>Gets the Term Set of this term.</summary>
        public TermSet TermSet { get; private set; }

        /// <summary>Gets the labels of this term per language (the default label of a language first).</summary>
        [DataMember]
        public TermLabels[] Labels { get; private set; }

        [DataMember]
        public bool IsDeprecated { get; private set; }

        [DataMember]
        public bool IsAvailableForTagging { get; private set; }

        [DataMember]
        public CustomPropertyCollection CustomProperties
        {
            get { LazyLoad(); return _customProperties; }
            set { _customProperties = value; }
        }

        [DataMember]
        public Guid[] CustomSortOrder
        {
            get { LazyLoad(); return _customSortOrder; }
            set { _customSortOrder = value; }
        }

        /// <summary>Gets the child Terms.</summary>
        [DataMember]
        public new Term[] Children
        {
            get { return (Term[])base.Children; }
            internal set { base.Children = value; }
        }

        public override bool HasChildren
        {
            get { return _hasChildren; }
        }

        protected override TermItem[] GetChildren()
        {
            LazyLoad();
            return _terms;
        }

        protected override void SetChildren(TermItem[] children)
        {
            _terms = children.Cast<Term>().ToArray();
        }

        public override void InvalidateChildren()
        {
            _terms = null;
            _customSortOrder = null;
        }

        /// <summary>Creates a child Term of this term.</summary>
        /// <returns>The term as it exists after insertion, with its Id.</returns>
        public Term CreateTerm(Term term)
        {
            return _service.CreateTerm(this, term);
        }

        /// <summary>Uploads this term with its children under the Term Set or Term given as the target.</summary>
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

                var targetTerm = options.TargetTerm as Term;
                var targetTermSet = targetTerm != null ? targetTerm.TermSet : (TermSet)options.TargetTerm;
                UpdateStoreLanguages(targetTermSet.TermStore, TermSet != null ? TermSet.TermStore : null);

                if (targetTerm != null)
                    Upload(targetTerm, options);
                else
                    Upload(targetTermSet, options);
            }
            finally
            {
                Title = title;
            }
        }

        internal void Upload(TermSet targetTermSet, TermItemUploadOptions options)
        {
            UploadChildren(targetTermSet.CreateTerm(this), options);
        }

        internal void Upload(Term targetParent, TermItemUploadOptions options)
        {
            UploadChildren(targetParent.CreateTerm(this), options);
        }

        private void UploadChildren(Term targetTerm, TermItemUploadOptions options)
        {
            if (!HasChildren || Children == null)
                return;

            foreach (var child in Children)
                child.Upload(targetTerm, options);

            targetTerm._service.UpdateSortOrder(this, targetTerm);
        }

        private void LazyLoad()
        {
            if (_terms == null)
                _terms = _service != null && _hasChildren ? _service.GetTerms(this) : new Term[0];
            if (_customSortOrder == null)
                _customSortOrder = _service != null ? _service.GetCustomSortOrder(this) : new Guid[0];
            if (_customProperties == null)
                _customProperties = _service != null ? _service.GetCustomProperties(this) : new CustomPropertyCollection();
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            if (_customProperties == null)
                _customProperties = new CustomPropertyCollection();
            if (_customSortOrder == null)
                _customSortOrder = new Guid[0];
            if (_terms == null)
                _terms = new Term[0];
        }
    }

    /// <summary>
    /// The labels and description of a term in one language.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TermLabels
    {
        [DataMember]
        public int Lcid { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string[] Labels { get; set; }
    }
}
