// Stand-in for SharePoint's event receiver bases: whether item events fire on this thread. Not the real product.
using System;

namespace Microsoft.SharePoint
{
    public class SPEventReceiverBase
    {
        [ThreadStatic]
        private static bool eventFiringDisabled;

        protected bool EventFiringEnabled
        {
            get { return !eventFiringDisabled; }
            set { eventFiringDisabled = !value; }
        }
    }

    public class SPItemEventReceiver : SPEventReceiverBase
    {
    }
}
