namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class CategoryDelete
    {
        protected global::HarePoint.KnowledgeBase.WebControls.CategoryDeleteClientControl categoryDelete;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
