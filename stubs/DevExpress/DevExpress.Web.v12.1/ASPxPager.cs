// Stand-in for DevExpress's pager settings (DevExpress.Web.ASPxPager): not the real product.
using System;

namespace DevExpress.Web.ASPxPager
{
    [Serializable]
    public class PagerSummaryProperties
    {
        public PagerSummaryProperties()
        {
            Visible = true;
            Text = "Page {0} of {1} ({2} items)";
        }

        public bool Visible { get; set; }

        /// <summary>The summary's format: {0} the page, {1} the pages, {2} the rows.</summary>
        public string Text { get; set; }
    }
}
