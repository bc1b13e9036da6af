// Stand-in for DevExpress's ASPxGridView columns, templates, selection, summaries, settings and styles
// (DevExpress.Web.ASPxGridView): not the real product. A column without a caption is captioned by its field; a combo
// box column shows, for a value, the text of its PropertiesComboBox item (Items, or DataSource rows by ValueField and
// TextField; unset, these are the column's field + "Id" where the source has it, else the field, and the field).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxEditors;
using DevExpress.Web.ASPxPager;

namespace DevExpress.Web.ASPxGridView
{
    [ParseChildren(true)]
    public class GridViewColumn
    {
        private string caption;

        public GridViewColumn()
        {
            Visible = true;
            ShowInCustomizationForm = true;
        }

        public string Caption
        {
            get { return caption ?? DefaultCaption; }
            set { caption = value; }
        }

        public string Name { get; set; }

        public bool Visible { get; set; }

        public bool ShowInCustomizationForm { get; set; }

        [Browsable(false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(GridViewHeaderTemplateContainer))]
        public ITemplate HeaderTemplate { get; set; }

        internal ASPxGridView Grid { get; set; }

        internal virtual string DefaultCaption
        {
            get { return null; }
        }
    }

    public class GridViewDataColumn : GridViewColumn
    {
        private int groupIndex = -1;

        public GridViewDataColumn()
        {
        }

        public GridViewDataColumn(string fieldName)
        {
            FieldName = fieldName;
            Caption = fieldName;
        }

        public string FieldName { get; set; }

        /// <summary>The column's place among the grouped columns, -1 when it is not grouped.</summary>
        public int GroupIndex
        {
            get { return Grid != null ? Grid.GroupIndexOf(this) : groupIndex; }

            set
            {
                groupIndex = value;
                if (Grid != null)
                {
                    Grid.SetGroupIndex(this, value);
                }
            }
        }

        internal override string DefaultCaption
        {
            get { return FieldName; }
        }

        /// <summary>Groups by the column, after the columns grouped already; returns its group index.</summary>
        public int GroupBy()
        {
            if (GroupIndex < 0)
            {
                GroupIndex = Grid != null ? Grid.GetGroupedColumns().Count : 0;
            }

            return GroupIndex;
        }

        public void UnGroup()
        {
            GroupIndex = -1;
        }

        internal virtual string GetDisplayText(object value)
        {
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        /// <summary>The group index set before the column joined a grid.</summary>
        internal int PendingGroupIndex()
        {
            return groupIndex;
        }
    }

    public class GridViewDataTextColumn : GridViewDataColumn
    {
    }

    public class GridViewDataDateColumn : GridViewDataColumn
    {
    }

    public class GridViewDataComboBoxColumn : GridViewDataColumn
    {
        public GridViewDataComboBoxColumn()
        {
            PropertiesComboBox = new ComboBoxProperties();
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ComboBoxProperties PropertiesComboBox { get; }

        internal override string GetDisplayText(object value)
        {
            string key = Convert.ToString(value, CultureInfo.InvariantCulture);
            ListEditItem item = PropertiesComboBox.Items.FirstOrDefault(i => Convert.ToString(i.Value, CultureInfo.InvariantCulture) == key);
            if (item != null)
            {
                return item.Text;
            }

            IListSource listSource = PropertiesComboBox.DataSource as IListSource;
            IEnumerable rows = listSource != null ? listSource.GetList() : PropertiesComboBox.DataSource as IEnumerable;
            foreach (object row in rows ?? new object[0])
            {
                PropertyDescriptorCollection fields = TypeDescriptor.GetProperties(row);
                PropertyDescriptor valueField = fields.Find(PropertiesComboBox.ValueField ?? FieldName + "Id", true) ?? fields.Find(FieldName ?? string.Empty, true);
                PropertyDescriptor textField = fields.Find(PropertiesComboBox.TextField ?? FieldName ?? string.Empty, true);
                if (valueField != null && textField != null && Convert.ToString(valueField.GetValue(row), CultureInfo.InvariantCulture) == key)
                {
                    return Convert.ToString(textField.GetValue(row), CultureInfo.CurrentCulture);
                }
            }

            return base.GetDisplayText(value);
        }
    }

    public class GridViewCommandColumn : GridViewColumn
    {
        public GridViewCommandColumn()
        {
            CustomButtons = new GridViewCommandColumnCustomButtonCollection();
        }

        public bool ShowSelectCheckbox { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewCommandColumnCustomButtonCollection CustomButtons { get; }
    }

    public class GridViewCommandColumnCustomButton
    {
        public GridViewCommandColumnCustomButton()
        {
            Visible = true;
        }

        public string ID { get; set; }

        public string Text { get; set; }

        public bool Visible { get; set; }
    }

    public class GridViewCommandColumnCustomButtonCollection : Collection<GridViewCommandColumnCustomButton>
    {
    }

    public class GridViewColumnCollection : Collection<GridViewColumn>
    {
        private readonly ASPxGridView owner;

        internal GridViewColumnCollection(ASPxGridView owner)
        {
            this.owner = owner;
        }

        /// <summary>A column by its name, field or caption; null when there is none.</summary>
        public GridViewColumn this[string name]
        {
            get
            {
                return this.FirstOrDefault(c => c.Name == name)
                    ?? this.OfType<GridViewDataColumn>().FirstOrDefault(c => c.FieldName == name)
                    ?? this.FirstOrDefault(c => c.Caption == name);
            }
        }

        protected override void InsertItem(int index, GridViewColumn item)
        {
            base.InsertItem(index, item);
            item.Grid = owner;
            GridViewDataColumn dataColumn = item as GridViewDataColumn;
            if (dataColumn != null && dataColumn.GroupIndex < 0)
            {
                int pending = dataColumn.PendingGroupIndex();
                if (pending >= 0)
                {
                    dataColumn.GroupIndex = pending;
                }
            }
        }
    }

    public class GridViewTemplates
    {
        public ITemplate DataRow { get; set; }

        public ITemplate PreviewRow { get; set; }

        public ITemplate EmptyDataRow { get; set; }
    }

    /// <summary>The container a row template is instantiated in; its data item is the row's bound object.</summary>
    public class GridViewBaseRowTemplateContainer : Control, INamingContainer, IDataItemContainer
    {
        internal GridViewBaseRowTemplateContainer(ASPxGridView grid, int visibleIndex)
        {
            Grid = grid;
            VisibleIndex = visibleIndex;
        }

        public ASPxGridView Grid { get; }

        public int VisibleIndex { get; }

        public object DataItem
        {
            get { return Grid.GetRow(VisibleIndex); }
        }

        public object KeyValue
        {
            get { return Grid.GetRowKey(VisibleIndex); }
        }

        int IDataItemContainer.DataItemIndex
        {
            get { return VisibleIndex; }
        }

        int IDataItemContainer.DisplayIndex
        {
            get { return VisibleIndex; }
        }
    }

    public class GridViewDataRowTemplateContainer : GridViewBaseRowTemplateContainer
    {
        internal GridViewDataRowTemplateContainer(ASPxGridView grid, int visibleIndex)
            : base(grid, visibleIndex)
        {
        }
    }

    public class GridViewPreviewRowTemplateContainer : GridViewBaseRowTemplateContainer
    {
        internal GridViewPreviewRowTemplateContainer(ASPxGridView grid, int visibleIndex)
            : base(grid, visibleIndex)
        {
        }
    }

    public class GridViewHeaderTemplateContainer : Control, INamingContainer
    {
        internal GridViewHeaderTemplateContainer(ASPxGridView grid, GridViewColumn column)
        {
            Grid = grid;
            Column = column;
        }

        public ASPxGridView Grid { get; }

        public GridViewColumn Column { get; }
    }

    /// <summary>The selected rows, by key, kept in the grid's view state.</summary>
    public class GridViewSelection
    {
        private readonly ASPxGridView grid;

        internal GridViewSelection(ASPxGridView grid)
        {
            this.grid = grid;
        }

        internal IEnumerable<string> Keys
        {
            get { return grid.State("Selected", new string[0]); }
        }

        public bool IsRowSelected(int visibleIndex)
        {
            return visibleIndex >= 0 && visibleIndex < grid.VisibleRowCount && Keys.Contains(grid.SelectionKey(visibleIndex));
        }

        public void SetSelection(int visibleIndex, bool selected)
        {
            if (visibleIndex >= 0 && visibleIndex < grid.VisibleRowCount)
            {
                string key = grid.SelectionKey(visibleIndex);
                SetKeys(selected ? Keys.Concat(new[] { key }) : Keys.Where(k => k != key));
            }
        }

        public void UnselectAll()
        {
            SetKeys(new string[0]);
        }

        internal void SetKeys(IEnumerable<string> keys)
        {
            grid.SetState("Selected", keys.Distinct().ToArray());
        }
    }

    [Serializable]
    public class ASPxSummaryItem
    {
        public string FieldName { get; set; }

        public SummaryItemType SummaryType { get; set; }
    }

    public class ASPxSummaryItemCollection : Collection<ASPxSummaryItem>
    {
    }

    public class GridViewClientSideEvents
    {
        /// <summary>A JavaScript function(s, e) run on a row's right click; e.index is the row's visible index.</summary>
        public string ContextMenu { get; set; }
    }

    [Serializable]
    public class ASPxGridViewSettings
    {
        public ASPxGridViewSettings()
        {
            ShowColumnHeaders = true;
        }

        public GridLines GridLines { get; set; }

        public bool ShowPreview { get; set; }

        public bool ShowColumnHeaders { get; set; }

        public GridViewStatusBarMode ShowFilterBar { get; set; }

        public bool ShowFilterRow { get; set; }

        public bool ShowFilterRowMenu { get; set; }

        public bool ShowFooter { get; set; }

        public bool ShowGroupButtons { get; set; }

        public bool ShowGroupedColumns { get; set; }

        public GridViewGroupFooterMode ShowGroupFooter { get; set; }

        public bool ShowGroupPanel { get; set; }

        public bool ShowHeaderFilterBlankItems { get; set; }

        public bool ShowHeaderFilterButton { get; set; }

        public GridViewStatusBarMode ShowStatusBar { get; set; }

        public bool ShowTitlePanel { get; set; }

        public bool EnableFilterControlPopupMenuScrolling { get; set; }
    }

    [Serializable]
    public class ASPxGridViewBehaviorSettings
    {
        public ASPxGridViewBehaviorSettings()
        {
            AllowSort = true;
            AllowDragDrop = true;
        }

        public bool AllowSelectByRowClick { get; set; }

        public bool AllowSort { get; set; }

        public bool AllowDragDrop { get; set; }

        public ColumnResizeMode ColumnResizeMode { get; set; }
    }

    [Serializable]
    public class ASPxGridViewPagerSettings
    {
        public ASPxGridViewPagerSettings()
        {
            PageSize = 10;
            Summary = new PagerSummaryProperties();
        }

        public int PageSize { get; set; }

        public ControlRenderMode RenderMode { get; set; }

        public PagerSummaryProperties Summary { get; }
    }

    [Serializable]
    public class ASPxGridViewTextSettings
    {
        public string Title { get; set; }

        public string EmptyDataRow { get; set; }
    }

    [Serializable]
    public class ASPxGridViewCookiesSettings
    {
        public bool Enabled { get; set; }

        public string CookiesID { get; set; }

        public bool StoreColumnsVisiblePosition { get; set; }

        public bool StoreColumnsWidth { get; set; }

        public bool StoreFiltering { get; set; }

        public bool StoreGroupingAndSorting { get; set; }

        public bool StorePaging { get; set; }
    }

    [Serializable]
    public class ASPxGridViewDetailSettings
    {
        public bool ShowDetailRow { get; set; }
    }

    [Serializable]
    public class ASPxGridViewLoadingPanelSettings
    {
        public string Text { get; set; }
    }

    [Serializable]
    public class ASPxGridViewCustomizationWindowSettings
    {
        public bool Enabled { get; set; }
    }

    public class GridViewStyles : StylesBase
    {
        public GridViewStyles()
        {
            DetailRow = new GridViewDetailRowStyle();
            Table = new TableItemStyle();
            Header = new TableItemStyle();
            Cell = new TableItemStyle();
            AlternatingRow = new TableItemStyle();
            GroupRow = new TableItemStyle();
            SelectedRow = new TableItemStyle();
        }

        public GridViewDetailRowStyle DetailRow { get; }

        public TableItemStyle Table { get; }

        public TableItemStyle Header { get; }

        public TableItemStyle Cell { get; }

        public TableItemStyle AlternatingRow { get; }

        public TableItemStyle GroupRow { get; }

        public TableItemStyle SelectedRow { get; }
    }

    public class GridViewDetailRowStyle
    {
        public GridViewDetailRowStyle()
        {
            Wrap = DefaultBoolean.Default;
        }

        public DefaultBoolean Wrap { get; set; }
    }

    public enum GridViewStatusBarMode
    {
        Hidden,
        Visible
    }

    public enum GridViewGroupFooterMode
    {
        Hidden
    }

    public enum ColumnResizeMode
    {
        Disabled,
        NextColumn
    }
}
