namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class ArticleTemplates
    {
        protected global::HarePoint.KnowledgeBase.WebControls.ArticleTemplatesListClientControl articleTemplatesList;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
