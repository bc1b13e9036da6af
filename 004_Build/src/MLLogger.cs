/*
 * Routes trace, event and exception logging to a diagnostics service object fetched from the local
 * SharePoint farm. Every public entry point ends in WriteTrace or WriteEvent, which both reach the
 * service through the DiagnosticsService property. That property fetches the service once under
 * elevated privileges and keeps it in a static field shared by all callers. The exception
 * overloads log only when the exception is not null, turning it into trace text at High severity
 * unless the caller gives a severity.
 */
using System;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using HarePoint.SharePoint.HelpDesk.Diagnostics;

namespace ValtaLia
{
    internal static class MLULS
    {
        /// <summary>
        /// Fixed tag sent with every trace that WriteTrace writes.
        /// </summary>
        private static uint logtag = 1751214180;
        private static MLHHDDiagnosticsService diagnosticsService = null;

        /// <summary>
        /// Fills the shared field on first read; if the farm lookup leaves it null, every later
        /// read repeats the lookup.
        /// </summary>
        public static MLHHDDiagnosticsService DiagnosticsService
        {
            get
            {
                if (diagnosticsService == null)
                    Initialize();
                return diagnosticsService;
            }
        }

        private static void Initialize()
        {
            // Runs the farm lookup under the elevated account rather than the current user's.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                diagnosticsService = SPFarm.Local.GetChild<MLHHDDiagnosticsService>();
            });
        }

        /// <summary>
        /// Shortcut overloads that log under the General category.
        /// </summary>
        public static void SendException(Exception e)
        {
            MLULS.SendExceptionTag(MLULSCat.General, e);
        }
        public static void SendException(Exception e, string format, params object[] data)
        {
            MLULS.SendExceptionTag(MLULSCat.General, e, format, data);
        }

        public static void SendTrace(TraceSeverity level, string output)
        {
            MLULS.SendTraceTag(MLULSCat.General, level, output);
        }

        public static void SendTrace(TraceSeverity level, string output, params object[] data)
        {
            SendTraceTag(MLULSCat.General, level, output, data);
        }

        public static void WriteEvent(ushort id, SPDiagnosticsCategory category, EventSeverity severity, string output, params object[] data)
        {
            DiagnosticsService.WriteEvent(id, category, severity, output, data);

        }

        public static void WriteTrace(SPDiagnosticsCategory category,
                                    TraceSeverity severity,
                                    string output,
                                    params object[] data)
        {
            DiagnosticsService.WriteTrace(logtag, category, severity, output, data);
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("HHDSEV: {0}; ", severity.ToString());
            if (data != null)
                sb.AppendFormat(output, data);
            else
                sb.Append(output);
        }

        public static void SendTraceTag(SPDiagnosticsCategory category, TraceSeverity severity)
        {
            SendTraceTag(category, severity, "");
        }
        public static void SendTraceTag(SPDiagnosticsCategory category, TraceSeverity severity, string output)
        {
            // Passes a null argument array, so WriteTrace receives data as null and takes its
            // plain Append branch instead of formatting.
            SendTraceTag(category, severity, output, null);
        }
        // Trace message with data
        public static void SendTraceTag(SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            WriteTrace(category, severity, output, data);
        }

        //Exceptions + additional message (always high severity)
        public static void SendExceptionTag(SPDiagnosticsCategory category, Exception ex)
        {
            // A null exception is dropped and nothing is traced.
            if (ex != null)
                SendTraceTag(category, TraceSeverity.High, ex.ToString());
        }
        
        public static void SendExceptionTag(SPDiagnosticsCategory category, TraceSeverity severity, Exception ex)
        {
            if (ex != null)
                SendTraceTag(category, severity, ex.ToString());
        }
        
        public static void SendExceptionTag(SPDiagnosticsCategory category, Exception ex, string output, params object[] data)
        {
            if (ex != null)
            {
                StringBuilder sb = new StringBuilder();            
                // The formatted message and the exception text are joined with no separator, so
                // output "Item {0} failed. " with data {7} gives "Item 7 failed. Exception: "
                // followed by the exception's ToString.
                sb.AppendFormat(output, data);
                sb.AppendFormat("Exception: {0}", ex.ToString());

                SendTraceTag(category, TraceSeverity.High, sb.ToString());
            }
        }

        /// <summary>
        /// Works the same as the overload above, but uses the severity the caller chooses instead
        /// of High.
        /// </summary>
        public static void SendExceptionTag(SPDiagnosticsCategory category, TraceSeverity severity, Exception ex, string output, params object[] data)
        {
            if (ex != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat(output, data);
                sb.AppendFormat("Exception: {0}", ex.ToString());

                SendTraceTag(category, severity, sb.ToString());
            }
        }
    }

}
