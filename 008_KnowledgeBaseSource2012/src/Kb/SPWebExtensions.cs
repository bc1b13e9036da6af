using System;
using Microsoft.SharePoint;

namespace HarePoint.KnowledgeBase.Extensions
{
    public static class SPWebExtensions
    {
        /// <summary>
        /// Returns the list of the web at the web-relative URL (such as "Lists/HKBArticle"), or null if there is none.
        /// </summary>
        public static SPList TryGetList(this SPWeb web, string webRelativeUrl)
        {
            try
            {
                return web.GetList(web.ServerRelativeUrl.TrimEnd('/') + "/" + webRelativeUrl);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
