// Stand-in for SharePoint's client object model (CSOM): the result of a server method, set by ExecuteQuery. Not the real product.
namespace Microsoft.SharePoint.Client
{
    /// <summary>A value returned by a server method; Value is set when ExecuteQuery runs the call.</summary>
    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }
}
