using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Dralaren.GarmeNex.MSInterfaces;

namespace Dralaren.GarmeNex.MSLibraryPluginBase
{
    /// <summary>
    /// The "LibraryDetails" rows of a library in display order. A LibraryDetails column sorts by its
    /// values; any other column by the entry's custom value of that name ("LibraryCustomParameters"
    /// row with that ID and Property), as text. Rows without a value come first.
    /// </summary>
    public class RowSorter : IMSLibraryListSorter
    {
        private DataSet dataSet;

        private List<DataRow> rows = new List<DataRow>();

        private Dictionary<string, DataRow> rowsByID = new Dictionary<string, DataRow>();

        private string sortColumn;

        private bool sortAscending = true;

        private bool sorted = true;

        public RowSorter(DataSet dataSet)
        {
            this.dataSet = dataSet;
        }

        public string SortColumn
        {
            get
            {
                return sortColumn;
            }
            set
            {
                // Another column sorts ascending first.
                if (value != sortColumn)
                    sortAscending = true;
                sortColumn = value;
                sorted = false;
            }
        }

        public bool SortAscending
        {
            get
            {
                return sortAscending;
            }
            set
            {
                sortAscending = value;
                sorted = false;
            }
        }

        public int Count
        {
            get
            {
                return rows.Count;
            }
        }

        /// <summary>
        /// Takes every LibraryDetails row, in ascending order of that column.
        /// </summary>
        public void Sort(string column)
        {
            Clear();
            foreach (DataRow row in dataSet.Tables["LibraryDetails"].Rows)
                Add(row["ID"].ToString(), row);
            sortColumn = column;
            sortAscending = true;
        }

        public void Add(string id, DataRow row)
        {
            rows.Add(row);
            rowsByID[id] = row;
            sorted = false;
        }

        public bool ContainsKey(string id)
        {
            return rowsByID.ContainsKey(id);
        }

        public void Clear()
        {
            rows.Clear();
            rowsByID.Clear();
        }

        /// <summary>
        /// The row at that display position.
        /// </summary>
        public T Item<T>(int index)
        {
            if (!sorted)
            {
                // OrderBy is stable, so rows with equal values keep their order.
                if (sortColumn != null)
                    rows = rows.OrderBy(SortKey, Comparer<object>.Create(Compare)).ToList();
                sorted = true;
            }
            return (T)(object)rows[index];
        }

        private object SortKey(DataRow row)
        {
            DataTable details = dataSet.Tables["LibraryDetails"];
            if (details.Columns.Contains(sortColumn))
                return row[sortColumn];
            DataTable custom = dataSet.Tables["LibraryCustomParameters"];
            foreach (DataRow customRow in custom.Rows)
            {
                if (customRow.RowState != DataRowState.Deleted && customRow["ID"].ToString() == row["ID"].ToString() &&
                    customRow["Property"].ToString() == sortColumn)
                    return customRow["Information"].ToString();
            }
            return DBNull.Value;
        }

        private int Compare(object a, object b)
        {
            int result;
            if (a == DBNull.Value || b == DBNull.Value)
                result = (a == DBNull.Value ? 0 : 1) - (b == DBNull.Value ? 0 : 1);
            else if (a is string)
                result = String.Compare((string)a, (string)b, StringComparison.CurrentCultureIgnoreCase);
            else
                result = Comparer<object>.Default.Compare(a, b);
            return sortAscending ? result : -result;
        }
    }
}
