using System.Runtime.InteropServices;

namespace HarePoint.UserCatalog
{
    /// <summary>ADSI's large integer (ActiveDs), the value of an interval attribute such as accountExpires.</summary>
    [ComImport, Guid("9068270B-0939-11D1-8BE1-00C04FD8D503"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IADsLargeInteger
    {
        int HighPart { get; set; }
        int LowPart { get; set; }
    }
}
