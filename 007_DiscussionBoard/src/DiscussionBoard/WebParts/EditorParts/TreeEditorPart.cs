/*
 * Defines the two concrete editor parts for the discussion board: one edits the tree web part and
 * one edits the flat web part. Each calls the shared base CreateChildControls first and then
 * appends its own paging section; the tree part also adds root, depth, on-demand loading and mini
 * post panel options. SyncChanges copies the edited web part's properties into the controls, and
 * ApplyChanges copies them back, parsing numeric text and dropdown values. Both call
 * EnsureChildControls first, because the editor framework can call them before the controls exist.
 * Each SyncChanges reads back the properties its ApplyChanges writes, apart from the flat part's
 * avatar flag.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using HarePoint.DiscussionBoard.WebParts.HP_DB_Flat;
using HarePoint.DiscussionBoard.WebParts.HP_DB_Tree;
using System.Linq;
using System.Web.UI.WebControls.WebParts;

namespace HarePoint.DiscussionBoard.WebParts.EditorParts
{
    /// <summary>
    /// Editor for HP_DB_Tree: the shared form plus the tree-specific settings.
    /// </summary>
    public class TreeEditorPart : MainDBEditorPart
    {
        /// <summary>
        /// Positive-integer box whose parsed value ApplyChanges stores as MaxDeep.
        /// </summary>
        private TextBox maxDeepControl;
        private CheckBox initChildsOnDemandControl;
        private CheckBox showRootControl;
        private CheckBox withoutMiniPostPanelControl;
        private CheckBox autoShowNewControl;
        /// <summary>
        /// Four paging boxes: discussions and replies shown at start, and discussions and replies
        /// added per load. Each is parsed into the matching CountStart or CountLoad property.
        /// </summary>
        private TextBox countDiscStart;
        private TextBox countReplyStart;
        private TextBox countDiscLoad;
        private TextBox countReplyLoad;

        /// <summary>
        /// The title is localized with the current web's language, so construction needs
        /// SPContext.Current.
        /// </summary>
        public TreeEditorPart()
            : base(Globals.GetLocalizedString("TreeViewPropertySection", SPContext.Current.Web.Language))
        {
        }

        /// <summary>
        /// base.CreateChildControls must run first: it creates the shared controls that
        /// ApplyChanges and SyncChanges use, and it adds the shared sections, so the tree sections
        /// appear after them.
        /// </summary>
        protected override void CreateChildControls()
        {
            uint cultureLCID = SPContext.Current.Web.Language;
            base.CreateChildControls();
            showRootControl = new CheckBox { Text = Globals.GetLocalizedString("ShowRootSectionDescription", cultureLCID) };
            AddSection(Globals.GetLocalizedString("ShowRootSection", cultureLCID), showRootControl);
            // The txtPositiveInteger class puts the box under the base form's submit check (1 to 6
            // digits, not "0"), which is what ApplyChanges relies on when it calls int.Parse on
            // the text.
            maxDeepControl = new TextBox { ID = "maxDeepControl", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            AddSection(Globals.GetLocalizedString("CountLevelsSection", cultureLCID), maxDeepControl);
            initChildsOnDemandControl = new CheckBox { Text = Globals.GetLocalizedString("InitChildsOnDemandSectionDescription", cultureLCID), CssClass = "UserInput" };
            AddSection(Globals.GetLocalizedString("InitChildsOnDemandSection", cultureLCID), initChildsOnDemandControl);
            countDiscStart = new TextBox { ID = "countDiscStart", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            countReplyStart = new TextBox { ID = "countReplyStart", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            countDiscLoad = new TextBox { ID = "countDiscLoad", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            countReplyLoad = new TextBox { ID = "countReplyLoad", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            autoShowNewControl = new CheckBox { Text = Globals.GetLocalizedString("AutoShowNewDescription", cultureLCID), CssClass = "UserInput" };
            var panelCount = new Panel();
            panelCount.Controls.Add(new Literal
            {
                Text = "<table cellpadding='2' cellspacing='0' border='0'><tbody><tr><td>" +
                       Globals.GetLocalizedString("CountStartDiscDescription", cultureLCID) +
                       "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelCount.Controls.Add(countDiscStart);
            panelCount.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>" +
                       Globals.GetLocalizedString("CountStartReplDescription", cultureLCID) +
                       "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelCount.Controls.Add(countReplyStart);
            panelCount.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>" +
                       Globals.GetLocalizedString("CountLoadDiscDescription", cultureLCID) +
                       "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelCount.Controls.Add(countDiscLoad);
            panelCount.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>" +
                       Globals.GetLocalizedString("CountLoadReplDescription", cultureLCID) +
                       "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelCount.Controls.Add(countReplyLoad);
            panelCount.Controls.Add(new Literal { Text = "</td></tr></tbody></table>", Mode = LiteralMode.PassThrough });
            // Added after the closing table tag, so this checkbox appears beneath the four count
            // rows in the same section.
            panelCount.Controls.Add(autoShowNewControl);
            AddSection(Globals.GetLocalizedString("DynamicLoadingSection", cultureLCID), panelCount);
            withoutMiniPostPanelControl = new CheckBox
            {
                Text = Globals.GetLocalizedString("WithoutMiniPostPanelSectionDescription", cultureLCID),
                CssClass = "UserInput"
            };
            AddSection(Globals.GetLocalizedString("WithoutMiniPostPanelSection", cultureLCID), withoutMiniPostPanelControl);
        }

        /// <summary>
        /// Writes every control value to the tree web part and returns true to report success.
        /// int.Parse and bool.Parse throw FormatException on text they cannot read, such as "abc"
        /// in a count box when the client check did not run.
        /// </summary>
        public override bool ApplyChanges()
        {
            EnsureChildControls();

            var tree = WebPartToEdit as HP_DB_Tree.HP_DB_Tree;
            tree.EntryPoint = entryPointValue.Text;
            tree.ShowRoot = showRootControl.Checked;
            // Parses the dropdown's numeric item value, for example "2", and casts it back to the
            // enum.
            tree.RefreshFrequency = (RefreshFrequency)int.Parse(refreshFrequencyControl.SelectedValue);
            // Normalises the domain list. For " a.com,, b.org ,", Split gives [" a.com", "", "
            // b.org ", ""]; the blank entries are dropped and the rest trimmed, giving "a.com,
            // b.org". An empty box yields "".
            tree.WhiteDomainList =
                string.Join(", ",
                            whiteDomainListControl.Text.Split(new[] { ',' })
                                             .Where(d => !string.IsNullOrEmpty(d.Trim()))
                                             .Select(d => d.Trim())
                                             .ToArray());
            tree.CanEdit = canEditControl.Checked;
            tree.MaxDeep = int.Parse(maxDeepControl.Text);
            tree.InitChildsOnDemand = initChildsOnDemandControl.Checked;
            // The values are the "True"/"False" strings set up by the base dropdowns.
            tree.OrderDiscAsc = bool.Parse(orderDiscAsc.SelectedValue);
            tree.OrderReplyAsc = bool.Parse(orderReplyAsc.SelectedValue);
            tree.CountStartDisc = int.Parse(countDiscStart.Text);
            tree.CountStartReply = int.Parse(countReplyStart.Text);
            tree.CountLoadDisc = int.Parse(countDiscLoad.Text);
            tree.CountLoadReply = int.Parse(countReplyLoad.Text);
            tree.CutLongText = cutLongText.Checked;
            tree.showLyncStatus = showLyncStatusControl.Checked;
            tree.showUserAvatar = showUserAvatarControl.Checked;
            tree.showUserLink = showUserLinkControl.Checked;
            tree.withoutMiniPostPanel = withoutMiniPostPanelControl.Checked;
            tree.autoShowNew = autoShowNewControl.Checked;
            tree.ShowRating = showRating.Checked;
            tree.RatingType = ratingType.SelectedValue;
            return true;
        }

        /// <summary>
        /// Fills the controls from the web part's stored properties, turning numbers and booleans
        /// into the same strings that the dropdown items and positive-integer boxes use.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();
            var tree = WebPartToEdit as HP_DB_Tree.HP_DB_Tree;
            entryPointValue.Text = tree.EntryPoint;
            showRootControl.Checked = tree.ShowRoot;
            refreshFrequencyControl.SelectedValue = ((int) tree.RefreshFrequency).ToString();
            // A null list is shown as an empty box, which ApplyChanges later stores as an empty
            // string.
            whiteDomainListControl.Text = tree.WhiteDomainList != null ? tree.WhiteDomainList : String.Empty;
            canEditControl.Checked = tree.CanEdit;
            maxDeepControl.Text = tree.MaxDeep.ToString();
            initChildsOnDemandControl.Checked = tree.InitChildsOnDemand;
            orderDiscAsc.SelectedValue = tree.OrderDiscAsc.ToString();
            orderReplyAsc.SelectedValue = tree.OrderReplyAsc.ToString();
            countDiscStart.Text = tree.CountStartDisc.ToString();
            countReplyStart.Text = tree.CountStartReply.ToString();
            countDiscLoad.Text = tree.CountLoadDisc.ToString();
            countReplyLoad.Text = tree.CountLoadReply.ToString();
            cutLongText.Checked = tree.CutLongText;
            showLyncStatusControl.Checked = tree.showLyncStatus;
            showUserAvatarControl.Checked = tree.showUserAvatar;
            showUserLinkControl.Checked = tree.showUserLink;
            withoutMiniPostPanelControl.Checked = tree.withoutMiniPostPanel;
            autoShowNewControl.Checked = tree.autoShowNew;
            showRating.Checked = tree.ShowRating;
            // Matches the "star" and "like" item values of the base rating dropdown.
            ratingType.SelectedValue = tree.RatingType;
        }
    }

    /// <summary>
    /// Editor for HP_DB_Flat: the shared form plus one paging section. It has no root, depth,
    /// on-demand, mini post panel or auto-show options.
    /// </summary>
    public class FlatEditorPart : MainDBEditorPart
    {
        /// <summary>
        /// Messages shown at start and messages added per load, parsed into CountStart and
        /// CountLoad.
        /// </summary>
        private TextBox countStart;
        private TextBox countLoad;

        public FlatEditorPart()
            : base(Globals.GetLocalizedString("FlatViewPropertySection", SPContext.Current.Web.Language))
        {
        }

        /// <summary>
        /// Same ordering as the tree part: shared sections first, then the dynamic-loading section.
        /// </summary>
        protected override void CreateChildControls()
        {
            uint cultureLCID = SPContext.Current.Web.Language;
            base.CreateChildControls();
            countStart = new TextBox { ID = "countStart", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            countLoad = new TextBox { ID = "countLoad", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            var panelCount = new Panel();
            panelCount.Controls.Add(new Literal
            {
                Text = "<table cellpadding='2' cellspacing='0' border='0'><tbody><tr><td>" +
                       Globals.GetLocalizedString("CountStartMessageDescription", cultureLCID) +
                       "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelCount.Controls.Add(countStart);
            panelCount.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>" +
                       Globals.GetLocalizedString("CountLoadMessageDescription", cultureLCID) +
                       "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelCount.Controls.Add(countLoad);
            panelCount.Controls.Add(new Literal { Text = "</td></tr></tbody></table>", Mode = LiteralMode.PassThrough });
            AddSection(Globals.GetLocalizedString("DynamicLoadingSection", cultureLCID), panelCount);
        }

        /// <summary>
        /// Writes the shared settings and the two counts to the flat web part and returns true; the
        /// parse calls throw on unreadable text, as in the tree part.
        /// </summary>
        public override bool ApplyChanges()
        {
            EnsureChildControls();
            var wpToEdit = WebPartToEdit as HP_DB_Flat.HP_DB_Flat;
            wpToEdit.EntryPoint = entryPointValue.Text;
            wpToEdit.RefreshFrequency = (RefreshFrequency)int.Parse(refreshFrequencyControl.SelectedValue);
            wpToEdit.WhiteDomainList =
                string.Join(", ",
                            whiteDomainListControl.Text.Split(new[] { ',' })
                                             .Where(d => !string.IsNullOrEmpty(d.Trim()))
                                             .Select(d => d.Trim())
                                             .ToArray());
            wpToEdit.CanEdit = canEditControl.Checked;
            wpToEdit.OrderDiscAsc = bool.Parse(orderDiscAsc.SelectedValue);
            wpToEdit.OrderReplyAsc = bool.Parse(orderReplyAsc.SelectedValue);
            wpToEdit.CountStart = int.Parse(countStart.Text);
            wpToEdit.CountLoad = int.Parse(countLoad.Text);
            wpToEdit.CutLongText = cutLongText.Checked;
            wpToEdit.showLyncStatus = showLyncStatusControl.Checked;
            // Avatar display is fixed to true for the flat view whatever the checkbox holds.
            wpToEdit.showUserAvatar = true;
            wpToEdit.showUserLink = showUserLinkControl.Checked;
            wpToEdit.ShowRating = showRating.Checked;
            wpToEdit.RatingType = ratingType.SelectedValue;
            return true;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            var wpToEdit = WebPartToEdit as HP_DB_Flat.HP_DB_Flat;
            entryPointValue.Text = wpToEdit.EntryPoint;
            refreshFrequencyControl.SelectedValue = ((int)wpToEdit.RefreshFrequency).ToString();
            whiteDomainListControl.Text = wpToEdit.WhiteDomainList != null ? wpToEdit.WhiteDomainList : String.Empty;
            canEditControl.Checked = wpToEdit.CanEdit;
            orderDiscAsc.SelectedValue = wpToEdit.OrderDiscAsc.ToString();
            orderReplyAsc.SelectedValue = wpToEdit.OrderReplyAsc.ToString();
            countStart.Text = wpToEdit.CountStart.ToString();
            countLoad.Text = wpToEdit.CountLoad.ToString();
            cutLongText.Checked = wpToEdit.CutLongText;
            showLyncStatusControl.Checked = wpToEdit.showLyncStatus;
            // Mirrors ApplyChanges: the checkbox is forced on and the web part's showUserAvatar
            // value is not read.
            showUserAvatarControl.Checked = true;
            showUserLinkControl.Checked = wpToEdit.showUserLink;
            showRating.Checked = wpToEdit.ShowRating;
            ratingType.SelectedValue = wpToEdit.RatingType;
        }
    }
}
