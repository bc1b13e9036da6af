using System;

namespace HarePoint.Licensing
{
    public enum LicenseType
    {
        /// <summary>
        /// License type could not be determined due to some kind of an error.
        /// </summary>
        None = 0x1,

        /// <summary>
        /// Trial version of a product.
        /// </summary>
        Trial = 0x2,

        /// <summary>
        /// Version with restrictions on number of users, site collections, etc.
        /// </summary>
        Limited = 0x4,

        /// <summary>
        /// Version with restricted number of users.
        /// </summary>
        People = 0x8,

        /// <summary>
        /// Version suitable for a single server farm.
        /// </summary>
        Server = 0x10,

        /// <summary>
        /// Multiple number of licenses - Allows some other flag to exist.
        /// </summary>
        Multiple = 0x20,

        /// <summary>
        /// Licence of another product (HarePoint forms).
        /// </summary>
        Forms = 0x40,

        /// <summary>
        /// Trial key valid for all products.
        /// </summary>
        TrialForAllProducts = 0x80,
    }

    public enum LicenseSummary
    {
        Trial = 0,
        Licensed,
        Violation // trial has reached its limit, or if you try to use unlicensed features, better use this when license is broken
    }
}
