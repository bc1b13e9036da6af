using System;
using System.Globalization;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.UserCatalog
{
    /// <summary>The product's log: a line per message in HarePointUserCatalog.log of SharePoint's LOGS folder.</summary>
    public static class Logging
    {
        public static void LogMessage(string categoryName, string message)
        {
            Write(categoryName, message);
        }

        public static void LogError(string categoryName, string message, string trace)
        {
            Write(categoryName, string.IsNullOrEmpty(trace) ? message : message + "\t\t" + trace.Replace("\r\n", string.Empty));
        }

        private static void Write(string categoryName, string message)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                try
                {
                    string folder = SPUtility.GetGenericSetupPath("LOGS");
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "HarePointUserCatalog.log"), string.Format(CultureInfo.InvariantCulture, "{0:u}\t\t{1}\t\t{2}{3}",
                        DateTime.UtcNow, categoryName, message, Environment.NewLine));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            });
        }
    }
}
