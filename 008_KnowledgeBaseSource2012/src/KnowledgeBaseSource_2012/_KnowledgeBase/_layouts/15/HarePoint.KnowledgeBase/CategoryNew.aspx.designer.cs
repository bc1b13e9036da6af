namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class CategoryNew
    {
        protected global::HarePoint.KnowledgeBase.WebControls.CategoryEditClientControl categoryNew;

        protected global::System.Web.UI.WebControls.Literal title;

        protected global::System.Web.UI.WebControls.Literal titleAdd;
    }
}
