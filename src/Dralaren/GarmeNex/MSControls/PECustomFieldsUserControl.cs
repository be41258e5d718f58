using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

using Infragistics.Win.UltraWinGrid;
using ColumnHeader = Infragistics.Win.UltraWinGrid.ColumnHeader;

namespace Dralaren.GarmeNex.MSControls
{
    /// <summary>
    /// A caption over a grid of one entry's custom fields: the rows of a DataView whose ID is FilterID.
    /// </summary>
    public class PECustomFieldsUserControl : UserControl
    {
        private Label captionLabel = new Label();

        private DataGridView grid = new DataGridView();

        private DataView dataView;

        private string filterID = "";

        /// <summary>
        /// Raised with PosChanged.Sized and the column's header when a column is resized.
        /// </summary>
        public event AfterColPosChangedEventHandler AfterGridColPosChanged;

        public PECustomFieldsUserControl()
        {
            captionLabel.Dock = DockStyle.Top;
            captionLabel.Height = 20;
            captionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            grid.Dock = DockStyle.Fill;
            grid.AutoGenerateColumns = false;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.ColumnWidthChanged += Grid_ColumnWidthChanged;
            Controls.Add(grid);
            Controls.Add(captionLabel);
        }

        public string Caption
        {
            get
            {
                return captionLabel.Text;
            }
            set
            {
                captionLabel.Text = value;
            }
        }

        public DataView DataView
        {
            get
            {
                return dataView;
            }
            set
            {
                dataView = value;
                ApplyFilter();
                grid.DataSource = dataView;
            }
        }

        /// <summary>
        /// Only rows whose ID equals it are shown; "" shows none.
        /// </summary>
        public string FilterID
        {
            get
            {
                return filterID;
            }
            set
            {
                filterID = value ?? "";
                ApplyFilter();
            }
        }

        /// <summary>
        /// Binds the view and shows the columns that have a header, captioned and with tool tips from
        /// the two dictionaries, at the widths of the layoutTable rows whose LibraryID is filterID.
        /// </summary>
        public void InitializeControl(string caption, DataView view, string filterID, DataTable layoutTable,
            Dictionary<string, string> headers, Dictionary<string, string> toolTips, string gridKey)
        {
            Caption = caption;
            grid.Columns.Clear();
            foreach (KeyValuePair<string, string> header in headers)
            {
                DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
                column.Name = header.Key;
                column.DataPropertyName = header.Key;
                column.HeaderText = header.Value;
                string toolTip;
                if (toolTips != null && toolTips.TryGetValue(header.Key, out toolTip))
                    column.ToolTipText = toolTip;
                if (layoutTable != null)
                {
                    foreach (DataRow row in layoutTable.Rows)
                    {
                        if (row["LibraryID"].ToString() == filterID && row["ColumnName"].ToString() == header.Key)
                            column.Width = (int)row["Width"];
                    }
                }
                grid.Columns.Add(column);
            }
            FilterID = filterID;
            DataView = view;
        }

        private void ApplyFilter()
        {
            if (dataView != null)
                dataView.RowFilter = String.Format("ID = '{0}'", filterID.Replace("'", "''"));
        }

        private void Grid_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            if (AfterGridColPosChanged != null)
            {
                ColumnHeader[] headers = { new ColumnHeader(new UltraGridColumn(e.Column.Name, e.Column.Width)) };
                AfterGridColPosChanged(this, new AfterColPosChangedEventArgs(PosChanged.Sized, headers));
            }
        }
    }
}
