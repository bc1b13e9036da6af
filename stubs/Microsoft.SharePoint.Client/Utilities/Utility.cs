// Stand-in for SharePoint's client object model (CSOM): the Microsoft.SharePoint.Client.Utilities namespace (only imported by the library). Not the real product.
namespace Microsoft.SharePoint.Client.Utilities
{
    /// <summary>SharePoint's client utility methods (none is called by the library).</summary>
    public static class Utility
    {
    }
}
