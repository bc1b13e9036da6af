/*
 * Code-behind for a page that reuses CategoryEditClientControl under the name categoryNew; it
 * derives from HKBPageBase, and its load handler is empty.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using HarePoint.KnowledgeBase.WebControls;
using System.Web.UI.WebControls;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class CategoryNew : HKBPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
