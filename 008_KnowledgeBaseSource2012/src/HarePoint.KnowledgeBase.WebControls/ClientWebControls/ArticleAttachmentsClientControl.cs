/*
 * Shows an article's attachments as links inside a rounded panel with a title. CreateChildControls
 * builds the panel and passes its inner div to LoadAttachments. LoadAttachments reads the article
 * item by ArticleId, loads its attachment collection and adds one div per attachment. The panel
 * joins the control tree only when the collection is not empty, so an article without attachments
 * renders nothing here.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using DevExpress.Web.ASPxRoundPanel;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.WebControls
{
    public class ArticleAttachmentsClientControl : ArticleControlBase
    {
        protected override void CreateChildControls()
        {
            HtmlGenericControl divTopMostContainer = new HtmlGenericControl("div");
            divTopMostContainer.Style.Add(HtmlTextWriterStyle.PaddingBottom, "8px");
            HtmlGenericControl divContainer = new HtmlGenericControl("div");
            divContainer.Style.Add(HtmlTextWriterStyle.Padding, "8px");

            ASPxRoundPanel rp = new ASPxRoundPanel();
            // The client instance name equals the server ID, giving client script a fixed name for
            // the panel.
            rp.ID = rp.ClientInstanceName = "roundPanelAttachments";
            rp.HeaderText = ResourceUtils.GetLocalizedString("StrAttachments");
            // The header icon is served from the layouts folder, with Globals.NewHivePrefix placed
            // right after /_layouts.
            rp.HeaderImage.Url = @"/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Attachment32x32.png";
            rp.HeaderStyle.VerticalAlign = VerticalAlign.Middle;
            rp.HeaderStyle.HorizontalAlign = HorizontalAlign.Center;
            rp.HeaderStyle.Font.Bold = true;
            rp.HeaderStyle.Font.Size = new FontUnit(14);
            rp.HeaderStyle.ForeColor = Color.SteelBlue;
            rp.Width = new Unit("450px");
            rp.Style.Add(HtmlTextWriterStyle.PaddingTop, "8px");
            rp.Style.Add(HtmlTextWriterStyle.PaddingBottom, "8px");

            rp.Controls.Add(divContainer);

            divTopMostContainer.Controls.Add(rp);

            // Attachments are loaded after the panel is assembled but before the outer div is
            // added, so the returned count decides whether anything is added at all.
            int numOfLoadedAttachments = LoadAttachments(divContainer);

            if (numOfLoadedAttachments > 0)
            {
                this.Controls.Add(divTopMostContainer);
            }
        }

        private int LoadAttachments(Control parent)
        {
            SPListItem item = ArticlesList.GetItemById(this.ArticleId);
            // A null item returns 0, which keeps the panel hidden.
            if (item == null)
            {
                return 0;
            }

            HKBAttachmentInfoCollection attachments = HKBAttachmentInfoCollection.LoadFromArticleItem(KbWeb, item);

            foreach (HKBAttachmentInfo attachment in attachments)
            {
                AddDivWithAttachmentAsChild(parent, attachment);
            }

            // The returned value is the collection size, so it also counts entries that the helper
            // below skips as null.
            return attachments.Count;
        }

        private void AddDivWithAttachmentAsChild(Control parent, HKBAttachmentInfo attachment)
        {
            // A null parent or null attachment adds nothing and is not reported.
            if (parent == null)
            {
                return;
            }

            if (attachment == null)
            {
                return;
            }

            HtmlGenericControl divContainerOfAttachment = new HtmlGenericControl("div");
            // The UniqueId suffix gives each container its own server ID, as long as attachment
            // ids differ.
            divContainerOfAttachment.ID = string.Format("hkbAttachmentLinkContainer{0}", attachment.UniqueId);
            divContainerOfAttachment.Style.Add(HtmlTextWriterStyle.VerticalAlign, "middle");

            parent.Controls.Add(divContainerOfAttachment);

            // The URL is attribute-encoded and the name HTML-encoded. The link opens in a new
            // window and is padded with non-breaking spaces.
            LiteralControl lnkAttachment = new LiteralControl(
                string.Format(
@"
<a 
    href=""{0}"" 
    target=""_blank""
    >&nbsp;{1}&nbsp;</a>", HttpUtility.HtmlAttributeEncode(attachment.Url), HttpUtility.HtmlEncode(attachment.FriendlyName))
    );
            
            divContainerOfAttachment.Controls.Add(lnkAttachment);

            // The line break keeps each link on its own line.
            divContainerOfAttachment.Controls.Add(new LiteralControl("<br>"));
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }
    }
}
