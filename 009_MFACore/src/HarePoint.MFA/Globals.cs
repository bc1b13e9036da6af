using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace HarePoint.MFA
{
    /// <summary>
    /// The product's version and its ULS log.
    /// </summary>
    public static class Globals
    {
        public static readonly Version Version = typeof(Globals).Assembly.GetName().Version;

        public static readonly LogULS LogULS = new LogULS("HarePoint MFA");
    }

    /// <summary>
    /// Writes the product's information and errors to SharePoint's ULS trace.
    /// </summary>
    public class LogULS : SPDiagnosticsServiceBase
    {
        private const string InformationCategory = "General";
        private const string ErrorCategory = "Error";
        private readonly string productTitle;

        public LogULS(string productTitle)
            : base(productTitle, SPFarm.Local)
        {
            this.productTitle = productTitle;
        }

        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            return new List<SPDiagnosticsArea>
            {
                new SPDiagnosticsArea(productTitle, new List<SPDiagnosticsCategory>
                {
                    new SPDiagnosticsCategory(InformationCategory, TraceSeverity.Monitorable, EventSeverity.Information),
                    new SPDiagnosticsCategory(ErrorCategory, TraceSeverity.High, EventSeverity.Error)
                })
            };
        }

        public void WriteInformation(string message)
        {
            WriteTrace(0, Areas[productTitle].Categories[InformationCategory], TraceSeverity.High, message);
        }

        public void WriteError(string message)
        {
            WriteTrace(0, Areas[productTitle].Categories[ErrorCategory], TraceSeverity.Unexpected, message);
        }
    }
}
