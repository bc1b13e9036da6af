namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class CategoryEdit
    {
        protected global::HarePoint.KnowledgeBase.WebControls.CategoryEditClientControl categoryEdit;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
