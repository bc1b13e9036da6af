using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;

namespace HarePoint.KnowledgeBase.Diagnostics
{
    [Guid("3DC9D94D-0892-4D5C-A476-9ED27BAAB9DE")]
    public class HKBDiagnosticsService : SPDiagnosticsServiceBase
    {
        public HKBDiagnosticsService()
        {
        }

        public HKBDiagnosticsService(SPFarm parent)
            : base(string.Empty, parent)
        {
        }

        public const string ServiceName = "HarePointKnowledgeBaseDiagnosticsService";
        public const string AreaName = "HarePoint Knowledge Base";

        protected override bool HasAdditionalUpdateAccess()
        {
            return true;
        }

        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            var areas = new List<SPDiagnosticsArea>();
            var area = new SPDiagnosticsArea(AreaName,
                                             new List<SPDiagnosticsCategory>
                                             {
                                                 new SPDiagnosticsCategory("General", TraceSeverity.Medium, EventSeverity.Information),
                                                 new SPDiagnosticsCategory("Verbose", TraceSeverity.Verbose, EventSeverity.Verbose)
                                             }
                );
            areas.Add(area);
            return areas;
        }

        public static class HKBDiagnosticsServiceCategories
        {
            public const string General = "General";
            public const string Verbose = "Verbose";
        }

        public static void Deploy()
        {
            var diag = SPFarm.Local.GetChild<HKBDiagnosticsService>();
            if (diag == null)
            {
                diag = new HKBDiagnosticsService(SPFarm.Local);
                diag.Update();
            }
        }

        public static void Retract()
        {
            var diag = SPFarm.Local.GetChild<HKBDiagnosticsService>();
            if (diag != null)
            {
                diag.Delete();
            }
        }
    }
}
