using System;
using System.Linq;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// Represents a Term Group of a Term Store.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TermGroup : TermItem
    {
        internal readonly Microsoft.SharePoint.Client.Taxonomy.TermGroup _termGroup;

        private TermSet[] _termSets;

        internal TermGroup(TaxonomyService service, TaxonomyServiceJson.ResponseContent content, TermStore termStore)
            : base(service, content, termStore)
        {
        }

        internal TermGroup(TaxonomyService service, Microsoft.SharePoint.Client.Taxonomy.TermGroup termGroup, TermStore termStore)
            : base(service, termGroup.Id, termGroup.Name, termGroup.Description, termStore)
        {
            _termGroup = termGroup;
        }

        /// <summary>
        /// Creates a new Term Group
        /// </summary>
        public TermGroup()
        {
        }

        /// <summary>Gets the Term Sets of this group.</summary>
        [DataMember]
        public new TermSet[] Children
        {
            get { return (TermSet[])base.Children; }
            internal set { base.Children = value; }
        }

        public override bool HasChildren
        {
            get { return Children != null && Children.Length > 0; }
        }

        protected override TermItem[] GetChildren()
        {
            if (_termSets == null)
                _termSets = _service != null ? _service.GetTermSets(this) : new TermSet[0];
            return _termSets;
        }

        protected override void SetChildren(TermItem[] children)
        {
            _termSets = children.Cast<TermSet>().ToArray();
        }

        public override void InvalidateChildren()
        {
            if (_service != null)
                _termSets = null;
        }

        /// <summary>Creates a Term Set in this group.</summary>
        /// <returns>The Term Set as it exists after insertion, with its Id.</returns>
        public TermSet CreateTermSet(TermSet termSet)
        {
            var created = _service.CreateTermSet(this, termSet);
            InvalidateChildren();
            return created;
        }

        /// <summary>Uploads this group with its Term Sets into the Term Store given as the target.</summary>
        public override void Upload(TermItemUploadOptions options)
        {
            var title = Title;
            try
            {
                var targetStore = (TermStore)options.TargetTerm;
                EnsureUniqueName(options, targetStore);

                if (!String.IsNullOrEmpty(options.NewTermTitle))
                    Title = options.NewTermTitle;
                else
                    options.NewTermTitle = Title;

                UpdateStoreLanguages(targetStore, TermStore);

                var targetGroup = targetStore.CreateGroup(this);
                if (HasChildren)
                {
                    foreach (var termSet in Children)
                        termSet.Upload(targetGroup, options);
                }

                targetStore.InvalidateChildren();
            }
            finally
            {
                Title = title;
            }
        }
    }
}
