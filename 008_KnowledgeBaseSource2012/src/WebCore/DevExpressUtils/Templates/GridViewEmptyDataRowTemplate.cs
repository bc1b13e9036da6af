/*
 * Fills the grid's empty-data row with a single empty div added to the template container.
 */
using System;
using System.Web.UI;
using DevExpress.Web.ASPxGridView;

namespace HarePoint.KnowledgeBase.DevExpressUtils.Templates
{
    public class GridViewEmptyDataRowTemplate : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            // The cast throws InvalidCastException if the grid hands over any other container
            // type.
            GridViewDataRowTemplateContainer templateContainer = (GridViewDataRowTemplateContainer)container;

            var dataRow = templateContainer.Grid.GetRow(templateContainer.VisibleIndex);
            // A missing row leaves type and properties null instead of throwing.
            Type type = dataRow != null ? dataRow.GetType() : null;
            var properties = type != null ? type.GetProperties() : null;

            System.Web.UI.HtmlControls.HtmlGenericControl wrapperDiv = new System.Web.UI.HtmlControls.HtmlGenericControl("div");

            // The div has no children or attributes.
            container.Controls.Add(wrapperDiv);
        }
    }
}
