// Stand-in for SharePoint's client object model (CSOM): activated features. Not the real product.
using System;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A feature activated on a web or site.</summary>
    public class Feature : ClientObject
    {
        internal Feature(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid DefinitionId
        {
            get { return Read<SPFeature>().DefinitionId; }
        }
    }

    /// <summary>The features activated on a web or site.</summary>
    public class FeatureCollection : ClientObjectCollection<Feature>
    {
        internal FeatureCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        protected internal override Feature CreateItem(object serverItem)
        {
            return new Feature(Context, () => serverItem);
        }
    }
}
