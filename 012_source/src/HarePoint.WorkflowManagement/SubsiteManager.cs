using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using NLog;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using HarePoint.WorkflowMigrator.Common;

namespace HarePoint.WorkflowManagement
{
    public class Subsite
    {
        public Subsite(Microsoft.SharePoint.Client.Web web, ClientContextEx context)
        {
            DisplayName = web.Title;
            // The absolute URL is built from the context and the server-relative path.
            Url = Helpers.GetAbsoluteUrl(context, web.ServerRelativeUrl);
            ServerRelativeUrl = web.ServerRelativeUrl;
            TimeLastModified = web.LastItemModifiedDate;
        }

        public string DisplayName { get; private set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public DateTime TimeLastModified { get; private set; }
    }

    public static class SubsiteManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static IEnumerable<Subsite> GetSubsites(ClientContextEx context, Microsoft.SharePoint.Client.Web web)
        {
            try
            {
                // Must run before the loop, since the collection's items are only filled in by
                // this request.
                context.Execute(() => context.Load(web.Webs));
                var subsites = new List<Subsite>();
                foreach (var subWeb in web.Webs)
                {
                    subsites.Add(new Subsite(subWeb, context));
                }
                // The list is built eagerly, so a request failure is raised inside the try and not
                // later during enumeration.
                return subsites;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not get subsites collection of the " + web.Title);
                throw;
            }
        }
    }
}
