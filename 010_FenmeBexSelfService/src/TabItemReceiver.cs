/*
 * Keeps an item's "TextProperties" text in step with its lookup field: after each add or update it
 * reloads the item from the tab list on the root web, joins the lookup values with "; ", and
 * writes the text back only when it has changed.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace HarePoint.SelfService
{
	public class TabItemReceiver : SPItemEventReceiver
	{
		public TabItemReceiver()
		{
		}

		public override void ItemAdded(SPItemEventProperties properties)
		{
			base.ItemAdded(properties);
			this.UpdateTextProperties(properties);
		}

		public override void ItemUpdated(SPItemEventProperties properties)
		{
			base.ItemUpdated(properties);
			this.UpdateTextProperties(properties);
		}

		private void UpdateTextProperties(SPItemEventProperties properties)
		{
			using (SPSite site = new SPSite(properties.SiteId))
			{
				using (SPWeb web = site.RootWeb)
				{
					SPList tabsList = HarePoint.Extensions.Extensions.TryGetList(web.Lists, "HarePoint Active Directory Self Service Tab List");
					if (tabsList != null)
					{
						SPListItem item = tabsList.GetItemById(properties.ListItemId);
						SPFieldLookupValueCollection lookupProperties = (SPFieldLookupValueCollection)item[Constants.LookupPropertiesFieldId];
						// An empty lookup field gives an empty collection, so the joined text is
						// "" rather than a null error.
						string joined = string.Join("; ", (from x in (lookupProperties ?? new SPFieldLookupValueCollection())
						select x.LookupValue).ToArray<string>());
						if (joined != (string)item["TextProperties"])
						{
							item["TextProperties"] = joined;
							// Event firing is switched off around Update so that saving does not
							// raise ItemUpdated and re-enter this receiver.
							base.DisableEventFiring();
							item.Update();
							base.EnableEventFiring();
						}
					}
				}
			}
		}
	}
}
