using System;

namespace HarePoint.SelfService
{
    /// <summary>
    /// The product's fixed values: its version and the identifiers of its features and fields.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The product's version, stored with the settings of each site collection: a feature activation that finds
        /// an older one upgrades the stored property and tab lists (formats up to 1.3.710.1170 are read).
        /// </summary>
        public static readonly Version Version = new Version(1, 4, 0, 0);

        /// <summary>The site collection feature of the product (the id of its receiver, FeatureEventReceiver).</summary>
        public static readonly Guid FeatureId = new Guid("c863b9b3-dfd8-4cbe-a23c-6c62801a5962");

        /// <summary>The feature whose custom action adds the self service item to the personal actions menu.</summary>
        public static readonly Guid MenuIconFeatureId = new Guid("8d44b62a-a7de-4eef-8591-e6ef5e560ad0");

        /// <summary>The tab list's multiple lookup field that holds the properties of a tab.</summary>
        public static readonly Guid LookupPropertiesFieldId = new Guid("e6d81673-1f60-43c6-a227-73c30cc7b950");
    }
}
