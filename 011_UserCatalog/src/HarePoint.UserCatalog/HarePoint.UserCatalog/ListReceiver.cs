using Microsoft.SharePoint;

namespace HarePoint.UserCatalog
{
    /// <summary>Keeps the catalog's configuration lists' columns as the product created them.</summary>
    class ListReceiver : SPListEventReceiver
    {
        private const string errorMessage = "The columns of this list are used by HarePoint User Catalog and cannot be added, changed or deleted.";

        private void CancelEvent(SPListEventProperties properties)
        {
            properties.Cancel = true;
            properties.ErrorMessage = errorMessage;
            properties.Status = SPEventReceiverStatus.CancelWithError;
        }

        public override void FieldAdding(SPListEventProperties properties)
        {
            base.FieldAdding(properties);
            CancelEvent(properties);
        }

        public override void FieldDeleting(SPListEventProperties properties)
        {
            base.FieldDeleting(properties);
            CancelEvent(properties);
        }

        public override void FieldUpdating(SPListEventProperties properties)
        {
            base.FieldUpdating(properties);
            CancelEvent(properties);
        }
    }
}
