/*
 * Builds and runs the editor panel that the HP_DB_Manage web part shows in edit mode. It covers
 * refresh frequency, sort order, allowed domains, text trimming, rating and the paging counts used
 * for dynamic loading. CreateChildControls builds the input controls and groups them into
 * localized sections. SyncChanges copies the web part's properties into those controls, and
 * ApplyChanges parses the controls back into the properties. Both call EnsureChildControls first,
 * so they work even if the framework calls them before the controls exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using HarePoint.DiscussionBoard.WebParts.HP_DB_Manage;
using HarePoint.DiscussionBoard.Resources;
using System.Web.UI.WebControls;

namespace HarePoint.DiscussionBoard.WebParts.EditorParts
{
    /// <summary>
    /// Edit-mode panel for HP_DB_Manage. It holds the paging text boxes itself and uses controls
    /// declared by CommonDBEditorPart for the other settings.
    /// </summary>
    public class ManageEditorPart : CommonDBEditorPart
    {
        /// <summary>
        /// Feeds two properties. SyncChanges fills it from CountStartDB, and ApplyChanges writes
        /// its value to both CountStartDB and CountLoadDB.
        /// </summary>
        TextBox countDBOnPage = null;
        TextBox countDiscStart = null;
        TextBox countReplyStart = null;
        TextBox countDiscLoad = null;
        TextBox countReplyLoad = null;

        /// <summary>
        /// The panel title is localized with the current web's language, so a SharePoint request
        /// context must exist when the part is constructed.
        /// </summary>
        public ManageEditorPart() : 
            base(Globals.GetLocalizedString("ManageViewPropertySection", SPContext.Current.Web.Language)){}

        protected override void CreateChildControls()
        {
            uint lcid = SPContext.Current.Web.Language;
            // The base part is set up before any sections are added here.
            base.CreateChildControls();

            refreshFrequencyControl = new DropDownList();
            // Each item shows the localized description of a RefreshFrequency member, and its
            // value is the member's integer as text. ApplyChanges parses that integer and casts it
            // back to the enum.
            refreshFrequencyControl.Items.AddRange(Enum.GetValues(typeof(RefreshFrequency)).Cast<RefreshFrequency>().Select(
                rf => new ListItem(Globals.GetLocalizedDescription(rf, lcid), ((int)rf).ToString())).ToArray());
            AddSection(Globals.GetLocalizedString("UpdateFrequencySection", lcid), refreshFrequencyControl);

            orderDiscAsc = new DropDownList();
            // Item values are bool.ToString() results ("False", "True"). bool.Parse in
            // ApplyChanges reads them back, and SyncChanges selects the item by the property's
            // ToString().
            orderDiscAsc.Items.AddRange(new[] { 
                new ListItem(Globals.GetLocalizedString("descending", lcid), false.ToString()),
                new ListItem(Globals.GetLocalizedString("ascending", lcid), true.ToString()),
            });
            orderReplyAsc = new DropDownList();
            orderReplyAsc.Items.AddRange(new[] { 
                new ListItem(Globals.GetLocalizedString("descending", lcid), false.ToString()),
                new ListItem(Globals.GetLocalizedString("ascending", lcid), true.ToString()),
            });

            Panel panelOrder = new Panel();
            // The literals pass raw HTML through and split the opening and closing table tags
            // around each dropdown. The Add calls must therefore stay in this order, or the
            // rendered table is malformed.
            panelOrder.Controls.Add(new Literal
            {
                Text = "<table cellpadding='2' cellspacing='0' border='0'>" +
                        "<tbody><tr><td>" + Globals.GetLocalizedString("SortDiscFrom", lcid) + "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelOrder.Controls.Add(orderDiscAsc);
            panelOrder.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>" + Globals.GetLocalizedString("SortReplFrom", lcid) + "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelOrder.Controls.Add(orderReplyAsc);
            panelOrder.Controls.Add(new Literal
            {
                Text = "</td></tr></tbody></table>",
                Mode = LiteralMode.PassThrough
            });
            AddSection(Globals.GetLocalizedString("SortingSection", lcid), panelOrder);

            // The ID keeps this multi-line box's client ID stable.
            whiteDomainListControl = new TextBox { ID = "whiteDomainList", TextMode = TextBoxMode.MultiLine};
            AddSection(Globals.GetLocalizedString("WhiteDomainsSection", lcid), whiteDomainListControl);

            cutLongText = new CheckBox { Text = Globals.GetLocalizedString("TrimTextCheckBoxText", lcid)};
            AddSection(Globals.GetLocalizedString("TrimTextSection", lcid), cutLongText);

            showRating = new CheckBox { Text = Globals.GetLocalizedString("ShowRatingDescription", lcid)};

            ratingType = new DropDownList();
            // The values "star" and "like" are what ApplyChanges stores in RatingType. SyncChanges
            // selects by that stored value, so it must be one of these two.
            ratingType.Items.AddRange(new []{
                new ListItem(Globals.GetLocalizedString("RatingTypeStar", lcid), "star"),
                new ListItem(Globals.GetLocalizedString("RatingTypeLike", lcid), "like"),
            });

            Panel panelRating = new Panel();
            panelRating.Controls.Add(new Literal
            {
                Text = "<table cellpadding='2' cellspacing='0' border='0'><tbody><tr><td>",
                Mode = LiteralMode.PassThrough
            });
            panelRating.Controls.Add(showRating);
            panelRating.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>",
                Mode = LiteralMode.PassThrough
            });
            panelRating.Controls.Add(new Label { Text = Globals.GetLocalizedString("RatingTypeDescription", lcid) });
            panelRating.Controls.Add(ratingType);
            panelRating.Controls.Add(new Literal
            {
                Text = "</td></tr></tbody></table>",
                Mode = LiteralMode.PassThrough
            });

            // The rating controls are always created and always read or written by ApplyChanges
            // and SyncChanges. Only their visible section depends on the server edition.
            if (IsSharePointServerEdition())
            {
                AddSection(Globals.GetLocalizedString("RatingSettingsSection", lcid), panelRating);
            }

            // Every count box gets an ID and the txtPositiveInteger class. ApplyChanges reads them
            // with Int32.Parse, which throws on empty or non-numeric text.
            countDBOnPage = new TextBox { ID = "countDBOnPage", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            countDiscStart = new TextBox { ID = "countDiscStart", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            countReplyStart = new TextBox { ID = "countReplyStart", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            countDiscLoad = new TextBox { ID = "countDiscLoad", CssClass = "txtPositiveInteger UserInput", Width = 50 };
            countReplyLoad = new TextBox { ID = "countReplyLoad", CssClass = "txtPositiveInteger  UserInput", Width = 50 };

            Panel panelDynamicLoading = new Panel();
            // Same pattern as the sort table, with one row per count box: the label cell is
            // followed by the cell that holds the text box.
            panelDynamicLoading.Controls.Add(new Literal
            {
                Text = "<table cellpadding='2' cellspacing='0' border='0'><tbody><tr><td>" +
                    Globals.GetLocalizedString("CountDBOnPageDescription", lcid) + "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelDynamicLoading.Controls.Add(countDBOnPage);
            panelDynamicLoading.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>" + Globals.GetLocalizedString("CountStartDiscDescription", lcid) + "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelDynamicLoading.Controls.Add(countDiscStart);
            panelDynamicLoading.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>" + Globals.GetLocalizedString("CountStartReplDescription", lcid) + "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelDynamicLoading.Controls.Add(countReplyStart);
            panelDynamicLoading.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>" + Globals.GetLocalizedString("CountLoadDiscDescription", lcid) + "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelDynamicLoading.Controls.Add(countDiscLoad);
            panelDynamicLoading.Controls.Add(new Literal
            {
                Text = "</td></tr><tr><td>" + Globals.GetLocalizedString("CountLoadReplDescription", lcid) + "&nbsp</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelDynamicLoading.Controls.Add(countReplyLoad);
            panelDynamicLoading.Controls.Add(new Literal
            {
                Text = "</td></tr></tbody></table>",
                Mode = LiteralMode.PassThrough
            });

            AddSection(Globals.GetLocalizedString("DynamicLoadingSection", lcid), panelDynamicLoading);
        }

        /// <summary>
        /// Copies every control value onto the edited web part and reports success. The edited web
        /// part is expected to be an HP_DB_Manage instance.
        /// </summary>
        public override bool ApplyChanges()
        {
            EnsureChildControls();
            var wp = WebPartToEdit as HP_DB_Manage.HP_DB_Manage;

            wp.RefreshFrequency = (RefreshFrequency)Int32.Parse(refreshFrequencyControl.SelectedValue);
            // Normalizes the comma-separated domain list by trimming each entry and dropping
            // blanks. For example, " a.com,,b.org " becomes "a.com, b.org", and an empty box
            // becomes an empty string.
            wp.WhiteDomainList = string.Join(", ", whiteDomainListControl.Text.Split(',').DefaultIfEmpty().Where(
                d => !string.IsNullOrEmpty(d.Trim())).Select(d => d.Trim()).ToArray());
            // Board order is not exposed in this panel and is always stored as descending.
            wp.OrderDBAsc = false;
            wp.OrderDiscAsc = bool.Parse(orderDiscAsc.SelectedValue);
            wp.OrderReplyAsc = bool.Parse(orderReplyAsc.SelectedValue);
            wp.CountStartDB = Int32.Parse(countDBOnPage.Text);
            wp.CountStartDisc = Int32.Parse(countDiscStart.Text);
            wp.CountStartReply = Int32.Parse(countReplyStart.Text);
            // Uses the same board box as CountStartDB, so the initial board count and the load
            // step for boards are always equal.
            wp.CountLoadDB = Int32.Parse(countDBOnPage.Text);
            wp.CountLoadDisc = Int32.Parse(countDiscLoad.Text);
            wp.CountLoadReply = Int32.Parse(countReplyLoad.Text);
            wp.CutLongText = cutLongText.Checked;
            wp.ShowRating = showRating.Checked;
            wp.RatingType = ratingType.SelectedValue;

            return true;
        }

        /// <summary>
        /// Loads the web part's current properties into the controls; this is the reverse of
        /// ApplyChanges. Each SelectedValue assignment needs a matching item to exist in its
        /// dropdown.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();
            var wp = WebPartToEdit as HP_DB_Manage.HP_DB_Manage;
            refreshFrequencyControl.SelectedValue = ((int)wp.RefreshFrequency).ToString();
            // A null domain list is shown as an empty box. ApplyChanges then stores it back as an
            // empty string.
            whiteDomainListControl.Text = wp.WhiteDomainList != null ? wp.WhiteDomainList : string.Empty;
            orderDiscAsc.SelectedValue = wp.OrderDiscAsc.ToString();
            orderReplyAsc.SelectedValue = wp.OrderReplyAsc.ToString();
            // CountLoadDB is not shown anywhere. The board box shows CountStartDB, which
            // ApplyChanges also copies into CountLoadDB.
            countDBOnPage.Text = wp.CountStartDB.ToString();
            countDiscStart.Text = wp.CountStartDisc.ToString();
            countReplyStart.Text = wp.CountStartReply.ToString();
            countDiscLoad.Text = wp.CountLoadDisc.ToString();
            countReplyLoad.Text = wp.CountLoadReply.ToString();
            cutLongText.Checked = wp.CutLongText;
            showRating.Checked = wp.ShowRating;
            ratingType.SelectedValue = wp.RatingType;
        }
    }
}
