// Stand-in for DevExpress's ASPxGridView (DevExpress.Web.ASPxGridView): not the real product. It binds to a list of
// objects and renders the current page as a table: a DataRow template or one cell per visible column (text from
// CustomColumnDisplayText is written as given, as HTML; other values encoded), then a PreviewRow template. Header
// links sort, header filter lists filter (the criteria text of DevExpress.Data.Filtering), grouped columns give group
// rows with the group summaries, a command column gives selection check boxes and custom buttons. Pager, sort, filter
// and grid commands post back ("PN2", "SO1", "HF1|criteria", "FC", "CB3|button", "CCparameter"). Grouping, sorting,
// filters, the selection (by KeyFieldName), the settings and group summaries are kept in view state; a DataSource
// given without DataBind is read when the rows are first needed; a grid given none raises DataBinding for it then.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Data;
using DevExpress.Data.Filtering;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxClasses.Internal;
using DevExpress.Web.Data;

namespace DevExpress.Web.ASPxGridView
{
    public class ASPxGridView : ASPxWebControl, INamingContainer, IPostBackEventHandler, IPostBackDataHandler
    {
        private readonly WebDataProxy data = new WebDataProxy();
        private readonly Dictionary<string, Control> containers = new Dictionary<string, Control>();
        private readonly Dictionary<GridViewColumn, Control> headers = new Dictionary<GridViewColumn, Control>();
        private object dataSource;
        private bool dataBound;
        private bool dataRequested;
        private List<int> visibleRows;
        private bool rowsCreated;
        private bool showFilterControl;

        public ASPxGridView()
            : base(HtmlTextWriterTag.Table)
        {
            AutoGenerateColumns = true;
            Columns = new GridViewColumnCollection(this);
            Templates = new GridViewTemplates();
            GroupSummary = new ASPxSummaryItemCollection();
            Selection = new GridViewSelection(this);
            ClientSideEvents = new GridViewClientSideEvents();
            Settings = new ASPxGridViewSettings();
            SettingsBehavior = new ASPxGridViewBehaviorSettings();
            SettingsPager = new ASPxGridViewPagerSettings();
            SettingsText = new ASPxGridViewTextSettings();
            SettingsCookies = new ASPxGridViewCookiesSettings();
            SettingsDetail = new ASPxGridViewDetailSettings();
            SettingsLoadingPanel = new ASPxGridViewLoadingPanelSettings();
            SettingsCustomizationWindow = new ASPxGridViewCustomizationWindowSettings();
        }

        public event ASPxGridViewColumnDisplayTextEventHandler CustomColumnDisplayText;

        public event ASPxGridViewHeaderFilterEventHandler HeaderFilterFillItems;

        public event ASPxGridViewCustomButtonCallbackEventHandler CustomButtonCallback;

        public event ASPxGridViewCustomCallbackEventHandler CustomCallback;

        public event ASPxGridViewTableCommandCellEventHandler HtmlCommandCellPrepared;

        public event ASPxGridViewCommandButtonEventHandler CommandButtonInitialize;

        /// <summary>The rows; read when DataBind is called or, if it is not, when the grid first needs them.</summary>
        public object DataSource
        {
            get
            {
                return dataSource;
            }

            set
            {
                dataSource = value;
                dataBound = false;
                Changed();
            }
        }

        public string KeyFieldName { get; set; }

        /// <summary>Makes one data column per field of the first row when DataBind finds no columns.</summary>
        public bool AutoGenerateColumns { get; set; }

        public bool FilterEnabled
        {
            get { return State("FilterEnabled", true); }
            set { ViewState["FilterEnabled"] = value; }
        }

        public bool EnableCallBacks
        {
            get { return State("EnableCallBacks", true); }
            set { ViewState["EnableCallBacks"] = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewColumnCollection Columns { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewTemplates Templates { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ASPxSummaryItemCollection GroupSummary { get; }

        public GridViewSelection Selection { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewClientSideEvents ClientSideEvents { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ASPxGridViewSettings Settings { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ASPxGridViewBehaviorSettings SettingsBehavior { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ASPxGridViewPagerSettings SettingsPager { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ASPxGridViewTextSettings SettingsText { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ASPxGridViewCookiesSettings SettingsCookies { get; }

        public ASPxGridViewDetailSettings SettingsDetail { get; }

        public ASPxGridViewLoadingPanelSettings SettingsLoadingPanel { get; }

        public ASPxGridViewCustomizationWindowSettings SettingsCustomizationWindow { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewStyles Styles
        {
            get { return (GridViewStyles)StylesBase; }
        }

        /// <summary>The page shown, kept in view state and set by the pager's postbacks.</summary>
        public int PageIndex
        {
            get { return State("PageIndex", 0); }

            set
            {
                ViewState["PageIndex"] = value;
                rowsCreated = false;
            }
        }

        /// <summary>The number of data rows that pass the filters (group rows are not counted).</summary>
        public int VisibleRowCount
        {
            get { return VisibleRows.Count; }
        }

        private int PageCount
        {
            get { return SettingsPager.PageSize > 0 ? Math.Max(1, (VisibleRowCount + SettingsPager.PageSize - 1) / SettingsPager.PageSize) : 1; }
        }

        /// <summary>Data row indexes, filtered and in shown order (grouped fields first, then the sorted field).</summary>
        private List<int> VisibleRows
        {
            get
            {
                if (!dataBound && dataSource == null && !dataRequested)
                {
                    dataRequested = true;
                    OnDataBinding(EventArgs.Empty);
                }

                if (!dataBound && dataSource != null)
                {
                    BindData();
                }

                if (visibleRows == null)
                {
                    string[] filters = State("Filters", new string[0]);
                    IEnumerable<int> rows = Enumerable.Range(0, data.Count)
                        .Where(i => Enumerable.Range(0, filters.Length / 2).All(f => GridFilter.Matches(filters[2 * f + 1], name => data.GetValue(i, name))));
                    List<string> order = State("Groups", new string[0]).ToList();
                    string sort = State<string>("SortField", null);
                    if (!string.IsNullOrEmpty(sort) && !order.Contains(sort))
                    {
                        order.Add(sort);
                    }

                    IOrderedEnumerable<int> ordered = null;
                    foreach (string field in order)
                    {
                        bool descending = field == sort && State("SortDescending", false);
                        Func<int, object> key = i => data.GetValue(i, field);
                        ordered = ordered == null
                            ? (descending ? rows.OrderByDescending(key, ValueComparer.Instance) : rows.OrderBy(key, ValueComparer.Instance))
                            : (descending ? ordered.ThenByDescending(key, ValueComparer.Instance) : ordered.ThenBy(key, ValueComparer.Instance));
                    }

                    visibleRows = (ordered ?? rows).ToList();
                }

                return visibleRows;
            }
        }

        public override void DataBind()
        {
            OnDataBinding(EventArgs.Empty);
            BindData();
            rowsCreated = false;
        }

        /// <summary>The bound object of a row, by its visible index.</summary>
        public object GetRow(int visibleIndex)
        {
            return visibleIndex >= 0 && visibleIndex < VisibleRows.Count ? data.GetRow(VisibleRows[visibleIndex]) : null;
        }

        /// <summary>The DataRow behind a row bound from a DataTable or DataView.</summary>
        public DataRow GetDataRow(int visibleIndex)
        {
            DataRowView view = GetRow(visibleIndex) as DataRowView;
            return view != null ? view.Row : GetRow(visibleIndex) as DataRow;
        }

        /// <summary>One field's value, or an object[] of several.</summary>
        public object GetRowValues(int visibleIndex, params string[] fieldNames)
        {
            object[] values = fieldNames.Select(f => GetValue(visibleIndex, f)).ToArray();
            return values.Length == 1 ? values[0] : values;
        }

        /// <summary>For each selected row that passes the filters: one field's value, or an object[] of several.</summary>
        public List<object> GetSelectedFieldValues(params string[] fieldNames)
        {
            return Enumerable.Range(0, VisibleRowCount).Where(Selection.IsRowSelected).Select(i => GetRowValues(i, fieldNames)).ToList();
        }

        public ReadOnlyCollection<GridViewDataColumn> GetGroupedColumns()
        {
            return State("Groups", new string[0]).Select(f => Columns.OfType<GridViewDataColumn>().FirstOrDefault(c => c.FieldName == f))
                .Where(c => c != null).ToList().AsReadOnly();
        }

        /// <summary>Groups by a data column (after the columns grouped already); returns its group index.</summary>
        public int GroupBy(GridViewColumn column)
        {
            GridViewDataColumn dataColumn = column as GridViewDataColumn;
            return dataColumn != null ? dataColumn.GroupBy() : -1;
        }

        /// <summary>The control of a column's header template, by its ID.</summary>
        public Control FindHeaderTemplateControl(GridViewColumn column, string id)
        {
            EnsureChildControls();
            EnsureHeaders();
            Control container;
            return column != null && headers.TryGetValue(column, out container) ? container.FindControl(id) : null;
        }

        /// <summary>Shows the filter bar (the filters in force and a link that clears them) in this response.</summary>
        public void ShowFilterControl()
        {
            showFilterControl = true;
        }

        /// <summary>Ends row editing; this grid does not edit rows.</summary>
        public void UpdateEdit()
        {
        }

        internal object GetRowKey(int visibleIndex)
        {
            return GetValue(visibleIndex, KeyFieldName);
        }

        /// <summary>The key a row is selected by: its KeyFieldName value, or its data index.</summary>
        internal string SelectionKey(int visibleIndex)
        {
            object key = string.IsNullOrEmpty(KeyFieldName) ? (object)VisibleRows[visibleIndex] : GetRowKey(visibleIndex);
            return Convert.ToString(key, CultureInfo.InvariantCulture);
        }

        internal int GroupIndexOf(GridViewDataColumn column)
        {
            return Array.IndexOf(State("Groups", new string[0]), column.FieldName);
        }

        internal void SetGroupIndex(GridViewDataColumn column, int index)
        {
            List<string> groups = State("Groups", new string[0]).Where(f => f != column.FieldName).ToList();
            if (index >= 0)
            {
                groups.Insert(Math.Min(index, groups.Count), column.FieldName);
            }

            ViewState["Groups"] = groups.ToArray();
            Changed();
        }

        internal void SetState(string key, object value)
        {
            ViewState[key] = value;
        }

        internal T State<T>(string key, T fallback)
        {
            object value = ViewState[key];
            return value is T ? (T)value : fallback;
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            string argument = eventArgument ?? string.Empty;
            string rest = argument.Length >= 2 ? argument.Substring(2) : string.Empty;
            int number;
            int.TryParse(rest.Split('|')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
            switch (argument.Length >= 2 ? argument.Substring(0, 2) : argument)
            {
                case "PN":
                    PageIndex = number;
                    break;
                case "SO":
                    string field = Columns.Count > number && Columns[number] is GridViewDataColumn ? ((GridViewDataColumn)Columns[number]).FieldName : null;
                    ViewState["SortDescending"] = field == State<string>("SortField", null) && !State("SortDescending", false);
                    ViewState["SortField"] = field;
                    Changed();
                    break;
                case "HF":
                    GridViewDataColumn column = Columns.Count > number ? Columns[number] as GridViewDataColumn : null;
                    if (column != null)
                    {
                        SetFilter(column.FieldName, rest.Substring(rest.IndexOf('|') + 1));
                    }

                    break;
                case "FC":
                    ViewState["Filters"] = new string[0];
                    PageIndex = 0;
                    Changed();
                    break;
                case "CB":
                    if (CustomButtonCallback != null)
                    {
                        CustomButtonCallback(this, new ASPxGridViewCustomButtonCallbackEventArgs(rest.Substring(rest.IndexOf('|') + 1), number));
                    }

                    break;
                case "CC":
                    if (CustomCallback != null)
                    {
                        CustomCallback(this, new ASPxGridViewCustomCallbackEventArgs(rest));
                    }

                    break;
            }
        }

        /// <summary>The hidden field named after the grid lists the selectable rows shown; their posted boxes select them.</summary>
        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            string[] shown = (postCollection[postDataKey] ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            string[] ticked = postCollection.GetValues(postDataKey + "$S") ?? new string[0];
            Selection.SetKeys(Selection.Keys.Except(shown).Concat(ticked));
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        /// <summary>The settings and group summaries are kept too: pages set them on the first request only.</summary>
        protected override object SaveViewState()
        {
            return new object[] { base.SaveViewState(), SettingsBags(), GroupSummary.ToArray() };
        }

        protected override void LoadViewState(object savedState)
        {
            object[] state = savedState as object[];
            if (state == null || state.Length != 3 || !(state[1] is object[]))
            {
                base.LoadViewState(savedState);
                return;
            }

            base.LoadViewState(state[0]);
            object[] saved = (object[])state[1];
            object[] bags = SettingsBags();
            for (int i = 0; i < bags.Length && i < saved.Length; i++)
            {
                CopySettings(saved[i], bags[i]);
            }

            GroupSummary.Clear();
            foreach (ASPxSummaryItem item in (ASPxSummaryItem[])state[2])
            {
                GroupSummary.Add(item);
            }
        }

        protected override StylesBase CreateStyles()
        {
            return new GridViewStyles();
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            EnsureHeaders();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            EnsureChildControls();
            EnsureHeaders();
            EnsureRows();
            string client = "window[" + RenderUtils.Quote(ClientInstanceName ?? ClientID) + "] = { PerformCallback: function(parameter) { "
                + Page.ClientScript.GetPostBackEventReference(this, "CC").Replace("'CC'", "'CC' + parameter") + "; } };";
            RenderUtils.RegisterStartupScript(this, client);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            if (Settings.GridLines != GridLines.None)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Rules,
                    Settings.GridLines == GridLines.Horizontal ? "rows" : Settings.GridLines == GridLines.Vertical ? "cols" : "all");
            }

            if (ID == null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            }

            string cssClass = CssClass;
            CssClass = (cssClass + " " + Styles.Table.CssClass).Trim();
            base.AddAttributesToRender(writer);
            CssClass = cssClass;
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            EnsureRows();
            List<GridViewColumn> columns = Columns.Where(c => c.Visible && !(c is GridViewDataColumn && !Settings.ShowGroupedColumns && GroupIndexOf((GridViewDataColumn)c) >= 0)).ToList();
            List<GridViewDataColumn> grouped = GetGroupedColumns().ToList();
            int span = Math.Max(1, columns.Count);
            if (Settings.ShowTitlePanel)
            {
                RenderWideRow(writer, span, null, w => w.WriteEncodedText(SettingsText.Title ?? string.Empty));
            }

            string[] filters = State("Filters", new string[0]);
            if (showFilterControl || (filters.Length > 0 && Settings.ShowFilterBar == GridViewStatusBarMode.Visible))
            {
                RenderWideRow(writer, span, null, w => RenderFilterBar(w, filters));
            }

            if (Settings.ShowColumnHeaders && columns.Count > 0)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                foreach (GridViewColumn column in columns)
                {
                    Styles.Header.AddAttributesToRender(writer);
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);
                    RenderHeader(writer, column);
                    writer.RenderEndTag();
                }

                writer.RenderEndTag();
            }

            if (VisibleRowCount == 0)
            {
                Control empty;
                RenderWideRow(writer, span, null, w =>
                {
                    if (containers.TryGetValue("DXEmptyRow", out empty))
                    {
                        empty.RenderControl(w);
                    }
                    else
                    {
                        w.WriteEncodedText(SettingsText.EmptyDataRow ?? "No data to display");
                    }
                });
            }

            List<string> shownKeys = new List<string>();
            int first = FirstRowOnPage();
            object[] previous = null;
            for (int i = first; i < Math.Min(VisibleRowCount, first + RowsOnPage()); i++)
            {
                object[] groupValues = grouped.Select(c => GetValue(i, c.FieldName)).ToArray();
                for (int level = 0; level < grouped.Count; level++)
                {
                    if (previous == null || !Enumerable.Range(0, level + 1).All(l => Equals(previous[l], groupValues[l])))
                    {
                        RenderGroupRow(writer, span, grouped, groupValues, level, i);
                    }
                }

                previous = groupValues;
                RenderRow(writer, columns, span, i, i - first, shownKeys);
            }

            if (SettingsPager.PageSize > 0 && PageCount > 1)
            {
                RenderWideRow(writer, span, null, RenderPager);
            }

            if (shownKeys.Count > 0)
            {
                writer.Write(string.Format(CultureInfo.InvariantCulture, "<tr style=\"display:none\"><td><input type=\"hidden\" name=\"{0}\" value=\"{1}\" /></td></tr>",
                    UniqueID, HttpUtility.HtmlAttributeEncode(string.Join("|", shownKeys))));
            }
        }

        private void RenderHeader(HtmlTextWriter writer, GridViewColumn column)
        {
            Control template;
            GridViewDataColumn dataColumn = column as GridViewDataColumn;
            if (headers.TryGetValue(column, out template))
            {
                template.RenderControl(writer);
            }
            else if (dataColumn != null && SettingsBehavior.AllowSort && Page != null)
            {
                bool sorted = dataColumn.FieldName == State<string>("SortField", null);
                string arrow = sorted ? (State("SortDescending", false) ? " \u25BC" : " \u25B2") : string.Empty;
                writer.Write("<a href=\"" + Page.ClientScript.GetPostBackClientHyperlink(this, "SO" + Columns.IndexOf(column).ToString(CultureInfo.InvariantCulture)) + "\">");
                writer.WriteEncodedText((column.Caption ?? string.Empty) + arrow);
                writer.Write("</a>");
            }
            else
            {
                writer.WriteEncodedText(column.Caption ?? string.Empty);
            }

            if (dataColumn != null && Settings.ShowHeaderFilterButton && FilterEnabled && Page != null)
            {
                RenderHeaderFilter(writer, dataColumn);
            }
        }

        /// <summary>A list of the column's header filter values (from HeaderFilterFillItems); picking one posts its criteria.</summary>
        private void RenderHeaderFilter(HtmlTextWriter writer, GridViewDataColumn column)
        {
            ASPxGridViewHeaderFilterEventArgs args = new ASPxGridViewHeaderFilterEventArgs(column);
            args.AddShowAll();
            OperandProperty field = new OperandProperty(column.FieldName);
            IEnumerable<object> values = Enumerable.Range(0, data.Count).Select(i => data.GetValue(i, column.FieldName)).Where(v => v != null)
                .Select(v => v is DateTime ? ((DateTime)v).Date : v).Distinct().OrderBy(v => v, ValueComparer.Instance);
            foreach (object value in values)
            {
                string text = value is DateTime ? ((DateTime)value).ToShortDateString() : column.GetDisplayText(value);
                string query = value is DateTime
                    ? (field >= new OperandValue(value)) + " And " + (field < new OperandValue(((DateTime)value).AddDays(1)))
                    : (field == new OperandValue(value)).ToString();
                args.AddValue(text, Convert.ToString(value, CultureInfo.InvariantCulture), query);
            }

            if (HeaderFilterFillItems != null)
            {
                HeaderFilterFillItems(this, args);
            }

            string current = Filter(column.FieldName);
            string post = Page.ClientScript.GetPostBackEventReference(this, "HF" + Columns.IndexOf(column).ToString(CultureInfo.InvariantCulture) + "|")
                .Replace("|')", "|' + this.value)");
            writer.Write(" <select onchange=\"" + HttpUtility.HtmlAttributeEncode(post) + "\"><option value=\"\"></option>");
            foreach (FilterValue value in args.Values)
            {
                writer.Write(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\"{1}>{2}</option>", HttpUtility.HtmlAttributeEncode(value.Query),
                    current.Length > 0 && value.Query == current ? " selected=\"selected\"" : string.Empty, HttpUtility.HtmlEncode(value.DisplayText)));
            }

            writer.Write("</select>");
        }

        private void RenderFilterBar(HtmlTextWriter writer, string[] filters)
        {
            writer.WriteEncodedText(string.Join(" And ", Enumerable.Range(0, filters.Length / 2).Select(f => filters[2 * f + 1])));
            if (Page != null)
            {
                writer.Write(" <a href=\"" + Page.ClientScript.GetPostBackClientHyperlink(this, "FC") + "\">Clear</a>");
            }
        }

        /// <summary>A group row: the column, the group's value and its summaries (the group's rows are adjacent in shown order).</summary>
        private void RenderGroupRow(HtmlTextWriter writer, int span, List<GridViewDataColumn> grouped, object[] groupValues, int level, int visibleIndex)
        {
            Func<int, bool> inGroup = i => Enumerable.Range(0, level + 1).All(l => Equals(GetValue(i, grouped[l].FieldName), groupValues[l]));
            int start = visibleIndex;
            while (start > 0 && inGroup(start - 1))
            {
                start--;
            }

            List<int> rows = Enumerable.Range(start, VisibleRowCount - start).TakeWhile(inGroup).ToList();
            List<string> summaries = GroupSummary.Select(s => Summary(s, rows)).Where(s => s != null).ToList();
            string text = grouped[level].Caption + ": " + grouped[level].GetDisplayText(groupValues[level])
                + (summaries.Count > 0 ? " (" + string.Join(", ", summaries) + ")" : string.Empty);
            RenderWideRow(writer, span, Styles.GroupRow, w =>
            {
                w.Write(new string('\u00A0', 4 * level));
                w.WriteEncodedText(text);
            });
        }

        private string Summary(ASPxSummaryItem item, List<int> rows)
        {
            List<double> values = item.SummaryType == SummaryItemType.Count ? null
                : rows.Select(i => GetValue(i, item.FieldName)).Where(v => v != null && Type.GetTypeCode(v.GetType()) >= TypeCode.SByte && Type.GetTypeCode(v.GetType()) <= TypeCode.Decimal).Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToList();
            switch (item.SummaryType)
            {
                case SummaryItemType.Count:
                    return "Count=" + rows.Count.ToString(CultureInfo.CurrentCulture);
                case SummaryItemType.Sum:
                    return "Sum=" + values.Sum().ToString(CultureInfo.CurrentCulture);
                case SummaryItemType.Min:
                    return values.Count > 0 ? "Min=" + values.Min().ToString(CultureInfo.CurrentCulture) : null;
                case SummaryItemType.Max:
                    return values.Count > 0 ? "Max=" + values.Max().ToString(CultureInfo.CurrentCulture) : null;
                case SummaryItemType.Average:
                    return values.Count > 0 ? "Avg=" + values.Average().ToString(CultureInfo.CurrentCulture) : null;
                default:
                    return null;
            }
        }

        private string Filter(string fieldName)
        {
            string[] filters = State("Filters", new string[0]);
            int index = Array.IndexOf(filters, fieldName);
            return index >= 0 && index % 2 == 0 && index + 1 < filters.Length ? filters[index + 1] : string.Empty;
        }

        private void SetFilter(string fieldName, string criteria)
        {
            List<string> filters = new List<string>();
            string[] old = State("Filters", new string[0]);
            for (int f = 0; f + 1 < old.Length; f += 2)
            {
                if (old[f] != fieldName)
                {
                    filters.Add(old[f]);
                    filters.Add(old[f + 1]);
                }
            }

            if (!string.IsNullOrEmpty(criteria))
            {
                filters.Add(fieldName);
                filters.Add(criteria);
            }

            ViewState["Filters"] = filters.ToArray();
            PageIndex = 0;
            Changed();
        }

        /// <summary>Reads the rows of the data source (and makes the columns, when they are generated).</summary>
        private void BindData()
        {
            data.Bind(dataSource);
            dataBound = true;
            visibleRows = null;
            if (AutoGenerateColumns && Columns.Count == 0)
            {
                foreach (PropertyDescriptor field in data.GetFields())
                {
                    Columns.Add(new GridViewDataColumn(field.Name));
                }
            }
        }

        private static void CopySettings(object from, object to)
        {
            foreach (PropertyInfo property in to.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                object value = property.GetValue(from);
                if (property.CanWrite)
                {
                    property.SetValue(to, value);
                }
                else if (value != null && value.GetType().IsSerializable && !property.PropertyType.IsValueType)
                {
                    CopySettings(value, property.GetValue(to));
                }
            }
        }

        private object[] SettingsBags()
        {
            return new object[] { Settings, SettingsBehavior, SettingsPager, SettingsText, SettingsCookies, SettingsDetail, SettingsLoadingPanel, SettingsCustomizationWindow };
        }

        private void Changed()
        {
            visibleRows = null;
            rowsCreated = false;
        }

        private object GetValue(int visibleIndex, string fieldName)
        {
            return visibleIndex >= 0 && visibleIndex < VisibleRows.Count ? data.GetValue(VisibleRows[visibleIndex], fieldName) : null;
        }

        private int FirstRowOnPage()
        {
            return SettingsPager.PageSize > 0 ? Math.Max(0, Math.Min(PageIndex, PageCount - 1)) * SettingsPager.PageSize : 0;
        }

        private int RowsOnPage()
        {
            return SettingsPager.PageSize > 0 ? SettingsPager.PageSize : VisibleRowCount;
        }

        /// <summary>Instantiates the header templates of the columns into their containers (once each).</summary>
        private void EnsureHeaders()
        {
            foreach (GridViewColumn column in Columns.Where(c => c.HeaderTemplate != null && !headers.ContainsKey(c)))
            {
                GridViewHeaderTemplateContainer container = new GridViewHeaderTemplateContainer(this, column);
                container.ID = "DXHeader" + Columns.IndexOf(column).ToString(CultureInfo.InvariantCulture);
                column.HeaderTemplate.InstantiateIn(container);
                Controls.Add(container);
                headers.Add(column, container);
            }
        }

        /// <summary>Instantiates the templates of the rows on the current page into their containers.</summary>
        private void EnsureRows()
        {
            if (rowsCreated)
            {
                return;
            }

            rowsCreated = true;
            foreach (Control old in containers.Values)
            {
                Controls.Remove(old);
            }

            containers.Clear();
            if (VisibleRowCount == 0)
            {
                AddContainer(Templates.EmptyDataRow, new GridViewBaseRowTemplateContainer(this, -1), "DXEmptyRow");
            }

            int first = FirstRowOnPage();
            for (int i = first; i < Math.Min(VisibleRowCount, first + RowsOnPage()); i++)
            {
                AddContainer(Templates.DataRow, new GridViewDataRowTemplateContainer(this, i), "DXDataRow" + i);
                if (Settings.ShowPreview)
                {
                    AddContainer(Templates.PreviewRow, new GridViewPreviewRowTemplateContainer(this, i), "DXPreviewRow" + i);
                }
            }
        }

        private void AddContainer(ITemplate template, GridViewBaseRowTemplateContainer container, string id)
        {
            if (template == null)
            {
                return;
            }

            container.ID = id;
            template.InstantiateIn(container);
            Controls.Add(container);
            containers.Add(id, container);
            container.DataBind();
        }

        private void RenderRow(HtmlTextWriter writer, List<GridViewColumn> columns, int span, int visibleIndex, int indexOnPage, List<string> shownKeys)
        {
            Control container;
            if (containers.TryGetValue("DXDataRow" + visibleIndex, out container))
            {
                RenderWideRow(writer, span, null, container.RenderControl);
            }
            else
            {
                bool selected = Selection.IsRowSelected(visibleIndex);
                Style rowStyle = selected ? Styles.SelectedRow : indexOnPage % 2 == 1 ? Styles.AlternatingRow : null;
                if (rowStyle != null)
                {
                    rowStyle.AddAttributesToRender(writer);
                }

                if (!string.IsNullOrEmpty(ClientSideEvents.ContextMenu))
                {
                    writer.AddAttribute("oncontextmenu", string.Format(CultureInfo.InvariantCulture,
                        "var e = {{ index: {0}, objectType: 'row', htmlEvent: event }}; ({1})(window[{2}], e); return false;",
                        visibleIndex, ClientSideEvents.ContextMenu, RenderUtils.Quote(ClientInstanceName ?? ClientID)));
                }

                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                foreach (GridViewColumn column in columns)
                {
                    Styles.Cell.AddAttributesToRender(writer);
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    if (column is GridViewCommandColumn)
                    {
                        RenderCommandCell(writer, (GridViewCommandColumn)column, visibleIndex, selected, shownKeys);
                    }
                    else if (column is GridViewDataColumn)
                    {
                        RenderDataCell(writer, (GridViewDataColumn)column, visibleIndex);
                    }

                    writer.RenderEndTag();
                }

                writer.RenderEndTag();
            }

            if (containers.TryGetValue("DXPreviewRow" + visibleIndex, out container))
            {
                RenderWideRow(writer, span, null, container.RenderControl);
            }
        }

        private void RenderDataCell(HtmlTextWriter writer, GridViewDataColumn column, int visibleIndex)
        {
            object value = GetValue(visibleIndex, column.FieldName);
            string text = column.GetDisplayText(value);
            if (CustomColumnDisplayText != null)
            {
                ASPxGridViewColumnDisplayTextEventArgs args = new ASPxGridViewColumnDisplayTextEventArgs(column, visibleIndex, value, text);
                CustomColumnDisplayText(this, args);
                if (args.DisplayText != text)
                {
                    writer.Write(args.DisplayText);
                    return;
                }
            }

            writer.WriteEncodedText(text);
        }

        private void RenderCommandCell(HtmlTextWriter writer, GridViewCommandColumn column, int visibleIndex, bool selected, List<string> shownKeys)
        {
            if (HtmlCommandCellPrepared != null)
            {
                HtmlCommandCellPrepared(this, new ASPxGridViewTableCommandCellEventArgs(column, visibleIndex));
            }

            if (column.ShowSelectCheckbox)
            {
                ASPxGridViewCommandButtonEventArgs args = new ASPxGridViewCommandButtonEventArgs(column, ColumnCommandButtonType.SelectCheckbox, visibleIndex);
                if (CommandButtonInitialize != null)
                {
                    CommandButtonInitialize(this, args);
                }

                if (args.Visible)
                {
                    string key = SelectionKey(visibleIndex);
                    shownKeys.Add(key);
                    writer.Write(string.Format(CultureInfo.InvariantCulture, "<input type=\"checkbox\" name=\"{0}$S\" value=\"{1}\"{2}{3} />", UniqueID,
                        HttpUtility.HtmlAttributeEncode(key), selected ? " checked=\"checked\"" : string.Empty, args.Enabled ? string.Empty : " disabled=\"disabled\""));
                }
            }

            foreach (GridViewCommandColumnCustomButton button in column.CustomButtons.Where(b => b.Visible && Page != null))
            {
                string argument = "CB" + visibleIndex.ToString(CultureInfo.InvariantCulture) + "|" + button.ID;
                writer.Write(" <a href=\"" + Page.ClientScript.GetPostBackClientHyperlink(this, argument) + "\">");
                writer.WriteEncodedText(button.Text ?? button.ID);
                writer.Write("</a>");
            }
        }

        private void RenderPager(HtmlTextWriter writer)
        {
            int current = FirstRowOnPage() / SettingsPager.PageSize;
            if (SettingsPager.Summary.Visible)
            {
                writer.WriteEncodedText(string.Format(CultureInfo.CurrentCulture, SettingsPager.Summary.Text, current + 1, PageCount, VisibleRowCount) + " ");
            }

            for (int page = 0; page < PageCount; page++)
            {
                string number = (page + 1).ToString(CultureInfo.InvariantCulture);
                if (page == current)
                {
                    writer.Write("<b>" + number + "</b> ");
                }
                else
                {
                    string link = Page.ClientScript.GetPostBackClientHyperlink(this, "PN" + page.ToString(CultureInfo.InvariantCulture));
                    writer.Write("<a href=\"" + link + "\">" + number + "</a> ");
                }
            }
        }

        private static void RenderWideRow(HtmlTextWriter writer, int span, Style style, Action<HtmlTextWriter> content)
        {
            if (style != null)
            {
                style.AddAttributesToRender(writer);
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Colspan, span.ToString(CultureInfo.InvariantCulture));
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            content(writer);
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>Orders values of one field: nulls first, then by their own comparison (or their text).</summary>
        private sealed class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                {
                    return x == null ? (y == null ? 0 : -1) : 1;
                }

                return x.GetType() == y.GetType() && x is IComparable
                    ? ((IComparable)x).CompareTo(y)
                    : string.Compare(Convert.ToString(x, CultureInfo.CurrentCulture), Convert.ToString(y, CultureInfo.CurrentCulture), StringComparison.CurrentCulture);
            }
        }
    }
}
