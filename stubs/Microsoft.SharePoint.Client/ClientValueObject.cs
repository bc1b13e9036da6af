// Stand-in for SharePoint's client object model (CSOM): the base of client value objects. Not the real product.
namespace Microsoft.SharePoint.Client
{
    /// <summary>A value passed by value between client and server (lookup values, creation information, ...).</summary>
    public abstract class ClientValueObject
    {
    }
}
