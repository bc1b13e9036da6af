// Stand-in for SharePoint's list field iterator: the fields of a list form's item, each rendered by its field's
// control. Not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A row for each field of the form's item that the form shows (not hidden, read-only or SharePoint's own
    /// metadata; ShowInNewForm or ShowInEditForm not false): its title and its field's FieldRenderingControl, else a
    /// FormField, in New mode for a new item (whose fields start at their default values), else in Edit mode.
    /// The item keeps the values entered from postback to postback (in a hidden field, not in view state): on a
    /// postback each field's control, in the fields' order, takes its posted value into the item before the next
    /// one is made, so that a control sees the values chosen above it.
    /// </summary>
    public class ListFieldIterator : Control, INamingContainer
    {
        private const string KeptValues = "__SPListFormValues";
        private readonly List<Control> controls = new List<Control>();
        private List<SPField> fields;

        public ListFieldIterator()
        {
            EnableViewState = false;
        }

        /// <summary>The form's mode; unset: New for a new item, else Edit.</summary>
        public SPControlMode ControlMode { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPListItem item = SPContext.Current.ListItem;
            SPControlMode mode = ControlMode != SPControlMode.Invalid ? ControlMode : item.ID == 0 ? SPControlMode.New : SPControlMode.Edit;
            fields = item.Fields.Where(f => Shows(f, mode)).ToList();
            string kept = Page.IsPostBack ? Page.Request.Form[KeptValues] : null;
            Dictionary<string, string> values = kept == null ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(kept);
            foreach (SPField field in fields)
            {
                if (values != null)
                {
                    item[field.InternalName] = values.ContainsKey(field.InternalName) ? values[field.InternalName] : null;
                }
                else if (mode == SPControlMode.New)
                {
                    item[field.InternalName] = field is SPFieldChoice ? ((SPFieldChoice)field).DefaultValue : field.Data.DefaultValue;
                }
            }

            Table table = new Table { CssClass = "ms-formtable" };
            Controls.Add(table);
            foreach (SPField field in fields)
            {
                BaseFieldControl custom = field.FieldRenderingControl;
                Control control = custom ?? (Control)new FormField { FieldName = field.InternalName, ControlMode = mode };
                if (custom != null)
                {
                    custom.FieldName = custom.FieldName ?? field.InternalName;
                    custom.ControlMode = mode;
                }

                control.ID = field.InternalName;
                TableRow row = new TableRow();
                table.Rows.Add(row);
                row.Cells.Add(new TableCell { CssClass = "ms-formlabel", Text = HttpUtility.HtmlEncode(field.Title) });
                TableCell cell = new TableCell { CssClass = "ms-formbody" };
                row.Cells.Add(cell);
                cell.Controls.Add(control);
                controls.Add(control);
                if (Page.IsPostBack)
                {
                    TakePostedValue(control);
                }
            }
        }

        /// <summary>Stores each control's value in the item and keeps the values in the page for its next postback.</summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            SPListItem item = SPContext.Current.ListItem;
            controls.ForEach(Store);
            Dictionary<string, string> values = fields.ToDictionary(f => f.InternalName, f => item[f.InternalName] == null ? null : Convert.ToString(item[f.InternalName], CultureInfo.InvariantCulture));
            Page.ClientScript.RegisterHiddenField(KeptValues, new JavaScriptSerializer().Serialize(values));
        }

        /// <summary>Whether the form shows the field: not hidden or read-only, not SharePoint's own (ID, Created, Modified, Created By, ...).</summary>
        private static bool Shows(SPField field, SPControlMode mode)
        {
            return !field.Hidden && !field.ReadOnlyField
                && !SPWeb.BaseFields().Any(f => f.InternalName == field.InternalName)
                && (mode == SPControlMode.New ? field.ShowInNewForm : field.ShowInEditForm) != false;
        }

        /// <summary>Makes the control's inputs, loads their posted values and stores the control's value in the item.</summary>
        private void TakePostedValue(Control control)
        {
            if (control is BaseFieldControl)
            {
                ((BaseFieldControl)control).EnsureControls();
            }
            else
            {
                ((FormField)control).EnsureInput();
            }

            foreach (Control input in Descendants(control).Where(c => c is IPostBackDataHandler && Page.Request.Form[c.UniqueID] != null))
            {
                ((IPostBackDataHandler)input).LoadPostData(input.UniqueID, Page.Request.Form);
            }

            Store(control);
        }

        private static void Store(Control control)
        {
            BaseFieldControl custom = control as BaseFieldControl;
            FormField plain = control as FormField;
            if (custom != null)
            {
                custom.UpdateFieldValueInItem();
            }
            else
            {
                SPContext.Current.ListItem[plain.FieldName] = plain.Value;
            }
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control inner in Descendants(control))
                {
                    yield return inner;
                }
            }
        }
    }
}
