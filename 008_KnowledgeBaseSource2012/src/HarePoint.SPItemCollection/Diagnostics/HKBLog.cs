using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace HarePoint.KnowledgeBase.Diagnostics
{
    static class HKBLog
    {
        public const uint TraceId = 0xd5dc3a;
        public const ushort EventId = 1465;
        static HKBDiagnosticsService diagnosticsService;

        #region Initializers

        static HKBDiagnosticsService DiagnosticsService
        {
            get
            {
                if (diagnosticsService == null)
                {
                    Initialize();
                }
                return (diagnosticsService);
            }
        }

        static void Initialize()
        {
            if (diagnosticsService != null)
                return;
            SPSecurity.RunWithElevatedPrivileges(delegate { diagnosticsService = SPFarm.Local.GetChild<HKBDiagnosticsService>(); });
        }

        #endregion

        #region Exception logging

        public static void WriteException(Exception e)
        {
            WriteException(e, string.Empty);
        }

        public static void WriteException(Exception e, string output)
        {
            output = string.Format("{0}. {1}", output, e);
            WriteTrace(TraceSeverity.Monitorable, output);
        }

        public static void WriteException(Exception e, string output, params object[] data)
        {
            output = string.Format(output, data);
            output = string.Format("{0}. {1}", output, e);
            WriteTrace(TraceSeverity.Monitorable, output);
        }
        #endregion

        #region Public Logging Methods
        public static void WriteTrace(TraceSeverity severity, string output)
        {
            WriteTraceImpl(HKBLogCategories.General, severity, output, null);
        }

        public static void WriteTrace(TraceSeverity severity, string output, params object[] data)
        {
            WriteTraceImpl(HKBLogCategories.General, severity, output, data);
        }

        public static void WriteVerbose(TraceSeverity severity, string output, params object[] data)
        {
            WriteTraceImpl(HKBLogCategories.Verbose, severity, output, data);
        }
        #endregion

        #region Private Logging Methods
        static void WriteTraceImpl(SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            DiagnosticsService.WriteTrace(TraceId, category, severity, output, data);
        }

        static void WriteEventImpl(SPDiagnosticsCategory category, EventSeverity severity, string output, params object[] data)
        {
            DiagnosticsService.WriteEvent(EventId, category, severity, output, data);
        }
        #endregion

        #region Category Constants

        internal static class HKBLogCategories
        {
            static SPDiagnosticsArea areaInstance;
            static SPDiagnosticsCategory general, verbose;

            public static SPDiagnosticsArea AreaInstance
            {
                get
                {
                    if (areaInstance == null)
                        Initialize();
                    return (areaInstance);
                }
            }

            public static SPDiagnosticsCategory General
            {
                get
                {
                    if (general == null)
                        Initialize();
                    return (general);
                }
            }

            public static SPDiagnosticsCategory Verbose
            {
                get
                {
                    if (verbose == null)
                        Initialize();
                    return (verbose);
                }
            }

            static void Initialize()
            {
                if (areaInstance != null)
                    return;
                SPSecurity.RunWithElevatedPrivileges(delegate
                                                     {
                                                         areaInstance = DiagnosticsService.Areas[HKBDiagnosticsService.AreaName];
                                                         general = areaInstance.Categories["General"];
                                                         verbose = areaInstance.Categories["Verbose"];
                                                     });
            }
        }
        #endregion
    }
}
