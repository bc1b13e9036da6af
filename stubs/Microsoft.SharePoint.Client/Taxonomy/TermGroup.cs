// Stand-in for SharePoint's client object model (CSOM): term groups (Microsoft.SharePoint.Client.Taxonomy). Not the real product.
using System;
using System.Linq;
using ST = Microsoft.SharePoint.Taxonomy;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    /// <summary>A group of term sets, resolved to the server stand-in's Group.</summary>
    public class TermGroup : TaxonomyItem
    {
        private readonly TermStore termStore;

        internal TermGroup(ClientRuntimeContext context, Func<object> resolver, TermStore termStore)
            : base(context, resolver)
        {
            this.termStore = termStore;
        }

        public TermStore TermStore
        {
            get { return termStore; }
        }

        public string Description
        {
            get { return GetValue("Description", () => Read<ST.Group>().Description); }
            set { Send("Description", value, v => Server<ST.Group>().Description = v); }
        }

        public bool IsSystemGroup
        {
            get { return Read<ST.Group>().IsSystemGroup; }
        }

        public TermSetCollection TermSets
        {
            get { return GetChild("TermSets", () => new TermSetCollection(Context, () => Server<ST.Group>().TermSets, termStore)); }
        }

        /// <summary>Adds a term set with the name (in the language) and id when the queue runs.</summary>
        public TermSet CreateTermSet(string name, Guid newTermSetId, int lcid)
        {
            AddAction(() => Server<ST.Group>().CreateTermSet(name, newTermSetId, lcid));
            return new TermSet(Context, () => Server<ST.Group>().TermSets.FirstOrDefault(s => s.Id == newTermSetId), termStore);
        }
    }

    /// <summary>The groups of a term store.</summary>
    public class TermGroupCollection : ClientObjectCollection<TermGroup>
    {
        private readonly TermStore termStore;

        internal TermGroupCollection(ClientRuntimeContext context, Func<object> resolver, TermStore termStore)
            : base(context, resolver)
        {
            this.termStore = termStore;
        }

        public TermGroup GetById(Guid id)
        {
            return termStore.GetGroup(id);
        }

        public TermGroup GetByName(string name)
        {
            return new TermGroup(Context, () => Server<ST.GroupCollection>().FirstOrDefault(g => g.Name == name), termStore);
        }

        protected internal override TermGroup CreateItem(object serverItem)
        {
            return termStore.GetGroup(((ST.Group)serverItem).Id);
        }
    }
}
