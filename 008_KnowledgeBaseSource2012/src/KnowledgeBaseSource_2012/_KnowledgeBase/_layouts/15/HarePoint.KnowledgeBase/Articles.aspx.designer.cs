namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class Articles
    {
        protected global::HarePoint.KnowledgeBase.WebControls.ArticlesListClientControl articlesList;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
