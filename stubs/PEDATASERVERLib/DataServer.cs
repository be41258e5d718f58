// Stand-in for PEDATASERVERLib, the data server's COM library that holds spectra (no registry serves it).
// Only the members the explorer and the example call, written from those callers. A set keeps its alias,
// description, GUID, save permission, custom fields and curve; it is read from and written to a file of
// this stand-in's own plain text format ("Key=value" lines, "Field=name<TAB>value", "Point=x<TAB>y"),
// and the same text is what SaveForSpectrum16 hands to another program through shared memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;

namespace PEDATASERVERLib
{
    public enum SavePermit
    {
        enumSavePermitAllowed = 0,
        enumSavePermitCopyrightProtected = 1,
    }

    public interface ICustomField
    {
        string Name { get; }

        object Value { get; set; }
    }

    public class CustomField : ICustomField
    {
        public CustomField(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; set; }
    }

    public interface ICustomFields
    {
        int Count { get; }

        /// <summary>The field at a 1-based position.</summary>
        CustomField this[object index] { get; }

        /// <summary>The field of that name, or null.</summary>
        CustomField Find(object name);
    }

    public class CustomFields : ICustomFields
    {
        private readonly List<CustomField> fields = new List<CustomField>();

        public int Count
        {
            get { return fields.Count; }
        }

        public CustomField this[object index]
        {
            get { return fields[Convert.ToInt32(index) - 1]; }
        }

        public CustomField Find(object name)
        {
            return fields.Find(f => f.Name == (string)name);
        }

        /// <summary>Sets the field of that name, adding it when there is none.</summary>
        public void Add(string name, object value)
        {
            CustomField field = Find(name);
            if (field != null)
                field.Value = value;
            else
                fields.Add(new CustomField(name, value));
        }
    }

    public interface IDSet2C1I
    {
        string Alias { get; set; }

        string Description { get; set; }

        string GUID { get; set; }

        SavePermit SavePermission { get; set; }

        /// <summary>The curve: one Y value for each X value.</summary>
        double[] XValues { get; set; }

        double[] YValues { get; set; }

        void GetCustomFields(out object customFields);
    }

    public interface ISpectrum16Support
    {
        void SaveForSpectrum16(ref string handle);

        void SaveForSpectrum16Completed();

        void LoadFromSpectrum16Memory(uint size, int address);
    }

    public class DSet2C1IClass : IDSet2C1I, ISpectrum16Support
    {
        private readonly CustomFields customFields = new CustomFields();

        private MemoryMappedFile sharedMemory;

        public DSet2C1IClass()
        {
            Alias = "";
            Description = "";
            GUID = Guid.NewGuid().ToString();
            XValues = new double[0];
            YValues = new double[0];
        }

        public string Alias { get; set; }

        public string Description { get; set; }

        public string GUID { get; set; }

        public SavePermit SavePermission { get; set; }

        public double[] XValues { get; set; }

        public double[] YValues { get; set; }

        public void GetCustomFields(out object fields)
        {
            fields = customFields;
        }

        /// <summary>Reads a set from a file of this format.</summary>
        public void Load(string path)
        {
            Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        public void Save(string path)
        {
            File.WriteAllText(path, ToText(), Encoding.UTF8);
        }

        /// <summary>Puts the set in shared memory named "MMF_&lt;handle&gt;DATASET" and hands over
        /// "&lt;alias&gt;\n&lt;handle&gt;\n&lt;byte size&gt;"; the memory is held until SaveForSpectrum16Completed.</summary>
        public void SaveForSpectrum16(ref string handle)
        {
            SaveForSpectrum16Completed();
            byte[] bytes = Encoding.UTF8.GetBytes(ToText());
            string mapHandle = Guid.NewGuid().ToString("N");
            sharedMemory = MemoryMappedFile.CreateNew("MMF_" + mapHandle + "DATASET", Math.Max(bytes.Length, 1));
            using (MemoryMappedViewStream stream = sharedMemory.CreateViewStream())
                stream.Write(bytes, 0, bytes.Length);
            handle = Alias + "\n" + mapHandle + "\n" + bytes.Length;
        }

        public void SaveForSpectrum16Completed()
        {
            if (sharedMemory != null)
                sharedMemory.Dispose();
            sharedMemory = null;
        }

        /// <summary>Loads the set from that many bytes of this format at that address.</summary>
        public void LoadFromSpectrum16Memory(uint size, int address)
        {
            byte[] bytes = new byte[size];
            Marshal.Copy(new IntPtr(address), bytes, 0, (int)size);
            Parse(Encoding.UTF8.GetString(bytes));
        }

        private string ToText()
        {
            StringBuilder text = new StringBuilder();
            text.Append("Alias=").Append(Alias).Append('\n');
            text.Append("Description=").Append(Description).Append('\n');
            text.Append("GUID=").Append(GUID).Append('\n');
            text.Append("SavePermission=").Append((int)SavePermission).Append('\n');
            for (int i = 1; i <= customFields.Count; i++)
                text.Append("Field=").Append(customFields[i].Name).Append('\t').Append(customFields[i].Value).Append('\n');
            for (int i = 0; i < XValues.Length; i++)
                text.Append("Point=").Append(XValues[i].ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                    .Append(YValues[i].ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            return text.ToString();
        }

        private void Parse(string text)
        {
            List<double> x = new List<double>();
            List<double> y = new List<double>();
            foreach (string line in text.Split('\n'))
            {
                int equals = line.IndexOf('=');
                if (equals < 0)
                    continue;
                string key = line.Substring(0, equals);
                string value = line.Substring(equals + 1).TrimEnd('\r');
                string[] pair = value.Split(new char[] { '\t' }, 2);
                switch (key)
                {
                    case "Alias": Alias = value; break;
                    case "Description": Description = value; break;
                    case "GUID": GUID = value; break;
                    case "SavePermission": SavePermission = (SavePermit)int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "Field": customFields.Add(pair[0], pair.Length > 1 ? pair[1] : ""); break;
                    case "Point":
                        x.Add(double.Parse(pair[0], CultureInfo.InvariantCulture));
                        y.Add(double.Parse(pair[1], CultureInfo.InvariantCulture));
                        break;
                }
            }
            XValues = x.ToArray();
            YValues = y.ToArray();
        }
    }
}
