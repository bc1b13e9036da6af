/*
 * Compares a fixed catalogue of timer job type names against the job definitions registered on a
 * SharePoint web application, and returns the descriptions of catalogue entries that have no
 * registered match.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace LorvoDor
{
    internal static class MLJobsInfo
    {
        /// <summary>
        /// Builds a new dictionary on each call, keyed by full type name with a display description
        /// as the value; Add throws on a repeated key.
        /// </summary>
        public static Dictionary<string, string> GetAllMLJobs()
        {
            Dictionary<string, string> allMLJobs = new Dictionary<string, string>();
            allMLJobs.Add("HarePoint.SharePoint.HelpDesk.Mail.ExternalEMail.MLExternalMailReceiverJob", "Receiving incoming messages from the external mail servers");
            allMLJobs.Add("HarePoint.SharePoint.HelpDesk.Mail.MLMailSenderJob", "HarePoint HelpDesk E-mail Sender");
            allMLJobs.Add("HarePoint.SharePoint.HelpDesk.WebControls.Reports.Export.MLExportScheduler", "Report exporting by schedule");
            allMLJobs.Add("HarePoint.SharePoint.HelpDesk.Archiving.MLCheckStartArchiveJobDefinition", "Archiving");
            allMLJobs.Add("HarePoint.SharePoint.HelpDesk.WebControls.Requests.Export.MLRequestExportScheduler", "Request exporting by schedule");

            return allMLJobs;
        }

        public static List<SPJobDefinition> GetExistedMLJobs(SPWebApplication webApp)
        {
            List<SPJobDefinition> MLJobs = new List<SPJobDefinition>();
            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                // This is a substring match on the namespace, so any job type under it is kept,
                // including jobs not in the catalogue.
                if (job.TypeName.Contains("HarePoint.SharePoint.HelpDesk"))
                    MLJobs.Add(job);
            }

            return MLJobs;
        }

        /// <summary>
        /// Matching here is exact on TypeName, unlike the substring filter above. The result holds
        /// descriptions, not type names; for example, an unregistered archiving job yields
        /// "Archiving".
        /// </summary>
        public static List<string> GetNotDeployedMLJobs(SPWebApplication webApp)
        {
            Dictionary<string, string> allMLJobsFlat = GetAllMLJobs();
            List<SPJobDefinition> existedMLJobsFlat = GetExistedMLJobs(webApp);
            List<string> NotDeployedJobs = new List<string>();

            foreach (var jobKey in allMLJobsFlat.Keys)
            {
                bool flag = false;
                foreach (SPJobDefinition existedJob in existedMLJobsFlat)
                {
                    if (jobKey == existedJob.TypeName)
                        flag = true;
                }
                if (!flag)
                    NotDeployedJobs.Add(allMLJobsFlat[jobKey]);
            }

            return NotDeployedJobs;
        }
    }

}
