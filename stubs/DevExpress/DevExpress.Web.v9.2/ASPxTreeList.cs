// Stand-in for DevExpress's ASPxTreeList v9.2 (DevExpress.Web.ASPxTreeList): not the real product. It binds its
// DataSource into nodes by KeyFieldName/ParentFieldName (a row whose parent key names no row is a root) and renders them
// as nested lists: each node shows its visible data columns' values; a +/- link opens and closes a node in the browser
// (the open nodes go back in a hidden field); a click on a node's text posts back __doPostBack(UniqueID, 'FOCUS|key'),
// which makes the node the FocusedNode and raises FocusedNodeChanged. Like DevExpress's tree with its data cache, it
// keeps its nodes (the bound rows, their table's type included), the focused and open nodes and the columns' state in
// view state, so a request that does not bind again still has them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxClasses.Internal;

namespace DevExpress.Web.ASPxTreeList
{
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class ASPxTreeList : ASPxWebControl, IPostBackEventHandler, IPostBackDataHandler
    {
        /// <summary>The argument of a node click's postback: FocusCommand + the node's key.</summary>
        private const string FocusCommand = "FOCUS|";

        private const string ToggleScript =
            "function ASPxTreeListToggle(link, fieldId) {\n" +
            "  var item = link.parentNode, list = null, child, i, keys = [];\n" +
            "  for (child = item.firstChild; child; child = child.nextSibling) { if (child.nodeName == 'UL') { list = child; } }\n" +
            "  if (!list) { return false; }\n" +
            "  var open = list.style.display == 'none';\n" +
            "  list.style.display = open ? '' : 'none';\n" +
            "  link.innerHTML = open ? '&minus;' : '+';\n" +
            "  var field = document.getElementById(fieldId), items = field.parentNode.getElementsByTagName('li');\n" +
            "  for (i = 0; i < items.length; i++) {\n" +
            "    for (child = items[i].firstChild; child; child = child.nextSibling) {\n" +
            "      if (child.nodeName == 'UL' && child.style.display != 'none') { keys.push(encodeURIComponent(items[i].getAttribute('data-key'))); }\n" +
            "    }\n" +
            "  }\n" +
            "  field.value = keys.join(',');\n" +
            "  return false;\n" +
            "}";

        private readonly HashSet<string> expanded = new HashSet<string>(StringComparer.Ordinal);
        private List<TreeListNode> nodes;
        private List<TreeListNode> roots;
        private Dictionary<string, TreeListNode> byKey;
        private string focusedKey;
        private DataTable keptTable;
        private bool keptAsRowViews;

        public ASPxTreeList()
            : base(HtmlTextWriterTag.Div)
        {
            Columns = new TreeListColumnCollection();
            Styles = new TreeListStyles();
        }

        /// <summary>Raised when a node click (a postback) moves the focus to another node.</summary>
        public event EventHandler FocusedNodeChanged;

        /// <summary>What DataBind reads: a DataTable or DataView (nodes' DataItem: DataRowView), DataRows, or other objects.</summary>
        public object DataSource { get; set; }

        /// <summary>The field of a row's own key (TreeListNode.Key).</summary>
        public string KeyFieldName
        {
            get { return (string)ViewState["KeyFieldName"] ?? string.Empty; }
            set { ViewState["KeyFieldName"] = value; }
        }

        /// <summary>The field of the key of a row's parent row.</summary>
        public string ParentFieldName
        {
            get { return (string)ViewState["ParentFieldName"] ?? string.Empty; }
            set { ViewState["ParentFieldName"] = value; }
        }

        /// <summary>A line above the nodes (none when empty).</summary>
        public string Caption
        {
            get { return (string)ViewState["Caption"] ?? string.Empty; }
            set { ViewState["Caption"] = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public TreeListColumnCollection Columns { get; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public TreeListStyles Styles { get; }

        /// <summary>The focused node, or null; kept by key, so it stays focused when the data is bound again.</summary>
        public TreeListNode FocusedNode
        {
            get { return focusedKey == null ? null : FindNodeByKeyValue(focusedKey); }
        }

        private string ExpandedFieldName
        {
            get { return UniqueID + "$Expanded"; }
        }

        private string ExpandedFieldId
        {
            get { return ClientID + "_Expanded"; }
        }

        /// <summary>The node of that key, or null.</summary>
        public TreeListNode FindNodeByKeyValue(string keyValue)
        {
            EnsureNodes();
            TreeListNode node;
            return keyValue != null && byKey.TryGetValue(keyValue, out node) ? node : null;
        }

        /// <summary>
        /// Sorts sibling nodes by the column's values (ascending), placing the column at sortIndex among the sorted columns
        /// (-1 stops sorting by it); returns the column's place.
        /// </summary>
        public int SortBy(TreeListDataColumn column, int sortIndex)
        {
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }

            if (!Columns.Contains(column))
            {
                throw new ArgumentException("The column is not one of this tree's columns.", "column");
            }

            List<TreeListDataColumn> sorted = SortedColumns().Where(c => c != column).ToList();
            if (sortIndex >= 0)
            {
                sorted.Insert(Math.Min(sortIndex, sorted.Count), column);
            }
            else
            {
                column.SortIndex = -1;
            }

            for (int i = 0; i < sorted.Count; i++)
            {
                sorted[i].SortIndex = i;
            }

            return column.SortIndex;
        }

        internal bool IsExpanded(TreeListNode node)
        {
            return expanded.Contains(node.Key);
        }

        internal void SetExpanded(TreeListNode node, bool value)
        {
            if (value)
            {
                expanded.Add(node.Key);
            }
            else
            {
                expanded.Remove(node.Key);
            }
        }

        internal void Focus(TreeListNode node)
        {
            focusedKey = node.Key;
        }

        protected virtual void OnFocusedNodeChanged(EventArgs e)
        {
            if (FocusedNodeChanged != null)
            {
                FocusedNodeChanged(this, e);
            }
        }

        /// <summary>DataBind: the nodes are built afresh from DataSource; focus and open nodes stay, by key.</summary>
        protected override void OnDataBinding(EventArgs e)
        {
            base.OnDataBinding(e);
            keptTable = null;
            Build(Items(DataSource));
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            if (!IsEnabled || eventArgument == null || !eventArgument.StartsWith(FocusCommand, StringComparison.Ordinal))
            {
                return;
            }

            string key = eventArgument.Substring(FocusCommand.Length);
            if (key == focusedKey || FindNodeByKeyValue(key) == null)
            {
                return;
            }

            focusedKey = key;
            OnFocusedNodeChanged(EventArgs.Empty);
        }

        /// <summary>Reads which nodes the browser left open.</summary>
        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            string value = postCollection[ExpandedFieldName];
            if (value != null)
            {
                expanded.Clear();
                foreach (string key in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    expanded.Add(Uri.UnescapeDataString(key));
                }
            }

            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        protected override void TrackViewState()
        {
            base.TrackViewState();
            Columns.TrackViewState();
        }

        protected override object SaveViewState()
        {
            object[] state =
            {
                base.SaveViewState(),
                Columns.SaveViewState(),
                KeptTable(),
                keptAsRowViews,
                focusedKey,
                expanded.Count == 0 ? null : expanded.ToArray()
            };
            return state.Any(s => s != null && !false.Equals(s)) ? state : null;
        }

        protected override void LoadViewState(object savedState)
        {
            object[] state = savedState as object[];
            if (state == null)
            {
                base.LoadViewState(savedState);
                return;
            }

            base.LoadViewState(state[0]);
            Columns.LoadViewState(state[1]);
            keptTable = state[2] as DataTable;
            keptAsRowViews = state[3] is bool && (bool)state[3];
            focusedKey = state[4] as string;
            expanded.Clear();
            expanded.UnionWith(state[5] as string[] ?? new string[0]);
            nodes = null;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.RegisterRequiresPostBack(this);
            RenderUtils.RegisterClientScriptBlock(this, typeof(ASPxTreeList), "ASPxTreeListToggle", ToggleScript);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (ID == null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            }

            base.AddAttributesToRender(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            EnsureNodes();
            if (!string.IsNullOrEmpty(Caption))
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.WriteEncodedText(Caption);
                writer.RenderEndTag();
            }

            RenderNodes(writer, roots, true, true);

            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, ExpandedFieldName);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ExpandedFieldId);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, string.Join(",", expanded.Where(k => byKey.ContainsKey(k)).Select(Uri.EscapeDataString)));
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }

        private void RenderNodes(HtmlTextWriter writer, List<TreeListNode> list, bool open, bool top)
        {
            if (list.Count == 0)
            {
                return;
            }

            writer.AddStyleAttribute("list-style", "none");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Margin, "0");
            writer.AddStyleAttribute("padding-left", top ? "0" : "1.25em");
            if (!open)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Ul);
            foreach (TreeListNode node in Sorted(list))
            {
                writer.AddAttribute("data-key", node.Key);
                writer.RenderBeginTag(HtmlTextWriterTag.Li);
                RenderToggle(writer, node);
                RenderText(writer, node);
                RenderNodes(writer, node.ChildNodes, node.Expanded, false);
                writer.RenderEndTag();
            }

            writer.RenderEndTag();
        }

        private void RenderToggle(HtmlTextWriter writer, TreeListNode node)
        {
            writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "1em");
            if (node.HasChildren && IsEnabled)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextDecoration, "none");
                writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "return ASPxTreeListToggle(this, " + RenderUtils.Quote(ExpandedFieldId) + ");");
                writer.RenderBeginTag(HtmlTextWriterTag.A);
                writer.Write(node.Expanded ? "&minus;" : "+");
            }
            else
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
            }

            writer.RenderEndTag();
        }

        /// <summary>The node's visible data columns' values (its key without any); a postback link while enabled.</summary>
        private void RenderText(HtmlTextWriter writer, TreeListNode node)
        {
            if (node.Key == focusedKey)
            {
                TreeListNodeStyle style = Styles.FocusedNode;
                if (style.HasStyle)
                {
                    if (!string.IsNullOrEmpty(style.CssClass))
                    {
                        writer.AddAttribute(HtmlTextWriterAttribute.Class, style.CssClass);
                    }

                    string css = style.GetStyleAttributes(this).Value;
                    if (!string.IsNullOrEmpty(css))
                    {
                        writer.AddAttribute(HtmlTextWriterAttribute.Style, css);
                    }
                }
                else
                {
                    writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                }
            }

            if (IsEnabled)
            {
                string postBack = Page.ClientScript.GetPostBackEventReference(this, FocusCommand + node.Key);
                writer.AddAttribute(HtmlTextWriterAttribute.Href, HttpUtility.HtmlAttributeEncode("javascript:" + postBack), false);
                writer.RenderBeginTag(HtmlTextWriterTag.A);
            }
            else
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
            }

            List<string> values = Columns.OfType<TreeListDataColumn>().Where(c => c.Visible)
                .Select(c => Text(GetValue(node.DataItem, c.FieldName))).ToList();
            writer.WriteEncodedText(values.Count == 0 ? node.Key : string.Join(" ", values));
            writer.RenderEndTag();
        }

        private IEnumerable<TreeListNode> Sorted(List<TreeListNode> list)
        {
            IOrderedEnumerable<TreeListNode> ordered = null;
            foreach (TreeListDataColumn column in SortedColumns())
            {
                string field = column.FieldName;
                ordered = ordered == null
                    ? list.OrderBy(n => GetValue(n.DataItem, field), ValueComparer.Instance)
                    : ordered.ThenBy(n => GetValue(n.DataItem, field), ValueComparer.Instance);
            }

            return ordered ?? (IEnumerable<TreeListNode>)list;
        }

        private IEnumerable<TreeListDataColumn> SortedColumns()
        {
            return Columns.OfType<TreeListDataColumn>().Where(c => c.SortIndex >= 0).OrderBy(c => c.SortIndex);
        }

        private void EnsureNodes()
        {
            if (nodes != null)
            {
                return;
            }

            if (keptTable == null)
            {
                Build(Enumerable.Empty<object>());
                return;
            }

            Build(keptAsRowViews ? keptTable.DefaultView.Cast<object>() : keptTable.Rows.Cast<object>());
        }

        private void Build(IEnumerable<object> items)
        {
            nodes = new List<TreeListNode>();
            roots = new List<TreeListNode>();
            byKey = new Dictionary<string, TreeListNode>(StringComparer.Ordinal);
            string keyField = KeyFieldName;
            string parentField = ParentFieldName;
            foreach (object item in items)
            {
                string key = string.IsNullOrEmpty(keyField) ? nodes.Count.ToString(CultureInfo.InvariantCulture) : Key(GetValue(item, keyField)) ?? string.Empty;
                TreeListNode node = new TreeListNode(this, key, item, Key(GetValue(item, parentField)));
                nodes.Add(node);
                if (!byKey.ContainsKey(key))
                {
                    byKey.Add(key, node);
                }
            }

            foreach (TreeListNode node in nodes)
            {
                TreeListNode parent;
                if (node.ParentKey != null && byKey.TryGetValue(node.ParentKey, out parent) && !parent.IsOrDescendsFrom(node))
                {
                    node.ParentNode = parent;
                    parent.ChildNodes.Add(node);
                }
                else
                {
                    roots.Add(node);
                }
            }
        }

        /// <summary>The bound rows in a copy of their table (of the same type), for view state; null for other items.</summary>
        private DataTable KeptTable()
        {
            if (nodes == null || keptTable != null)
            {
                return keptTable;
            }

            keptAsRowViews = nodes.Count > 0 && nodes[0].DataItem is DataRowView;
            List<DataRow> rows = nodes.Select(n => n.DataItem is DataRowView ? ((DataRowView)n.DataItem).Row : n.DataItem as DataRow).ToList();
            if (rows.Count == 0 || rows.Any(r => r == null))
            {
                return null;
            }

            DataTable table = rows[0].Table.Clone();
            foreach (DataRow row in rows.Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached))
            {
                table.ImportRow(row);
            }

            return table;
        }

        private static IEnumerable<object> Items(object dataSource)
        {
            IListSource listSource = dataSource as IListSource;
            IEnumerable data = listSource != null ? listSource.GetList() : dataSource as IEnumerable;
            return data == null ? Enumerable.Empty<object>() : data.Cast<object>();
        }

        private static object GetValue(object item, string field)
        {
            if (item == null || string.IsNullOrEmpty(field))
            {
                return null;
            }

            DataRowView view = item as DataRowView;
            DataRow row = view != null ? view.Row : item as DataRow;
            if (row != null)
            {
                return row.Table.Columns.Contains(field) && row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached ? row[field] : null;
            }

            return DataBinder.GetPropertyValue(item, field);
        }

        private static string Key(object value)
        {
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Text(object value)
        {
            return value == null || value is DBNull ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        /// <summary>Nulls first, then values of one type by their own order, else by their text.</summary>
        private sealed class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                bool xNull = x == null || x is DBNull;
                bool yNull = y == null || y is DBNull;
                if (xNull || yNull)
                {
                    return xNull == yNull ? 0 : xNull ? -1 : 1;
                }

                if (x.GetType() == y.GetType() && x is IComparable)
                {
                    return Comparer.Default.Compare(x, y);
                }

                return string.Compare(Text(x), Text(y), StringComparison.CurrentCulture);
            }
        }
    }

    /// <summary>A node of the tree: one bound row.</summary>
    public class TreeListNode
    {
        private readonly ASPxTreeList tree;

        internal TreeListNode(ASPxTreeList tree, string key, object dataItem, string parentKey)
        {
            this.tree = tree;
            Key = key;
            DataItem = dataItem;
            ParentKey = parentKey;
            ChildNodes = new List<TreeListNode>();
        }

        /// <summary>The row's KeyFieldName value as text.</summary>
        public string Key { get; }

        /// <summary>The bound item: a DataRowView for a DataTable or DataView (also after a postback that binds nothing).</summary>
        public object DataItem { get; }

        public bool HasChildren
        {
            get { return ChildNodes.Count > 0; }
        }

        /// <summary>The parent node; null for a root node.</summary>
        public TreeListNode ParentNode { get; internal set; }

        /// <summary>Whether the node's children show (kept by key across postbacks and new bindings).</summary>
        public bool Expanded
        {
            get { return tree.IsExpanded(this); }
            set { tree.SetExpanded(this, value); }
        }

        internal string ParentKey { get; }

        internal List<TreeListNode> ChildNodes { get; }

        /// <summary>Makes the node the tree's FocusedNode (FocusedNodeChanged is raised only by a click).</summary>
        public void Focus()
        {
            tree.Focus(this);
        }

        internal bool IsOrDescendsFrom(TreeListNode node)
        {
            for (TreeListNode current = this; current != null; current = current.ParentNode)
            {
                if (current == node)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
