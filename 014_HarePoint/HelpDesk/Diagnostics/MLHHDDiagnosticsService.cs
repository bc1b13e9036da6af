using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace HarePoint.SharePoint.HelpDesk.Diagnostics
{
    /// <summary>
    /// HelpDesk's ULS diagnostics service, registered in the farm.
    /// </summary>
    [Serializable]
    public class MLHHDDiagnosticsService : SPDiagnosticsServiceBase
    {
        public const string AreaName = "HarePoint HelpDesk";

        public MLHHDDiagnosticsService()
        {
        }

        public MLHHDDiagnosticsService(string name, SPFarm farm)
            : base(name, farm)
        {
        }

        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            yield return new SPDiagnosticsArea(AreaName, new[] { MLULSCat.General });
        }
    }

    /// <summary>
    /// HelpDesk's ULS categories.
    /// </summary>
    public static class MLULSCat
    {
        public static readonly SPDiagnosticsCategory General = new SPDiagnosticsCategory("General", TraceSeverity.High, EventSeverity.Error);
    }
}
