using Microsoft.SharePoint;

namespace HarePoint.CustomAlerts.AlertsHandler
{
    public partial class CustomAlertNotifyHandler
    {
        public class CustomAlertUpdateHandler : IAlertUpdateHandler
        {
            // This method is called immediately before an alert update.
            public bool PreUpdate(SPAlert a, SPWeb web, bool newAlert, string properties)
            {
                return newAlert;
            }
            // This method is called immediately after an alert update.
            public bool PostUpdate(SPAlert a, SPWeb web, bool newAlert, string properties)
            {
                return newAlert;
            }
        }
    }
}
