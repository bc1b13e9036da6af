/*
 * Builds the shared settings form that the tree and flat discussion-board editor parts extend.
 * CreateChildControls emits two client scripts and then adds sections in a fixed order: entry
 * point, refresh frequency, sort order, allowed domains, editing, text trimming, user display and,
 * only on SharePoint Server, rating. Subclasses call this CreateChildControls first, append their
 * own sections, and then read and write these protected controls in their ApplyChanges and
 * SyncChanges. The client scripts check the form before it is submitted, so the server-side
 * parsing in the subclasses normally receives well-formed text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using HarePoint.DiscussionBoard.WebParts.HP_DB_Flat;
using HarePoint.DiscussionBoard.WebParts.HP_DB_Tree;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls.WebParts;

namespace HarePoint.DiscussionBoard.WebParts.EditorParts
{
    /// <summary>
    /// Abstract because it only builds the controls; copying values between the controls and a
    /// particular web part is left to each subclass.
    /// </summary>
    public abstract class MainDBEditorPart : CommonDBEditorPart
    {
        /// <summary>
        /// Holds the description box, the chooser button and the hidden value box. The picker
        /// script finds them by CSS class under the element whose id ends with this editor part's
        /// ID.
        /// </summary>
        protected Panel entryPointControl;
        /// <summary>
        /// Carries the chosen entry point as JSON text. It is hidden only with display:none, so its
        /// value is still posted with the form. The submit check requires the JSON to have a
        /// listIdentificator property.
        /// </summary>
        protected TextBox entryPointValue;
        /// <summary>
        /// Only client script fills this box: once on page load, and again after the chooser dialog
        /// returns. The subclasses' ApplyChanges does not read it.
        /// </summary>
        protected TextBox entryPointDescription;
        protected CheckBox canEditControl;
        protected CheckBox showLyncStatusControl;
        protected CheckBox showUserLinkControl;
        /// <summary>
        /// Built in CreateChildControls but not placed in any panel there, so it is not rendered;
        /// the subclasses still read and set its Checked value.
        /// </summary>
        protected CheckBox showUserAvatarControl;

        protected MainDBEditorPart(string title)
            : base(title)
        {
        }

        /// <summary>
        /// base.CreateChildControls runs first, so anything it adds comes before these sections.
        /// The order of the AddSection calls below fixes the order on screen.
        /// </summary>
        protected override void CreateChildControls()
        {
            uint cultureLCID = SPContext.Current.Web.Language;
            base.CreateChildControls();
            var controls = Controls;
            // Submit check bound to every .UserButton except one whose value is "Cancel". Each
            // .txtPositiveInteger box must hold 1 to 6 digits and not be exactly "0": "12" passes,
            // while "0", "1234567" and "-5" fail. Each .entryPointValue must parse as JSON with a
            // listIdentificator property. A failure cancels the submit and appends a red localized
            // message after the box. The next sibling is removed first, so repeated clicks do not
            // stack messages. The binding waits for hp_dbmodel.js before using $hpdb.
            controls.Add(new Literal
            {
                Mode = LiteralMode.PassThrough,
                Text = @"<script type=""text/javascript"">
                            ExecuteOrDelayUntilScriptLoaded(function () {
                                    $hpdb(document).ready(function () {
                                        $hpdb('.UserButton[value!=""Cancel""]').click(function (evt) {
                                            var ok = true;
                                            $hpdb('.txtPositiveInteger').each(function () {
                                                $hpdb(this).next().remove();
                                                var value = $hpdb(this).val();
                                                if (value.length > 6 || !/^[0-9]+$/.test(value) || value === '0') {
                                                    ok = false;
                                                    evt.preventDefault();
                                                    $hpdb(this).after('<span style=""color: red""><br />" + Globals.GetLocalizedString("ValueMustBePositive", cultureLCID) + @"</span>');
                                                }
                                            });
                                            $hpdb('.entryPointValue').each(function () {
                                                $hpdb(this).next().remove();
                                                var entryValid = false;
                                                var value = $hpdb(this).val();
                                                try{
                                                    var entryPoint = $hpdb.evalJSON(value);
                                                    if (entryPoint) {
                                                        if (entryPoint.listIdentificator !== undefined) {
                                                            entryValid = true;
                                                        }
                                                    }
                                                }
                                                catch(e){}
                                            
                                                if (!entryValid) {
                                                    ok = false;
                                                    evt.preventDefault();
                                                    $hpdb(this).after('<span style=""color: red""><br />" + Globals.GetLocalizedString("ChooseEntryPointError", cultureLCID) + @"</span>');
                                                }
                                            });
                                            return ok;
                                        });
                                    });
                                },'hp_dbmodel.js');
                           </script>"
            });

            entryPointControl = new Panel { ID = "entryPoint" };
            // Built with string.Format, so literal braces in the JavaScript are doubled. {0} is
            // this editor part's ID, matched with [id$=...] against the end of rendered ids. {1}
            // joins the web's server-relative URL to Globals.WebRelativeProjectFolderUrl with a
            // slash, using "" for a root web's "/" to avoid a double slash. On OK, the dialog's
            // return value goes into the hidden box and its description is fetched. On load, the
            // description of the saved value is fetched, and the click handler returns false.
            entryPointControl.Controls.Add(new Literal
            {
                Mode = LiteralMode.PassThrough,
                Text =
                                    string.Format(
                                    @"<script type='text/javascript'>
                                            ExecuteOrDelayUntilScriptLoaded(function () {{
                                                $hpdb(document).ready(function(){{
                                                    $hpdb('[id$={0}]').find('.entryPointChooser').click(function () {{
                                                        var options = new SP.UI.DialogOptions();
                                                        options.url = '{1}/Pages/Choose.aspx';
                                                        options.allowMaximize = false;
                                                        options.width = 800;
                                                        options.height = 700;
                                                        options.dialogReturnValueCallback = function (dialogResult, returnValue) {{
                                                            if (dialogResult == SP.UI.DialogResult.OK) {{
                                                                $hpdb('[id$={0}]').find('.entryPointValue').val(returnValue);
                                                                Utils.GetDescriptionForEntryPoint(SP.ClientContext.get_current(),returnValue).pipe(function(str){{
                                                                    $hpdb('[id$={0}]').find('.entryPointDescription').val(str);
                                                                }});
                                                            }}
                                                        }}
                                                        SP.UI.ModalDialog.showModalDialog(options);
                                                        return false;
                                                    }});
                                            
                                                    Utils.GetDescriptionForEntryPoint(SP.ClientContext.get_current(),$hpdb('[id$={0}]').find('.entryPointValue').val()).pipe(function(str){{
                                                        $hpdb('[id$={0}]').find('.entryPointDescription').val(str);
                                                    }});
                                                }});
                                            }},'hp_dbmodel.js');
                                        </script>", ID, string.Format("{0}/{1}", SPContext.Current.Web.ServerRelativeUrl != "/" ? SPContext.Current.Web.ServerRelativeUrl : "", Globals.WebRelativeProjectFolderUrl))
            });
            // Read-only box; its class entryPointDescription is the hook the picker script writes
            // the fetched description to.
            entryPointDescription = new TextBox { CssClass = "entryPointDescription", TextMode = TextBoxMode.MultiLine, ReadOnly = true };
            entryPointDescription.Style.Add(HtmlTextWriterStyle.Width, "100%");
            entryPointControl.Controls.Add(entryPointDescription);
            // A type='button' input does not submit the form; the picker script attaches its click
            // handler through the entryPointChooser class.
            var entryPointButton = new Literal { Mode = LiteralMode.PassThrough };
            entryPointButton.Text = "<input class='entryPointChooser' type='button' value='" + Globals.GetLocalizedString("ChooseEntryPoint", cultureLCID) + "'/>";
            entryPointControl.Controls.Add(entryPointButton);
            entryPointValue = new TextBox { CssClass = "entryPointValue" };
            entryPointValue.Style[HtmlTextWriterStyle.Display] = "none";
            entryPointControl.Controls.Add(entryPointValue);
            AddSection(Globals.GetLocalizedString("EntryPointSection", cultureLCID), entryPointControl);

            // One item per RefreshFrequency value, with the localized description as text and the
            // numeric value as item value. For example, a member equal to 2 gets "2", which
            // ApplyChanges turns back with int.Parse and a cast, and SyncChanges selects with
            // ((int)value).ToString().
            refreshFrequencyControl = new DropDownList();
            refreshFrequencyControl.Items.AddRange(
                (from RefreshFrequency rf in Enum.GetValues(typeof(RefreshFrequency))
                 select new ListItem(Globals.GetLocalizedDescription(rf, cultureLCID), ((int)rf).ToString())).
                ToArray());
            AddSection(Globals.GetLocalizedString("UpdateFrequencySection", cultureLCID), refreshFrequencyControl);

            // Item values are false.ToString() and true.ToString(), that is "False" and "True".
            // The subclasses read them with bool.Parse and select them with bool.ToString(), so
            // both sides use the same spelling. Descending is listed first and so is selected
            // until SyncChanges sets a value.
            orderDiscAsc = new DropDownList();
            orderDiscAsc.Items.AddRange(new[]
                                           {
                                               new ListItem(Globals.GetLocalizedString("descending", cultureLCID), false.ToString()),
                                               new ListItem(Globals.GetLocalizedString("ascending", cultureLCID), true.ToString())
                                           });
            orderReplyAsc = new DropDownList();
            orderReplyAsc.Items.AddRange(new[]
                                           {
                                               new ListItem(Globals.GetLocalizedString("descending", cultureLCID), false.ToString()),
                                               new ListItem(Globals.GetLocalizedString("ascending", cultureLCID), true.ToString())
                                           });
            // A two-row table with a label cell and a dropdown cell for discussions and for
            // replies.
            var panelOrder = new Panel();
            panelOrder.Controls.Add(new Literal
            {
                Text = "<table cellpadding='2' cellspacing='0' border='0'><tbody><tr><td>" +
                       Globals.GetLocalizedString("SortDiscFrom", cultureLCID) + "&nbsp;</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelOrder.Controls.Add(orderDiscAsc);
            panelOrder.Controls.Add(new Literal
            {
                Text = "</td></tr><td>" +
                       Globals.GetLocalizedString("SortReplFrom", cultureLCID) + "&nbsp;</td><td>",
                Mode = LiteralMode.PassThrough
            });
            panelOrder.Controls.Add(orderReplyAsc);
            panelOrder.Controls.Add(new Literal { Text = "</td></tr></tbody></table>", Mode = LiteralMode.PassThrough });
            AddSection(Globals.GetLocalizedString("SortingSection", cultureLCID), panelOrder);

            // Free-form, comma-separated domain list; the subclasses trim the entries and drop
            // blank ones when applying.
            whiteDomainListControl = new TextBox { ID = "whiteDomainList", TextMode = TextBoxMode.MultiLine, CssClass = "UserInput" };
            AddSection(Globals.GetLocalizedString("WhiteDomainsSection", cultureLCID), whiteDomainListControl);

            canEditControl = new CheckBox { Text = Globals.GetLocalizedString("EditCheckBoxText", cultureLCID) };
            AddSection(Globals.GetLocalizedString("EditingSection", cultureLCID), canEditControl);

            cutLongText = new CheckBox { Text = Globals.GetLocalizedString("TrimTextCheckBoxText", cultureLCID) };
            AddSection(Globals.GetLocalizedString("TrimTextSection", cultureLCID), cutLongText);

            showLyncStatusControl = new CheckBox { Text = Globals.GetLocalizedString("showLyncStatusCheckBoxText", cultureLCID) };
            showUserAvatarControl = new CheckBox { Text = Globals.GetLocalizedString("showUserAvatarCheckBoxText", cultureLCID) };
            showUserLinkControl = new CheckBox { Text = Globals.GetLocalizedString("showUserLinkCheckBoxText", cultureLCID) };
            // Only the Lync-status and user-link checkboxes go into this panel;
            // showUserAvatarControl is left out.
            var panelUser = new Panel();
            panelUser.Controls.Add(showLyncStatusControl);
            panelUser.Controls.Add(new LiteralControl("<br />"));
            panelUser.Controls.Add(showUserLinkControl);

            AddSection(Globals.GetLocalizedString("UserSettingsSection", cultureLCID), panelUser);

            // The rating controls are always created, even when their section is not added below,
            // so subclass code can use showRating and ratingType without null checks. The item
            // values "star" and "like" are what RatingType stores.
            showRating = new CheckBox { Text = Globals.GetLocalizedString("ShowRatingDescription", cultureLCID) };
            ratingType = new DropDownList();
            ratingType.Items.AddRange(new[]
            {
                new ListItem(Globals.GetLocalizedString("RatingTypeStar", cultureLCID), "star"),
                new ListItem(Globals.GetLocalizedString("RatingTypeLike", cultureLCID), "like"),
            });

            var panelRate = new Panel();
            panelRate.Controls.Add(new Literal { Text = "<table cellpadding='2' cellspacing='0' border='0'><tbody><tr><td>", Mode = LiteralMode.PassThrough });
            panelRate.Controls.Add(showRating);
            panelRate.Controls.Add(new Literal { Text = "</td></tr><tr><td>", Mode = LiteralMode.PassThrough });
            panelRate.Controls.Add(new Label { Text = Globals.GetLocalizedString("RatingTypeDescription", cultureLCID) });
            panelRate.Controls.Add(ratingType);
            panelRate.Controls.Add(new Literal { Text = "</td></tr></tbody></table>", Mode = LiteralMode.PassThrough });

            // On other editions the rating panel is never added to the control tree, so it is not
            // rendered.
            if (IsSharePointServerEdition())
            {
                this.AddSection(Globals.GetLocalizedString("RatingSettingsSection", cultureLCID), panelRate);
            }
        }

        /// <summary>
        /// Adds nothing to the base rendering.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
        }
    }
}
