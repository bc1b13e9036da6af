/*
 * A timer job for one web application that fires every minute. When WebHelper.GetVsosStatusStarted
 * returns false and the saved licensing says licensed, it calls LogManager.AddNewInformation, and
 * the exec property is true during that call. Every run, even a failing one, ends by copying
 * disableAfterExec into IsDisabled and clearing both flags.
 */
using System;
using Microsoft.SharePoint;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.Security.Permissions;

namespace HarePoint.WorkflowMonitor
{
    public class GraphListMinutlyJob : SPJobDefinition
    {

        /// <summary>
        /// Parameterless constructor that SharePoint uses when it loads the persisted job.
        /// </summary>
        public GraphListMinutlyJob()
            : base()
        {
        }

        public GraphListMinutlyJob(SPWebApplication webApp)
            : base("HarePoint_WorkflowMonitor_Graph_Minutely", webApp, null, SPJobLockType.Job)
        {
            // An interval of 1 with a window from second 0 to 59 lets the timer service start the
            // job at any second within each minute.
            SPMinuteSchedule schedule = new SPMinuteSchedule();

            schedule.BeginSecond = 0;
            schedule.EndSecond = 59;
            schedule.Interval = 1;

            this.Schedule = schedule;
        }
        public override string DisplayName
        {
            get
            {
                return HarePoint.WorkflowMonitor.HPWFMMain.DisplayNameJobMinuthly;
            }
        }

        public override string Description
        {
            get
            {
                return HarePoint.WorkflowMonitor.HPWFMMain.DescriptionJobMinithly;
            }
        }

        public override void Execute(System.Guid targetInstanceId) {
            try
            {
                if (!WebHelper.GetVsosStatusStarted())
                {
                    PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
                    if (prop.Licensing.Licensed == true)
                    {
                        this.Properties["exec"] = true;
                        LogManager.AddNewInformation();
                        LoggingService.LogMessage("Info", string.Format(HarePoint.WorkflowMonitor.HPWFMMain.LMJobSucceded, DisplayName));
                    }
                    else {
                        LoggingService.LogMessage("Info", string.Format(HarePoint.WorkflowMonitor.HPWFMMain.JobNotLicensing, DisplayName));
                    }                   
                }               
            }
            catch (Exception err)
            {
                // Only the innermost exception's message and stack trace are logged.
                while (err.InnerException != null) { err = err.InnerException; }
                LoggingService.LogError("Error", err.Message, err.StackTrace);
                LoggingService.LogMessage("Error", string.Format(HarePoint.WorkflowMonitor.HPWFMMain.LMJobError, DisplayName));
            }
            finally
            {
                // The cast needs disableAfterExec to hold a bool before the job runs. Resetting it
                // afterwards makes a disable request apply to a single run.
                base.IsDisabled = (bool)this.Properties["disableAfterExec"];
                this.Properties["disableAfterExec"] = false;
                this.Properties["exec"] = false;                
            }
        }
    }
}
