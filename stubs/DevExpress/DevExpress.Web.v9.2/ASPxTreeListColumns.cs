// Stand-in for DevExpress's ASPxTreeList columns and styles v9.2 (DevExpress.Web.ASPxTreeList): not the real product.
// A column's state (Visible, its sort) is kept in the tree's view state, as the tree keeps its nodes.
using System;
using System.Collections.ObjectModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DevExpress.Web.ASPxTreeList
{
    public class TreeListColumn : IStateManager
    {
        private readonly StateBag state = new StateBag();

        /// <summary>The column's name, by which Columns[name] finds it (as by FieldName and Caption).</summary>
        public string Name
        {
            get { return (string)state["Name"] ?? string.Empty; }
            set { state["Name"] = value; }
        }

        /// <summary>The column's title, by which Columns[name] also finds it (the tree shows no header row).</summary>
        public string Caption
        {
            get { return (string)state["Caption"] ?? string.Empty; }
            set { state["Caption"] = value; }
        }

        /// <summary>Whether the nodes show the column's value.</summary>
        public bool Visible
        {
            get { return (bool?)state["Visible"] ?? true; }
            set { state["Visible"] = value; }
        }

        internal StateBag State
        {
            get { return state; }
        }

        bool IStateManager.IsTrackingViewState
        {
            get { return ((IStateManager)state).IsTrackingViewState; }
        }

        void IStateManager.LoadViewState(object savedState)
        {
            ((IStateManager)state).LoadViewState(savedState);
        }

        object IStateManager.SaveViewState()
        {
            return ((IStateManager)state).SaveViewState();
        }

        void IStateManager.TrackViewState()
        {
            ((IStateManager)state).TrackViewState();
        }
    }

    /// <summary>A column of a data field: each node shows the field's value when the column is visible.</summary>
    public class TreeListDataColumn : TreeListColumn
    {
        public string FieldName
        {
            get { return (string)State["FieldName"] ?? string.Empty; }
            set { State["FieldName"] = value; }
        }

        /// <summary>The column's place among the sorted columns (-1: not sorted); set by ASPxTreeList.SortBy.</summary>
        internal int SortIndex
        {
            get { return (int?)State["SortIndex"] ?? -1; }
            set { State["SortIndex"] = value; }
        }
    }

    public class TreeListColumnCollection : Collection<TreeListColumn>
    {
        private bool tracking;

        /// <summary>The column of that Name, else of that FieldName, else of that Caption; null if none.</summary>
        public TreeListColumn this[string name]
        {
            get
            {
                foreach (TreeListColumn column in this)
                {
                    if (string.Equals(column.Name, name, StringComparison.Ordinal))
                    {
                        return column;
                    }
                }

                foreach (TreeListColumn column in this)
                {
                    TreeListDataColumn data = column as TreeListDataColumn;
                    if (data != null && string.Equals(data.FieldName, name, StringComparison.Ordinal))
                    {
                        return column;
                    }
                }

                foreach (TreeListColumn column in this)
                {
                    if (string.Equals(column.Caption, name, StringComparison.Ordinal))
                    {
                        return column;
                    }
                }

                return null;
            }
        }

        internal void TrackViewState()
        {
            tracking = true;
            foreach (IStateManager column in this)
            {
                column.TrackViewState();
            }
        }

        /// <summary>Each column's changed state, by index (the columns come from markup again on each request).</summary>
        internal object SaveViewState()
        {
            object[] states = new object[Count];
            bool any = false;
            for (int i = 0; i < Count; i++)
            {
                states[i] = ((IStateManager)this[i]).SaveViewState();
                any |= states[i] != null;
            }

            return any ? states : null;
        }

        internal void LoadViewState(object savedState)
        {
            object[] states = savedState as object[];
            if (states == null)
            {
                return;
            }

            for (int i = 0; i < states.Length && i < Count; i++)
            {
                if (states[i] != null)
                {
                    ((IStateManager)this[i]).LoadViewState(states[i]);
                }
            }
        }

        protected override void InsertItem(int index, TreeListColumn item)
        {
            base.InsertItem(index, item);
            if (tracking)
            {
                ((IStateManager)item).TrackViewState();
            }
        }

        protected override void SetItem(int index, TreeListColumn item)
        {
            base.SetItem(index, item);
            if (tracking)
            {
                ((IStateManager)item).TrackViewState();
            }
        }
    }

    /// <summary>The tree's styles: FocusedNode is applied to the focused node's text.</summary>
    public class TreeListStyles
    {
        public TreeListStyles()
        {
            FocusedNode = new TreeListNodeStyle();
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public TreeListNodeStyle FocusedNode { get; }
    }

    /// <summary>A node style (BackColor, ForeColor, Font, CssClass, ...): plain CSS on the node's text.</summary>
    public class TreeListNodeStyle : Style
    {
        internal bool HasStyle
        {
            get { return !IsEmpty; }
        }
    }
}
