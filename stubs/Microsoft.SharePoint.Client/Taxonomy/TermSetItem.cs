// Stand-in for SharePoint's client object model (CSOM): term sets, terms and labels (Microsoft.SharePoint.Client.Taxonomy). Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using ST = Microsoft.SharePoint.Taxonomy;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    /// <summary>What term sets and terms share: child terms, custom properties and sort order, owner, tagging.</summary>
    public class TermSetItem : TaxonomyItem
    {
        private readonly TermStore termStore;

        internal TermSetItem(ClientRuntimeContext context, Func<object> resolver, TermStore termStore)
            : base(context, resolver)
        {
            this.termStore = termStore;
        }

        public TermStore TermStore
        {
            get { return termStore; }
        }

        public string Owner
        {
            get { return GetValue("Owner", () => Read<ST.TermSetItem>().Owner); }
            set { Send("Owner", value, v => Server<ST.TermSetItem>().Owner = v); }
        }

        public bool IsAvailableForTagging
        {
            get { return GetValue("IsAvailableForTagging", () => Read<ST.TermSetItem>().IsAvailableForTagging); }
            set { Send("IsAvailableForTagging", value, v => Server<ST.TermSetItem>().IsAvailableForTagging = v); }
        }

        /// <summary>The ids of the child terms in their custom order, separated by colons; null: none.</summary>
        public string CustomSortOrder
        {
            get { return GetValue("CustomSortOrder", () => Read<ST.TermSetItem>().CustomSortOrder); }
            set { Send("CustomSortOrder", value, v => Server<ST.TermSetItem>().CustomSortOrder = v); }
        }

        public IDictionary<string, string> CustomProperties
        {
            get { return new Dictionary<string, string>(Read<ST.TermSetItem>().CustomProperties); }
        }

        public TermCollection Terms
        {
            get { return GetChild("Terms", () => new TermCollection(Context, () => Server<ST.TermSetItem>().Terms, termStore)); }
        }

        public void SetCustomProperty(string name, string value)
        {
            AddAction(() => Server<ST.TermSetItem>().SetCustomProperty(name, value));
        }

        public void DeleteCustomProperty(string name)
        {
            AddAction(() => Server<ST.TermSetItem>().DeleteCustomProperty(name));
        }

        /// <summary>Adds a child term with its default label (in the language) and id when the queue runs.</summary>
        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            AddAction(() => Server<ST.TermSetItem>().CreateTerm(name, lcid, newTermId));
            return new Term(Context, () => Server<ST.TermSetItem>().Terms.FirstOrDefault(t => t.Id == newTermId), termStore);
        }
    }

    /// <summary>A term set, resolved to the server stand-in's TermSet.</summary>
    public class TermSet : TermSetItem
    {
        internal TermSet(ClientRuntimeContext context, Func<object> resolver, TermStore termStore)
            : base(context, resolver, termStore)
        {
        }

        public string Description
        {
            get { return GetValue("Description", () => Read<ST.TermSet>().Description); }
            set { Send("Description", value, v => Server<ST.TermSet>().Description = v); }
        }

        public string Contact
        {
            get { return GetValue("Contact", () => Read<ST.TermSet>().Contact); }
            set { Send("Contact", value, v => Server<ST.TermSet>().Contact = v); }
        }

        public bool IsOpenForTermCreation
        {
            get { return GetValue("IsOpenForTermCreation", () => Read<ST.TermSet>().IsOpenForTermCreation); }
            set { Send("IsOpenForTermCreation", value, v => Server<ST.TermSet>().IsOpenForTermCreation = v); }
        }

        public IEnumerable<string> Stakeholders
        {
            get { return Read<ST.TermSet>().Stakeholders.ToList(); }
        }

        public TermGroup Group
        {
            get
            {
                return GetChild("Group", () => new TermGroup(Context, () =>
                {
                    var set = ResolveServerObject() as ST.TermSet;
                    return set == null ? null : set.Group;
                }, TermStore));
            }
        }

        public void AddStakeholder(string stakeholderName)
        {
            AddAction(() => Server<ST.TermSet>().AddStakeholder(stakeholderName));
        }

        public void DeleteStakeholder(string stakeholderName)
        {
            AddAction(() => Server<ST.TermSet>().DeleteStakeholder(stakeholderName));
        }
    }

    /// <summary>The term sets of a group.</summary>
    public class TermSetCollection : ClientObjectCollection<TermSet>
    {
        private readonly TermStore termStore;

        internal TermSetCollection(ClientRuntimeContext context, Func<object> resolver, TermStore termStore)
            : base(context, resolver)
        {
            this.termStore = termStore;
        }

        public TermSet GetById(Guid id)
        {
            return new TermSet(Context, () => Server<ST.TermSetCollection>().FirstOrDefault(s => s.Id == id), termStore);
        }

        public TermSet GetByName(string name)
        {
            return new TermSet(Context, () => Server<ST.TermSetCollection>().FirstOrDefault(s => s.Name == name), termStore);
        }

        protected internal override TermSet CreateItem(object serverItem)
        {
            return GetById(((ST.TermSet)serverItem).Id);
        }
    }

    /// <summary>A term, resolved to the server stand-in's Term.</summary>
    public class Term : TermSetItem
    {
        internal Term(ClientRuntimeContext context, Func<object> resolver, TermStore termStore)
            : base(context, resolver, termStore)
        {
        }

        /// <summary>The description in the store's default language.</summary>
        public string Description
        {
            get
            {
                ST.Term term = Read<ST.Term>();
                return term.GetDescription(term.TermStore.DefaultLanguage);
            }
        }

        public bool IsDeprecated
        {
            get { return Read<ST.Term>().IsDeprecated; }
        }

        public bool IsRoot
        {
            get { return Read<ST.Term>().Parent == null; }
        }

        public int TermsCount
        {
            get { return Read<ST.Term>().Terms.Count; }
        }

        public LabelCollection Labels
        {
            get { return GetChild("Labels", () => new LabelCollection(Context, () => Server<ST.Term>().Labels, this)); }
        }

        public TermSet TermSet
        {
            get
            {
                return GetChild("TermSet", () => new TermSet(Context, () =>
                {
                    var term = ResolveServerObject() as ST.Term;
                    return term == null ? null : term.TermSet;
                }, TermStore));
            }
        }

        /// <summary>The parent term (ServerObjectIsNull when loaded: a term of the term set's top level).</summary>
        public Term Parent
        {
            get
            {
                return GetChild("Parent", () => new Term(Context, () =>
                {
                    var term = ResolveServerObject() as ST.Term;
                    return term == null ? null : term.Parent;
                }, TermStore));
            }
        }

        /// <summary>Adds a label in the language (a default one makes the language's other labels synonyms).</summary>
        public Label CreateLabel(string labelName, int lcid, bool isDefault)
        {
            AddAction(() => Server<ST.Term>().CreateLabel(labelName, lcid, isDefault));
            return new Label(Context, () => Server<ST.Term>().Labels.FirstOrDefault(l => l.Language == lcid && l.Value == labelName), this);
        }

        public ClientResult<string> GetDescription(int lcid)
        {
            var result = new ClientResult<string>();
            AddAction(() => result.Value = Server<ST.Term>().GetDescription(lcid));
            return result;
        }

        public void SetDescription(string description, int lcid)
        {
            AddAction(() => Server<ST.Term>().SetDescription(description, lcid));
        }

        public void Deprecate(bool doDeprecate)
        {
            AddAction(() => Server<ST.Term>().Deprecate(doDeprecate));
        }
    }

    /// <summary>The child terms of a term set or a term.</summary>
    public class TermCollection : ClientObjectCollection<Term>
    {
        private readonly TermStore termStore;

        internal TermCollection(ClientRuntimeContext context, Func<object> resolver, TermStore termStore)
            : base(context, resolver)
        {
            this.termStore = termStore;
        }

        public Term GetById(Guid id)
        {
            return new Term(Context, () => Server<ST.TermCollection>().FirstOrDefault(t => t.Id == id), termStore);
        }

        public Term GetByName(string name)
        {
            return new Term(Context, () => Server<ST.TermCollection>().FirstOrDefault(t => t.Name == name), termStore);
        }

        protected internal override Term CreateItem(object serverItem)
        {
            return GetById(((ST.Term)serverItem).Id);
        }
    }

    /// <summary>A label of a term in a language.</summary>
    public class Label : ClientObject
    {
        private readonly Term term;

        internal Label(ClientRuntimeContext context, Func<object> resolver, Term term)
            : base(context, resolver)
        {
            this.term = term;
        }

        public int Language
        {
            get { return Read<ST.Label>().Language; }
        }

        public string Value
        {
            get { return Read<ST.Label>().Value; }
        }

        public bool IsDefaultForLanguage
        {
            get { return Read<ST.Label>().IsDefaultForLanguage; }
        }

        public Term Term
        {
            get { return term; }
        }
    }

    /// <summary>The labels of a term.</summary>
    public class LabelCollection : ClientObjectCollection<Label>
    {
        private readonly Term term;

        internal LabelCollection(ClientRuntimeContext context, Func<object> resolver, Term term)
            : base(context, resolver)
        {
            this.term = term;
        }

        public Label GetByValue(string name)
        {
            return new Label(Context, () => Server<ST.LabelCollection>().FirstOrDefault(l => l.Value == name), term);
        }

        protected internal override Label CreateItem(object serverItem)
        {
            var label = (ST.Label)serverItem;
            int language = label.Language;
            string value = label.Value;
            return new Label(Context, () => Server<ST.LabelCollection>().FirstOrDefault(l => l.Language == language && l.Value == value), term);
        }
    }
}
