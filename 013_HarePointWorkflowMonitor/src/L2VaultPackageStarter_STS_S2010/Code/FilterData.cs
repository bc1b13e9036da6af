/*
 * Turns the checked state of a tree view into a DataSet of three tables keyed by Id: All for
 * selected ids, Half for unchecked ancestors with at least one checked descendant, and Exclude for
 * deselected ids. Both GetFilterData overloads rebuild the per-thread set through CreateDataSet.
 * The parameterless one marks everything with a Guid.Empty row in All, and the other walks the
 * tree with PopulateFilterData. PopulateFilterData reads and writes only the shared field, so
 * CreateDataSet must run first on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Data;

namespace HarePoint.WorkflowMonitor
{
    static class FilterData
    {
        /// <summary>
        /// There is one set per thread, so requests on different threads do not overwrite each
        /// other's result, and every build replaces it.
        /// </summary>
        [ThreadStatic]
        static DataSet ds;

        static public DataSet GetFilterData()
        {
            ds = CreateDataSet();
            ds.Tables["All"].Rows.Add(new object[] { Guid.Empty });
            return ds;
        }

        static public DataSet GetFilterData(System.Web.UI.WebControls.TreeNodeCollection nodes)
        {
            ds = CreateDataSet();
            PopulateFilterData(nodes);
            return ds;
        }
        /// <summary>
        /// crate dataset
        /// </summary>
        static public DataSet CreateDataSet()
        {
            ds = new DataSet();
            DataTable tb = new DataTable("All");
            tb.Columns.Add("Id");
            // The primary key lets Rows.Contains and Rows.Find look up ids, and it makes adding an
            // id that is already in the table throw.
            tb.PrimaryKey = new DataColumn[] { tb.Columns["Id"] };
            ds.Tables.Add(tb);
            tb = new DataTable("Half");
            tb.Columns.Add("Id");
            tb.PrimaryKey = new DataColumn[] { tb.Columns["Id"] };
            ds.Tables.Add(tb);
            tb = new DataTable("Exclude");
            tb.Columns.Add("Id");
            tb.PrimaryKey = new DataColumn[] { tb.Columns["Id"] };
            ds.Tables.Add(tb);
            return ds;
        }

        /// <summary>
        /// populate dataset with data
        /// </summary>
        private static void PopulateFilterData(System.Web.UI.WebControls.TreeNodeCollection nodes)
        {
            foreach (System.Web.UI.WebControls.TreeNode node in nodes)
            {
                // A checked depth 0 node maps to Guid.Empty in All, and a checked depth 1 node
                // maps to its own value; unchecked nodes at these depths add nothing.
                if (node.Depth == 0)
                {
                    if (node.Checked)
                    {
                        ds.Tables["All"].Rows.Add(new object[] { Guid.Empty });
                    }
                }
                else
                    if (node.Depth == 1)
                    {
                        if (node.Checked)
                        {
                            ds.Tables["All"].Rows.Add(new object[] { node.Value });
                        }
                    }
                    else if (node.Checked)
                    {
                        // Example: root R and item P are unchecked, child A is checked and child B
                        // is unchecked. A puts P and R into Half and A into All; B then finds P
                        // and R in Half, so only B goes to Exclude.
                        DataRow dr;
                        // A checked child cancels an earlier unchecked sibling's exclusion of the
                        // ancestor, and the next step moves that ancestor to Half.
                        if (ds.Tables["Exclude"].Rows.Contains(node.Parent.Value))
                        {
                            dr = ds.Tables["Exclude"].Rows.Find(node.Parent.Value);
                            ds.Tables["Exclude"].Rows.Remove(dr);
                        }
                        if (!ds.Tables["Half"].Rows.Contains(node.Parent.Value) && (!node.Parent.Checked))
                        {
                            ds.Tables["Half"].Rows.Add(new object[] { node.Parent.Value });
                        }
                        if (ds.Tables["Exclude"].Rows.Contains(node.Parent.Parent.Value))
                        {
                            dr = ds.Tables["Exclude"].Rows.Find(node.Parent.Parent.Value);
                            ds.Tables["Exclude"].Rows.Remove(dr);
                        }
                        if (!ds.Tables["Half"].Rows.Contains(node.Parent.Parent.Value) && (!node.Parent.Parent.Checked))
                        {
                            ds.Tables["Half"].Rows.Add(new object[] { node.Parent.Parent.Value });
                        }
                        ds.Tables["All"].Rows.Add(new object[] { node.Value });
                    }
                    else
                    {
                        // An ancestor goes to Exclude only while no checked descendant has already
                        // placed it in Half.
                        if (!node.Parent.Checked && (!ds.Tables["Half"].Rows.Contains(node.Parent.Value) && (!ds.Tables["Exclude"].Rows.Contains(node.Parent.Value))))
                        {
                            ds.Tables["Exclude"].Rows.Add(new object[] { node.Parent.Value });
                        }
                        if (!node.Parent.Parent.Checked && (!ds.Tables["Half"].Rows.Contains(node.Parent.Parent.Value) && (!ds.Tables["Exclude"].Rows.Contains(node.Parent.Parent.Value))))
                        {
                            ds.Tables["Exclude"].Rows.Add(new object[] { node.Parent.Parent.Value });
                        }
                        ds.Tables["Exclude"].Rows.Add(new object[] { node.Value });
                    }
                
                // The recursion is pre-order, so each node is handled before its descendants.
                if (node.ChildNodes.Count != 0)
                {
                    PopulateFilterData(node.ChildNodes);
                }
            }
        }
    }
}
