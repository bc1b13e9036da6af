using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using HarePoint.WorkflowMigrator.Common;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// Base of the term store objects (store, group, term set, term): id, title, description, parent and children.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class TermItem
    {
        /// <summary>The service the item was read from (null for a deserialized item).</summary>
        protected internal TaxonomyService _service;

        protected TermItem()
        {
        }

        internal TermItem(TaxonomyService service, TaxonomyServiceJson.ResponseContent content, TermStore termStore)
            : this(service, content.Id, content.Title, content.Description, termStore)
        {
        }

        protected TermItem(TaxonomyService service, Guid id, string title, string description, TermStore termStore)
        {
            _service = service;
            Id = id;
            Title = title;
            Description = description;
            TermStore = termStore;
            Parent = termStore;
        }

        [DataMember]
        public Guid Id { get; protected set; }

        [DataMember]
        public string Title { get; protected set; }

        [DataMember]
        public string Description { get; protected set; }

        /// <summary>Gets the Term Store this item belongs to (null for a store).</summary>
        public TermStore TermStore { get; protected set; }

        /// <summary>Gets the parent item (store for a group, group for a term set, term set or term for a term).</summary>
        public TermItem Parent { get; protected set; }

        /// <summary>Gets the child items, loading them if needed.</summary>
        public TermItem[] Children
        {
            get { return GetChildren(); }
            internal set { SetChildren(value); }
        }

        public virtual bool HasChildren
        {
            get
            {
                var children = GetChildren();
                return children != null && children.Length > 0;
            }
        }

        protected abstract TermItem[] GetChildren();

        protected abstract void SetChildren(TermItem[] children);

        /// <summary>Forgets the loaded children, so they are read again.</summary>
        public abstract void InvalidateChildren();

        /// <summary>Uploads this item under <see cref="TermItemUploadOptions.TargetTerm"/>.</summary>
        public virtual void Upload(TermItemUploadOptions options)
        {
            throw new NotSupportedException("A " + GetType().Name + " cannot be uploaded.");
        }

        /// <summary>
        /// Applies the already-exists action when the target parent has a child of the same title:
        /// renames (sets <see cref="TermItemUploadOptions.NewTermTitle"/>), deletes the existing one, or throws.
        /// </summary>
        protected void EnsureUniqueName(TermItemUploadOptions options, TermItem parent)
        {
            var title = !string.IsNullOrEmpty(options.NewTermTitle) ? options.NewTermTitle : Title;
            var siblings = parent.HasChildren ? parent.Children : new TermItem[0];
            var existing = siblings.FirstOrDefault(c => string.Equals(c.Title, title, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
                return;

            switch (options.AlreadyExistsAction)
            {
                case MigrationItemAlreadyExists.Rename:
                    options.NewTermTitle = StringUtils.AppendNumericSuffix(title,
                        new HashSet<string>(siblings.Select(c => c.Title), StringComparer.OrdinalIgnoreCase));
                    break;

                case MigrationItemAlreadyExists.Overwrite:
                    parent._service.DeleteItem(existing);
                    parent.InvalidateChildren();
                    break;

                default:
                    throw new MigrationItemAlreadyExistsException(null, title, "'" + title + "' already exists in '" + parent.Title + "'.");
            }
        }

        /// <summary>Adds the languages of the source term store that the target term store lacks.</summary>
        protected void UpdateStoreLanguages(TermStore targetStore, TermStore sourceStore)
        {
            if (targetStore == null || sourceStore == null || sourceStore.Languages == null)
                return;

            var targetLanguages = targetStore.Languages ?? new int[0];
            var missing = sourceStore.Languages.Except(targetLanguages).ToArray();
            if (missing.Length == 0)
                return;

            targetStore.Languages = targetLanguages.Concat(missing).ToArray();
            targetStore._service.UpdateTermStore(targetStore);
        }
    }
}
