// Stand-in for DevExpress's ASPxGridView events and their arguments (DevExpress.Web.ASPxGridView): not the real product.
using System;
using System.Collections.Generic;

namespace DevExpress.Web.ASPxGridView
{
    public delegate void ASPxGridViewColumnDisplayTextEventHandler(object sender, ASPxGridViewColumnDisplayTextEventArgs e);

    public delegate void ASPxGridViewHeaderFilterEventHandler(object sender, ASPxGridViewHeaderFilterEventArgs e);

    public delegate void ASPxGridViewCustomButtonCallbackEventHandler(object sender, ASPxGridViewCustomButtonCallbackEventArgs e);

    public delegate void ASPxGridViewCustomCallbackEventHandler(object sender, ASPxGridViewCustomCallbackEventArgs e);

    public delegate void ASPxGridViewTableCommandCellEventHandler(object sender, ASPxGridViewTableCommandCellEventArgs e);

    public delegate void ASPxGridViewCommandButtonEventHandler(object sender, ASPxGridViewCommandButtonEventArgs e);

    public enum ColumnCommandButtonType
    {
        Edit,
        New,
        Delete,
        Select,
        Update,
        Cancel,
        ClearFilter,
        SelectCheckbox
    }

    /// <summary>A cell's text about to be shown; a changed DisplayText is written as HTML.</summary>
    public class ASPxGridViewColumnDisplayTextEventArgs : EventArgs
    {
        public ASPxGridViewColumnDisplayTextEventArgs(GridViewDataColumn column, int visibleRowIndex, object value, string displayText)
        {
            Column = column;
            VisibleRowIndex = visibleRowIndex;
            Value = value;
            DisplayText = displayText;
        }

        public GridViewDataColumn Column { get; }

        public int VisibleRowIndex { get; }

        public object Value { get; }

        public string DisplayText { get; set; }
    }

    /// <summary>The values of a column's header filter list: the column's distinct values, each with its criteria.</summary>
    public class ASPxGridViewHeaderFilterEventArgs : EventArgs
    {
        public ASPxGridViewHeaderFilterEventArgs(GridViewDataColumn column)
        {
            Column = column;
            Values = new List<FilterValue>();
        }

        public GridViewDataColumn Column { get; }

        public List<FilterValue> Values { get; }

        /// <summary>The "(All)" value, which clears the column's filter.</summary>
        public void AddShowAll()
        {
            Values.Add(new FilterValue("(All)", string.Empty, string.Empty));
        }

        public void AddValue(string displayText, string value, string query)
        {
            Values.Add(new FilterValue(displayText, value, query));
        }
    }

    public class FilterValue
    {
        public FilterValue(string displayText, string value, string query)
        {
            DisplayText = displayText;
            Value = value;
            Query = query;
        }

        public string DisplayText { get; set; }

        public string Value { get; set; }

        /// <summary>The criteria text the value filters by (DevExpress.Data.Filtering's language).</summary>
        public string Query { get; set; }
    }

    public class ASPxGridViewCustomButtonCallbackEventArgs : EventArgs
    {
        public ASPxGridViewCustomButtonCallbackEventArgs(string buttonID, int visibleIndex)
        {
            ButtonID = buttonID;
            VisibleIndex = visibleIndex;
        }

        public string ButtonID { get; }

        public int VisibleIndex { get; }
    }

    public class ASPxGridViewCustomCallbackEventArgs : EventArgs
    {
        public ASPxGridViewCustomCallbackEventArgs(string parameters)
        {
            Parameters = parameters;
        }

        public string Parameters { get; }
    }

    public class ASPxGridViewTableCommandCellEventArgs : EventArgs
    {
        public ASPxGridViewTableCommandCellEventArgs(GridViewCommandColumn commandColumn, int visibleIndex)
        {
            CommandColumn = commandColumn;
            VisibleIndex = visibleIndex;
        }

        public GridViewCommandColumn CommandColumn { get; }

        public int VisibleIndex { get; }
    }

    /// <summary>A command button about to be shown in a row; it can be disabled or hidden.</summary>
    public class ASPxGridViewCommandButtonEventArgs : EventArgs
    {
        public ASPxGridViewCommandButtonEventArgs(GridViewCommandColumn column, ColumnCommandButtonType buttonType, int visibleIndex)
        {
            Column = column;
            ButtonType = buttonType;
            VisibleIndex = visibleIndex;
            Enabled = true;
            Visible = true;
        }

        public GridViewCommandColumn Column { get; }

        public ColumnCommandButtonType ButtonType { get; }

        public int VisibleIndex { get; }

        public bool Enabled { get; set; }

        public bool Visible { get; set; }
    }
}
