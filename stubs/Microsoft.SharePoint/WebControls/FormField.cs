// Stand-in for SharePoint's list form controls: a field of the request's list item (SPContext.Current.ListItem)
// rendered for its mode, and the buttons that save the item or go back. Not the real product.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode
    {
        Invalid,
        Display,
        Edit,
        New
    }

    /// <summary>A field of the form's item: a text box (several lines for notes), a choice list, or its text for display.</summary>
    public class FormField : Control, INamingContainer
    {
        private Control input;

        public string FieldName { get; set; }

        public SPControlMode ControlMode { get; set; }

        /// <summary>The value entered (or, for display, the item's).</summary>
        public object Value
        {
            get
            {
                EnsureChildControls();
                TextBox text = input as TextBox;
                ListControl choice = input as ListControl;
                return text != null ? text.Text
                    : choice is ListBox ? string.Join(";#", choice.Items.Cast<ListItem>().Where(i => i.Selected).Select(i => i.Value).ToArray())
                    : choice != null ? choice.SelectedValue : SPContext.Current.ListItem[FieldName];
            }

            set
            {
                EnsureChildControls();
                TextBox text = input as TextBox;
                if (text != null)
                {
                    text.Text = Convert.ToString(value);
                }
            }
        }

        /// <summary>Makes the input now (the list form's postback).</summary>
        internal void EnsureInput()
        {
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {
            SPListItem item = SPContext.Current.ListItem;
            SPField field = item.Fields.GetField(FieldName);
            object value = item.ID == 0 && field is SPFieldChoice ? ((SPFieldChoice)field).DefaultValue : item[FieldName];
            SPFieldChoice choiceField = field as SPFieldChoice;
            if (ControlMode == SPControlMode.Display)
            {
                input = new Literal { Text = HttpUtility.HtmlEncode(field.GetFieldValueAsText(value)) };
            }
            else if (choiceField != null)
            {
                ChoiceList choice = new ChoiceList { ID = "Choice" };
                choice.Items.AddRange(choiceField.Choices.Cast<string>().Select(c => new ListItem(c)).ToArray());
                choice.Select(Convert.ToString(value));
                input = choice;
            }
            else if (field.Type == SPFieldType.Lookup)
            {
                input = LookupChoice((SPFieldLookup)field, value);
            }
            else
            {
                input = new TextBox { ID = "Text", Text = Convert.ToString(value), TextMode = field.Type == SPFieldType.Note ? TextBoxMode.MultiLine : TextBoxMode.SingleLine };
            }

            Controls.Add(input);
        }

        /// <summary>
        /// A lookup's choice of the looked-up list's items, each shown by its looked-up field, its value "ID;#value":
        /// a drop-down with an empty choice first, or, for several values, a list of several choices.
        /// </summary>
        private static ListControl LookupChoice(SPFieldLookup field, object value)
        {
            ListControl choice = field.AllowMultipleValues ? new ListBox { ID = "Lookup", SelectionMode = ListSelectionMode.Multiple } : (ListControl)new DropDownList { ID = "Lookup" };
            if (!field.AllowMultipleValues)
            {
                choice.Items.Add(new ListItem(string.Empty, string.Empty));
            }

            int[] chosen = new SPFieldLookupValueCollection(Convert.ToString(value)).Select(v => v.LookupId).ToArray();
            foreach (SPListItem option in SPContext.Current.ListItem.Web.Lists[new Guid(field.LookupList)].Items)
            {
                string shown = Convert.ToString(option[field.LookupField]);
                choice.Items.Add(new ListItem(shown, new SPFieldLookupValue(option.ID, shown).ToString()) { Selected = chosen.Contains(option.ID) });
            }

            return choice;
        }

        /// <summary>A choice list that also keeps a value the page's script offered beyond the field's choices.</summary>
        private class ChoiceList : DropDownList
        {
            public void Select(string value)
            {
                if (!string.IsNullOrEmpty(value) && Items.FindByValue(value) == null)
                {
                    Items.Add(value);
                }

                SelectedValue = Items.FindByValue(value) != null ? value : SelectedValue;
            }

            protected override bool LoadPostData(string postDataKey, NameValueCollection postCollection)
            {
                string posted = postCollection[postDataKey];
                if (posted != null && Items.FindByValue(posted) == null)
                {
                    Items.Add(posted);
                }

                return base.LoadPostData(postDataKey, postCollection);
            }
        }
    }

    /// <summary>
    /// Saves the form's item with the values of the page's form fields (and of its field controls, each checked and
    /// storing its value), then returns to Source or the list.
    /// </summary>
    public class SaveButton : Button
    {
        public SaveButton()
        {
            Text = "Save";
        }

        public SPControlMode ControlMode { get; set; }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            SPListItem item = SPContext.Current.ListItem;
            foreach (FormField field in Descendants<FormField>(Page).Where(f => f.ControlMode != SPControlMode.Display))
            {
                item[field.FieldName] = field.Value;
            }

            foreach (BaseFieldControl control in Descendants<BaseFieldControl>(Page).Where(c => c.ControlMode != SPControlMode.Display))
            {
                control.Validate();
                control.UpdateFieldValueInItem();
            }

            item.Update();
            GoBackButton.GoBack(Page);
        }

        private static System.Collections.Generic.IEnumerable<T> Descendants<T>(Control parent)
            where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                T field = control as T;
                if (field != null)
                {
                    yield return field;
                }

                foreach (T inner in Descendants<T>(control))
                {
                    yield return inner;
                }
            }
        }
    }

    /// <summary>Goes back to Source or the list without saving.</summary>
    public class GoBackButton : Button
    {
        public GoBackButton()
        {
            Text = "Cancel";
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            GoBack(Page);
        }

        /// <summary>Returns to the request's Source, else to the list's default view.</summary>
        internal static void GoBack(Page page)
        {
            page.Response.Redirect(page.Request.QueryString["Source"] ?? SPContext.Current.List.DefaultViewUrl, false);
        }
    }
}
