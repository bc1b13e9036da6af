using System;
using System.Linq;
using DevExpress.Web.ASPxTreeView;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Ribbon;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.WebControls
{
    /// <summary>
    /// The categories of the Knowledge Base as a tree, each with its number of articles and linked to its article list.
    /// </summary>
    public class CategoriesListClientControl : CategoriesListControlBase
    {
        private ASPxTreeView tree;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.ID = "categoriesList";
        }

        protected override void CreateChildControls()
        {
            tree = new ASPxTreeView { ID = "categoriesTree" };
            foreach (HKBCategoryInfo category in HKBCategoryInfoCollection.LoadFromList(KbWeb, true).OrderBy(c => c.Name))
            {
                tree.Nodes.Add(new TreeViewNode(string.Format("{0} ({1})", category.Name, category.ItemCount))
                {
                    NavigateUrl = UrlUtils.CreateArticlesUrl(Page, KbWeb, category.ListItemId, InWebPart)
                });
            }

            Controls.Add(tree);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            HKBRibbon ribbon = new HKBRibbon(KbWeb, LocalConfig, -1);
            ribbon.Add(Page);
        }
    }
}
