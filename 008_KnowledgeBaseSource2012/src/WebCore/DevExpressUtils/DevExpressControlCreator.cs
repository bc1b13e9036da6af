using System.Web.UI;
using DevExpress.Web.ASPxEditors;

namespace HarePoint.KnowledgeBase.DevExpressUtils
{
    /// <summary>
    /// Creates the DevExpress controls the Knowledge Base's controls share.
    /// </summary>
    public static class DevExpressControlCreator
    {
        public static Control CreateLabel(string text)
        {
            return new ASPxLabel { Text = text };
        }

        public static ASPxButton CreateButton(string id, string text, string toolTip)
        {
            return new ASPxButton { ID = id, Text = text, ToolTip = toolTip };
        }
    }
}
