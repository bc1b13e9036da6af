using DevExpress.XtraCharts;

namespace HarePoint.WorkflowMonitor.Admin.HarePoint
{
    public partial class WFMChart
    {
        /// <summary>
        /// Creates the chart's line series, one per workflow outcome
        /// </summary>
        private void SeriesCreate()
        {
            Chart1.Series.Clear();
            foreach (var name in new[] { "Total", "Succeeded", "Error", "Canceled" })
            {
                Chart1.Series.Add(new Series(name, ViewType.Line));
            }
        }
    }
}
