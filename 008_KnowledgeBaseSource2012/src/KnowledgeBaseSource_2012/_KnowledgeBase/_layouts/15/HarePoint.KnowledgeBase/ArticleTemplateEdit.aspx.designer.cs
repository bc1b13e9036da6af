namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class ArticleTemplateEdit
    {
        protected global::HarePoint.KnowledgeBase.WebControls.ArticleTemplateEditClientControl articleTemplateEdit;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
