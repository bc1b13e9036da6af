/*
 * Code-behind for the page that hosts an ArticleTemplatesListClientControl; it derives from
 * ArticlesPageBase rather than HKBPageBase, and its load handler is empty.
 */
using System;
using Microsoft.SharePoint;
using DevExpress.Web.ASPxEditors;
using Microsoft.SharePoint.WebControls;
using HarePoint.KnowledgeBase.WebControls;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class ArticleTemplates : ArticlesPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
