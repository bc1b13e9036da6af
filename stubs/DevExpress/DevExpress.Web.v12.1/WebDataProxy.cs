// Stand-in for DevExpress's grid data layer (DevExpress.Web.Data): not the real product. It holds the rows of the data
// source a grid is bound to, reads their fields (a missing field or DBNull reads as null) and counts their pages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;

namespace DevExpress.Web.Data
{
    internal sealed class WebDataProxy
    {
        private readonly List<object> rows = new List<object>();

        public int Count
        {
            get { return rows.Count; }
        }

        /// <summary>Takes the rows of an IEnumerable (or of an IListSource such as a DataTable).</summary>
        public void Bind(object dataSource)
        {
            rows.Clear();
            IListSource listSource = dataSource as IListSource;
            IEnumerable items = listSource != null ? listSource.GetList() : dataSource as IEnumerable;
            if (items != null && !(items is string))
            {
                foreach (object item in items)
                {
                    rows.Add(item);
                }
            }
        }

        public object GetRow(int index)
        {
            return index >= 0 && index < rows.Count ? rows[index] : null;
        }

        public object GetValue(int index, string fieldName)
        {
            object row = GetRow(index);
            if (row == null || string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            PropertyDescriptor property = TypeDescriptor.GetProperties(row).Find(fieldName, true);
            object value = property != null ? property.GetValue(row) : fieldName.IndexOf('.') >= 0 ? DataBinder.Eval(row, fieldName) : null;
            return value is DBNull ? null : value;
        }

        public PropertyDescriptorCollection GetFields()
        {
            return rows.Count > 0 ? TypeDescriptor.GetProperties(rows[0]) : PropertyDescriptorCollection.Empty;
        }

        public int GetPageCount(int pageSize)
        {
            return pageSize > 0 ? Math.Max(1, (rows.Count + pageSize - 1) / pageSize) : 1;
        }
    }
}
