using System;
using System.Data;
using System.Drawing;

using PEDATASERVERLib;

namespace Dralaren.GarmeNex.MSInterfaces
{
    /// <summary>
    /// The program that loads the plug-ins.
    /// </summary>
    public interface IMSHost
    {
        object FindPlugin(string id);
    }

    public class SynchEventArgs : EventArgs
    {
        private string eventID;

        private object data;

        public SynchEventArgs(string eventID, object data)
        {
            this.eventID = eventID;
            this.data = data;
        }

        public string EventID
        {
            get
            {
                return eventID;
            }
        }

        public object Data
        {
            get
            {
                return data;
            }
        }
    }

    public delegate void SynchDelegate(object sender, SynchEventArgs e);

    /// <summary>
    /// A host that tells its plug-ins of changes.
    /// </summary>
    public interface IMSSynch
    {
        event SynchDelegate Synchronize;
    }

    /// <summary>
    /// One library of entries, with a LibraryDetails row for each.
    /// </summary>
    public interface IMSLibrary
    {
        int ReferenceCount { get; }

        Icon GetIcon(DataRow row);

        Image GetThumbnail(DataRow row, Size size);

        void LoadContent(DataRow row);

        IDSet2C1I GetLatestDataSet(DataRow row, bool load);

        void Save(bool writeProtected);

        void RefreshLayout();

        void RefreshColumnLayout(bool add, string columnName);
    }

    /// <summary>
    /// Tells whether a value matches a find string.
    /// </summary>
    public delegate bool FindMatchDelegate(string information, string findString);

    /// <summary>
    /// A library whose entries are sets handed out by the plug-in itself.
    /// </summary>
    public interface IMSAPILoad
    {
        bool APILoad { get; }

        IMSLibraryListSorter RowSorter { get; }

        IMSLibraryListSorter FindSorter { get; }

        IDSet2C1I GetSpectrum(bool finding, int index);

        Icon GetIcon(string index);

        void FindInColumns(string[] columnKeys, string findString, FindMatchDelegate match);
    }

    public interface IMSDataStorage
    {
        DataTable GetDataTable(string name);

        void SaveSPFile(string path, IDSet2C1I set, bool overwrite);
    }

    /// <summary>
    /// The rows of a list in display order.
    /// </summary>
    public interface IMSLibraryListSorter
    {
        string SortColumn { get; set; }

        bool SortAscending { get; set; }

        int Count { get; }

        void Sort(string column);

        void Add(string id, DataRow row);

        bool ContainsKey(string id);

        void Clear();

        T Item<T>(int index);
    }
}
