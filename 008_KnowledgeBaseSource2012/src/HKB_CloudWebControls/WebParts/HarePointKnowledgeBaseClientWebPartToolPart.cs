using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace HarePoint.KnowledgeBase.WebParts
{
    /// <summary>
    /// The client web part's own settings in its tool pane: the URL of the Knowledge Base web it shows.
    /// </summary>
    public class HarePointKnowledgeBaseClientWebPartToolPart : ToolPart
    {
        private TextBox kbWebUrl;

        public HarePointKnowledgeBaseClientWebPartToolPart()
        {
            Title = "Knowledge Base";
        }

        protected override void CreateChildControls()
        {
            kbWebUrl = new TextBox { ID = "KbWebUrl", Columns = 50 };
            Controls.Add(new LiteralControl("Knowledge Base web URL<br />"));
            Controls.Add(kbWebUrl);
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            kbWebUrl.Text = ((HarePointKnowledgeBaseClientWebPart)ParentToolPane.SelectedWebPart).KbWebUrl;
        }

        public override void ApplyChanges()
        {
            EnsureChildControls();
            ((HarePointKnowledgeBaseClientWebPart)ParentToolPane.SelectedWebPart).KbWebUrl = kbWebUrl.Text;
        }
    }
}
