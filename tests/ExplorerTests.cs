/*
 * UI tests of the library explorer. Each one drives a fresh ExplorerFixture the way a user would
 * and checks both what the window shows and what the storage tables hold. They cover the list's
 * columns, view styles and sorting, the column chooser, stored widths and splitter position, find
 * with wildcards, the custom-fields pane, the Admin dialog, an API-loaded library, drag and drop
 * with the real mouse, the host's synchronize events, cell tooltips and help. Many tests close the
 * window and open it again to check what was kept. The private helpers read the list's cells and
 * headers, raise its events and run the modal dialog.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using Dralaren.GarmeNex.MSControls;
using Dralaren.GarmeNex.MSLibraryPluginBase;
using Dralaren.GarmeNex.Support;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Expected values rest on the sample library: four entries stored as Acetone, Benzene, Ethanol
    /// and Water, with sample IDs S-0203, S-0042, S-0102 and S-0001 in that order.
    /// </summary>
    public class ExplorerTests
    {
        /// <summary>
        /// Most helpers start from the explorer's private list field.
        /// </summary>
        private static PEListView List(ExplorerFixture f)
        {
            return f.Field<PEListView>("peListView1");
        }

        /// <summary>
        /// Columns are looked up by key, and keys can differ from captions: FileSize is shown as
        /// "Size". An unknown key gives index -1, and reading SubItems at -1 then throws.
        /// </summary>
        private static string[] Column(ExplorerFixture f, string name)
        {
            PEListView list = List(f);
            int index = list.Columns.IndexOfKey(name);
            // Items[i] on a virtual list asks for row i each time, so this reads every row in
            // display order.
            return Enumerable.Range(0, list.VirtualListSize).Select(i => list.Items[i].SubItems[index].Text).ToArray();
        }

        /// <summary>
        /// Joins caption and width, as in "Name:160", so one array checks which columns are shown,
        /// their order and their widths.
        /// </summary>
        private static string[] Headers(ExplorerFixture f)
        {
            return List(f).Columns.Cast<ColumnHeader>().Select(c => c.Text + ":" + c.Width).ToArray();
        }

        [Fact]
        public void OpeningShowsTheLibraryAsStored()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                // The label shows the Name of the library's definition row.
                Assert.Equal(f.Window.Definition["Name"], f.Field<Control>("libraryNameLabel").Text);
                Assert.Equal(new[] { "Name:160", "Sample ID:100", "Date Modified:140" }, Headers(f));
                // Names come out in alphabetical order, while the sample IDs beside them are not
                // sorted.
                Assert.Equal(new[] { "Acetone.sp", "Benzene.sp", "Ethanol.sp", "Water.sp" }, Column(f, "Name"));
                Assert.Equal(new[] { "S-0203", "S-0042", "S-0102", "S-0001" }, Column(f, "Sample ID"));
                // A non-negative image index means each entry is given an icon.
                Assert.True(List(f).Items[0].ImageIndex >= 0);

                // The find choice lists All first, then every column caption, including the three
                // not shown by default.
                ComboBox combo = f.Field<PELabeledComboBox>("findComboBox").Controls.OfType<ComboBox>().Single();
                Assert.Equal(new[] { "All", "Name", "Sample ID", "Date Modified", "Size", "Type", "Date Created" },
                    combo.Items.Cast<object>().Select(i => i.ToString()).ToArray());
                SplitContainer split = f.Field<SplitContainer>("splitContainer1");
                // The library opens with the splitter at 560 and the custom-fields pane showing.
                Assert.Equal(560, split.SplitterDistance);
                Assert.False(split.Panel2Collapsed);

                // A file name with an apostrophe must survive a reload. The copy of Water.sp sorts
                // fourth, before Water.sp, and keeps Water's sample ID.
                System.IO.File.Copy(System.IO.Path.Combine(f.Folder, "Water.sp"), System.IO.Path.Combine(f.Folder, "O'Brien.sp"));
                f.Window.Close();
                f.Open();
                Assert.Equal(new[] { "O'Brien.sp", "S-0001" }, new[] { Column(f, "Name")[3], Column(f, "Sample ID")[3] });
            }
        }

        /// <summary>
        /// Single throws unless exactly one item has that text.
        /// </summary>
        private static MenuItem MenuItem(Menu menu, string text)
        {
            return menu.MenuItems.Cast<MenuItem>().Single(m => m.Text == text);
        }

        /// <summary>
        /// A right press at (5, 60), in the list body below the header, makes the list take the
        /// body menu as its context menu. Each check raises a new press to read the current check
        /// marks.
        /// </summary>
        private static Menu BodyMenu(ExplorerFixture f)
        {
            ExplorerFixture.Raise(List(f), "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, 60, 0));
            return List(f).ContextMenu;
        }

        /// <summary>
        /// Raises the event a left click on the header of the column keyed name would raise.
        /// </summary>
        private static void ClickHeader(ExplorerFixture f, string name)
        {
            ExplorerFixture.Raise(List(f), "OnColumnClick", new ColumnClickEventArgs(List(f).Columns.IndexOfKey(name)));
        }

        [Fact]
        public void ViewStyleIsShownCheckedInBothMenusAndStored()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                string id = (string)f.Window.Definition["ID"];
                // Choosing Icons from the toolbar's View drop-down switches the list to LargeIcon.
                // It also stores the style twice, for this library and in the Default row.
                f.Click("Icons");
                Assert.Equal(View.LargeIcon, List(f).View);
                Assert.Equal((int)PEViewStyle.Icons, f.LayoutRow(id)["Library View Style"]);
                Assert.Equal((int)PEViewStyle.Icons, f.LayoutRow("Default")["Library View Style"]);
                Assert.True(MenuItem(BodyMenu(f), "Icons").Checked);
                Assert.False(MenuItem(BodyMenu(f), "Details").Checked);

                // This time Thumbnails is chosen from the body menu. The list still shows
                // LargeIcon, but with 64 by 64 images, and the first entry's image must contain a
                // strongly blue pixel (blue above 200, red below 100).
                MenuItem(BodyMenu(f), "Thumbnails").PerformClick();
                ExplorerFixture.Pump();
                ImageList large = f.Field<ImageList>("largeImageList");
                Assert.Equal(new System.Drawing.Size(64, 64), large.ImageSize);
                System.Drawing.Bitmap thumbnail = (System.Drawing.Bitmap)large.Images[List(f).Items[0].ImageIndex];
                Assert.Contains(Enumerable.Range(0, 64).SelectMany(x => Enumerable.Range(0, 64).Select(y => thumbnail.GetPixel(x, y))),
                    c => c.B > 200 && c.R < 100);
                ToolStripDropDownButton view = (ToolStripDropDownButton)f.Window.Explorer.Controls.Cast<Control>()
                    .SelectMany(c => c.Controls.OfType<ToolStrip>()).Single().Items.Cast<ToolStripItem>().Single(i => i.Text == "View");
                // Only Thumbnails is checked in the toolbar drop-down, so both menus follow the
                // one stored style.
                view.ShowDropDown();
                Assert.Equal(new[] { "Thumbnails" }, view.DropDownItems.Cast<ToolStripMenuItem>().Where(i => i.Checked).Select(i => i.Text));
                view.HideDropDown();

                // After a reopen the thumbnail style is back, with 64 by 64 images, and a public
                // call can still switch to List.
                f.Window.Close();
                f.Open();
                Assert.Equal(View.LargeIcon, List(f).View);
                Assert.Equal(new System.Drawing.Size(64, 64), f.Field<ImageList>("largeImageList").ImageSize);
                f.Window.Explorer.SetListViewStyle(PEViewStyle.List);
                Assert.Equal(View.List, List(f).View);
            }
        }

        [Fact]
        public void HeaderClickAndArrangeIconsBySortInLibraryAndFindResults()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                // The first click on a header sorts ascending by that column and a second click
                // reverses it. The IDs compare as S-0001 < S-0042 < S-0102 < S-0203.
                ClickHeader(f, "Sample ID");
                Assert.Equal(new[] { "S-0001", "S-0042", "S-0102", "S-0203" }, Column(f, "Sample ID"));
                ClickHeader(f, "Sample ID");
                Assert.Equal(new[] { "S-0203", "S-0102", "S-0042", "S-0001" }, Column(f, "Sample ID"));
                // Arrange Icons By checks the current sort column.
                Menu arrange = MenuItem(BodyMenu(f), "Arrange Icons By");
                Assert.Equal(new[] { "Sample ID" }, arrange.MenuItems.Cast<MenuItem>().Where(m => m.Checked).Select(m => m.Text));
                // Picking the current column from that menu keeps the descending order, unlike a
                // second header click.
                MenuItem(arrange, "Sample ID").PerformClick();
                Assert.Equal(new[] { "S-0203", "S-0102", "S-0042", "S-0001" }, Column(f, "Sample ID"));
                MenuItem(MenuItem(BodyMenu(f), "Arrange Icons By"), "Name").PerformClick();
                Assert.Equal(new[] { "Acetone.sp", "Benzene.sp", "Ethanol.sp", "Water.sp" }, Column(f, "Name"));

                // 'S-0?0' matches S-0001, S-0102 and S-0203 but not S-0042, whose character after
                // "S-0?" is 4, not 0. The results come in no fixed order, so they are sorted
                // before comparing.
                f.Field<PELabeledTextBox>("findTextBox").TextToDisplay = "S-0?0";
                f.Click("Find");
                Assert.Equal(new[] { "S-0001", "S-0102", "S-0203" }, Column(f, "Sample ID").OrderBy(n => n));
                // Header clicks sort the find results the same way and set the check in the
                // arrange menu.
                ClickHeader(f, "Sample ID");
                Assert.Equal(new[] { "S-0001", "S-0102", "S-0203" }, Column(f, "Sample ID"));
                ClickHeader(f, "Sample ID");
                Assert.Equal(new[] { "S-0203", "S-0102", "S-0001" }, Column(f, "Sample ID"));
                Assert.True(MenuItem(MenuItem(BodyMenu(f), "Arrange Icons By"), "Sample ID").Checked);

                // After a reopen Name is checked again: the sort chosen in the library view is
                // kept, not the one made on the find results.
                f.Window.Close();
                f.Open();
                Assert.True(MenuItem(MenuItem(BodyMenu(f), "Arrange Icons By"), "Name").Checked);
            }
        }

        [Fact]
        public void RowSorterOrdersByValueTypeAndCustomTextWithMissingValuesFirst()
        {
            // Reads the sample folder straight into a DataSet and sets sizes so that number order
            // and text order differ. As text they would run "100" < "1000" < "9" < "99", but the
            // expected order is 9, 99, 100, 1000.
            DataSet data = ExampleHost.LibraryPlugin.ReadFolder(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleLibrary"));
            DataTable details = data.Tables["LibraryDetails"];
            details.Rows.Find("Water.sp")["FileSize"] = 99L;
            details.Rows.Find("Acetone.sp")["FileSize"] = 100L;
            details.Rows.Find("Benzene.sp")["FileSize"] = 1000L;
            details.Rows.Find("Ethanol.sp")["FileSize"] = 9L;
            // Deleting Ethanol's Sample ID row leaves it with no value in that column.
            data.Tables["LibraryCustomParameters"].Select("ID = 'Ethanol.sp' AND Property = 'Sample ID'")[0].Delete();
            RowSorter sorter = new RowSorter(data);
            Func<string[]> names = () => Enumerable.Range(0, sorter.Count).Select(i => (string)sorter.Item<DataRow>(i)["Name"]).ToArray();

            sorter.Sort("FileSize");
            Assert.Equal(new[] { "Ethanol.sp", "Water.sp", "Acetone.sp", "Benzene.sp" }, names());
            // Changing SortAscending is enough; the next read already shows the reversed order.
            sorter.SortAscending = false;
            Assert.Equal(new[] { "Benzene.sp", "Acetone.sp", "Water.sp", "Ethanol.sp" }, names());
            // Changing SortColumn sorts ascending again, even after descending was set. Ethanol,
            // with no Sample ID, comes first, followed by S-0001, S-0042 and S-0203.
            sorter.SortColumn = "Sample ID";
            Assert.Equal(new[] { "Ethanol.sp", "Water.sp", "Benzene.sp", "Acetone.sp" }, names());
        }

        /// <summary>
        /// Indexing the result at 0 throws when no layout row is stored for that library and
        /// column.
        /// </summary>
        private static DataRow ColumnRow(ExplorerFixture f, string libraryID, string column)
        {
            return f.Window.Storage.GetDataTable("LibraryExplorerColumnLayout")
                .Select(String.Format("LibraryID = '{0}' AND ColumnName = '{1}'", libraryID, column))[0];
        }

        [Fact]
        public void HeaderRightClickChoosesColumnsAndStoresThem()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                string id = (string)f.Window.Definition["ID"];
                PEListView list = List(f);
                // Sends a message straight through the list's WndProc. Its lParam packs 40 into
                // the low 16 bits and 5 into the high 16 bits, a point on the header row.
                // Afterwards the list's context menu is the column chooser.
                Message press = Message.Create(list.Handle, 0x0210, (IntPtr)0x0204, (IntPtr)((5 << 16) | 40));
                list.GetType().GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(list, new object[] { press });
                Menu chooser = list.ContextMenu;
                // The header click that follows the right press leaves the names in stored order.
                ClickHeader(f, "Sample ID");
                Assert.Equal(new[] { "Acetone.sp", "Benzene.sp", "Ethanol.sp", "Water.sp" }, Column(f, "Name"));
                // The chooser offers six columns, with the three shown ones checked.
                Assert.Equal(new[] { "Name", "Sample ID", "Date Modified" }, chooser.MenuItems.Cast<MenuItem>().Where(m => m.Checked).Select(m => m.Text));
                Assert.Equal(6, chooser.MenuItems.Count);

                // Name stays shown after its click, Sample ID goes, and Size is added at the end
                // with width 80.
                MenuItem(chooser, "Name").PerformClick();
                MenuItem(chooser, "Sample ID").PerformClick();
                MenuItem(chooser, "Size").PerformClick();
                Assert.Equal(new[] { "Name:160", "Date Modified:140", "Size:80" }, Headers(f));
                Assert.False(MenuItem(chooser, "Sample ID").Checked);
                Assert.True(MenuItem(chooser, "Size").Checked);
                // The library's rows store Sample ID as Hidden and Size, which is not a default
                // column, as HiddenVisible; Name stays Visible.
                Assert.Equal((int)ColumnVisibility.Visible, ColumnRow(f, id, "Name")["Visible"]);
                Assert.Equal((int)ColumnVisibility.Hidden, ColumnRow(f, id, "Sample ID")["Visible"]);
                Assert.Equal((int)ColumnVisibility.HiddenVisible, ColumnRow(f, id, "FileSize")["Visible"]);
                // The sizes are shown as plain numbers.
                Assert.Equal(new[] { "1075", "1065", "1134", "1155" }, Column(f, "FileSize"));

                // The body menu still comes up after the chooser was used.
                Assert.Contains("Details", BodyMenu(f).MenuItems.Cast<MenuItem>().Select(m => m.Text));
            }
        }

        [Fact]
        public void WidthsAndSplitterAreStoredUntilCloseAndShownAfterARestart()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                string id = (string)f.Window.Definition["ID"];
                // A new width is stored at once, both for the library and in the Default row.
                List(f).Columns["Sample ID"].Width = 123;
                Assert.Equal(123, ColumnRow(f, id, "Sample ID")["Width"]);
                Assert.Equal(123, ColumnRow(f, "Default", "Sample ID")["Width"]);

                SplitContainer split = f.Field<SplitContainer>("splitContainer1");
                // A splitter move that no mouse press started is not stored; the row still holds
                // 560.
                split.SplitterDistance = 500;
                Assert.Equal(560, f.LayoutRow(id)["Splitter Distance"]);
                // After a left press on the splitter at x 502, the next move, to 480, is stored in
                // both rows.
                ExplorerFixture.Raise(split, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 502, 50, 0));
                split.SplitterDistance = 480;
                Assert.Equal(480, f.LayoutRow(id)["Splitter Distance"]);
                Assert.Equal(480, f.LayoutRow("Default")["Splitter Distance"]);
                // Once the explorer is closed, later splitter moves are no longer stored.
                f.Window.Explorer.Close();
                split.SplitterDistance = 450;
                Assert.Equal(480, f.LayoutRow(id)["Splitter Distance"]);

                // After a reopen the stored width of 123 and the splitter at 480 are shown.
                f.Window.Close();
                f.Open();
                Assert.Equal(new[] { "Name:160", "Sample ID:123", "Date Modified:140" }, Headers(f));
                Assert.Equal(480, f.Field<SplitContainer>("splitContainer1").SplitterDistance);
            }
        }

        /// <summary>
        /// Searches only the top-level toolbar items, not the children of drop-downs.
        /// </summary>
        private static ToolStripItem Tool(ExplorerFixture f, string caption)
        {
            return f.Window.Explorer.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<ToolStrip>()).Single()
                .Items.Cast<ToolStripItem>().Single(i => i.Text == caption);
        }

        /// <summary>
        /// Sets the text and the choice (0 is All, 1 Name, 2 Sample ID, following the combo order),
        /// then presses Enter in the inner TextBox, the keyboard way to start Find.
        /// </summary>
        private static void Find(ExplorerFixture f, string text, int comboIndex)
        {
            f.Field<PELabeledTextBox>("findTextBox").TextToDisplay = text;
            f.Field<PELabeledComboBox>("findComboBox").SelectedIndex = comboIndex;
            TextBox box = f.Field<PELabeledTextBox>("findTextBox").Controls.OfType<TextBox>().Single();
            ExplorerFixture.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        }

        [Fact]
        public void FindShowsEachMatchOnceLocksTheSearchAndClearGivesTheLibraryBack()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                PELabeledTextBox box = f.Field<PELabeledTextBox>("findTextBox");
                // Find stays disabled until there is text to search for.
                Assert.False(Tool(f, "Find").Enabled);
                box.TextToDisplay = "*t*";
                Assert.True(Tool(f, "Find").Enabled);
                // Under All, '*t*' finds three entries; they are sorted before comparing.
                f.Click("Find");
                Assert.Equal(new[] { "Acetone.sp", "Ethanol.sp", "Water.sp" }, Column(f, "Name").OrderBy(n => n));
                Assert.Equal("Find: *t*", f.Field<Control>("libraryNameLabel").Text);
                // Find results show every column, not only the ones the library shows.
                Assert.Equal(new[] { "Name", "Sample ID", "Date Modified", "Size", "Type", "Date Created" },
                    List(f).Columns.Cast<ColumnHeader>().Select(c => c.Text));
                PECustomFieldsUserControl pane = f.Field<PECustomFieldsUserControl>("peCustomFieldsUserControl1");
                // The pane follows the first result.
                Assert.Equal(List(f).Items[0].Text, pane.Caption);
                // While results are shown, the find text, the find choice, Find and Admin are all
                // disabled until Clear is clicked.
                Assert.False(box.Enabled);
                Assert.False(f.Field<PELabeledComboBox>("findComboBox").Enabled);
                Assert.False(Tool(f, "Find").Enabled);
                Assert.False(Tool(f, "Admin").Enabled);

                // Clear restores the label, the stored columns and all four entries, and then
                // disables itself.
                f.Click("Clear");
                Assert.Equal("library", f.Field<Control>("libraryNameLabel").Text.Substring(0, 7));
                Assert.Equal(new[] { "Name:160", "Sample ID:100", "Date Modified:140" }, Headers(f));
                Assert.Equal(4, List(f).VirtualListSize);
                Assert.True(box.Enabled && Tool(f, "Find").Enabled && Tool(f, "Admin").Enabled);
                Assert.False(Tool(f, "Clear").Enabled);
            }
        }

        [Fact]
        public void WildcardsMatchAnywhereInAnyCaseAndABadPatternMatchesNothing()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                // Each case gives the pattern, the choice index and the expected names, sorted and
                // joined by spaces. For example, 's-0*2' on Sample ID, in lower case, matches
                // S-0203, S-0042 and S-0102 but not S-0001. '0.0' matches nothing, although '.'
                // taken as any character would match "000" in S-0001, so '.' counts only as
                // itself. '(an' must give no result rather than an error.
                string[][] cases =
                {
                    new[] { "s-0*2", "2", "Acetone.sp Benzene.sp Ethanol.sp" },
                    new[] { "1", "0", "Acetone.sp Benzene.sp Ethanol.sp Water.sp" },
                    new[] { "S-00?1", "2", "Water.sp" },
                    new[] { "0.0", "2", "" },
                    new[] { ".sp", "1", "Acetone.sp Benzene.sp Ethanol.sp Water.sp" },
                    new[] { "ETHANOL", "1", "Ethanol.sp" },
                    new[] { "ben", "0", "Benzene.sp" },
                    new[] { "(an", "0", "" },
                };
                foreach (string[] c in cases)
                {
                    Find(f, c[0], int.Parse(c[1]));
                    Assert.Equal(c[2], String.Join(" ", Column(f, "Name").OrderBy(n => n)));
                    f.Click("Clear");
                    Assert.Equal(4, List(f).VirtualListSize);
                }

                // Empty text under All leaves the library showing and Clear disabled, so an empty
                // find does not start a find.
                Find(f, "", 0);
                Assert.Equal(4, List(f).VirtualListSize);
                Assert.False(Tool(f, "Clear").Enabled);
            }
        }

        [Fact]
        public void PaneShowsTheLastSelectedEntryTogglesAndKeepsItsWidths()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                string id = (string)f.Window.Definition["ID"];
                PECustomFieldsUserControl pane = f.Field<PECustomFieldsUserControl>("peCustomFieldsUserControl1");
                DataGridView grid = pane.Controls.OfType<DataGridView>().Single();
                // The pane's grid has two columns, and the second has a tooltip.
                Assert.Equal(new[] { "Name", "Comments" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                Assert.Equal("The value of the custom field", grid.Columns[1].ToolTipText);

                // With nothing selected, the pane has no caption and no rows.
                List(f).SelectedIndices.Clear();
                ExplorerFixture.Pump();
                Assert.Equal("", pane.Caption);
                Assert.Equal(0, grid.Rows.Count);
                // With entries 1 and 3 selected, the pane shows the one selected last, Water.sp,
                // and its custom fields in stored order.
                List(f).SelectedIndices.Add(1);
                List(f).SelectedIndices.Add(3);
                ExplorerFixture.Pump();
                Assert.Equal("Water.sp", pane.Caption);
                Assert.Equal(new[] { "Sample ID:S-0001", "Operator:Anna" },
                    grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].FormattedValue + ":" + r.Cells[1].FormattedValue));
                // Mono ends a click by reporting the whole list deselected.
                ExplorerFixture.Raise(List(f), "OnVirtualItemsSelectionRangeChanged", new ListViewVirtualItemsSelectionRangeChangedEventArgs(0, 3, false));
                // The pane keeps showing the last entry after that report.
                Assert.Equal("Water.sp", pane.Caption);

                // Custom Fields collapses the pane and stores false in both the library row and
                // the Default row; a second click opens it again.
                f.Click("Custom Fields");
                Assert.True(f.Field<SplitContainer>("splitContainer1").Panel2Collapsed);
                Assert.Equal(false, f.LayoutRow(id)["Custom Fields Grid Toggle"]);
                Assert.Equal(false, f.LayoutRow("Default")["Custom Fields Grid Toggle"]);
                f.Click("Custom Fields");
                Assert.False(f.Field<SplitContainer>("splitContainer1").Panel2Collapsed);

                // The second column's width is stored under ColumnName 'Information' in
                // PEGridIDLayout, although its header reads Comments, and the width is applied
                // again after a reopen.
                grid.Columns[1].Width = 170;
                DataRow widthRow = f.Window.Storage.GetDataTable("PEGridIDLayout").Select(String.Format("LibraryID = '{0}' AND ColumnName = 'Information'", id))[0];
                Assert.Equal(170, widthRow["Width"]);
                f.Window.Close();
                f.Open();
                Assert.Equal(170, f.Field<PECustomFieldsUserControl>("peCustomFieldsUserControl1").Controls.OfType<DataGridView>().Single().Columns[1].Width);
            }
        }

        /// <summary>
        /// Clicks Admin and lets a user act in the modal dialog once it is open.
        /// </summary>
        private static void Admin(ExplorerFixture f, Action<Form> act)
        {
            // Click does not return while the dialog's modal loop runs. This timer ticks on that
            // loop every 50 ms, finds the dialog once it is visible, stops itself and runs act. So
            // act must close the dialog, or Click never returns.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.OfType<Dralaren.GarmeNex.MSLibraryEditor.LibraryEditorDlg>().FirstOrDefault();
                if (dialog != null && dialog.Visible)
                {
                    timer.Stop();
                    act(dialog);
                }
            };
            timer.Start();
            f.Click("Admin");
            timer.Dispose();
        }

        /// <summary>
        /// Only the dialog's top-level controls are searched, and exactly one button may carry that
        /// text.
        /// </summary>
        private static void Press(Form dialog, string text)
        {
            ExplorerFixture.Raise(dialog.Controls.OfType<ButtonBase>().Single(b => b.Text == text), "OnClick", EventArgs.Empty);
        }

        [Fact]
        public void AdminSavesAChangedLibraryAndRebuildsTheViewAndCancelChangesNothing()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                // Write protection is toggled and then Cancel is pressed: ReadOnly stays false and
                // the columns do not change.
                Admin(f, dialog =>
                {
                    Press(dialog, "Write protected");
                    Press(dialog, "Cancel");
                });
                Assert.Equal(false, f.Window.Definition["ReadOnly"]);
                Assert.Equal(new[] { "Name:160", "Sample ID:100", "Date Modified:140" }, Headers(f));

                Admin(f, dialog =>
                {
                    // The asserts after OK show the outcome of these steps: Sample ID hidden, an
                    // Operator column added and the library write protected.
                    dialog.Controls.OfType<ListBox>().Single().SelectedItem = "Sample ID";
                    dialog.Controls.OfType<ComboBox>().First().SelectedItem = ColumnVisibility.Hidden;
                    Press(dialog, "Add column");
                    Press(dialog, "Write protected");
                    Press(dialog, "OK");
                });
                Assert.Equal(true, f.Window.Definition["ReadOnly"]);
                Assert.Equal(new[] { "Name:160", "Date Modified:140", "Operator:100" }, Headers(f));
                // The Operator values match the entries' custom fields; Water's is Anna, as in the
                // pane.
                Assert.Equal(new[] { "Anna", "Carl", "Ben", "Anna" }, Column(f, "Operator"));
                // The find choice is rebuilt with the new column, and All stays first.
                ComboBox combo = f.Field<PELabeledComboBox>("findComboBox").Controls.OfType<ComboBox>().Single();
                Assert.Equal("All", combo.Items[0].ToString());
                Assert.Contains("Operator", combo.Items.Cast<object>().Select(i => i.ToString()));
            }
        }

        [Fact]
        public void ApiLoadedLibraryListsFindsSortsAndShowsThePluginsSets()
        {
            using (ExplorerFixture f = new ExplorerFixture(true))
            {
                // In API mode the Name column does not show the file names. The caption of entry 2
                // is "Ethanol" while its Name reads "Ethanol 96%".
                Assert.Equal(new[] { "Acetone, pure", "Benzene", "Ethanol 96%", "Water, distilled" }, Column(f, "Name"));
                Assert.Equal(new[] { "S-0203", "S-0042", "S-0102", "S-0001" }, Column(f, "Sample ID"));
                List(f).SelectedIndices.Clear();
                List(f).SelectedIndices.Add(2);
                ExplorerFixture.Pump();
                PECustomFieldsUserControl pane = f.Field<PECustomFieldsUserControl>("peCustomFieldsUserControl1");
                Assert.Equal("Ethanol", pane.Caption);
                Assert.Equal(new[] { "Sample ID:S-0102", "Operator:Ben" }, pane.Controls.OfType<DataGridView>().Single().Rows
                    .Cast<DataGridViewRow>().Select(r => r.Cells[0].FormattedValue + ":" + r.Cells[1].FormattedValue));

                // Sorting by Sample ID puts the same sets in the same order as in the file-based
                // library.
                ClickHeader(f, "Sample ID");
                Assert.Equal(new[] { "Water, distilled", "Benzene", "Ethanol 96%", "Acetone, pure" }, Column(f, "Name"));

                // A lower-case pattern under All and '*ure' under Name find the sets by the texts
                // shown in API mode.
                Find(f, "s-0?0", 0);
                Assert.Equal(new[] { "Acetone, pure", "Ethanol 96%", "Water, distilled" }, Column(f, "Name").OrderBy(n => n));
                f.Click("Clear");
                Find(f, "*ure", 1);
                Assert.Equal(new[] { "Acetone, pure" }, Column(f, "Name"));
                f.Click("Clear");
                Assert.Equal(4, List(f).VirtualListSize);

                // Thumbnails are also drawn for the plug-in's sets, at 64 pixels wide.
                f.Click("Thumbnails");
                ImageList large = f.Field<ImageList>("largeImageList");
                System.Drawing.Bitmap thumbnail = (System.Drawing.Bitmap)large.Images[List(f).Items[0].ImageIndex];
                Assert.Equal(64, thumbnail.Width);
                Assert.Contains(Enumerable.Range(0, 64).SelectMany(x => Enumerable.Range(0, 64).Select(y => thumbnail.GetPixel(x, y))),
                    c => c.B > 200 && c.R < 100);

                // A plug-in with the API that is not API-loaded: the pane shows the library's own rows.
                string id = (string)f.Window.Definition["ID"];
                // Reads the folder again and, under this library's ID, registers a plug-in whose
                // APILoad is false, replacing the host's plug-in.
                DataSet data = ExampleHost.LibraryPlugin.ReadFolder(f.Folder);
                var columnNames = f.Field<System.Collections.Generic.Dictionary<string, string>>("columnNames");
                f.Window.Host.Plugins[id] = new NotApiLoadedPlugin(data, f.Window.Definition, f.Window.Storage, columnNames);
                using (Form form = new Form())
                {
                    // A second explorer on that data, in a form of its own. Its pane caption is
                    // the file name Ethanol.sp, and the details table still holds its four rows.
                    PEVirtualLibraryExplorer explorer = new PEVirtualLibraryExplorer(f.Window.Host, id, "Default", data, columnNames, f.Window.Definition);
                    form.Controls.Add(explorer);
                    form.Show();
                    ExplorerFixture.Pump();
                    f.Field<PEListView>("peListView1", explorer).SelectedIndices.Clear();
                    f.Field<PEListView>("peListView1", explorer).SelectedIndices.Add(2);
                    ExplorerFixture.Pump();
                    Assert.Equal("Ethanol.sp", f.Field<PECustomFieldsUserControl>("peCustomFieldsUserControl1", explorer).Caption);
                    Assert.Equal(4, data.Tables["LibraryDetails"].Rows.Count);
                }
            }
        }

        /// <summary>
        /// Because this class lists IMSAPILoad again, the interface's APILoad maps to the new
        /// property here, which returns false. Code that holds an ApiLibraryPlugin reference still
        /// gets the base member.
        /// </summary>
        private class NotApiLoadedPlugin : ExampleHost.ApiLibraryPlugin, Dralaren.GarmeNex.MSInterfaces.IMSAPILoad
        {
            public NotApiLoadedPlugin(DataSet data, DataRow definition, ExampleHost.DataStorage storage, System.Collections.Generic.Dictionary<string, string> columnNames)
                : base(data, definition, storage, columnNames)
            {
            }

            public new bool APILoad
            {
                get { return false; }
            }
        }

        /// <summary>
        /// With the real mouse (xdotool): runs the actions, pumping messages until done() holds,
        /// or without one until they are done; then puts the pointer aside.
        /// </summary>
        private static void Mouse(string actions, Func<bool> done)
        {
            // The UI thread keeps pumping while xdotool sends real input, so the window can handle
            // it. The loop stops when done() holds, when xdotool exits if done is null, or after
            // 20 seconds.
            System.Diagnostics.Process xdotool = System.Diagnostics.Process.Start("xdotool", actions + " mousemove 1279 799");
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!(done == null ? xdotool.HasExited : done()) && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            // Waits for xdotool even when done() held first, so its last move has happened before
            // the test goes on.
            xdotool.WaitForExit();
            ExplorerFixture.Pump();
        }

        private static System.Drawing.Point OnEntry(ExplorerFixture f, int index)
        {
            // A screen point 20 pixels right of and 6 pixels below the entry's top-left corner,
            // inside its first cell.
            return List(f).PointToScreen(List(f).GetItemRect(index).Location + new System.Drawing.Size(20, 6));
        }

        /// <summary>
        /// Presses on an entry and drags it to a point of the list; returns the data dropped there.
        /// </summary>
        private static IDataObject Drag(ExplorerFixture f, int index)
        {
            // The handler stays on the list after the method returns. Each Drag call in a test
            // uses a fresh fixture or checks the data just dropped.
            IDataObject dropped = null;
            List(f).DragDrop += (s, e) => dropped = e.Data;
            System.Drawing.Point from = OnEntry(f, index);
            System.Drawing.Point to = List(f).PointToScreen(new System.Drawing.Point(200, 200));
            // A press on the entry, a small first move of 10 right and 20 down, then a move to
            // (200, 200) in the list, where the button is released. The wait ends as soon as data
            // was dropped.
            Mouse(String.Format("mousemove {0} {1} sleep 0.3 mousedown 1 sleep 0.3 mousemove {2} {3} sleep 0.3 mousemove {4} {5} sleep 0.5 mouseup 1",
                from.X, from.Y, from.X + 10, from.Y + 20, to.X, to.Y), () => dropped != null);
            return dropped;
        }

        private static string[] Handles(IDataObject data, string format)
        {
            // The format's data is a MemoryStream of UTF-16 text: each handle ends with '|' and
            // the whole text ends with a null character. For example, "a\nb\n9|\0" gives the
            // single handle "a\nb\n9".
            string text = System.Text.Encoding.Unicode.GetString(((System.IO.MemoryStream)data.GetData(format)).ToArray());
            Assert.EndsWith("|\0", text);
            return text.TrimEnd('\0').Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void DraggingAnEntryHandsOverItsSetAndReleasesItAfterwards()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                IDataObject data = Drag(f, 2);
                // A handle holds the alias, the map handle and the byte size, separated by
                // newlines. Ethanol is offered only under IDSet2C1I.
                string[] handle = Handles(data, "IDSet2C1I").Single().Split('\n');
                Assert.Equal("Ethanol", handle[0]);
                Assert.False(data.GetDataPresent("IDSet2C1I.Copyright"));
                // Once the drop is over, no shared memory with the name built from the handle is
                // left, so the set has been released.
                Assert.Throws<System.IO.FileNotFoundException>(() =>
                    System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting("MMF_" + handle[1] + "DATASET"));
            }
            using (ExplorerFixture f = new ExplorerFixture())
            {
                IDataObject data = Drag(f, 1);
                Assert.Equal("Benzene", Handles(data, "IDSet2C1I.Copyright").Single().Split('\n')[0]);
                Assert.False(data.GetDataPresent("IDSet2C1I"));
            }
            using (ExplorerFixture f = new ExplorerFixture())
            {
                List(f).SelectedIndices.Clear();
                List(f).SelectedIndices.Add(1);
                List(f).SelectedIndices.Add(3);
                IDataObject data = Drag(f, 3);
                Assert.Equal("Water", Handles(data, "IDSet2C1I").Single().Split('\n')[0]);
                Assert.Equal("Benzene", Handles(data, "IDSet2C1I.Copyright").Single().Split('\n')[0]);

                // A press and release without a drag selects just the entry pressed.
                Assert.Equal(new[] { 1, 3 }, List(f).SelectedIndices.Cast<int>());
                System.Drawing.Point on = OnEntry(f, 1);
                // A plain click on entry 1 leaves only that entry selected, both in the list and
                // in the explorer's own index list.
                Mouse(String.Format("mousemove {0} {1} sleep 0.3 click 1 sleep 0.3", on.X, on.Y), null);
                Assert.Equal(new[] { 1 }, List(f).SelectedIndices.Cast<int>());
                Assert.Equal(new[] { 1 }, f.Field<System.Collections.Generic.List<int>>("selectedItemsRowIndeces"));
            }
        }

        [Fact]
        public void OnlyAWritableLibraryTakesADropAsACopyAndADroppedSetBecomesAnEntry()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                // Builds a drag of an empty stream under the given format and returns the effect
                // the explorer's DragOver handler sets.
                Func<string, DragDropEffects, DragDropEffects> dragOver = (format, allowed) =>
                {
                    DataObject data = new DataObject();
                    data.SetData(format, false, new System.IO.MemoryStream());
                    DragEventArgs e = new DragEventArgs(data, 0, 10, 10, allowed, DragDropEffects.None);
                    f.Window.Explorer.LibraryExplorerDragOver(null, e);
                    return e.Effect;
                };
                Assert.Equal(DragDropEffects.Copy, dragOver("IDSet2C1I.16", DragDropEffects.Copy | DragDropEffects.Move));
                Assert.Equal(DragDropEffects.None, dragOver("IDSet2C1I", DragDropEffects.Move));
                Assert.Equal(DragDropEffects.None, dragOver("Text", DragDropEffects.Copy));
                f.Window.Definition["ReadOnly"] = true;
                Assert.Equal(DragDropEffects.None, dragOver("IDSet2C1I.Copyright", DragDropEffects.Copy));

                // The drop reads the set through Windows file mapping; from there on it goes like this.
                PEDATASERVERLib.DSet2C1IClass set = new PEDATASERVERLib.DSet2C1IClass { Alias = "Toluene", Description = "Toluene, dry" };
                string path = System.IO.Path.Combine(f.Folder, "Toluene.sp");
                // Saves the set as a file in the library and passes it with its FileInfo to
                // CreateRowForDragDrop.
                f.Window.Storage.SaveSPFile(path, set, false);
                f.Call("CreateRowForDragDrop", new System.IO.FileInfo(path), set);
                Assert.Equal(false, f.Window.Definition["ReadOnly"]);
                // The new entry's Description fills the Sample ID column. It sits fourth, between
                // Ethanol.sp and Water.sp in name order, and is still there after a reopen.
                Assert.Equal("S-0203 S-0042 S-0102 Toluene, dry S-0001", String.Join(" ", Column(f, "Sample ID")));
                f.Window.Close();
                f.Open();
                Assert.Equal("Toluene, dry", Column(f, "Sample ID")[3]);
            }
        }

        [Fact]
        public void HostEventsForThisLibraryRelabelRefreshAndChangeColumnsAndOthersChangeNothing()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                DataRow library = f.Window.Definition;
                // A second library row on the same folder; events that name it must leave this
                // explorer unchanged.
                DataRow other = library.Table.Rows.Add("other", "Other", f.Folder, false);
                ExampleHost.Host host = f.Window.Host;
                // The rename arrives as a new row carrying this library's ID, and the label
                // follows it; the rename of the other library is ignored.
                host.RaiseSynchronize("ChangeLibraryName", library.Table.Rows.Add(library["ID"], "Renamed", f.Folder, false));
                Assert.Equal("Library: Renamed", f.Field<Control>("libraryNameLabel").Text);
                host.RaiseSynchronize("ChangeLibraryName", other);
                Assert.Equal("Library: Renamed", f.Field<Control>("libraryNameLabel").Text);

                // Column events carry a LibrarySynchColumn. Only the ones naming this library add
                // or remove the Operator column.
                host.RaiseSynchronize("RefreshExplorerAddEditColumn", new LibrarySynchColumn(other, "Operator"));
                Assert.Equal(3, List(f).Columns.Count);
                host.RaiseSynchronize("RefreshExplorerAddEditColumn", new LibrarySynchColumn(library, "Operator"));
                Assert.Equal(new[] { "Name:160", "Sample ID:100", "Date Modified:140", "Operator:100" }, Headers(f));
                Assert.Equal(new[] { "Anna", "Carl", "Ben", "Anna" }, Column(f, "Operator"));
                host.RaiseSynchronize("RefreshExplorerDeleteColumn", new LibrarySynchColumn(library, "Operator"));
                Assert.Equal(new[] { "Name:160", "Sample ID:100", "Date Modified:140" }, Headers(f));

                // Stores Size as visible for this library. LoadRefreshExplorer for the other
                // library leaves three columns. RefreshExplorer for this one rebuilds the columns
                // with Size and resets the label.
                ColumnRow(f, (string)library["ID"], "FileSize")["Visible"] = (int)ColumnVisibility.HiddenVisible;
                host.RaiseSynchronize("LoadRefreshExplorer", other);
                Assert.Equal(3, List(f).Columns.Count);
                host.RaiseSynchronize("RefreshExplorer", library);
                Assert.Equal(new[] { "Name:160", "Sample ID:100", "Date Modified:140", "Size:80" }, Headers(f));
                Assert.Equal("library", f.Field<Control>("libraryNameLabel").Text.Substring(0, 7));
            }
        }

        [Fact]
        public void HoveringACellThatIsCutOffShowsItsFullText()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                // The real pointer is moved aside so that it raises no mouse moves of its own
                // during the test.
                Cursor.Position = new System.Drawing.Point(1279, 799);
                PEListView list = List(f);
                // Date Modified is narrowed to 40 so its text is cut. It then spans x 260 to 300
                // (160 + 100 to 300), so a move at x 280 shows the full date.
                list.Columns["DateModified"].Width = 40;
                Infragistics.Win.UltraWinToolTip.UltraToolTipInfo tip = f.Field<Infragistics.Win.UltraWinToolTip.UltraToolTipManager>("ultraToolTipManager1").GetUltraToolTip(list);
                System.Drawing.Rectangle row = list.GetItemRect(0);
                ExplorerFixture.Raise(list, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 280, row.Top + 4, 0));
                Assert.Equal(list.Items[0].SubItems[2].Text, tip.ToolTipText);
                Assert.NotEqual("", tip.ToolTipText);
                // x 200 falls in Sample ID, whose text fits in 100, and x 30 in Name at width 160;
                // both give an empty tip.
                ExplorerFixture.Raise(list, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 200, row.Top + 4, 0));
                Assert.Equal("", tip.ToolTipText);
                ExplorerFixture.Raise(list, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 30, row.Top + 4, 0));
                Assert.Equal("", tip.ToolTipText);
                // Once Name is also cut to 40, the move at x 30 shows the full name.
                list.Columns["Name"].Width = 40;
                ExplorerFixture.Raise(list, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 30, row.Top + 4, 0));
                Assert.Equal(list.Items[0].Text, tip.ToolTipText);
            }
        }

        [Fact]
        public void HelpOpensTheExplorersPageInTheHelpViewer()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                // A shell script that writes its first argument to shown.txt is made executable
                // and set as the help viewer through MONO_HELP_VIEWER.
                string viewer = System.IO.Path.Combine(f.Folder, "viewer.sh");
                string shown = System.IO.Path.Combine(f.Folder, "shown.txt");
                System.IO.File.WriteAllText(viewer, "#!/bin/sh\necho \"$1\" > \"" + shown + "\"\n");
                System.Diagnostics.Process.Start("chmod", "+x \"" + viewer + "\"").WaitForExit();
                Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
                f.Window.Explorer.DisplayHelp();
                // The viewer runs as a separate process, so the test polls for its file for up to
                // 100 × 50 ms, that is 5 seconds.
                for (int i = 0; i < 100 && !System.IO.File.Exists(shown); i++)
                    System.Threading.Thread.Sleep(50);
                string page = System.IO.File.ReadAllText(shown).Trim();
                // The page passed must be the explorer's help file, and that file must exist and
                // contain the heading.
                Assert.EndsWith("Help/LibraryExplorer.html", page);
                Assert.Contains("<h1>Library Explorer</h1>", System.IO.File.ReadAllText(page));
            }
        }
    }
}
