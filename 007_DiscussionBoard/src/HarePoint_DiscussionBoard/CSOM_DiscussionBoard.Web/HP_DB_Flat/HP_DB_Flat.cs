/*
 * Hosts the flat discussion view as a web part. CreateChildControls builds a fixed-ID panel
 * showing a loading image, or a notice when the feature is not active on the current web. Render
 * writes that panel and, when the feature is active, packs the personalized properties into
 * FlatSettings and appends the script from ScriptGenerator that targets the panel's client ID.
 * CreateEditorParts offers FlatEditorPart only when the feature is active. Shared-scope properties
 * apply to every user, while user-scope ones are stored per user.
 */
namespace HarePoint.DiscussionBoard.WebParts.HP_DB_Flat
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Security.Permissions;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls.WebParts;
    using System.Xml.Serialization;
    using System.Web.Script.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using Microsoft.SharePoint;
    using DiscussionBoard.WebParts.EditorParts;
    using System.Web.UI.WebControls;

    [ToolboxItemAttribute(false)]
    public class HP_DB_Flat : WebPart
    {
        #region SettingsProperties
        /// <summary>
        /// Hidden from the default property pane, so these values are set through the editor part.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string EntryPoint { get; set; }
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
        [Personalizable(PersonalizationScope.User)]
        public bool OrderDiscAsc { get; set; }
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool OrderReplyAsc { get; set; }
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public int CountStart { get; set; }
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public int CountLoad { get; set; }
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
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool ShowRating { get; set; }
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string RatingType { get; set; }
        #endregion SettingsProperties

        Panel panel;

        /// <summary>
        /// Re-evaluated on each access by scanning the current web's features. It is read in
        /// CreateChildControls, Render and CreateEditorParts.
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
            // The script locates this panel through its ClientID, which is derived from this fixed
            // ID within the naming container.
            panel = new Panel() { ID = "HPDB_Main" };
            panel.Style.Add(HtmlTextWriterStyle.Height, "inherit");

            // PassThrough writes the markup unencoded, so the h2 and img tags render as HTML.
            panel.Controls.Add(new Literal()
            {
                Mode = LiteralMode.PassThrough,
                Text = string.Format("<h2 class='startLoader' style='text-align:center'>{0}</h2>", IsActivateOnThisWeb? string.Format("<img alt='Loading' src='{0}'/>", SPContext.Current.Web.Url + "/" + Globals.WebRelativeProjectFolderUrl + "/Images/bigLoader.gif") : "Product is not activated on this web")
            });
            Controls.Add(panel);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // The panel is written before the script, so the element exists when the script looks
            // it up.
            base.Render(writer);

            if (IsActivateOnThisWeb)
            {
                JavaScriptSerializer json = new JavaScriptSerializer();

                // The enum's numeric value is multiplied by 1000, so 30 becomes 30000. CountStart
                // and CountLoad each feed both the discussion and reply counts. WhiteDomainList is
                // split on commas and trimmed, so " a.com, b.com" becomes ["a.com","b.com"], while
                // null gives an empty array. The avatar flag is fixed to true regardless of
                // showUserAvatar.
                var settings = new FlatSettings
                {
                    CanEdit = CanEdit,
                    CutLongText = CutLongText,
                    TimeAutoUpdate = (int)RefreshFrequency * 1000,
                    OrderDiscussionsAsc = OrderDiscAsc,
                    OrderReplysAsc = OrderReplyAsc,
                    CountStartReply = CountStart,
                    CountStartDisc = CountStart,
                    CountLoadReply = CountLoad,
                    CountLoadDisc = CountLoad,
                    WhiteDomainList = WhiteDomainList != null ? WhiteDomainList.Split(',').Select(d => d.Trim()).ToArray() : new string[] { },
                    widthRestriction = false,
                    showLyncStatus = showLyncStatus,
                    showUserAvatar = true,
                    showUserLink = showUserLink,
                    ratingEnabled = ShowRating,
                    ratingType = RatingType
                };


                // The edit flag is true only while the page is in edit display mode. EntryPoint is
                // passed as stored, even if it was never set.
                writer.Write(ScriptGenerator.Generate(panel.ClientID, DiscussionBoard.View.Flat, EntryPoint, settings, WebPartManager.DisplayMode == WebPartManager.EditDisplayMode, false));
            }
        }

        /// <summary>
        /// Suffixing the web part's ID gives each instance's editor a distinct ID.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            if (IsActivateOnThisWeb)
            {
                return new EditorPartCollection(
                    new[] { new FlatEditorPart() { ID = ID + "_editor" } }
                );
            }
            // With the feature inactive, no custom editor is shown.
            return EditorPartCollection.Empty;
        }
    }
}
