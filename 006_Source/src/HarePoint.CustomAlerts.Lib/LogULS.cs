/*
 * Sends messages to SharePoint's unified trace log under one diagnostics area named by the product
 * title. Information and errors go to two separate categories of that area, each with its own
 * severity.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;



namespace HarePoint.CustomAlerts.Lib
{
    public class LogULS : SPDiagnosticsServiceBase
    {
        string _productTitle = "";
        string _categoryName = "Notification Handler";
        /// <summary>
        /// This differs from _categoryName only by the trailing space, which keeps the two category
        /// names distinct within the area.
        /// </summary>
        string _categoryName2 = "Notification Handler ";
      
        public LogULS(string ProductTitle)
            : base(ProductTitle, SPFarm.Local)
        {
            _productTitle = ProductTitle;
        }

        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            var areas = new List<SPDiagnosticsArea>
            {
                new SPDiagnosticsArea(_productTitle, new List<SPDiagnosticsCategory> 
                {
                    new SPDiagnosticsCategory(_categoryName, TraceSeverity.Monitorable, EventSeverity.Information),
                    new SPDiagnosticsCategory(_categoryName2, TraceSeverity.High, EventSeverity.Error)
                })
            };
            return areas;
        }

        public void WriteInformation(string MessageToWrite)
        {
        // Categories are looked up by name, so these strings must match the ones registered in
        // ProvideAreas. The trace id passed is always 0.
        base.WriteTrace(0, this.Areas[_productTitle].Categories[_categoryName], TraceSeverity.High, MessageToWrite);
        }

        public void WriteError(string MessageToWrite)
        {
        // Errors go to the second category at Unexpected severity, while information goes to the
        // first at High.
        base.WriteTrace(0, this.Areas[_productTitle].Categories[_categoryName2], TraceSeverity.Unexpected, MessageToWrite);
        }
    }
}
