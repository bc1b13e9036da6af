/*
 * Code-behind for the page that hosts an ArticleDetailsClientControl and two title literals;
 * loading adds no logic of its own.
 */
using System;
using HarePoint.KnowledgeBase.WebControls;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class Article : ArticlesPageBase
    {
		protected void Page_Load(object sender, EventArgs e)
		{
		
		}
    }
}
