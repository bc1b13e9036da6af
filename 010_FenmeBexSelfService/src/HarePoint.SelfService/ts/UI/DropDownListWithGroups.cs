#region Using

using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

#endregion

namespace HarePoint.Web.UI
{
    /// <summary>
    /// A drop-down list that renders its items in option groups (&lt;optgroup&gt;): consecutive items of one group
    /// (<see cref="ListItemExtensions.SetOptionGroup" />) go in one group; items of none stand alone.
    /// </summary>
    public class DropDownListWithGroups : DropDownList
    {
        internal const string OptionGroupAttribute = "optgroup";

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (!IsEnabled)
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            string group = null;
            var selectedRendered = false;
            foreach (ListItem item in Items)
            {
                var itemGroup = item.Attributes[OptionGroupAttribute];
                if (itemGroup != group)
                {
                    if (group != null)
                        writer.WriteEndTag("optgroup");
                    if (itemGroup != null)
                    {
                        writer.WriteBeginTag("optgroup");
                        writer.WriteAttribute("label", itemGroup, true);
                        writer.Write(HtmlTextWriter.TagRightChar);
                    }
                    group = itemGroup;
                }

                writer.WriteBeginTag("option");
                if (item.Selected && !selectedRendered)
                {
                    writer.WriteAttribute("selected", "selected");
                    selectedRendered = true;
                }
                if (!item.Enabled)
                    writer.WriteAttribute("disabled", "disabled");
                writer.WriteAttribute("value", item.Value, true);
                writer.Write(HtmlTextWriter.TagRightChar);
                HttpUtility.HtmlEncode(item.Text, writer);
                writer.WriteEndTag("option");
                writer.WriteLine();

                if (Page != null)
                    Page.ClientScript.RegisterForEventValidation(UniqueID, item.Value);
            }
            if (group != null)
                writer.WriteEndTag("optgroup");
        }

        /// <summary>Keeps the items' option groups with the items in the view state.</summary>
        protected override object SaveViewState()
        {
            return new Pair(base.SaveViewState(), Items.Cast<ListItem>().Select(item => item.Attributes[OptionGroupAttribute]).ToArray());
        }

        protected override void LoadViewState(object savedState)
        {
            var pair = savedState as Pair;
            if (pair == null)
            {
                base.LoadViewState(savedState);
                return;
            }

            base.LoadViewState(pair.First);
            var groups = pair.Second as string[];
            if (groups == null || groups.Length != Items.Count)
                return;
            for (var i = 0; i < groups.Length; i++)
                if (groups[i] != null)
                    Items[i].SetOptionGroup(groups[i]);
        }
    }

    /// <summary>Option groups of list items, which <see cref="DropDownListWithGroups" /> renders.</summary>
    public static class ListItemExtensions
    {
        /// <summary>Puts the item in the option group of the name.</summary>
        public static void SetOptionGroup(this ListItem item, string optionGroup)
        {
            item.Attributes[DropDownListWithGroups.OptionGroupAttribute] = optionGroup;
        }
    }
}
