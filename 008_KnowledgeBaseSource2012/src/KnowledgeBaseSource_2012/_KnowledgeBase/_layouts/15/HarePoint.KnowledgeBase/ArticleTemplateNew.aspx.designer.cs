namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class ArticleTemplateNew
    {
        protected global::HarePoint.KnowledgeBase.WebControls.ArticleTemplateEditClientControl articleTemplateNew;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
