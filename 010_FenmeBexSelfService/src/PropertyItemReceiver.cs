using System.Linq;
using Microsoft.SharePoint;

namespace HarePoint.SelfService
{
	/// <summary>
	/// Keeps the tab list's lookups of properties consistent with the property list: a tab drops a deleted property and
	/// shows a renamed one by its new display name (the name the tabs find their properties by).
	/// </summary>
	public class PropertyItemReceiver : SPItemEventReceiver
	{
		public override void ItemUpdated(SPItemEventProperties properties)
		{
			base.ItemUpdated(properties);
			this.UpdateTabs(properties);
		}

		public override void ItemDeleted(SPItemEventProperties properties)
		{
			base.ItemDeleted(properties);
			this.UpdateTabs(properties);
		}

		private void UpdateTabs(SPItemEventProperties properties)
		{
			using (SPSite site = new SPSite(properties.SiteId))
			{
				SPWeb web = site.RootWeb;
				SPList propertyList = HarePoint.Extensions.Extensions.TryGetList(web.Lists, "HarePoint Active Directory Self Service Property List");
				SPList tabsList = HarePoint.Extensions.Extensions.TryGetList(web.Lists, "HarePoint Active Directory Self Service Tab List");
				if (propertyList == null || tabsList == null)
				{
					return;
				}
				var displayNames = propertyList.Items.Cast<SPListItem>().ToDictionary(item => item.ID, item => (string)item["Title"]);
				foreach (SPListItem tab in tabsList.Items.Cast<SPListItem>().ToList())
				{
					SPFieldLookupValueCollection lookupProperties = tab[Constants.LookupPropertiesFieldId] as SPFieldLookupValueCollection;
					if (lookupProperties == null)
					{
						continue;
					}
					SPFieldLookupValueCollection current = new SPFieldLookupValueCollection();
					current.AddRange(from x in lookupProperties
					where displayNames.ContainsKey(x.LookupId)
					select new SPFieldLookupValue(x.LookupId, displayNames[x.LookupId]));
					if (current.ToString() != lookupProperties.ToString())
					{
						tab[Constants.LookupPropertiesFieldId] = current.ToString();
						tab["TextProperties"] = string.Join("; ", (from x in current
						select x.LookupValue).ToArray<string>());
						tab.Update();
					}
				}
			}
		}
	}
}
