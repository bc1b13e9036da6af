/*
 * Keeps two derived fields on list items. Before an add, the title is taken from the property
 * group name. After each add or update, the item's chosen user property lookups are flattened into
 * a comma-separated text field. ItemAdded and ItemUpdated both call UpdateProperties, which writes
 * the result back with events turned off.
 */
using System.Security.Permissions;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace HarePoint.UserCatalog
{
    /// <summary>
    /// List Item Events
    /// </summary>
    internal class UserPropertiesEditorEventReciever : SPItemEventReceiver
    {
       
        public override void ItemAdding(SPItemEventProperties properties)
        {
            this.EventFiringEnabled = false;
            // This is set on AfterProperties, so the title is saved with the new item and no
            // separate update is needed.
            properties.AfterProperties["Title"] = properties.AfterProperties["PropertyGroupName"];
            this.EventFiringEnabled = true;
            base.ItemAdding(properties);
        }

        public override void ItemAdded(SPItemEventProperties properties)
        {           
            base.ItemAdded(properties);
            UpdateProperties(properties);
        }

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            base.ItemUpdating(properties);
        }

        
	public override void ItemUpdated(SPItemEventProperties properties)
	{   
		UpdateProperties(properties);
            	base.ItemUpdated(properties);
	}

        private void UpdateProperties(SPItemEventProperties properties)
        {
            using (SPSite site = new SPSite(properties.SiteId))
            {
                SPWeb web = site.RootWeb;
                SPList layoutList = web.Lists.TryGetList("UserCatalog User Properties Layout");
                if (layoutList == null)
                    return;
		SPListItem editorItem = layoutList.GetItemById(properties.ListItemId);
		// The item is read from the layout list by the event's item ID. If no lookups are chosen,
		// the value is null and is treated as empty, which gives an empty string below.
		SPFieldLookupValueCollection propertyValues = (SPFieldLookupValueCollection)editorItem["User Properties List"];
		List<string> shorts = new List<string>();
		foreach (SPFieldLookupValue value in propertyValues ?? new SPFieldLookupValueCollection())
		{
		    shorts.Add(value.LookupValue);
		}
		// Events are off during Update so that this write does not raise ItemUpdated and run this
		// method again.
		this.EventFiringEnabled = false;
		// Display values are joined in lookup order, so Email and Phone give "Email,Phone".
		properties.ListItem["UserProperies"] = string.Join(",", shorts.ToArray());
		properties.ListItem.Update();
		this.EventFiringEnabled = true;
            }
        }
    }
}
