/*
 * Defines licensing enums: a three-value overall license status, and a [Flags] set of license
 * kinds that can be combined bitwise.
 */
using System;

namespace HarePoint.WorkflowMonitor.LicensingWFM
{
    public enum LicenseSummary
    {
        Trial = 0,
        Licensed = 1,
        Violation = 2
    }

    [Flags]
    public enum LicenseType
    {
        None = 0x0001,
        Trial = 0x0002,
        Limited = 0x0004,
        People = 0x0008,
        Server = 0x0010,
        Multiple = 0x0020
    }

   
}
