/*
 * Keeps an ordered set of tabs whose names are unique, and builds one from a SharePoint list. The
 * name indexer, Exist and Add all share one ordinal lookup on Tab.Name, which is why Add can drop
 * duplicates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarePoint.SelfService.PropertyTypes;
using Microsoft.SharePoint;

namespace HarePoint.SelfService
{
	public class TabCollection : IEnumerable<Tab>, IEnumerable
	{
		private List<Tab> _list;

		/// <summary>
		/// Returns the first tab whose Name matches exactly, or null. Name has underscores in place
		/// of spaces, so "My Info" is found only as "My_Info".
		/// </summary>
		public Tab this [string tabName] { get {
					return this._list.FirstOrDefault<Tab>((tab) =>
					{
						return tab.Name.Equals(tabName, StringComparison.Ordinal);
					});
				} }

		public Tab this [int index] { get {
					return this._list[index];
				} }

		public int Count { get {
					return this._list.Count;
				} }

		public TabCollection()
		{
			this._list = new List<Tab>();
		}

		public void Add(string tabName)
		{
			this.Add(new Tab(tabName));
		}

		/// <summary>
		/// Silently ignores a null tab, an empty name, or a name that is already present.
		/// </summary>
		public void Add(Tab tab)
		{
			if (tab == null || string.IsNullOrEmpty(tab.Name) || this.Exist(tab.Name))
			{
				return;
			}
			try
			{
				this._list.Add(tab);
			}
			catch (ArgumentException)
			{
			}
		}

		public bool Exist(string tabName)
		{
			return this[tabName] != null;
		}

		public IEnumerator<Tab> GetEnumerator()
		{
			return this._list.GetEnumerator();
		}

		/// <summary>
		/// Runs with elevated privileges and opens the site at siteUrl. It turns each item of the
		/// tab list into a Tab titled by its Title field, and resolves the item's lookup values by
		/// name in properties. If the list is missing, the result is empty.
		/// </summary>
		internal static TabCollection RestoreTabCollection(string siteUrl, PropertyCollection properties)
		{
			TabCollection tabs = new TabCollection();
			SPSecurity.RunWithElevatedPrivileges(() =>
			{
				using (SPSite site = new SPSite(siteUrl))
				{
					SPList list = HarePoint.Extensions.Extensions.TryGetList(site.RootWeb.Lists, "HarePoint Active Directory Self Service Tab List");
					if (list != null)
					{
						foreach (SPListItem item in list.Items)
						{
							string tabName = (string)item["Title"];
							Tab tab = new Tab(tabName);
							// An exception while reading or resolving the lookups is dropped, and
							// the tab is still added with whatever properties it has so far.
							try
							{
								SPFieldLookupValueCollection lookupProperties = (SPFieldLookupValueCollection)item[Constants.LookupPropertiesFieldId];
								PropertyCollection tabProperties = tab.Properties;
								IEnumerable<Property> lookedUpProperties = from x in lookupProperties
								select properties[x.LookupValue];
								tabProperties.AddRange(lookedUpProperties);
							}
							catch
							{
							}
							tabs.Add(tab);
						}
					}
				}
			});
			return tabs;
		}

		IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this._list.GetEnumerator();
		}
	}
}
