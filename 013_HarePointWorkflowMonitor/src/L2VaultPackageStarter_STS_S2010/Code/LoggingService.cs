/*
 * Appends tab-separated entries to a daily text file under Globals.pathLogDirectory, running each
 * write with elevated SharePoint privileges. GetLog names the file from today's local date and, on
 * its first use that day, creates the folder and a header. IOException and
 * UnauthorizedAccessException are swallowed, so a failed write is lost rather than thrown to the
 * caller.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.SharePoint;
using System.Diagnostics;
using System.Globalization;

namespace HarePoint.WorkflowMonitor
{
    public static class LoggingService
    {
        public const string INFO = "Info";
        public const string ERROR = "Error";
        public static void LogMessage(string categoryName, string message)
        {
            // Elevation runs the write under the application pool identity instead of the current
            // user's.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    string path = GetLog();
                    using (StreamWriter w = new StreamWriter(path, true))
                    {
                        StringBuilder mess = new StringBuilder();
                        // The time is UTC in 12-hour form with no date, while the file name uses
                        // the local date.
                        mess.Append(DateTime.UtcNow.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture)).Append("\t\t");
                        mess.Append(categoryName).Append("\t\t");
                        mess.Append(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Append("\t\t");
                        mess.Append(System.Diagnostics.Process.GetCurrentProcess().Id).Append("\t\t");
                        mess.Append(message);
                        w.WriteLine(mess);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            });
        }

        public static void LogError(string categoryName, string message, string trace)
        { 
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                string path = GetLog();
                using (StreamWriter w = new StreamWriter(path, true))
                {
                    StringBuilder mess = new StringBuilder();
                    mess.Append(DateTime.UtcNow.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture)).Append("\t\t");
                    mess.Append(categoryName).Append("\t\t");
                    mess.Append(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Append("\t\t");
                    mess.Append(System.Diagnostics.Process.GetCurrentProcess().Id).Append("\t\t");
                    mess.Append(message).Append("\t\t");
                    // Replace acts on the whole builder, so CRLF pairs are stripped from the
                    // message and trace alike and each entry stays on one line.
                    mess.Append(trace).Replace("\r\n", string.Empty);
                    w.WriteLine(mess);
                }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            });
        }


        private static string GetLog()
        {
            DateTime dt = DateTime.Now;
            string date = "";
            // Day is not padded but month is: day 5 of month 3 gives "5.03." followed by the year.
            date += dt.Day;
            date += '.';
            if (dt.Month.ToString().Length < 2)
            {
                date += '0';
            }
            date += dt.Month;
            date += '.';
            date += dt.Year;
            string nameFile = Globals.pathLogDirectory + "/" + "WorkflowMonitorLog" + '-' + date + ".txt";
            if (!Directory.Exists(Globals.pathLogDirectory))
                Directory.CreateDirectory(Globals.pathLogDirectory);
            if (!File.Exists(nameFile))
            {
                // The header holds the product name with a fixed build string, then column titles;
                // LogMessage fills only the first five columns.
                using (StreamWriter w = new StreamWriter(nameFile, true))
                {
                    w.WriteLine(Globals.productName + "1.3.3225.1066");
                    w.WriteLine("TimeStamp\t\tType\t\tProcessName\t\tPID\t\tMessage\t\tTrace");
                }
            }
            return nameFile;
        }

    }
}
