/*
 * Code-behind for the page that hosts an ArticleTemplateEditClientControl; it derives from
 * HKBPageBase, and its load handler does nothing.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web;
using HarePoint.KnowledgeBase.WebControls;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class ArticleTemplateEdit : HKBPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
