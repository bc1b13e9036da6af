/*
 * Implements a stsadm command that schedules the module-reordering timer job against the farm's
 * content web service.
 */
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.StsAdmin;
using System;
using System.Collections.Specialized;

namespace HarePoint.DevExpressSupport
{
    public class MLFixWebConfigModules : ISPStsadmCommand
    {
        public string GetHelpMessage(string command)
        {
            // No help text is supplied for the command.
            return @"";
        }

        /// <summary>
        /// Returns 0 with a success message, or -1 with an error message if scheduling throws. The
        /// exception is written to the console, with its full text and stack trace only when a
        /// debug key is passed.
        /// </summary>
        public int Run(string command, StringDictionary keyValues, out string output)
        {
            output = "Operation completed successfully";
            int returnValue = 0;
            bool lastError = false;
            try
            {
                MLDevExpressFix.RunModulesFixJob(SPWebService.ContentService);
            }
            catch (Exception e)
            {
                if (keyValues.ContainsKey("debug"))
                    Console.WriteLine(e.ToString());
                else
                    Console.WriteLine(e.Message);
                lastError = true;
            }
            if (lastError)
            {
                returnValue = -1;
                output = "Operation completed with errors";
                return returnValue;
            }
            return returnValue;
        }
    }
}
