using Microsoft.SharePoint;

namespace HarePoint.SelfService
{
    class ListReceiver : SPListEventReceiver
    {
        private readonly string errorMessage;

        public ListReceiver()
        {
            errorMessage = Globals.GetLocalizedString("DeleteOrModifyListErrorMessage");
        }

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
