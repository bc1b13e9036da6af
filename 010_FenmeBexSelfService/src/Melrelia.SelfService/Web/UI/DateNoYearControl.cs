using System;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Web.UI;

namespace HarePoint.SelfService.Web.UI
{
  /// <summary>
  /// A date editor where only the month and the day count: a drop-down of the months and one of the days, each headed
  /// by an empty item. The date's year is the one of the date set last (a leap year, 2000, where none was set or the
  /// day is not in it); a day past the month's end is the month's last day.
  /// </summary>
  public sealed class DateNoYearControl : WebControl, INamingContainer, IValidated
  {
    private const int LeapYear = 2000;

    private readonly bool _isRequired;
    private string _validationGroup;
    private DropDownList _month;
    private DropDownList _day;
    private CustomValidator _requiredValidator;

    public DateNoYearControl(bool isRequired)
    {
      _isRequired = isRequired;
    }

    public string ValidationGroup
    {
      get { return _validationGroup; }
      set
      {
        _validationGroup = value;
        if (ChildControlsCreated && _requiredValidator != null)
          _requiredValidator.ValidationGroup = value;
      }
    }

    /// <summary>Whether the month or the day is not chosen.</summary>
    public bool Empty
    {
      get
      {
        EnsureChildControls();
        return string.IsNullOrEmpty(_month.SelectedValue) || string.IsNullOrEmpty(_day.SelectedValue);
      }
    }

    /// <summary>The date of the month and day chosen.</summary>
    public DateTime SelectedDate
    {
      get
      {
        EnsureChildControls();
        if (Empty)
          return DateTime.MinValue;
        var month = int.Parse(_month.SelectedValue, CultureInfo.InvariantCulture);
        var day = int.Parse(_day.SelectedValue, CultureInfo.InvariantCulture);
        var year = Year;
        if (day > DateTime.DaysInMonth(year, month))
          year = LeapYear;
        return new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));
      }
      set
      {
        EnsureChildControls();
        Year = value.Year;
        Select(_month, value.Month);
        Select(_day, value.Day);
      }
    }

    private int Year
    {
      get { return ViewState["Year"] is int ? (int)ViewState["Year"] : LeapYear; }
      set
      {
        ViewState["Year"] = value;
        ViewState.SetItemDirty("Year", true);
      }
    }

    /// <summary>Empties the month and the day.</summary>
    public void ClearSelection()
    {
      EnsureChildControls();
      _month.ClearSelection();
      _day.ClearSelection();
    }

    protected override void OnLoad(EventArgs e)
    {
      EnsureChildControls();
      base.OnLoad(e);
    }

    protected override void CreateChildControls()
    {
      Controls.Clear();
      _month = new DropDownList { ID = "month", CssClass = "ms-input" };
      _month.Items.Add(new ListItem(string.Empty, string.Empty));
      _month.Items.AddRange(Enumerable.Range(1, 12)
        .Select(month => new ListItem(CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month), month.ToString(CultureInfo.InvariantCulture)))
        .ToArray());
      _day = new DropDownList { ID = "day", CssClass = "ms-input" };
      _day.Items.Add(new ListItem(string.Empty, string.Empty));
      _day.Items.AddRange(Enumerable.Range(1, 31)
        .Select(day => new ListItem(day.ToString(CultureInfo.CurrentCulture), day.ToString(CultureInfo.InvariantCulture)))
        .ToArray());
      Controls.Add(_month);
      Controls.Add(new LiteralControl("&nbsp;"));
      Controls.Add(_day);
      if (_isRequired)
      {
        _requiredValidator = new CustomValidator
        {
          ID = "required",
          ErrorMessage = Globals.GetLocalizedString("EmptyFieldErrorMessage"),
          ValidateEmptyText = true,
          ValidationGroup = _validationGroup,
          Enabled = Enabled,
          Display = ValidatorDisplay.Dynamic,
          CssClass = "ms-formvalidation"
        };
        _requiredValidator.ServerValidate += (sender, args) => args.IsValid = !Empty;
        Controls.Add(_requiredValidator);
      }
      base.CreateChildControls();
    }

    protected override void OnPreRender(EventArgs e)
    {
      EnsureChildControls();
      if (!IsEnabled)
        _month.Attributes["disabled"] = _day.Attributes["disabled"] = "disabled";
      base.OnPreRender(e);
    }

    private static void Select(ListControl list, int value)
    {
      list.ClearSelection();
      var item = list.Items.FindByValue(value.ToString(CultureInfo.InvariantCulture));
      if (item != null)
        item.Selected = true;
    }
  }
}
