using System;
using Microsoft.SharePoint;

namespace HarePoint.UserCatalog
{
    public static class ListItemHelpers
    {
        /// <summary>The item's value of the field with that title, when the item and the field exist and hold a value.</summary>
        public static bool TryGetValue<T>(SPListItem item, string fieldTitle, out T value)
        {
            value = default(T);
            if (item == null || !item.Fields.ContainsField(fieldTitle) || item[fieldTitle] == null)
            {
                return false;
            }

            value = (T)Convert.ChangeType(item[fieldTitle], typeof(T));
            return true;
        }
    }
}
