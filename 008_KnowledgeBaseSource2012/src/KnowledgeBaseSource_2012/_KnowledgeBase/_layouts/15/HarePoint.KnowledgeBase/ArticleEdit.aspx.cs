/*
 * Code-behind for the page that hosts an ArticleEditClientControl named articleEdit; it derives
 * from ArticlesPageBase and runs nothing of its own on load.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web;
using HarePoint.KnowledgeBase.WebControls;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class ArticleEdit : ArticlesPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
