/*
 * Describes a list to deploy by its URL, an optional resource name and the URLs it references.
 * Equality and hashing use only the URL, so two entries with the same URL but different resources
 * count as equal in lookups and hashed sets.
 */
using System;
using System.Collections.Generic;

namespace HarePoint.KnowledgeBase.Deployment.List
{
    class ListDeploymentEntry
    {
        public string ResourceName { get; private set; }

        public string Url { get; private set; }

        public List<string> References { get; private set; }

        /// <summary>
        /// An entry without a resource name gets an empty string.
        /// </summary>
        public ListDeploymentEntry(string url)
            : this(url, string.Empty)
        {
        }

        public ListDeploymentEntry(string url, string resourceName)
        {
            ResourceName = resourceName;
            Url = url;
            References = new List<string>();
        }

        public override int GetHashCode()
        {
            return Url.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is ListDeploymentEntry))
                return false;
            if (object.ReferenceEquals(this, obj))
                return true;

            return this.Url.Equals((obj as ListDeploymentEntry).Url);
        }

        public override string ToString()
        {
            return Url;
        }
    }

    /// <summary>
    /// A plain list, so duplicate URLs are not rejected on Add.
    /// </summary>
    class ListDeploymentEntryCollection : List<ListDeploymentEntry>
    {

    }
}
