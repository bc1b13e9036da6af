/*
 * Code-behind for the page that hosts a SearchClientControl; it derives from HKBPageBase, and
 * loading adds nothing.
 */
using System;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class ArticlesSearch : WebControls.HKBPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
