/*
 * Code-behind for the page that hosts a CategoriesListClientControl and two title literals; it
 * derives from HKBPageBase and adds no load logic.
 */
using System;
using Microsoft.SharePoint.WebControls;
using HarePoint.KnowledgeBase.WebControls;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class Categories : HKBPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
