/*
 * Flattens the search property lookups chosen on an item into a comma-separated text field after
 * each add or update. The item is read back from the search property list by its ID. ItemAdding
 * cancels every add silently, so only updates to existing items reach UpdateProperties.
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
    internal class UserSearchPropertiesEventReceiver : SPItemEventReceiver
    {
        private void UpdateProperties(SPItemEventProperties properties)
        {
            using (SPSite site = new SPSite(properties.SiteId))
            {
                SPWeb web = site.RootWeb;
                SPList layoutList = web.Lists.TryGetList("Harepoint User Catalog Search Property List");
                if (layoutList == null)
                    return;
                SPListItem editorItem = layoutList.GetItemById(properties.ListItemId);
                SPFieldLookupValueCollection propertyValues = (SPFieldLookupValueCollection)editorItem["User Search Properties List"];

                List<string> shorts = new List<string>();
                // The value is null when no lookups are chosen, and the field is then set to an
                // empty string.
                if (propertyValues != null)
                foreach (SPFieldLookupValue value in propertyValues)
                {
                    shorts.Add(value.LookupValue);
                }
                // Events are turned off so that Update does not raise ItemUpdated again and loop.
                this.EventFiringEnabled = false;
                properties.ListItem["UserSearchProperies"] = string.Join(",", shorts.ToArray());
                properties.ListItem.Update();
                this.EventFiringEnabled = true;
            }
        }


        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);
            UpdateProperties(properties);
        }


        public override void ItemAdding(SPItemEventProperties properties)
        {
            base.ItemAdding(properties);
            // CancelNoError stops the add without showing an error, so the item is not created and
            // ItemAdded does not follow.
            properties.Status = SPEventReceiverStatus.CancelNoError;
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            UpdateProperties(properties);
            base.ItemUpdated(properties);
        }
        
    }
}
