/*
 * Holds an ordered list of Property objects in which each display name appears at most once,
 * compared ordinally. Add drops nulls and any property whose display name is already present, so
 * the first one added wins. Lookups by display name or by property name scan the list and return
 * the first match or null. RestorePropertyCollection fills a new collection from the items of a
 * list in the site's root web, and ConfigureForAdmin passes the admin setup on to every property
 * held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarePoint.Extensions;
using HarePoint.SelfService.PropertyFactories;
using HarePoint.SelfService.PropertyTypes;
using Microsoft.SharePoint;

namespace HarePoint.SelfService
{
	public class PropertyCollection : IEnumerable<Property>
    {
        private List<Property> _list;

        internal PropertyCollection()
        {
            _list = new List<Property>();
        }

        internal PropertyCollection(IEnumerable<Property> properties)
            : this()
        {
            AddRange(properties);
        }

        public void Add(Property property)
        {
            if (property == null)
                return;

            // Any ArgumentException raised while checking or adding is swallowed, which leaves the
            // property out of the collection without notice.
            try
			{
				// The duplicate check is a linear scan through the display-name indexer. For
				// example, adding "Phone" and then "phone" keeps both, while a second "Phone" is
				// ignored.
				if (!Contains(property.DisplayName))
					_list.Add(property);
			}
            catch (ArgumentException)
            {

            }
        }

        public void AddRange(IEnumerable<Property> properties)
        {
            // Each item goes through Add, so nulls and repeated display names in the input are
            // skipped rather than rejected.
            foreach (Property property in properties)
            {
                Add(property);
            }
        }

        public bool Contains(string displayName)
        {
            return this[displayName] != null;
        }

        /// <summary>
        /// Checks if the collection contains a property with this name.
        /// </summary>
        public bool ContainsByPropertyName(string propertyName)
        {
            return GetByPropertyName(propertyName) != null;
        }

        public void Clear()
        {
            _list.Clear();
        }

        public Property this[string displayName]
        {
            get { return _list.FirstOrDefault(property => string.Equals(property.DisplayName, displayName, StringComparison.Ordinal)); }
        }

        public Property this[int index]
        {
            get { return _list[index]; }
        }

        /// <summary>
        /// Returns a property by specific name and null, if there's no property.
        /// </summary>
        public Property GetByPropertyName(string propertyName)
        {
            // Add never checks property names for uniqueness, so this returns the earliest match
            // in insertion order.
            return _list.FirstOrDefault(property => string.Equals(property.PropertyName, propertyName, StringComparison.Ordinal));
        }

        public int Count
        {
            get { return _list.Count; }
        }
		
        public IEnumerator<Property> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        internal static PropertyCollection RestorePropertyCollection(string siteUrl, Version version)
        {
            var properties = new PropertyCollection();

            // The list is read with elevated privileges, and the SPSite is disposed when the
            // delegate ends. If the list is missing, an empty collection is returned.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (var site = new SPSite(siteUrl))
                {
                    var rootWeb = site.RootWeb;

                    var list = HarePoint.Extensions.Extensions.TryGetList(rootWeb.Lists, "HarePoint Active Directory Self Service Property List");

                    if (list != null)
                    {
                        foreach (SPListItem propertyInfo in list.Items)
                        {
                            // Items the factory cannot turn into a property for the given version
                            // come back as null and are skipped.
                            Property property = PropertyFactory.TryCreateProperty(propertyInfo, version);

                            if (property != null)
                                properties.Add(property);
                        }
                    }
                }
            });

            return properties;
        }

        internal void ConfigureForAdmin()
        {
            foreach (Property property in _list)
            {
                property.ConfigureForAdmin();
            }
        }
    }
}
