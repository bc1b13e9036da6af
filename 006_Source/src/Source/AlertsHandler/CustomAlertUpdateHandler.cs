/*
 * Implements SharePoint's alert update hook with both callbacks returning the incoming new-alert
 * flag unchanged, without reading the alert, web or properties arguments.
 */
using Microsoft.SharePoint;

namespace HarePoint.CustomAlerts.AlertsHandler
{
    public class CustomAlertUpdateHandler : IAlertUpdateHandler
    {
        #region IAlertUpdateHandler Members

        public bool PostUpdate(SPAlert a, SPWeb web, bool newAlert, string properties)
        {
            return newAlert;
        }

        public bool PreUpdate(SPAlert a, SPWeb web, bool newAlert, string properties)
        {
            return newAlert;
        }

        #endregion
    }
}
