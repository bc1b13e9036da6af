// Stand-in for SharePoint's SPException. Not the real product.
using System;

namespace Microsoft.SharePoint
{
    [Serializable]
    public class SPException : Exception
    {
        public SPException(string message)
            : base(message)
        {
        }
    }
}
