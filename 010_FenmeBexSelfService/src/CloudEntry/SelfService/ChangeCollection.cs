using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace HarePoint.SelfService
{
    /// <summary>
    /// The changes one author made to one user's properties in a site collection.
    /// </summary>
    public class ChangeCollection : IEnumerable<Change>
    {
        private readonly List<Change> changes;

        public ChangeCollection(string siteUrl, SPUser user, SPUser author, IEnumerable<Change> changes)
        {
            SiteUrl = siteUrl;
            User = user;
            Author = author;
            this.changes = new List<Change>(changes);
        }

        /// <summary>The site collection whose log records the changes.</summary>
        public string SiteUrl { get; private set; }

        /// <summary>The user whose properties changed.</summary>
        public SPUser User { get; private set; }

        /// <summary>The user who changed them.</summary>
        public SPUser Author { get; private set; }

        public int Count
        {
            get { return changes.Count; }
        }

        public IEnumerator<Change> GetEnumerator()
        {
            return changes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return changes.GetEnumerator();
        }
    }
}
