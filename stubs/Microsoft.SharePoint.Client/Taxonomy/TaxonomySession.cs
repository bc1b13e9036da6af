// Stand-in for SharePoint's client object model (CSOM): the taxonomy session, term stores and the base of taxonomy items (Microsoft.SharePoint.Client.Taxonomy). Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using ST = Microsoft.SharePoint.Taxonomy;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    /// <summary>The term stores of the context's site, resolved to the server stand-in's TaxonomySession.</summary>
    public class TaxonomySession : ClientObject
    {
        private TaxonomySession(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context)
        {
            var clientContext = (ClientContext)context;
            return new TaxonomySession(context, () => new ST.TaxonomySession(clientContext.Site.Server<SPSite>()));
        }

        public TermStoreCollection TermStores
        {
            get { return GetChild("TermStores", () => new TermStoreCollection(this)); }
        }

        public TermStore GetDefaultSiteCollectionTermStore()
        {
            return new TermStore(Context, () => Server<ST.TaxonomySession>().DefaultSiteCollectionTermStore);
        }
    }

    /// <summary>
    /// What term stores, groups, term sets and terms share: id, name, deletion. A value set on a taxonomy item is
    /// sent with the next query (no Update), as SharePoint's taxonomy objects do.
    /// </summary>
    public class TaxonomyItem : ClientObject
    {
        internal TaxonomyItem(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get
            {
                object item = Read<object>();
                return item is ST.TermStore ? ((ST.TermStore)item).Id : item is ST.Group ? ((ST.Group)item).Id : ((ST.TermSetItem)item).Id;
            }
        }

        public string Name
        {
            get
            {
                return GetValue("Name", () =>
                {
                    object item = Read<object>();
                    return item is ST.TermStore ? ((ST.TermStore)item).Name : item is ST.Group ? ((ST.Group)item).Name : ((ST.TermSetItem)item).Name;
                });
            }

            set
            {
                Send("Name", value, v =>
                {
                    object item = Server<object>();
                    if (item is ST.Group)
                    {
                        ((ST.Group)item).Name = v;
                    }
                    else
                    {
                        ((ST.TermSetItem)item).Name = v;
                    }
                });
            }
        }

        /// <summary>Deletes the group, term set or term.</summary>
        public void DeleteObject()
        {
            AddAction(() =>
            {
                object item = Server<object>();
                if (item is ST.Group)
                {
                    ((ST.Group)item).Delete();
                }
                else
                {
                    ((ST.TermSetItem)item).Delete();
                }
            });
        }

        /// <summary>Keeps the value and enqueues its writing to the server object.</summary>
        internal void Send<T>(string name, T value, Action<T> apply)
        {
            SetValue(name, value, apply);
            AddAction(TakePendingValues());
        }
    }

    /// <summary>A term store: its languages and groups.</summary>
    public class TermStore : TaxonomyItem
    {
        internal TermStore(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public int DefaultLanguage
        {
            get { return GetValue("DefaultLanguage", () => Read<ST.TermStore>().DefaultLanguage); }
            set { Send("DefaultLanguage", value, v => Server<ST.TermStore>().DefaultLanguage = v); }
        }

        public int WorkingLanguage
        {
            get { return Read<ST.TermStore>().WorkingLanguage; }
        }

        public IEnumerable<int> Languages
        {
            get { return Read<ST.TermStore>().Languages.ToList(); }
        }

        public TermGroupCollection Groups
        {
            get { return GetChild("Groups", () => new TermGroupCollection(Context, () => Server<ST.TermStore>().Groups, this)); }
        }

        public void AddLanguage(int lcid)
        {
            AddAction(() => Server<ST.TermStore>().AddLanguage(lcid));
        }

        public void DeleteLanguage(int lcid)
        {
            AddAction(() => Server<ST.TermStore>().DeleteLanguage(lcid));
        }

        /// <summary>Adds a group with the name and id when the queue runs.</summary>
        public TermGroup CreateGroup(string name, Guid groupId)
        {
            AddAction(() => Server<ST.TermStore>().CreateGroup(name, groupId));
            return GetGroup(groupId);
        }

        public TermGroup GetGroup(Guid id)
        {
            return new TermGroup(Context, () => Server<ST.TermStore>().GetGroup(id), this);
        }

        public TermSet GetTermSet(Guid termSetId)
        {
            return new TermSet(Context, () => Server<ST.TermStore>().GetTermSet(termSetId), this);
        }

        public void CommitAll()
        {
            AddAction(() => Server<ST.TermStore>().CommitAll());
        }
    }

    /// <summary>The term stores of a taxonomy session.</summary>
    public class TermStoreCollection : ClientObjectCollection<TermStore>
    {
        private readonly TaxonomySession session;

        internal TermStoreCollection(TaxonomySession session)
            : base(session.Context, () => session.Server<ST.TaxonomySession>().TermStores)
        {
            this.session = session;
        }

        public TermStore GetById(Guid id)
        {
            return new TermStore(Context, () => session.Server<ST.TaxonomySession>().TermStores.FirstOrDefault(s => s.Id == id));
        }

        public TermStore GetByName(string name)
        {
            return new TermStore(Context, () => session.Server<ST.TaxonomySession>().TermStores.FirstOrDefault(s => s.Name == name));
        }

        protected internal override TermStore CreateItem(object serverItem)
        {
            return GetById(((ST.TermStore)serverItem).Id);
        }
    }
}
