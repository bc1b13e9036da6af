// Stand-in for SharePoint's managed metadata service (Microsoft.SharePoint.Taxonomy): the farm's term store with its
// languages, groups, term sets and terms (labels per language, descriptions, custom properties, custom sort order,
// owner, stakeholders, deprecation, tagging), kept in the farm's data. Not the real product.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.SharePoint.Taxonomy
{
    /// <summary>The term stores a site reaches: the farm's managed metadata service's store.</summary>
    public class TaxonomySession
    {
        public TaxonomySession(SPSite site)
        {
            Site = site;
        }

        public SPSite Site { get; private set; }

        public TermStoreCollection TermStores
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new TermStoreCollection(Stores.Select(s => new TermStore(s)).ToList());
                }
            }
        }

        public TermStore DefaultSiteCollectionTermStore
        {
            get { return TermStores.FirstOrDefault(); }
        }

        /// <summary>The farm's term stores; the first use makes the service's store with its System group.</summary>
        internal static List<TermStoreData> Stores
        {
            get
            {
                FarmData farm = FarmData.Current;
                if (farm.TermStores == null)
                {
                    TermGroupData system = new TermGroupData { Name = "System", Description = "These term sets are used by the system itself.", IsSystemGroup = true };
                    foreach (string name in new[] { "Hashtags", "Keywords", "Orphaned Terms" })
                    {
                        TermSetData set = new TermSetData { IsOpenForTermCreation = name != "Orphaned Terms" };
                        set.Names[1033] = name;
                        system.TermSets.Add(set);
                    }

                    TermStoreData store = new TermStoreData { Name = "Managed Metadata Service" };
                    store.Groups.Add(system);
                    farm.TermStores = new List<TermStoreData> { store };
                }

                return farm.TermStores;
            }
        }
    }

    /// <summary>A term store: its languages and groups.</summary>
    public class TermStore
    {
        internal readonly TermStoreData Data;

        internal TermStore(TermStoreData data)
        {
            Data = data;
        }

        public Guid Id
        {
            get { return Data.Id; }
        }

        public string Name
        {
            get { return Data.Name; }
        }

        public int DefaultLanguage
        {
            get { return Data.DefaultLanguage; }
            set { Data.DefaultLanguage = value; }
        }

        /// <summary>The working language: the default language.</summary>
        public int WorkingLanguage
        {
            get { return Data.DefaultLanguage; }
        }

        public ReadOnlyCollection<int> Languages
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new ReadOnlyCollection<int>(Data.Languages.ToList());
                }
            }
        }

        public GroupCollection Groups
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new GroupCollection(Data.Groups.Select(g => new Group(this, g)).ToList());
                }
            }
        }

        public void AddLanguage(int lcid)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (!Data.Languages.Contains(lcid))
                {
                    Data.Languages.Add(lcid);
                }
            }
        }

        /// <summary>Removes a working language; the default language cannot be removed.</summary>
        public void DeleteLanguage(int lcid)
        {
            if (lcid == Data.DefaultLanguage)
            {
                throw new InvalidOperationException("The default language of the term store cannot be deleted.");
            }

            lock (FarmData.Current.SyncRoot)
            {
                Data.Languages.Remove(lcid);
            }
        }

        public Group CreateGroup(string name)
        {
            return CreateGroup(name, Guid.NewGuid());
        }

        public Group CreateGroup(string name, Guid groupId)
        {
            TermGroupData data = new TermGroupData { Id = groupId, Name = name };
            lock (FarmData.Current.SyncRoot)
            {
                if (Data.Groups.Any(g => g.Id == groupId))
                {
                    throw new TermStoreOperationException("There is already a group with the same id in the term store.");
                }

                if (Data.Groups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new TermStoreOperationException("There is already a group with the same name in the term store.");
                }

                Data.Groups.Add(data);
            }

            return new Group(this, data);
        }

        public Group GetGroup(Guid id)
        {
            return Groups.FirstOrDefault(g => g.Id == id);
        }

        public TermSet GetTermSet(Guid termSetId)
        {
            return Groups.SelectMany(g => g.TermSets).FirstOrDefault(s => s.Id == termSetId);
        }

        /// <summary>The term of the id, at any level of any term set; null if the store has none.</summary>
        public Term GetTerm(Guid termId)
        {
            return Groups.SelectMany(g => g.TermSets).SelectMany(s => s.AllTerms()).FirstOrDefault(t => t.Id == termId);
        }

        /// <summary>The store's changes are kept as they are made: committing has nothing left to do.</summary>
        public void CommitAll()
        {
        }
    }

    /// <summary>A group of term sets.</summary>
    public class Group
    {
        internal readonly TermGroupData Data;

        internal Group(TermStore termStore, TermGroupData data)
        {
            TermStore = termStore;
            Data = data;
        }

        public TermStore TermStore { get; private set; }

        public Guid Id
        {
            get { return Data.Id; }
        }

        public string Name
        {
            get { return Data.Name; }
            set { Data.Name = value; }
        }

        public string Description
        {
            get { return Data.Description; }
            set { Data.Description = value ?? string.Empty; }
        }

        public bool IsSystemGroup
        {
            get { return Data.IsSystemGroup; }
        }

        public TermSetCollection TermSets
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new TermSetCollection(Data.TermSets.Select(s => new TermSet(this, s)).ToList());
                }
            }
        }

        public TermSet CreateTermSet(string name, int lcid)
        {
            return CreateTermSet(name, Guid.NewGuid(), lcid);
        }

        public TermSet CreateTermSet(string name, Guid newTermSetId, int lcid)
        {
            TermSetData data = new TermSetData { Id = newTermSetId };
            data.Names[lcid] = name;
            lock (FarmData.Current.SyncRoot)
            {
                if (TermStore.Data.Groups.SelectMany(g => g.TermSets).Any(s => s.Id == newTermSetId))
                {
                    throw new TermStoreOperationException("There is already a term set with the same id in the term store.");
                }

                if (Data.TermSets.Any(s => s.Names.Values.Contains(name, StringComparer.OrdinalIgnoreCase)))
                {
                    throw new TermStoreOperationException("There is already a term set with the same name in the group.");
                }

                Data.TermSets.Add(data);
            }

            return new TermSet(this, data);
        }

        public void Delete()
        {
            lock (FarmData.Current.SyncRoot)
            {
                TermStore.Data.Groups.Remove(Data);
            }
        }
    }

    /// <summary>What term sets and terms share: child terms, custom properties and sort order, owner, tagging.</summary>
    public abstract class TermSetItem
    {
        internal readonly TermSetItemData ItemData;

        internal TermSetItem(TermStore termStore, TermSetItemData data)
        {
            TermStore = termStore;
            ItemData = data;
        }

        public TermStore TermStore { get; private set; }

        public Guid Id
        {
            get { return ItemData.Id; }
        }

        public abstract string Name { get; set; }

        public string Owner
        {
            get { return ItemData.Owner; }
            set { ItemData.Owner = value ?? string.Empty; }
        }

        public bool IsAvailableForTagging
        {
            get { return ItemData.IsAvailableForTagging; }
            set { ItemData.IsAvailableForTagging = value; }
        }

        /// <summary>The ids of the child terms in their custom order, separated by colons; null: none.</summary>
        public string CustomSortOrder
        {
            get { return ItemData.CustomSortOrder; }
            set { ItemData.CustomSortOrder = string.IsNullOrEmpty(value) ? null : value; }
        }

        public ReadOnlyDictionary<string, string> CustomProperties
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(ItemData.CustomProperties));
                }
            }
        }

        public TermCollection Terms
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new TermCollection(ItemData.Terms.Select(t => new Term(this, t)).ToList());
                }
            }
        }

        public void SetCustomProperty(string name, string value)
        {
            lock (FarmData.Current.SyncRoot)
            {
                ItemData.CustomProperties[name] = value;
            }
        }

        public void DeleteCustomProperty(string name)
        {
            lock (FarmData.Current.SyncRoot)
            {
                ItemData.CustomProperties.Remove(name);
            }
        }

        public Term CreateTerm(string name, int lcid)
        {
            return CreateTerm(name, lcid, Guid.NewGuid());
        }

        /// <summary>Adds a child term with its default label in the language.</summary>
        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            TermData data = new TermData { Id = newTermId };
            data.Labels.Add(new LabelData { Language = lcid, Value = name, IsDefaultForLanguage = true });
            lock (FarmData.Current.SyncRoot)
            {
                if (TermStore.GetTerm(newTermId) != null)
                {
                    throw new TermStoreOperationException("There is already a term with the same id in the term store.");
                }

                if (ItemData.Terms.Any(t => t.Labels.Any(l => l.Language == lcid && l.IsDefaultForLanguage && string.Equals(l.Value, name, StringComparison.OrdinalIgnoreCase))))
                {
                    throw new TermStoreOperationException("There is already a term with the same default label and parent term.");
                }

                ItemData.Terms.Add(data);
            }

            return new Term(this, data);
        }

        public abstract void Delete();

        /// <summary>The terms under the item, at every level.</summary>
        internal IEnumerable<Term> AllTerms()
        {
            return Terms.SelectMany(t => new[] { t }.Concat(t.AllTerms()));
        }
    }

    /// <summary>A term set: its names per language, description, contact, stakeholders and terms.</summary>
    public class TermSet : TermSetItem
    {
        internal readonly TermSetData Data;

        internal TermSet(Group group, TermSetData data)
            : base(group.TermStore, data)
        {
            Group = group;
            Data = data;
        }

        public Group Group { get; private set; }

        /// <summary>The name in the store's default language (else the first name).</summary>
        public override string Name
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    string name;
                    return Data.Names.TryGetValue(TermStore.DefaultLanguage, out name) ? name : Data.Names.Values.FirstOrDefault();
                }
            }

            set
            {
                lock (FarmData.Current.SyncRoot)
                {
                    Data.Names[TermStore.DefaultLanguage] = value;
                }
            }
        }

        public string Description
        {
            get { return Data.Description; }
            set { Data.Description = value ?? string.Empty; }
        }

        public string Contact
        {
            get { return Data.Contact; }
            set { Data.Contact = value ?? string.Empty; }
        }

        public bool IsOpenForTermCreation
        {
            get { return Data.IsOpenForTermCreation; }
            set { Data.IsOpenForTermCreation = value; }
        }

        public ReadOnlyCollection<string> Stakeholders
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new ReadOnlyCollection<string>(Data.Stakeholders.ToList());
                }
            }
        }

        public void AddStakeholder(string stakeholderName)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (!Data.Stakeholders.Contains(stakeholderName, StringComparer.OrdinalIgnoreCase))
                {
                    Data.Stakeholders.Add(stakeholderName);
                }
            }
        }

        public void DeleteStakeholder(string stakeholderName)
        {
            lock (FarmData.Current.SyncRoot)
            {
                Data.Stakeholders.RemoveAll(s => string.Equals(s, stakeholderName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public override void Delete()
        {
            lock (FarmData.Current.SyncRoot)
            {
                Group.Data.TermSets.Remove(Data);
            }
        }
    }

    /// <summary>A term: its labels and descriptions per language, deprecation and child terms.</summary>
    public class Term : TermSetItem
    {
        internal readonly TermData Data;
        private readonly TermSetItem parent;

        internal Term(TermSetItem parent, TermData data)
            : base(parent.TermStore, data)
        {
            this.parent = parent;
            Data = data;
        }

        /// <summary>The default label in the store's default language (else the first label).</summary>
        public override string Name
        {
            get
            {
                Label label = GetDefaultLabel(TermStore.DefaultLanguage);
                return label != null ? label.Value : Labels.Select(l => l.Value).FirstOrDefault();
            }

            set
            {
                lock (FarmData.Current.SyncRoot)
                {
                    LabelData label = Data.Labels.FirstOrDefault(l => l.Language == TermStore.DefaultLanguage && l.IsDefaultForLanguage);
                    if (label != null)
                    {
                        label.Value = value;
                    }
                    else
                    {
                        Data.Labels.Add(new LabelData { Language = TermStore.DefaultLanguage, Value = value, IsDefaultForLanguage = true });
                    }
                }
            }
        }

        public TermSet TermSet
        {
            get
            {
                TermSetItem item = parent;
                while (item is Term)
                {
                    item = ((Term)item).parent;
                }

                return (TermSet)item;
            }
        }

        /// <summary>The parent term, or null for a term of the term set's top level.</summary>
        public Term Parent
        {
            get { return parent as Term; }
        }

        public bool IsDeprecated
        {
            get { return Data.IsDeprecated; }
        }

        public LabelCollection Labels
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new LabelCollection(Data.Labels.Select(l => new Label(this, l)).ToList());
                }
            }
        }

        public Label GetDefaultLabel(int lcid)
        {
            return Labels.FirstOrDefault(l => l.Language == lcid && l.IsDefaultForLanguage);
        }

        /// <summary>Adds a label in the language; a new default label makes the language's other labels synonyms.</summary>
        public Label CreateLabel(string labelName, int lcid, bool isDefault)
        {
            LabelData data = new LabelData { Language = lcid, Value = labelName };
            lock (FarmData.Current.SyncRoot)
            {
                List<LabelData> same = Data.Labels.Where(l => l.Language == lcid).ToList();
                data.IsDefaultForLanguage = isDefault || same.Count == 0;
                if (data.IsDefaultForLanguage)
                {
                    same.ForEach(l => l.IsDefaultForLanguage = false);
                }

                Data.Labels.Add(data);
            }

            return new Label(this, data);
        }

        public string GetDescription(int lcid)
        {
            lock (FarmData.Current.SyncRoot)
            {
                string description;
                return Data.Descriptions.TryGetValue(lcid, out description) ? description : string.Empty;
            }
        }

        public void SetDescription(string description, int lcid)
        {
            lock (FarmData.Current.SyncRoot)
            {
                Data.Descriptions[lcid] = description ?? string.Empty;
            }
        }

        public void Deprecate(bool doDeprecate)
        {
            Data.IsDeprecated = doDeprecate;
        }

        public override void Delete()
        {
            lock (FarmData.Current.SyncRoot)
            {
                parent.ItemData.Terms.Remove(Data);
            }
        }
    }

    /// <summary>A label of a term in a language.</summary>
    public class Label
    {
        internal readonly LabelData Data;

        internal Label(Term term, LabelData data)
        {
            Term = term;
            Data = data;
        }

        public Term Term { get; private set; }

        public int Language
        {
            get { return Data.Language; }
        }

        public string Value
        {
            get { return Data.Value; }
        }

        public bool IsDefaultForLanguage
        {
            get { return Data.IsDefaultForLanguage; }
        }
    }

    /// <summary>A change the term store refuses (a name or id already in use).</summary>
    public class TermStoreOperationException : Exception
    {
        public TermStoreOperationException(string message)
            : base(message)
        {
        }
    }

    public class TermStoreCollection : ReadOnlyCollection<TermStore>
    {
        internal TermStoreCollection(IList<TermStore> list)
            : base(list)
        {
        }
    }

    public class GroupCollection : ReadOnlyCollection<Group>
    {
        internal GroupCollection(IList<Group> list)
            : base(list)
        {
        }
    }

    public class TermSetCollection : ReadOnlyCollection<TermSet>
    {
        internal TermSetCollection(IList<TermSet> list)
            : base(list)
        {
        }
    }

    public class TermCollection : ReadOnlyCollection<Term>
    {
        internal TermCollection(IList<Term> list)
            : base(list)
        {
        }
    }

    public class LabelCollection : ReadOnlyCollection<Label>
    {
        internal LabelCollection(IList<Label> list)
            : base(list)
        {
        }
    }
}
