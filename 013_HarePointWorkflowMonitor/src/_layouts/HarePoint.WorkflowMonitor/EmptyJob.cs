/*
 * A SharePoint timer job scheduled every minute. When WebHelper.GetVsosStatusStarted returns false
 * and the saved settings report a license, it sets "exec", calls LogManager.AddNewInformation and
 * logs success. Its finally block sets IsDisabled from "disableAfterExec" and then clears both
 * flags, so they are reset whether the work ran, was skipped or failed.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace HarePoint.WorkflowMonitor
{
    public class EmptyJob : SPJobDefinition
    {
        public EmptyJob()
            : base()
        {
        }

        public EmptyJob(SPWebApplication webApp)
            : base(
                "HarePoint_WorkflowMonitor_Empty",
                webApp,
                null,
                SPJobLockType.Job)
        {
            // Interval 1 across seconds 0 to 59 makes the job eligible to run each minute.
            SPMinuteSchedule schedule = new SPMinuteSchedule()
            {
                BeginSecond = 0,
                EndSecond = 59,
                Interval = 1
            };
            this.Schedule = schedule;
        }


        public override string DisplayName
        {
            get { return "HarePoint_WorkflowMonitor_Empty"; }
        }

        public override string Description
        {
            get { return "HarePoint Empty"; }
        }

        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                if (!WebHelper.GetVsosStatusStarted())
                {
                    PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
                    if (prop.Licensing.Licensed)
                    {
                        this.Properties["exec"] = true;

                        LogManager.AddNewInformation();

                        LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMJobSucceded, DisplayName));
                    }
                    else
                    {
                        LoggingService.LogMessage("Info", String.Format(HPWFMMain.JobNotLicensing, DisplayName));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the innermost exception's message and stack trace are logged.
                while (ex.InnerException != null)
                    ex = ex.InnerException;

                LoggingService.LogError("Error", ex.Message, ex.StackTrace);

                LoggingService.LogMessage("Error", String.Format(HPWFMMain.LMJobError, DisplayName));
            }
            finally
            {
                // The cast requires "disableAfterExec" to hold a bool; a missing or non-bool value
                // makes this line throw from the finally block.
                this.IsDisabled = (bool)this.Properties["disableAfterExec"];
                this.Properties["disableAfterExec"] = false;
                this.Properties["exec"] = false;
            }
        }
    }
}
