/*
 * An stsadm command that only schedules MLDXModuleLiftJob on the farm's content web service.
 * Success means the job was queued, not that web.config was already changed.
 */
using System;
using System.Collections.Specialized;
using Microsoft.SharePoint.StsAdmin;
using Microsoft.SharePoint.Administration;

namespace HarePoint.DevExpressSupport
{
    /// <summary>
    /// Stsadm extended command fixing web.config
    /// </summary>
    public class MLFixWebConfigModules : ISPStsadmCommand
    {
        public string GetHelpMessage(string command)
        {
            return "";
        }

        public int Run(string command, StringDictionary keyValues, out string output)
        {
            output = "Operation completed successfully";
            int returnCode = 0;
            bool haveErrors = false;
            try
            {
                // No work items, scheduled timer job should fix web.config for current farm server
                SPWebService service = SPWebService.ContentService;
                MLDevExpressFix.RunModulesFixJob(service);
            }
            catch (Exception ex)
            {
                // The debug key switches the console output from the message alone to the full
                // exception with its stack trace.
                if (keyValues.ContainsKey("debug"))
                    Console.WriteLine(ex.ToString());
                else
                    Console.WriteLine(ex.Message);
                haveErrors = true;
            }
            if (haveErrors)
            {
                // Failure is reported through a -1 return code and the output text, not by
                // throwing.
                returnCode = -1;
                output = "Operation completed with errors";
                return returnCode;
            }
            return returnCode;
        }
    }
}
