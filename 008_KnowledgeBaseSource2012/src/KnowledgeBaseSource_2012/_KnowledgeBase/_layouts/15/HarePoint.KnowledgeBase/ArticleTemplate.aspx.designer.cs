namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class ArticleTemplate
    {
        protected global::HarePoint.KnowledgeBase.WebControls.ArticleTemplateDetailsClientControl articleTemplateDetails;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
