/*
 * Defines a SharePoint timer job that once a week emails a chart to the configured notification
 * addresses. The web-application constructor registers the job under a fixed name with its
 * schedule. Execute loads the saved settings, opens the first site collection of the Central
 * Administration web application and sends the mail under elevated privileges, logging any failure
 * instead of throwing.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
namespace HarePoint.WorkflowMonitor
{
    class WeeklyNotification : SPJobDefinition
    {
        /// <summary>
        /// Parameterless constructor that the timer framework uses to rebuild the job when it runs.
        /// </summary>
        public WeeklyNotification()
            : base()
        { }
        public WeeklyNotification(SPWebApplication webApp)
            : base("HarePoint_WorkflowMonitor_Notification", webApp, null, SPJobLockType.Job)
        {
            // Runs each Monday, starting somewhere in the window from 03:00 to 05:00.
            SPWeeklySchedule schedul = new SPWeeklySchedule()
                {
                    BeginDayOfWeek = System.DayOfWeek.Monday,
                    EndDayOfWeek = System.DayOfWeek.Monday,
                    BeginHour = 3,
                    EndHour = 5
                };
            this.Schedule = schedul;
        }


        public override string DisplayName
        {
            get
            {
                return "Weekly notification job";
            }
        }

        public override string Description
        {
            get
            {
                return "Send email with chart";
            }
        }

        public override void Execute(System.Guid targetInstanceId)
        {
            PropertyCollectionConst AppSettings = new PropertyCollectionConst().GetSaveProperty();
            SPSecurity.CodeToRunElevated cr = null;
            using (SPSite siteCA = ((SPWebApplication)SPAdministrationWebApplication.Local).Sites[0])
            {
                try
                {
                    if (cr == null)
                        cr = new SPSecurity.CodeToRunElevated(() =>
                        {
                            // No mail is sent when the address list is empty.
                            if (AppSettings.NotificationMails.Count > 0)
                            {
                                EmailUtils.SendEmail(siteCA.RootWeb, AppSettings.NotificationMails,
                                                     new ChartImageGenerator("WeeklyChart.jpeg"));
                            }
                        });
                    SPSecurity.RunWithElevatedPrivileges(cr);
                }
                catch (System.Exception ex)
                {
                    LoggingService.LogError("Error", ex.Message, ex.StackTrace);
                }
            }
        }
    }
}
