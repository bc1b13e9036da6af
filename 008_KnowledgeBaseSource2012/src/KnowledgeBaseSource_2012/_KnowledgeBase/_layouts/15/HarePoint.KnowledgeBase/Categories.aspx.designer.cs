namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class Categories
    {
        protected global::HarePoint.KnowledgeBase.WebControls.CategoriesListClientControl categoriesList;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
