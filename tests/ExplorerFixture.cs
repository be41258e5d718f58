/*
 * Sets up the explorer tests. Each fixture copies the files of SampleLibrary, which sits beside
 * the test binaries, into a new temporary folder. It then opens a LibraryWindow on that folder and
 * pumps messages so the shown window has done its first work. Tests reach the explorer's private
 * fields and methods by reflection through Field and Call, click its toolbar through Click, and
 * raise its controls' protected event methods through Raise. The assembly turns off test
 * parallelization, so tests run one after another, each on its own windows. Dispose closes the
 * window and deletes the folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using ExampleHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The example's window on a fresh copy of the sample library, shown; helpers to reach the
    /// explorer's parts as a user would.
    /// </summary>
    public class ExplorerFixture : IDisposable
    {
        /// <summary>
        /// A temporary library folder named from the first eight hex digits of a new GUID, so each
        /// fixture gets its own; Dispose deletes it with everything in it.
        /// </summary>
        public readonly string Folder;

        /// <summary>
        /// Each Open replaces this field, so after a reopen it refers to the new window.
        /// </summary>
        public LibraryWindow Window;

        /// <summary>
        /// The api flag is only passed on to LibraryWindow, here and in later calls to Open.
        /// </summary>
        public ExplorerFixture(bool api = false)
        {
            Folder = Path.Combine(Path.GetTempPath(), "library-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Folder);
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleLibrary");
            // Only the top-level files of the sample folder are copied; subfolders are not.
            foreach (string file in Directory.GetFiles(sample))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            Open(api);
        }

        public void Open(bool api = false)
        {
            // Tests close the window and call this again to check what is shown after a restart on
            // the same folder.
            Window = new LibraryWindow(Folder, api);
            Window.Show();
            Pump();
        }

        public static void Pump()
        {
            // A fixed five rounds of DoEvents, so that messages posted while earlier ones are
            // handled get handled too; this does not wait for the queue to go idle.
            for (int i = 0; i < 5; i++)
                Application.DoEvents();
        }

        /// <summary>
        /// Reads a private instance field of the given explorer, or of the window's explorer when
        /// none is given. With a wrong name GetField returns null and GetValue then throws; with a
        /// wrong T the cast throws.
        /// </summary>
        public T Field<T>(string name, Dralaren.GarmeNex.MSLibraryPluginBase.PEVirtualLibraryExplorer explorer = null)
        {
            return (T)typeof(Dralaren.GarmeNex.MSLibraryPluginBase.PEVirtualLibraryExplorer)
                .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(explorer ?? Window.Explorer);
        }

        /// <summary>
        /// Invokes an explorer method by name, public or not. GetMethod by name alone throws
        /// AmbiguousMatchException when the name is overloaded.
        /// </summary>
        public object Call(string name, params object[] args)
        {
            return typeof(Dralaren.GarmeNex.MSLibraryPluginBase.PEVirtualLibraryExplorer)
                .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(Window.Explorer, args);
        }

        /// <summary>
        /// A user's click on the toolbar item with that caption, opening its drop-down first.
        /// </summary>
        public void Click(string caption)
        {
            // Looks for a ToolStrip one level down in the explorer's child controls; Single throws
            // unless there is exactly one.
            ToolStrip strip = Window.Explorer.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<ToolStrip>()).Single();
            foreach (ToolStripItem item in strip.Items)
            {
                ToolStripDropDownButton dropDown = item as ToolStripDropDownButton;
                // Children of a drop-down are checked before the item's own caption, and the first
                // top-level item that matches either way is the one clicked.
                ToolStripItem child = dropDown == null ? null : dropDown.DropDownItems.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == caption);
                if (child != null)
                {
                    // The drop-down is opened first so that the child is clicked the way a user
                    // reaches it, and it is closed afterwards.
                    dropDown.ShowDropDown();
                    child.PerformClick();
                    dropDown.HideDropDown();
                }
                else if (item.Text == caption)
                    item.PerformClick();
                else
                    continue;
                Pump();
                return;
            }
            // Reached only when no top-level item and no drop-down child has that caption.
            throw new ArgumentException("No tool " + caption);
        }

        /// <summary>
        /// Calls a control's protected event method, as the control does on a user's action.
        /// </summary>
        public static void Raise(Control control, string method, EventArgs e)
        {
            // Picks the overload whose single parameter is exactly the argument's runtime type,
            // for example OnMouseDown(MouseEventArgs). If there is no such overload, GetMethod
            // returns null and Invoke throws.
            control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
            Pump();
        }

        public DataRow LayoutRow(string libraryID)
        {
            // Rows.Find looks up the primary key of LibraryExplorerLayout, a library ID or
            // "Default", and returns null when no row has that key.
            return Window.Storage.GetDataTable("LibraryExplorerLayout").Rows.Find(libraryID);
        }

        public void Dispose()
        {
            // A test may have closed the window already; in that case only Dispose runs.
            if (!Window.IsDisposed)
                Window.Close();
            Window.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
