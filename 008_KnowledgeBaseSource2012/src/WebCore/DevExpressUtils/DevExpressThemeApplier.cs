/*
 * Walks a page or master page's control tree and applies a named theme to every DevExpress ASPx
 * control whose ID is not in a skip list. The constructor copies the skip IDs, and ApplyTheme then
 * starts a recursive walk from the root's Controls. Plain controls are only searched for ASPx
 * descendants. Themed ASPx controls get the theme through the ApplyThemeToControl extension.
 * Children of an ASPx control are walked only when it is a splitter, through its panes.
 */
using System.Collections.Generic;
using System.Web.UI;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxSplitter;

namespace HarePoint.KnowledgeBase.DevExpressUtils
{
    public class DevExpressThemeApplier
    {
        public string ThemeName { get; private set; }
        private List<string> skipIds;
        private Control pageOrMasterPage;

        public const string ThemeOffice2010Blue = "Office2010Blue";
        public const string ThemeOffice2010Silver = "Office2010Silver";

        public DevExpressThemeApplier(Control pageOrMasterPage, string themeName, IList<string> skipIds)
        {
            this.pageOrMasterPage = pageOrMasterPage;
            this.ThemeName = themeName;
            // The IDs are copied into a new list, so later changes to the caller's list have no
            // effect. A null list leaves the skip list empty.
            this.skipIds = new List<string>();
            if (skipIds != null)
            {
                foreach (string skipId in skipIds)
                {
                    this.skipIds.Add(skipId);
                }
            }
        }

        public void ApplyTheme()
        {
            // The walk starts at the root's children, so a root that is itself an ASPx control is
            // not themed.
            ApplyThemeToASPxControlsRecursive(pageOrMasterPage.Controls);
        }

        private void ApplyThemeToASPxControlsRecursive(ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                if (control is ASPxWebControl)
                {
                    // A skipped control's descendants are skipped too, because the walk never
                    // enters them.
                    if (!this.skipIds.Contains(control.ID))
                    {
                        ((ASPxWebControl)control).ApplyThemeToControl(this.ThemeName);
                        // Children of any other ASPx control are not visited. Only splitter panes
                        // are walked further.
                        if (control is ASPxSplitter)
                        {
                            foreach (SplitterPane pane in ((ASPxSplitter)control).Panes)
                            {
                                this.ApplyThemeToASPxControlsRecursive(pane.Controls);
                            }
                        }
                    }
                }
                else if (control.Controls.Count > 0)
                {
                    ApplyThemeToASPxControlsRecursive(control.Controls);
                }
            }
        }
    }
}
