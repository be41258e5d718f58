// The example host: does the host's part for the library explorer and no more. The library is a
// folder of data server set files; its layout is kept in layout.xml in that folder.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Dralaren.GarmeNex.MSInterfaces;
using Dralaren.GarmeNex.MSLibraryPluginBase;
using Dralaren.GarmeNex.Support;
using PEDATASERVERLib;

namespace ExampleHost
{
    /// <summary>
    /// Finds the plug-ins by ID and tells them of changes.
    /// </summary>
    public class Host : IMSHost, IMSSynch
    {
        public readonly Dictionary<string, object> Plugins = new Dictionary<string, object>();

        public event SynchDelegate Synchronize;

        public object FindPlugin(string id)
        {
            object plugin;
            return Plugins.TryGetValue(id, out plugin) ? plugin : null;
        }

        public void RaiseSynchronize(string eventID, object data)
        {
            if (Synchronize != null)
                Synchronize(this, new SynchEventArgs(eventID, data));
        }
    }

    /// <summary>
    /// The layout tables, read from and written to an XML file.
    /// </summary>
    public class DataStorage : IMSDataStorage
    {
        public const string ID = "59e77e29-f9e9-11da-99d7-00142250015e";

        public const string DefaultLayoutID = "Default";

        public readonly DataSet Layout = new DataSet("Layout");

        private readonly string path;

        public DataStorage(string path)
        {
            this.path = path;
            DataTable layout = Layout.Tables.Add("LibraryExplorerLayout");
            layout.Columns.Add("LibraryID", typeof(string));
            layout.Columns.Add("Library View Style", typeof(int));
            layout.Columns.Add("Find View Style", typeof(int));
            layout.Columns.Add("Splitter Distance", typeof(int));
            layout.Columns.Add("Custom Fields Grid Toggle", typeof(bool));
            layout.PrimaryKey = new DataColumn[] { layout.Columns["LibraryID"] };
            DataTable columns = Layout.Tables.Add("LibraryExplorerColumnLayout");
            columns.Columns.Add("LibraryID", typeof(string));
            columns.Columns.Add("ColumnName", typeof(string));
            columns.Columns.Add("Visible", typeof(int));
            columns.Columns.Add("Width", typeof(int));
            Layout.Relations.Add("ColumnRelation", layout.Columns["LibraryID"], columns.Columns["LibraryID"]);
            DataTable grid = Layout.Tables.Add("PEGridIDLayout");
            grid.Columns.Add("LibraryID", typeof(string));
            grid.Columns.Add("ColumnName", typeof(string));
            grid.Columns.Add("Width", typeof(int));
            if (File.Exists(path))
                Layout.ReadXml(path, XmlReadMode.IgnoreSchema);
        }

        public DataTable GetDataTable(string name)
        {
            return Layout.Tables[name];
        }

        public void SaveSPFile(string path, IDSet2C1I set, bool overwrite)
        {
            ((DSet2C1IClass)set).Save(path);
        }

        public void Save()
        {
            Layout.WriteXml(path);
        }

        /// <summary>
        /// The default layout, and the library's as a copy of it, where there are none yet.
        /// </summary>
        public void AddLayout(string libraryID)
        {
            DataTable layout = Layout.Tables["LibraryExplorerLayout"];
            DataTable columns = Layout.Tables["LibraryExplorerColumnLayout"];
            if (layout.Rows.Find(DefaultLayoutID) == null)
            {
                layout.Rows.Add(DefaultLayoutID, (int)PEViewStyle.Details, (int)PEViewStyle.Details, 560, true);
                columns.Rows.Add(DefaultLayoutID, "Name", (int)ColumnVisibility.Visible, 160);
                columns.Rows.Add(DefaultLayoutID, "Sample ID", (int)ColumnVisibility.HiddenVisible, 100);
                columns.Rows.Add(DefaultLayoutID, "DateModified", (int)ColumnVisibility.HiddenVisible, 140);
                columns.Rows.Add(DefaultLayoutID, "FileSize", (int)ColumnVisibility.Hidden, 80);
                columns.Rows.Add(DefaultLayoutID, "FileType", (int)ColumnVisibility.Hidden, 60);
                columns.Rows.Add(DefaultLayoutID, "DateCreated", (int)ColumnVisibility.Hidden, 140);
                columns.Rows.Add(DefaultLayoutID, "Icon", (int)ColumnVisibility.Invisible, 40);
            }
            DataRow defaults = layout.Rows.Find(DefaultLayoutID);
            if (layout.Rows.Find(libraryID) == null)
                layout.Rows.Add(libraryID, defaults[1], defaults[2], defaults[3], defaults[4]);
            AddMissingColumns(libraryID);
            DataTable grid = Layout.Tables["PEGridIDLayout"];
            if (grid.Select(String.Format("LibraryID = '{0}'", libraryID)).Length == 0)
            {
                grid.Rows.Add(libraryID, "Property", 100);
                grid.Rows.Add(libraryID, "Information", 120);
            }
        }

        /// <summary>
        /// Gives the library a column row for each column of the default layout that it lacks.
        /// </summary>
        public void AddMissingColumns(string libraryID)
        {
            DataTable columns = Layout.Tables["LibraryExplorerColumnLayout"];
            foreach (DataRow row in columns.Select(String.Format("LibraryID = '{0}'", DefaultLayoutID)))
            {
                if (columns.Select(String.Format("LibraryID = '{0}' AND ColumnName = '{1}'", libraryID, row["ColumnName"])).Length == 0)
                    columns.Rows.Add(libraryID, row["ColumnName"], row["Visible"], row["Width"]);
            }
        }
    }

    /// <summary>
    /// The library plug-in over a folder of set files: a LibraryDetails row for each file and a
    /// LibraryCustomParameters row for each custom field.
    /// </summary>
    public class LibraryPlugin : IMSLibrary
    {
        protected readonly DataSet Data;

        protected readonly DataRow Definition;

        protected readonly DataStorage Storage;

        protected readonly Dictionary<string, string> ColumnNames;

        public LibraryPlugin(DataSet data, DataRow definition, DataStorage storage, Dictionary<string, string> columnNames)
        {
            Data = data;
            Definition = definition;
            Storage = storage;
            ColumnNames = columnNames;
        }

        /// <summary>
        /// The LibraryDetails and LibraryCustomParameters tables of the set files in a folder.
        /// </summary>
        public static DataSet ReadFolder(string folder)
        {
            DataSet data = new DataSet("Library");
            DataTable details = data.Tables.Add("LibraryDetails");
            details.Columns.Add("ID", typeof(string));
            details.Columns.Add("Name", typeof(string));
            details.Columns.Add("FileType", typeof(string));
            details.Columns.Add("FileSize", typeof(long));
            details.Columns.Add("DateCreated", typeof(DateTime));
            details.Columns.Add("DateModified", typeof(DateTime));
            details.Columns.Add("Icon", typeof(object));
            details.Columns.Add("Spectrum", typeof(object));
            details.PrimaryKey = new DataColumn[] { details.Columns["ID"] };
            DataTable custom = data.Tables.Add("LibraryCustomParameters");
            custom.Columns.Add("ID", typeof(string));
            custom.Columns.Add("Property", typeof(string));
            custom.Columns.Add("Information", typeof(object));
            foreach (string file in Directory.GetFiles(folder, "*.sp"))
            {
                FileInfo info = new FileInfo(file);
                DSet2C1IClass set = new DSet2C1IClass();
                set.Load(file);
                details.Rows.Add(info.Name, info.Name, info.Extension, info.Length, info.CreationTime, info.LastWriteTime, new PEIcon(null, false), null);
                object fields;
                set.GetCustomFields(out fields);
                ICustomFields customFields = (ICustomFields)fields;
                for (int i = 1; i <= customFields.Count; i++)
                    custom.Rows.Add(info.Name, customFields[i].Name, new PEXmlSerializableObject(new PENamedString(customFields[i].Name, customFields[i].Value.ToString())));
            }
            return data;
        }

        public int ReferenceCount
        {
            get { return Data.Tables["LibraryDetails"].Rows.Count; }
        }

        public Icon GetIcon(DataRow row)
        {
            return null;
        }

        public Image GetThumbnail(DataRow row, Size size)
        {
            Image thumbnail = null;
            IDSet2C1Iex.GetThumbnail(GetLatestDataSet(row, true), size, ref thumbnail);
            return thumbnail;
        }

        public void LoadContent(DataRow row)
        {
            GetLatestDataSet(row, true);
        }

        /// <summary>
        /// The entry's set, read from its file once.
        /// </summary>
        public IDSet2C1I GetLatestDataSet(DataRow row, bool load)
        {
            if (row["Spectrum"] == DBNull.Value && load)
            {
                DSet2C1IClass set = new DSet2C1IClass();
                set.Load(FilePath(row));
                row["Spectrum"] = set;
            }
            return row["Spectrum"] as IDSet2C1I;
        }

        /// <summary>
        /// Writes each entry's custom fields back to its file, and keeps the write protection.
        /// </summary>
        public void Save(bool writeProtected)
        {
            Definition["ReadOnly"] = writeProtected;
            DataTable custom = Data.Tables["LibraryCustomParameters"];
            foreach (DataRow row in Data.Tables["LibraryDetails"].Rows)
            {
                DSet2C1IClass set = new DSet2C1IClass();
                set.Load(FilePath(row));
                object fields;
                set.GetCustomFields(out fields);
                foreach (DataRow field in custom.Select(String.Format("ID = '{0}'", row["ID"].ToString().Replace("'", "''"))))
                    ((CustomFields)fields).Add(field["Property"].ToString(), field["Information"].ToString());
                set.Save(FilePath(row));
            }
        }

        public void RefreshLayout()
        {
            Storage.AddMissingColumns((string)Definition["ID"]);
        }

        /// <summary>
        /// Adds or removes the library's column layout row and the column's caption.
        /// </summary>
        public void RefreshColumnLayout(bool add, string columnName)
        {
            DataTable columns = Storage.GetDataTable("LibraryExplorerColumnLayout");
            DataRow[] rows = columns.Select(String.Format("LibraryID = '{0}' AND ColumnName = '{1}'", Definition["ID"], columnName.Replace("'", "''")));
            if (add && rows.Length == 0)
            {
                columns.Rows.Add(Definition["ID"], columnName, (int)ColumnVisibility.HiddenVisible, 100);
                ColumnNames[columnName] = columnName;
            }
            else if (!add)
            {
                foreach (DataRow row in rows)
                    row.Delete();
                ColumnNames.Remove(columnName);
            }
        }

        private string FilePath(DataRow row)
        {
            return Path.Combine((string)Definition["Path"], (string)row["Name"]);
        }
    }

    /// <summary>
    /// The library plug-in that hands out the sets itself, through its own copy of the tables.
    /// </summary>
    public class ApiLibraryPlugin : LibraryPlugin, IMSAPILoad
    {
        private readonly RowSorter rowSorter;

        private readonly RowSorter findSorter;

        public ApiLibraryPlugin(DataSet data, DataRow definition, DataStorage storage, Dictionary<string, string> columnNames)
            : base(data, definition, storage, columnNames)
        {
            rowSorter = new RowSorter(data);
            findSorter = new RowSorter(data);
        }

        public bool APILoad
        {
            get { return true; }
        }

        public IMSLibraryListSorter RowSorter
        {
            get { return rowSorter; }
        }

        public IMSLibraryListSorter FindSorter
        {
            get { return findSorter; }
        }

        public IDSet2C1I GetSpectrum(bool finding, int index)
        {
            return GetLatestDataSet((finding ? findSorter : rowSorter).Item<DataRow>(index), true);
        }

        public Icon GetIcon(string index)
        {
            return null;
        }

        /// <summary>
        /// Fills the find sorter with each entry whose description (for "Name") or custom field of a
        /// searched column matches.
        /// </summary>
        public void FindInColumns(string[] columnKeys, string findString, FindMatchDelegate match)
        {
            findSorter.Clear();
            foreach (DataRow row in Data.Tables["LibraryDetails"].Rows)
            {
                IDSet2C1I set = GetLatestDataSet(row, true);
                object fields;
                set.GetCustomFields(out fields);
                foreach (string key in columnKeys)
                {
                    CustomField field = ((ICustomFields)fields).Find(key);
                    string information = key == "Name" ? IDSet2C1Iex.GetDescription(set) : field != null ? field.Value.ToString() : null;
                    if (information != null && match(information, findString))
                    {
                        findSorter.Add(row["ID"].ToString(), row);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A window holding the explorer on a library folder; closing it saves the layout.
    /// </summary>
    public class LibraryWindow : Form
    {
        public readonly Host Host = new Host();

        public readonly DataStorage Storage;

        public readonly DataRow Definition;

        public readonly PEVirtualLibraryExplorer Explorer;

        public LibraryWindow(string folder, bool api)
        {
            folder = Path.GetFullPath(folder);
            string id = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
            DataTable libraries = new DataTable("Libraries");
            libraries.Columns.Add("ID", typeof(string));
            libraries.Columns.Add("Name", typeof(string));
            libraries.Columns.Add("Path", typeof(string));
            libraries.Columns.Add("ReadOnly", typeof(bool));
            Definition = libraries.Rows.Add(id, id, folder, false);

            Storage = new DataStorage(Path.Combine(folder, "layout.xml"));
            Storage.AddLayout(id);
            Dictionary<string, string> columnNames = new Dictionary<string, string>
            {
                { "Name", "Name" }, { "FileType", "Type" }, { "FileSize", "Size" }, { "DateCreated", "Date Created" },
                { "DateModified", "Date Modified" }, { "Icon", "Icon" },
            };
            foreach (DataRow row in Storage.GetDataTable("LibraryExplorerColumnLayout").Rows)
            {
                if (!columnNames.ContainsKey((string)row["ColumnName"]))
                    columnNames.Add((string)row["ColumnName"], (string)row["ColumnName"]);
            }

            DataSet data = LibraryPlugin.ReadFolder(folder);
            Host.Plugins[DataStorage.ID] = Storage;
            Host.Plugins[id] = api ? new ApiLibraryPlugin(data.Copy(), Definition, Storage, columnNames)
                : new LibraryPlugin(data, Definition, Storage, columnNames);
            Explorer = new PEVirtualLibraryExplorer(Host, id, DataStorage.DefaultLayoutID, data, columnNames, Definition);
            Explorer.Dock = DockStyle.Fill;
            Controls.Add(Explorer);
            Text = "Library Explorer - " + id;
            Size = new Size(900, 480);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Explorer.Close();
            Storage.Save();
            base.OnFormClosing(e);
        }
    }

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            List<string> rest = new List<string>(args);
            bool api = rest.Remove("--api");
            string folder = rest[0];
            Application.EnableVisualStyles();
            Application.Run(new LibraryWindow(folder, api));
        }
    }
}
