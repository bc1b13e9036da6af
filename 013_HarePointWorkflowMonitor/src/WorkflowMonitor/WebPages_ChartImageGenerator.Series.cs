using DevExpress.XtraCharts;

namespace HarePoint.WorkflowMonitor
{
    partial class ChartImageGenerator
    {
        /// <summary>
        /// Creates the chart's line series, one per workflow outcome
        /// </summary>
        private void SeriesCreate()
        {
            chart.Series.Clear();
            foreach (var name in new[] { "Total", "Succeeded", "Error", "Canceled" })
            {
                chart.Series.Add(new Series(name, ViewType.Line));
            }
        }
    }
}
