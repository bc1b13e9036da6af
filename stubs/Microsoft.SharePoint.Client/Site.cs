// Stand-in for SharePoint's client object model (CSOM): a site collection. Not the real product.
using System;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A site collection, resolved to the server stand-in's SPSite.</summary>
    public class Site : ClientObject
    {
        internal Site(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return Read<SPSite>().ID; }
        }

        public string Url
        {
            get { return Read<SPSite>().Url; }
        }

        public string ServerRelativeUrl
        {
            get { return Read<SPSite>().ServerRelativeUrl; }
        }

        public Web RootWeb
        {
            get { return GetChild("RootWeb", () => new Web(Context, () => Read<SPSite>().RootWeb)); }
        }

        public FeatureCollection Features
        {
            get { return GetChild("Features", () => new FeatureCollection(Context, () => Read<SPSite>().Features)); }
        }

        /// <summary>The web of the site collection with the id; a missing web is an error when loaded.</summary>
        public Web OpenWebById(Guid gWebId)
        {
            return new Web(Context, () => Server<SPSite>().OpenWeb(gWebId));
        }
    }
}
