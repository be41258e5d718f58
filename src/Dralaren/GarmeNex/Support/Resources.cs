using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Dralaren.GarmeNex.Support
{
    /// <summary>
    /// Folders beside the program.
    /// </summary>
    public static class Locations
    {
        public static string ProgramFolder
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public static string ImagesFolder
        {
            get
            {
                return Path.Combine(ProgramFolder, "Images") + Path.DirectorySeparatorChar;
            }
        }
    }

    public static class Load
    {
        /// <summary>
        /// That image from the Images folder; an icon is read at 16x16.
        /// </summary>
        public static Image Image(string name)
        {
            string path = Locations.ImagesFolder + name;
            if (Path.GetExtension(path).ToLowerInvariant() == ".ico")
            {
                using (Icon icon = new Icon(path, new Size(16, 16)))
                    return icon.ToBitmap();
            }
            return System.Drawing.Image.FromFile(path);
        }
    }

    /// <summary>
    /// The string table of a module: the embedded resource StringTable.txt of its assembly, one
    /// caption a line; a caption's id is its line index.
    /// </summary>
    public class ModuleLocalString
    {
        private string[] captions;

        public ModuleLocalString(Module module)
        {
            using (Stream stream = module.Assembly.GetManifestResourceStream("StringTable.txt"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                captions = reader.ReadToEnd().Replace("\r", "").Split('\n');
        }

        public string LString(Enum id)
        {
            return captions[Convert.ToInt32(id)];
        }
    }

    /// <summary>
    /// The product-wide string table.
    /// </summary>
    public static class GlobalStrings
    {
        private static readonly string[] captions = { "Sample ID" };

        public static string LString(GlobalStringId id)
        {
            return captions[(int)id];
        }
    }

    public static class AppHelp
    {
        private static readonly Dictionary<HelpIDs, string> pages = new Dictionary<HelpIDs, string>
        {
            { HelpIDs.IDLIBRARYEXPLORERHELP, "LibraryExplorer.html" },
        };

        /// <summary>
        /// Shows the topic's page from the Help folder beside the program in the help viewer; under
        /// Mono, whose Help.ShowHelp shows nothing, that is the program MONO_HELP_VIEWER names.
        /// </summary>
        public static void ShowTopic(HelpIDs topic)
        {
            string page = Path.Combine(Path.Combine(Locations.ProgramFolder, "Help"), pages[topic]);
            string viewer = Environment.GetEnvironmentVariable("MONO_HELP_VIEWER");
            if (Type.GetType("Mono.Runtime") != null && !String.IsNullOrEmpty(viewer))
                Process.Start(viewer, "\"" + page + "\"");
            else
                Help.ShowHelp(null, page);
        }
    }

    public static class SearchLibraryUtils
    {
        /// <summary>
        /// A rooted path as it is; a relative one below the program's folder.
        /// </summary>
        public static string GetLibRootedPath(string path)
        {
            if (Path.IsPathRooted(path))
                return path;
            return Path.Combine(Locations.ProgramFolder, path);
        }
    }
}
