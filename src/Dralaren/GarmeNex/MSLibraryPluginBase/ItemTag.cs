/*
 * Pairs a DataRow with a column name so a cell can be read later through Data, which yields null
 * when there is no row or the read fails.
 */
using System;
using System.Data;

namespace Dralaren.GarmeNex.MSLibraryPluginBase
{
    /// <summary>
    /// Tag link to item
    /// </summary>
    public class ItemTag
    {
        private System.Data.DataRow row;
        private string columnID;

        public ItemTag(System.Data.DataRow row, string columnID)
        {
            this.row = row;
            this.columnID = columnID;
        }

        public System.Data.DataRow Row
        {
            get
            {
                return row;
            }
        }

        public string ColumnID
        {
            get
            {
                return columnID;
            }
        }

        public Object Data
        {
            get
            {
                Object d = null;

                // Any exception from the row indexer, such as an unknown column name, is
                // swallowed, so a failed read looks the same as a missing row.
                try
                {
                    if (row != null)
                        d = row[columnID];
                }
                catch (Exception)
                {
                }
                return d;
            }
        }
    }
}
