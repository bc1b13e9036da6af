namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class Article
    {
        protected global::HarePoint.KnowledgeBase.WebControls.ArticleDetailsClientControl articleDetails;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
