/*
 * Provides a base for editor parts that lay out their inputs as stacked sections in one table. The
 * constructor sets the title, the border chrome and the zone CSS class. CreateChildControls
 * creates the table inside a panel, and AddSection then adds one row per section. AddSection
 * dereferences the table, so derived classes must run CreateChildControls first.
 * IsSharePointServerEdition checks the current web for one specific feature.
 */
namespace HarePoint.DiscussionBoard.WebParts.EditorParts
{
    using System;
    using System.Security.Permissions;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint.WebPartPages;
    using Microsoft.SharePoint;

    public abstract class CommonDBEditorPart : EditorPart
    {
        protected DropDownList refreshFrequencyControl;
        protected TextBox whiteDomainListControl;

        protected CheckBox cutLongText;

        protected CheckBox showRating;
        protected DropDownList ratingType;

        protected DropDownList orderDiscAsc;
        protected DropDownList orderReplyAsc;

        protected Table sectionTable;

        protected CommonDBEditorPart(string title)
        {
            Title = title;
            ChromeType = PartChromeType.TitleAndBorder;
            CssClass = "hp_editorPartZone";
        }

        /// <summary>
        /// Returns false if the feature lookup throws, so any failure reads as "not server
        /// edition".
        /// </summary>
        protected bool IsSharePointServerEdition()
        {
            bool result = false;
            // The context is read before the delegate runs; the elevated block then reopens the
            // site and web by URL and ID so that it works with elevated identity objects rather
            // than the caller's.
            SPContext context = SPContext.Current;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(context.Site.Url))
                {
                    using (SPWeb web = site.OpenWeb(context.Web.ID))
                    {
                        try { result = (web.Features[new Guid("99fe402e-89a0-45aa-9163-85342e865dc8")] != null); }
                        catch (Exception) { };
                    }
                }
            });

            return result;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Zero padding and spacing lets the section panels' CSS control the spacing.
            sectionTable = new Table { CellPadding = 0, CellSpacing = 0 };

            var panel = new Panel();
            panel.Controls.Add(sectionTable);

            Controls.Add(panel);
        }

        public void AddSection(string title, WebControl body)
        {
            AddSection(title, body, true);
        }

        /// <summary>
        /// The cell holds the head panel only for a non-empty title, the body panels only for a
        /// non-null body, and the dotted line only if either exists. With both missing, an empty
        /// row is still added.
        /// </summary>
        public void AddSection(string title, WebControl body, bool visible)
        {
            var cellTitle = new TableCell();
            var controls = cellTitle.Controls;

            if (!string.IsNullOrEmpty(title))
            {
                Panel panelTitle = new Panel { CssClass = "UserSectionHead" };
                panelTitle.Controls.Add(new Literal { Text = title });
                controls.Add(panelTitle);
            }

            if (body != null)
            {
                var panelTitle = new Panel { CssClass = "UserSectionBody" };

                var innerPanel = new Panel { CssClass = "UserControlGroup" };
                // The class is appended, not replaced, so passing the same control twice adds "
                // UserInput" twice.
                body.CssClass += " UserInput";
                innerPanel.Controls.Add(body);
                panelTitle.Controls.Add(innerPanel);

                controls.Add(panelTitle);
            }

            if (!string.IsNullOrEmpty(title) || body != null)
            {
                controls.Add(new Panel
                {
                    CssClass = "UserDottedLine",
                    Width = Unit.Percentage(100.0)
                });
            }

            // A row with visible false is not rendered on the server side at all.
            var rowIntoCell = new TableRow { Visible = visible };
            rowIntoCell.Cells.Add(cellTitle);
            sectionTable.Rows.Add(rowIntoCell);
        }
    }
}
