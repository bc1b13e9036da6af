/*
 * Code-behind for the page that hosts a CategoryDeleteClientControl; it derives directly from
 * SharePoint's LayoutsPageBase, and its load handler does nothing.
 */
using System;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class CategoryDelete : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
