using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.KnowledgeBase.DevExpressUtils.Templates
{
    /// <summary>
    /// Shows the value of a user field in grid rows.
    /// </summary>
    public static class SPFieldUserGridItemTemplate
    {
        /// <summary>
        /// The HTML of a user field's value ("id;#name"): the user's name, linked to the user's page of the current web.
        /// </summary>
        public static string GetSPUserInfoHtml(string userFieldValue)
        {
            SPFieldLookupValue user = new SPFieldLookupValue(userFieldValue);
            string name = SPHttpUtility.HtmlEncode(user.LookupValue);
            if (SPContext.Current == null)
            {
                return name;
            }

            return string.Format("<a href=\"{0}/_layouts{1}/userdisp.aspx?ID={2}\">{3}</a>", SPContext.Current.Web.Url.TrimEnd('/'), Globals.NewHivePrefix, user.LookupId, name);
        }
    }
}
