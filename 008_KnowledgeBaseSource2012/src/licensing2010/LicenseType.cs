using System;

namespace HarePoint.Licensing
{
    [Flags]
    public enum LicenseType
    {
        None = 1,
        Trial = 2,
        Limited = 4,
        People = 8,
        Full = 16,
        Multiple = 32,
    }
}
