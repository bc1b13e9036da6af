/*
 * A SharePoint web part that renders a placeholder panel and then, when the web-scoped feature is
 * active on the current site, writes a client script that builds a tree view inside that panel.
 * CreateChildControls adds the panel holding either a loading image or a not-activated notice.
 * Render writes that panel and then copies the personalization properties into a TreeSettings
 * object, which it passes to ScriptGenerator with the panel's client ID. The same activation check
 * gates the script and the custom editor part, so on a site without the feature only the notice
 * appears.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using System.Web.UI.WebControls;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.DiscussionBoard.WebParts.HP_DB_Tree
{
    public class HP_DB_Tree: WebPart
    {
        /// <summary>
        /// Created in CreateChildControls; Render passes its ClientID to ScriptGenerator as the
        /// script's target, so it must be set before Render runs.
        /// </summary>
        private Panel panel;

        /// <summary>
        /// WebBrowsable(false) keeps these properties out of the generic tool pane, and Shared
        /// scope stores one value for every user of the page.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string EntryPoint { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool ShowRoot { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public RefreshFrequency RefreshFrequency { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string WhiteDomainList { get; set; } 

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool CanEdit { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public int MaxDeep { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool InitChildsOnDemand { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool ShowRating { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string RatingType { get; set; }

        /// <summary>
        /// From here on the scope is User, so each user keeps their own ordering, paging counts and
        /// display choices.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool OrderDiscAsc { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool OrderReplyAsc { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public int CountStartDisc { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public int CountStartReply { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public int CountLoadDisc { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public int CountLoadReply { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool CutLongText { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool showLyncStatus { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool showUserLink { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool showUserAvatar { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool withoutMiniPostPanel { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool autoShowNew { get; set; }

        /// <summary>
        /// Evaluated afresh on every access by scanning the current web's activated features for
        /// WebFeatureId; it needs a current SPContext and is read in CreateChildControls, Render
        /// and CreateEditorParts.
        /// </summary>
        protected bool IsActivateOnThisWeb
        {
            get
            {
                return SPContext.Current.WebFeatures.Any(feature => feature.DefinitionId == Globals.WebFeatureId);
            }
        }

        protected override void CreateChildControls()
        {
            // The fixed server ID gives the panel a predictable ClientID for the generated script.
            panel = new Panel
            {
                ID = "HPDB_Main",

            };
            panel.Style.Add(HtmlTextWriterStyle.Height, "inherit");
            // The loader URL is built as web URL + "/" + WebRelativeProjectFolderUrl +
            // "/Images/bigLoader.gif"; without the feature, a plain text notice is shown instead.
            panel.Controls.Add(new Literal()
            {
                Mode = LiteralMode.PassThrough,
                Text = string.Format("<h2 class='startLoader' style='text-align:center'>{0}</h2>",
                            (IsActivateOnThisWeb) ? string.Format("<img alt='Loading' src='{0}'/>", SPContext.Current.Web.Url+"/"+Globals.WebRelativeProjectFolderUrl + "/Images/bigLoader.gif") : "Product is not activated on this web")
            });
            this.Controls.Add(panel);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // The panel markup is written first, so the script that follows can find the element
            // by its client ID.
            base.Render(writer);

            // Without the feature, nothing is written after the notice.
            if (IsActivateOnThisWeb)
            {

                var j = new JavaScriptSerializer();

                // TimeAutoUpdate multiplies the enum's numeric value by 1000, so an underlying
                // value of 30 becomes 30000. WhiteDomainList is split on commas and trimmed, so
                // "a.com, b.org" becomes ["a.com","b.org"], and null becomes an empty array.
                // widthRestriction and showUserAvatar are set to constants here rather than copied
                // from properties.
                var settings = new TreeSettings
                {
                    CanEdit = CanEdit,
                    CountLoadDisc = CountLoadDisc,
                    CountLoadReply = CountLoadReply,
                    CountStartDisc = CountStartDisc,
                    CountStartReply = CountStartReply,
                    CutLongText = CutLongText,
                    InitChildsOnDemand = InitChildsOnDemand,
                    maxDeep = MaxDeep,
                    OrderDiscussionsAsc = OrderDiscAsc,
                    OrderReplysAsc = OrderReplyAsc,
                    showRoot = ShowRoot,
                    TimeAutoUpdate = ((int)RefreshFrequency) * 1000,
                    WhiteDomainList = WhiteDomainList != null
                                        ? WhiteDomainList.Split(',').Select(d => d.Trim()).ToArray()
                                        : new string[] { },
                        widthRestriction = false,
                        showLyncStatus = this.showLyncStatus,
                        showUserAvatar = true,
                        showUserLink = this.showUserLink,
                        withoutMiniPostPanel = this.withoutMiniPostPanel,
                        autoShowNew = this.autoShowNew,
                        ratingEnabled = this.ShowRating,
                        ratingType = this.RatingType
                };

                // The fifth argument is true only while the page's web part manager is in edit
                // display mode.
                writer.Write(ScriptGenerator.Generate(this.panel.ClientID, View.Tree,
                    EntryPoint, settings, WebPartManager.DisplayMode == WebPartManager.EditDisplayMode, false));
            }
        }

        public override EditorPartCollection CreateEditorParts()
        {
            // The editor's ID is the web part's ID plus "_editor", so "wp1" gives "wp1_editor";
            // without the feature, no custom editor part is offered.
            if (IsActivateOnThisWeb)
                return new EditorPartCollection(new[] { new EditorParts.TreeEditorPart() { ID = this.ID + "_editor" } });
            return EditorPartCollection.Empty;
        }
    }
}
