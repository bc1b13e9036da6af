namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class ArticlesSearch
    {
        protected global::HarePoint.KnowledgeBase.WebControls.SearchClientControl articleSearch;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
