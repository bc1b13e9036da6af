/*
 * Appends tab-separated lines to per-day text files under Globals.pathLogDirectory: LogMessage
 * writes to a CustomAlertsLog file and LogError to a CustomAlertsUI file, each path built by its
 * own helper. Both writers run under SharePoint's elevated privileges and open the file in append
 * mode on every call. IO and access errors are dropped, so these file and permission failures do
 * not reach the caller. The helpers create the directory if needed and, the first time a day's
 * file is used, write a two-line header before returning the path.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;

using Microsoft.SharePoint;

namespace HarePoint.CustomAlerts.Lib
{
    /// <summary>
    /// Represents the logging utility for this product.
    /// </summary>
    public static class Logging
    {
        public const string INFO = "Info";
        public const string ERROR = "Error";

        /// <summary>
        /// Logs the message to the product log file.
        /// </summary>
        /// <param name="categoryName">Name of the category.</param>
        /// <param name="message">The message.</param>
        public static void LogMessage(string categoryName, string message)
        {
            // GetLog runs inside the elevated block, so creating the directory and the header also
            // uses elevated rights.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                try
                {
                    // The file is named by the local date, while each line's timestamp is the UTC
                    // time of day in 12-hour form with no date, so near midnight the two can fall
                    // on different days.
                    string log = GetLog();
                    using (StreamWriter sw = new StreamWriter(log, true))
                    {
                        StringBuilder sb = new StringBuilder();

                        // the timestamp
                        sb.Append(DateTime.UtcNow.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture));
                        sb.Append("\t\t");

                        // type
                        sb.Append(categoryName);
                        sb.Append("\t\t");

                        // the process name
                        sb.Append(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
                        sb.Append("\t\t");

                        // the pid
                        sb.Append(System.Diagnostics.Process.GetCurrentProcess().Id);
                        // The process name and id let lines from several processes writing the
                        // same file be told apart.
                        sb.Append("\t\t");

                        // the message
                        sb.Append(message);

                        // write the message
                        sw.WriteLine(sb);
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

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="categoryName">Name of the category.</param>
        /// <param name="message">The message.</param>
        /// <param name="trace">The trace.</param>
        public static void LogError(string categoryName, string message, string trace)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                try
                {
                    // The line layout is the same as in LogMessage plus a trace column, and it is
                    // written to the UI file returned by GetLogUI.
                    string log = GetLogUI();
                    using (StreamWriter sw = new StreamWriter(log, true))
                    {
                        StringBuilder sb = new StringBuilder();

                        // the timestamp
                        sb.Append(DateTime.UtcNow.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture));
                        sb.Append("\t\t");

                        // type
                        sb.Append(categoryName);
                        sb.Append("\t\t");

                        // the process name
                        sb.Append(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
                        sb.Append("\t\t");

                        // the pid
                        sb.Append(System.Diagnostics.Process.GetCurrentProcess().Id);
                        sb.Append("\t\t");

                        // the message
                        sb.Append(message);
                        // The Replace that follows acts on the whole builder, not just the trace,
                        // so CRLF pairs in the message are removed too and each error stays on one
                        // line; a lone newline character is kept.
                        sb.Append("\t\t");

                        // the stack trace
                        sb.Append(trace).Replace("\r\n", string.Empty);

                        // write the message
                        sw.WriteLine(sb);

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

        /// <summary>
        /// Returns the path to the log file.
        /// </summary>
        /// <returns>The log file path.</returns>
        private static string GetLog()
        {
            // The date part is built as day.month.year with the day unpadded and the month padded
            // to two digits, so day 5 of month 3 gives "5.03." followed by the year.
            DateTime d = DateTime.Now;
            string filePath = "";

            filePath += d.Day;
            filePath += '.';
            // The month is at most 12, so only months 1 to 9 get the leading zero.
            if (d.Month.ToString(CultureInfo.InvariantCulture).Length < 2)
            {
                filePath += '0';
            }
            filePath += d.Month;
            filePath += '.';
            filePath += d.Year;

            string logName = Globals.pathLogDirectory + "\\CustomAlertsLog" + '-' + filePath + ".txt";
            // A directory that cannot be created throws here, and the callers' catch blocks absorb
            // it when it is an IO or access error.
            if (!Directory.Exists(Globals.pathLogDirectory))
                Directory.CreateDirectory(Globals.pathLogDirectory);
            // The header is written only when the file does not exist yet, so it appears once at
            // the top of each day's file. Its column row names a Trace column that LogMessage
            // lines leave out.
            if (!File.Exists(logName))
                using (StreamWriter streamWriter = new StreamWriter(logName, true))
                {
                    streamWriter.WriteLine("HarePoint Custom Alerts1.3.3918.1055");
                    streamWriter.WriteLine("TimeStamp\t\tType\t\tProcessName\t\tPID\t\tMessage\t\tTrace");
                }

            // return the log name
            return logName;
        }
        /// <summary>
        /// This is identical to GetLog except for the CustomAlertsUI file name prefix, so the two
        /// writers never share a file.
        /// </summary>
        private static string GetLogUI()
        {
            DateTime d = DateTime.Now;
            string filePath = "";

            filePath += d.Day;
            filePath += '.';
            if (d.Month.ToString(CultureInfo.InvariantCulture).Length < 2)
            {
                filePath += '0';
            }
            filePath += d.Month;
            filePath += '.';
            filePath += d.Year;

            string logName = Globals.pathLogDirectory + "\\CustomAlertsUI" + '-' + filePath + ".txt";
            if (!Directory.Exists(Globals.pathLogDirectory))
                Directory.CreateDirectory(Globals.pathLogDirectory);
            if (!File.Exists(logName))
                using (StreamWriter streamWriter = new StreamWriter(logName, true))
                {
                    streamWriter.WriteLine("HarePoint Custom Alerts1.3.3918.1055");
                    streamWriter.WriteLine("TimeStamp\t\tType\t\tProcessName\t\tPID\t\tMessage\t\tTrace");
                }

            // return the log name
            return logName;
        }
    }
}
