// Stand-in for SharePoint's change log queries (a list's changes since a token). Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public enum SPChangeType
    {
        Add = 1,
        Update = 2,
        Delete = 3
    }

    public class SPChange
    {
        internal readonly ChangeData Data;

        internal SPChange(ChangeData data)
        {
            Data = data;
        }

        public SPChangeType ChangeType
        {
            get { return Data.ChangeType; }
        }

        internal int ChangeNumber
        {
            get { return Data.ChangeNumber; }
        }
    }

    public class SPChangeItem : SPChange
    {
        internal SPChangeItem(ChangeData data)
            : base(data)
        {
        }

        public int BeforeId
        {
            get { return Data.ItemId; }
        }

        public int AfterId
        {
            get { return Data.ItemId; }
        }
    }

    public class SPChangeToken
    {
        public SPChangeToken(SPChangeCollection.CollectionScope scope, Guid scopeId, DateTime startDate)
        {
            Time = startDate;
        }

        internal DateTime Time { get; private set; }
    }

    public class SPChangeQuery
    {
        private readonly bool allChangeTypes;

        public SPChangeQuery(bool allChangeObjectTypes, bool allChangeTypes)
        {
            this.allChangeTypes = allChangeTypes;
            Item = allChangeObjectTypes;
        }

        public bool Item { get; set; }

        public bool Alert { get; set; }

        public bool Add { get; set; }

        public bool Update { get; set; }

        public bool Delete { get; set; }

        public SPChangeToken ChangeTokenStart { get; set; }

        internal bool Includes(SPChangeType type)
        {
            return Item && (allChangeTypes || (type == SPChangeType.Add && Add) || (type == SPChangeType.Update && Update) || (type == SPChangeType.Delete && Delete));
        }
    }

    public class SPChangeCollection : IEnumerable<SPChange>
    {
        private readonly List<SPChange> changes;

        internal SPChangeCollection(List<SPChange> changes)
        {
            this.changes = changes;
        }

        public enum CollectionScope
        {
            ContentDB,
            Site,
            Web,
            List
        }

        public int Count
        {
            get { return changes.Count; }
        }

        public SPChange this[int index]
        {
            get { return changes[index]; }
        }

        public IEnumerator<SPChange> GetEnumerator()
        {
            return changes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
