using System.Web.UI.WebControls;

namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    public partial class WFMPerfomanceChart
    {
        /// <summary>
        /// Creates one line series per performance counter
        /// </summary>
        private void SeriesCreate()
        {
            Chart1.Series.Clear();
            foreach (ListItem counter in counterCheck.Items)
            {
                Chart1.Series.Add(new DevExpress.XtraCharts.Series(counter.Text, DevExpress.XtraCharts.ViewType.Line));
            }
            SeriesDisplay();
        }

        /// <summary>
        /// Shows the series of the checked counters only
        /// </summary>
        private void SeriesDisplay()
        {
            foreach (ListItem counter in counterCheck.Items)
            {
                Chart1.Series[counter.Text].Visible = counter.Selected;
            }
        }
    }
}
