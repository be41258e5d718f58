/*
 * Wraps values kept in library tables in small read-only classes, and adds helpers over the data
 * server's IDSet2C1I sets. Each wrapper takes its value in the constructor and only hands it back;
 * PEXmlSerializableObject and PENamedString also define their text through ToString. The static
 * helpers read a set's description, convert its GUID between the set's text and Guid, and draw the
 * set's X and Y values as a curve in a new bitmap.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

using PEDATASERVERLib;

namespace Dralaren.GarmeNex.Support
{
    /// <summary>
    /// A column added to or removed from a library, as told by the host.
    /// </summary>
    public class LibrarySynchColumn
    {
        private DataRow libraryDefinition;

        private string columnName;

        public LibrarySynchColumn(DataRow libraryDefinition, string columnName)
        {
            this.libraryDefinition = libraryDefinition;
            this.columnName = columnName;
        }

        public DataRow LibraryDefinition
        {
            get
            {
                return libraryDefinition;
            }
        }

        public string ColumnName
        {
            get
            {
                return columnName;
            }
        }
    }

    /// <summary>
    /// A value kept in a library table; its text is the value's text.
    /// </summary>
    public class PEXmlSerializableObject
    {
        private object value;

        public PEXmlSerializableObject(object value)
        {
            this.value = value;
        }

        public object Object
        {
            get
            {
                return value;
            }
        }

        public override string ToString()
        {
            // A null value gives an empty string, so the text is never null.
            return value == null ? "" : value.ToString();
        }
    }

    public class PENamedString
    {
        private string name;

        private string information;

        public PENamedString(string name, string information)
        {
            this.name = name;
            this.information = information;
        }

        public string Information
        {
            get
            {
                return information;
            }
        }

        public override string ToString()
        {
            // The text is the information alone, without the name.
            return information;
        }
    }

    public class PEIcon
    {
        private Icon icon;

        private bool ownsIcon;

        public PEIcon(Icon icon, bool ownsIcon)
        {
            this.icon = icon;
            this.ownsIcon = ownsIcon;
        }

        public Icon Icon
        {
            get
            {
                return icon;
            }
        }
    }

    public class PEThumbnail
    {
        private Image image;

        public PEThumbnail(Image image)
        {
            this.image = image;
        }

        public Image Image
        {
            get
            {
                return image;
            }
        }
    }

    /// <summary>
    /// Helpers over a data server set.
    /// </summary>
    public static class IDSet2C1Iex
    {
        public static string GetDescription(IDSet2C1I set)
        {
            // A set without a description gives an empty string instead of null.
            return set.Description ?? "";
        }

        public static Guid GUID(IDSet2C1I set)
        {
            // The set keeps its GUID as text, and text that is not a GUID makes the Guid
            // constructor throw.
            return new Guid(set.GUID);
        }

        public static void SetGUID(IDSet2C1I set, Guid guid)
        {
            // Written in the default hyphenated form, which GUID reads back.
            set.GUID = guid.ToString();
        }

        /// <summary>
        /// Draws the set's curve into a new image of that size; null when it has no points.
        /// </summary>
        public static void GetThumbnail(IDSet2C1I set, Size size, ref Image thumbnail)
        {
            double[] x = set.XValues;
            double[] y = set.YValues;
            if (x == null || y == null || x.Length == 0)
            {
                // With no points there is no image, and the caller's reference is set to null
                // rather than left as it was.
                thumbnail = null;
                return;
            }
            double minX = x.Min(), maxX = x.Max(), minY = y.Min(), maxY = y.Max();
            PointF[] points = new PointF[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                // X maps onto 1 to Width-2, inside the one-pixel border. For width 100 and X from
                // 0 to 10, x=5 gives 5/10*97+1 = 49.5. When every X is equal, the range would be
                // zero, so the points go to the middle.
                float px = maxX > minX ? (float)((x[i] - minX) / (maxX - minX) * (size.Width - 3)) + 1 : size.Width / 2f;
                // Y is flipped so that larger values sit higher. For height 50 and Y from 0 to 4,
                // y=1 gives 3/4*47+1 = 36.25.
                float py = maxY > minY ? (float)((maxY - y[i]) / (maxY - minY) * (size.Height - 3)) + 1 : size.Height / 2f;
                points[i] = new PointF(px, py);
            }
            Bitmap bitmap = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                // DrawRectangle covers one pixel more than its width and height, so this border
                // lies exactly on the bitmap's edge.
                g.DrawRectangle(Pens.Gray, 0, 0, size.Width - 1, size.Height - 1);
                // DrawLines needs at least two points, so a single point is drawn as one filled
                // pixel.
                if (points.Length > 1)
                    g.DrawLines(Pens.Blue, points);
                else
                    g.FillRectangle(Brushes.Blue, points[0].X, points[0].Y, 1, 1);
            }
            // The new bitmap passes to the caller, which then owns it.
            thumbnail = bitmap;
        }
    }
}
