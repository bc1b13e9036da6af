#region Using

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.SelfService;

#endregion

namespace HarePoint.Web.UI
{
    /// <summary>
    /// A choice editor. A single selection is a list of the choices (<typeparamref name="TList" />; an empty item heads
    /// it where a value is not required); a multiple selection is one <typeparamref name="TItem" /> box per choice,
    /// each posted by its own name. Where fill-in is allowed, a <typeparamref name="TItem" /> ("Specify your own value")
    /// takes the value typed in a text box instead (several values separated by ';' in a multiple selection), and the
    /// validations check that text box. A value that is no choice and cannot be filled in is added as a choice, so that
    /// it is kept.
    /// </summary>
    public sealed class ChoiceControl<TList, TItem> : WebControl, INamingContainer, IValidated
        where TList : ListControl, new()
        where TItem : CheckBox, new()
    {
        #region Private fields

        private const string ChoiceGroupName = "choice";

        private readonly bool _isRequired;
        private readonly BaseValidation[] _validations;
        private readonly ListItemCollection _choices = new ListItemCollection();
        private string _cssClass;
        private bool _allowFillIn;
        private int _rows = 1;
        private ListSelectionMode _selectionMode = ListSelectionMode.Single;
        private string _validationGroup;

        private TList _list;
        private Panel _boxesPanel;
        private List<TItem> _boxes;
        private List<string> _boxValues;
        private TItem _listItem;
        private TItem _fillInItem;
        private TextBox _fillInText;
        private BaseValidator[] _validators;

        #endregion

        #region Constructor

        public ChoiceControl(bool isRequired, params BaseValidation[] validations)
            : base(HtmlTextWriterTag.Div)
        {
            _isRequired = isRequired;
            _validations = (validations ?? new BaseValidation[0]).Where(validation => validation != null).ToArray();
        }

        #endregion

        #region Public properties

        /// <summary>The choices offered.</summary>
        public ListItemCollection Choices
        {
            get { return _choices; }
        }

        /// <summary>The CSS class of the list and the fill-in text box (not of the control's own element).</summary>
        public override string CssClass
        {
            get { return _cssClass ?? string.Empty; }
            set
            {
                _cssClass = value;
                if (ChildControlsCreated)
                {
                    if (_list != null)
                        _list.CssClass = value;
                    if (_fillInText != null)
                        _fillInText.CssClass = value;
                }
            }
        }

        /// <summary>Whether a value that is no choice may be typed.</summary>
        public bool AllowFillIn
        {
            get { return _allowFillIn; }
            set
            {
                _allowFillIn = value;
                ChildControlsCreated = false;
            }
        }

        /// <summary>The rows the choices show in (a list box's rows, the height of the boxes of a multiple selection).</summary>
        public int Rows
        {
            get { return _rows; }
            set
            {
                _rows = value;
                ChildControlsCreated = false;
            }
        }

        public ListSelectionMode SelectionMode
        {
            get { return _selectionMode; }
            set
            {
                _selectionMode = value;
                ChildControlsCreated = false;
            }
        }

        public string ValidationGroup
        {
            get { return _validationGroup; }
            set
            {
                _validationGroup = value;
                if (ChildControlsCreated)
                    foreach (var validator in _validators)
                        validator.ValidationGroup = value;
            }
        }

        /// <summary>The value selected or filled in; empty for none.</summary>
        public string SelectedValue
        {
            get
            {
                EnsureChildControls();
                if (IsMultiple)
                    return SelectedValues.FirstOrDefault() ?? string.Empty;

                if (_fillInItem != null && _fillInItem.Checked && _fillInText.Text.Trim().Length > 0)
                    return _fillInText.Text.Trim();

                return _list.SelectedItem == null ? string.Empty : _list.SelectedItem.Value;
            }
            set
            {
                EnsureChildControls();
                if (IsMultiple)
                {
                    SelectedValues = string.IsNullOrEmpty(value) ? new string[0] : new[] { value };
                    return;
                }

                var text = value ?? string.Empty;
                var item = _list.Items.FindByValue(text);
                if (item == null && text.Length > 0 && _fillInItem == null)
                    item = AddExtraChoice(text);

                _list.ClearSelection();
                if (item != null)
                    item.Selected = true;

                if (_fillInItem != null)
                {
                    var fillIn = item == null && text.Length > 0;
                    _fillInItem.Checked = fillIn;
                    _listItem.Checked = !fillIn;
                    _fillInText.Text = fillIn ? text : string.Empty;
                }
            }
        }

        /// <summary>The values selected and filled in.</summary>
        public IEnumerable<string> SelectedValues
        {
            get
            {
                EnsureChildControls();
                if (!IsMultiple)
                {
                    var value = SelectedValue;
                    return string.IsNullOrEmpty(value) ? new string[0] : new[] { value };
                }

                var values = _boxValues.Where((value, index) => _boxes[index].Checked).ToList();
                if (_fillInItem != null && _fillInItem.Checked)
                    values.AddRange(SplitFillIn(_fillInText.Text).Where(value => !values.Contains(value)));

                return values.ToArray();
            }
            set
            {
                EnsureChildControls();
                var values = (value ?? new string[0]).Where(v => !string.IsNullOrEmpty(v)).Distinct().ToArray();
                if (!IsMultiple)
                {
                    SelectedValue = values.FirstOrDefault();
                    return;
                }

                var others = values.Where(v => !_boxValues.Contains(v)).ToArray();
                if (_fillInItem == null)
                {
                    foreach (var other in others)
                        AddExtraChoice(other);
                    others = new string[0];
                }

                for (var i = 0; i < _boxes.Count; i++)
                    _boxes[i].Checked = values.Contains(_boxValues[i]);

                if (_fillInItem != null)
                {
                    _fillInItem.Checked = others.Length > 0;
                    _fillInText.Text = string.Join("; ", others);
                }
            }
        }

        #endregion

        #region Private properties

        private bool IsMultiple
        {
            get { return _selectionMode == ListSelectionMode.Multiple; }
        }

        /// <summary>Values that are no choices but were selected, kept as choices from postback to postback.</summary>
        private string[] ExtraChoices
        {
            get { return (ViewState["ExtraChoices"] as string[]) ?? new string[0]; }
            set
            {
                ViewState["ExtraChoices"] = value;
                ViewState.SetItemDirty("ExtraChoices", true);
            }
        }

        #endregion

        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            Controls.Clear();
            _list = null;
            _boxesPanel = null;
            _boxes = new List<TItem>();
            _boxValues = new List<string>();
            _listItem = _fillInItem = null;
            _fillInText = null;

            var choices = _choices.Cast<ListItem>().Select(item => new ListItem(item.Text, item.Value))
                .Concat(ExtraChoices.Select(value => new ListItem(value)))
                .ToList();

            var table = new Table { CellPadding = 0, CellSpacing = 0, Width = Unit.Percentage(100) };
            if (IsMultiple)
            {
                _boxesPanel = new Panel { ID = "boxes", CssClass = "selfservice-choice-boxes" };
                if (_rows > 1)
                {
                    _boxesPanel.Height = Unit.Parse(string.Format(CultureInfo.InvariantCulture, "{0}em", _rows * 1.6), CultureInfo.InvariantCulture);
                    _boxesPanel.Style["overflow-y"] = "auto";
                }
                foreach (var choice in choices)
                    AddBox(choice);
                AddRow(table, null, _boxesPanel);
            }
            else
            {
                if (!_isRequired && !choices.Any(choice => choice.Value.Length == 0))
                    choices.Insert(0, new ListItem(string.Empty));

                _list = new TList { ID = "list", CssClass = CssClass, Width = Width };
                var listBox = _list as ListBox;
                if (listBox != null)
                {
                    listBox.Rows = Math.Max(_rows, 1);
                    listBox.SelectionMode = ListSelectionMode.Single;
                }
                _list.Items.AddRange(choices.ToArray());

                if (_allowFillIn)
                {
                    _listItem = CreateItem("choose", string.Empty);
                    _listItem.Checked = true;
                }
                AddRow(table, _listItem, _list);
            }

            if (_allowFillIn)
            {
                _fillInItem = CreateItem("fillIn", HttpUtility.HtmlEncode(Globals.GetLocalizedString("ChoiceControlFillInRequest")));
                _fillInText = new TextBox { ID = "fillInText", CssClass = CssClass, Width = Width };
                AddRow(table, null, _fillInItem);
                AddRow(table, new Literal(), _fillInText);
            }
            Controls.Add(table);

            var validators = new List<BaseValidator>();
            if (_isRequired)
            {
                var required = new CustomValidator { ID = "required", ErrorMessage = Globals.GetLocalizedString("EmptyFieldErrorMessage"), ValidateEmptyText = true };
                required.ServerValidate += (sender, args) => args.IsValid = SelectedValues.Any();
                validators.Add(required);
            }
            if (_fillInText != null)
            {
                foreach (var validator in _validations.Select(validation => validation.CreateValidator()))
                {
                    validator.ControlToValidate = _fillInText.ID;
                    validators.Add(validator);
                }
            }
            _validators = validators.ToArray();
            foreach (var validator in _validators)
            {
                validator.ValidationGroup = _validationGroup;
                validator.Enabled = Enabled;
                validator.Display = ValidatorDisplay.Dynamic;
                validator.CssClass = "ms-formvalidation";
                Controls.Add(validator);
            }

            base.CreateChildControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            EnsureChildControls();
            if (_list != null && !IsEnabled)
                _list.Attributes["disabled"] = "disabled";

            if (_list != null && _listItem != null)
                _list.Attributes["onchange"] = string.Format(CultureInfo.InvariantCulture, "document.getElementById('{0}').checked = true;", _listItem.ClientID);

            if (_fillInText != null)
                _fillInText.Attributes["onfocus"] = string.Format(CultureInfo.InvariantCulture, "document.getElementById('{0}').checked = true;", _fillInItem.ClientID);

            base.OnPreRender(e);
        }

        #region Private

        private TItem CreateItem(string id, string text)
        {
            var item = new TItem { ID = id, Text = text };
            var radioButton = (object)item as RadioButton;
            if (radioButton != null)
                radioButton.GroupName = ChoiceGroupName;
            return item;
        }

        private void AddBox(ListItem choice)
        {
            var box = CreateItem(string.Format(CultureInfo.InvariantCulture, "item{0}", _boxes.Count), HttpUtility.HtmlEncode(choice.Text));
            if ((object)box is RadioButton)
                ((RadioButton)(object)box).GroupName = string.Empty;
            _boxes.Add(box);
            _boxValues.Add(choice.Value);
            _boxesPanel.Controls.Add(box);
            _boxesPanel.Controls.Add(new LiteralControl("<br />"));
        }

        private ListItem AddExtraChoice(string value)
        {
            ExtraChoices = ExtraChoices.Concat(new[] { value }).ToArray();
            var choice = new ListItem(value);
            if (IsMultiple)
                AddBox(choice);
            else
                _list.Items.Add(choice);
            return choice;
        }

        private static void AddRow(Table table, Control item, Control editor)
        {
            var row = new TableRow();
            if (item != null)
            {
                var itemCell = new TableCell { Width = Unit.Pixel(20) };
                itemCell.Controls.Add(item);
                row.Cells.Add(itemCell);
            }
            var editorCell = new TableCell { ColumnSpan = item == null ? 2 : 1 };
            editorCell.Controls.Add(editor);
            row.Cells.Add(editorCell);
            table.Rows.Add(row);
        }

        private static IEnumerable<string> SplitFillIn(string text)
        {
            return (text ?? string.Empty).Split(';').Select(value => value.Trim()).Where(value => value.Length > 0).Distinct();
        }

        #endregion
    }
}
