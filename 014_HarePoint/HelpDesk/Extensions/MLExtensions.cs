using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace HarePoint.SharePoint.HelpDesk.Extensions
{
    public static class MLExtensions
    {
        /// <summary>
        /// The XML without its namespace declarations.
        /// </summary>
        public static string StripXmlNamespace(this string xml)
        {
            return Regex.Replace(xml, "(xmlns:?[^=]*=[\"][^\"]*[\"])", string.Empty);
        }

        /// <summary>
        /// The list at the URL relative to the web (such as Lists/HHDRequests), else the list of that title, else null.
        /// </summary>
        public static SPList TryGetList(this SPWeb web, string urlOrTitle)
        {
            try
            {
                return web.GetList(web.ServerRelativeUrl.TrimEnd('/') + "/" + urlOrTitle.TrimStart('/'));
            }
            catch (System.IO.FileNotFoundException)
            {
                return web.Lists.TryGetList(urlOrTitle);
            }
        }

        /// <summary>
        /// The item whose StaticId field holds the value, or null.
        /// </summary>
        public static SPListItem GetItemByStaticId(this SPList list, string staticId)
        {
            SPQuery query = new SPQuery { Query = string.Format("<Where><Eq><FieldRef Name=\"StaticId\"/><Value Type=\"Text\">{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(staticId)), RowLimit = 1 };
            return list.GetItems(query).Cast<SPListItem>().FirstOrDefault();
        }

        /// <summary>
        /// Turns a lookup field's default value, given as a title of the list looked up, into its lookup value.
        /// </summary>
        public static void UpdateCamlDefaultValue(this SPFieldLookup field, SPWeb web)
        {
            if (string.IsNullOrEmpty(field.DefaultValue) || field.DefaultValue.Contains(";#"))
            {
                return;
            }

            SPList list = web.Lists[new Guid(field.LookupList)];
            SPQuery query = new SPQuery { Query = string.Format("<Where><Eq><FieldRef Name=\"Title\"/><Value Type=\"Text\">{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(field.DefaultValue)), RowLimit = 1 };
            SPListItem item = list.GetItems(query).Cast<SPListItem>().FirstOrDefault();
            field.DefaultValue = item == null ? null : new SPFieldLookupValue(item.ID, item.Title).ToString();
        }
    }
}
