// Stand-in for DevExpress's ASPxGridView (DevExpress.Web.ASPxGridView): not the real product. It binds to a list of
// objects, renders the current page as a table (a DataRow template or one cell per visible column, then a PreviewRow
// template) with a pager whose links post back "PN<page index>"; its many settings are kept as set.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Utils;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.Data;

namespace DevExpress.Web.ASPxGridView
{
    public class ASPxGridView : ASPxWebControl, INamingContainer, IPostBackEventHandler
    {
        private readonly WebDataProxy data = new WebDataProxy();
        private readonly Dictionary<string, Control> containers = new Dictionary<string, Control>();
        private bool rowsCreated;

        public ASPxGridView()
            : base(HtmlTextWriterTag.Table)
        {
            AutoGenerateColumns = true;
            Columns = new GridViewColumnCollection();
            Templates = new GridViewTemplates();
            Settings = new ASPxGridViewSettings();
            SettingsBehavior = new ASPxGridViewBehaviorSettings();
            SettingsPager = new ASPxGridViewPagerSettings();
            SettingsText = new ASPxGridViewTextSettings();
            SettingsCookies = new ASPxGridViewCookiesSettings();
            SettingsDetail = new ASPxGridViewDetailSettings();
            SettingsLoadingPanel = new ASPxGridViewLoadingPanelSettings();
        }

        public object DataSource { get; set; }

        public string KeyFieldName { get; set; }

        /// <summary>Makes one data column per field of the first row when DataBind finds no columns.</summary>
        public bool AutoGenerateColumns { get; set; }

        public GridViewColumnCollection Columns { get; private set; }

        public GridViewTemplates Templates { get; private set; }

        public ASPxGridViewSettings Settings { get; private set; }

        public ASPxGridViewBehaviorSettings SettingsBehavior { get; private set; }

        public ASPxGridViewPagerSettings SettingsPager { get; private set; }

        public ASPxGridViewTextSettings SettingsText { get; private set; }

        public ASPxGridViewCookiesSettings SettingsCookies { get; private set; }

        public ASPxGridViewDetailSettings SettingsDetail { get; private set; }

        public ASPxGridViewLoadingPanelSettings SettingsLoadingPanel { get; private set; }

        public GridViewStyles Styles
        {
            get { return (GridViewStyles)StylesBase; }
        }

        /// <summary>The page shown, kept in view state and set by the pager's postbacks.</summary>
        public int PageIndex
        {
            get
            {
                object value = ViewState["PageIndex"];
                return value != null ? (int)value : 0;
            }

            set
            {
                ViewState["PageIndex"] = value;
                rowsCreated = false;
            }
        }

        private int PageCount
        {
            get { return data.GetPageCount(SettingsPager.PageSize); }
        }

        public override void DataBind()
        {
            OnDataBinding(EventArgs.Empty);
            data.Bind(DataSource);
            if (AutoGenerateColumns && Columns.Count == 0)
            {
                foreach (PropertyDescriptor field in data.GetFields())
                {
                    Columns.Add(new GridViewDataColumn(field.Name));
                }
            }

            rowsCreated = false;
        }

        /// <summary>The bound object of a row, by its index among all rows.</summary>
        public object GetRow(int visibleIndex)
        {
            return data.GetRow(visibleIndex);
        }

        internal object GetRowKey(int visibleIndex)
        {
            return data.GetValue(visibleIndex, KeyFieldName);
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            int page;
            if (eventArgument != null && eventArgument.StartsWith("PN", StringComparison.Ordinal)
                && int.TryParse(eventArgument.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out page))
            {
                PageIndex = page;
            }
        }

        protected override StylesBase CreateStyles()
        {
            return new GridViewStyles();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            EnsureRows();
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            if (Settings.GridLines != GridLines.None)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Rules,
                    Settings.GridLines == GridLines.Horizontal ? "rows" : Settings.GridLines == GridLines.Vertical ? "cols" : "all");
            }

            base.AddAttributesToRender(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            EnsureRows();
            List<GridViewColumn> columns = Columns.Where(c => c.Visible).ToList();
            int span = Math.Max(1, columns.Count);
            if (Settings.ShowTitlePanel)
            {
                RenderWideRow(writer, span, w => w.WriteEncodedText(SettingsText.Title ?? string.Empty));
            }

            if (Settings.ShowColumnHeaders && columns.Count > 0)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                foreach (GridViewColumn column in columns)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);
                    writer.WriteEncodedText(column.Caption ?? string.Empty);
                    writer.RenderEndTag();
                }

                writer.RenderEndTag();
            }

            if (data.Count == 0)
            {
                Control empty;
                RenderWideRow(writer, span, w =>
                {
                    if (containers.TryGetValue("DXEmptyRow", out empty))
                    {
                        empty.RenderControl(w);
                    }
                    else
                    {
                        w.WriteEncodedText("No data to display");
                    }
                });
            }

            int first = FirstRowOnPage();
            for (int i = first; i < Math.Min(data.Count, first + RowsOnPage()); i++)
            {
                RenderRow(writer, columns, span, i);
            }

            if (SettingsPager.PageSize > 0 && PageCount > 1)
            {
                RenderWideRow(writer, span, RenderPager);
            }
        }

        private int FirstRowOnPage()
        {
            return SettingsPager.PageSize > 0 ? Math.Max(0, Math.Min(PageIndex, PageCount - 1)) * SettingsPager.PageSize : 0;
        }

        private int RowsOnPage()
        {
            return SettingsPager.PageSize > 0 ? SettingsPager.PageSize : data.Count;
        }

        /// <summary>Instantiates the templates of the rows on the current page into their containers.</summary>
        private void EnsureRows()
        {
            if (rowsCreated)
            {
                return;
            }

            rowsCreated = true;
            Controls.Clear();
            containers.Clear();
            if (data.Count == 0)
            {
                AddContainer(Templates.EmptyDataRow, new GridViewBaseRowTemplateContainer(this, -1), "DXEmptyRow");
            }

            int first = FirstRowOnPage();
            for (int i = first; i < Math.Min(data.Count, first + RowsOnPage()); i++)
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

        private void RenderRow(HtmlTextWriter writer, List<GridViewColumn> columns, int span, int visibleIndex)
        {
            Control container;
            if (containers.TryGetValue("DXDataRow" + visibleIndex, out container))
            {
                RenderWideRow(writer, span, container.RenderControl);
            }
            else
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                foreach (GridViewColumn column in columns)
                {
                    GridViewDataColumn dataColumn = column as GridViewDataColumn;
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    writer.WriteEncodedText(Convert.ToString(dataColumn != null ? data.GetValue(visibleIndex, dataColumn.FieldName) : null, CultureInfo.CurrentCulture));
                    writer.RenderEndTag();
                }

                writer.RenderEndTag();
            }

            if (containers.TryGetValue("DXPreviewRow" + visibleIndex, out container))
            {
                RenderWideRow(writer, span, container.RenderControl);
            }
        }

        private void RenderPager(HtmlTextWriter writer)
        {
            int current = FirstRowOnPage() / SettingsPager.PageSize;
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

        private static void RenderWideRow(HtmlTextWriter writer, int span, Action<HtmlTextWriter> content)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Colspan, span.ToString(CultureInfo.InvariantCulture));
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            content(writer);
            writer.RenderEndTag();
            writer.RenderEndTag();
        }
    }

    public class GridViewColumn
    {
        public GridViewColumn()
        {
            Visible = true;
        }

        public string Caption { get; set; }

        public bool Visible { get; set; }
    }

    public class GridViewDataColumn : GridViewColumn
    {
        public GridViewDataColumn()
        {
        }

        public GridViewDataColumn(string fieldName)
        {
            FieldName = fieldName;
            Caption = fieldName;
        }

        public string FieldName { get; set; }
    }

    public class GridViewColumnCollection : Collection<GridViewColumn>
    {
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

        public ASPxGridView Grid { get; private set; }

        public int VisibleIndex { get; private set; }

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
    }

    public class ASPxGridViewBehaviorSettings
    {
        public bool AllowSelectByRowClick { get; set; }

        public ColumnResizeMode ColumnResizeMode { get; set; }
    }

    public class ASPxGridViewPagerSettings
    {
        public ASPxGridViewPagerSettings()
        {
            PageSize = 10;
        }

        public int PageSize { get; set; }
    }

    public class ASPxGridViewTextSettings
    {
        public string Title { get; set; }
    }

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

    public class ASPxGridViewDetailSettings
    {
        public bool ShowDetailRow { get; set; }
    }

    public class ASPxGridViewLoadingPanelSettings
    {
        public string Text { get; set; }
    }

    public class GridViewStyles : StylesBase
    {
        public GridViewStyles()
        {
            DetailRow = new GridViewDetailRowStyle();
        }

        public GridViewDetailRowStyle DetailRow { get; private set; }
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
