using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using Dralaren.GarmeNex.MSControls;
using Dralaren.GarmeNex.MSLibraryPluginBase;
using Xunit;

namespace Tests
{
    public class ExplorerTests
    {
        private static PEListView List(ExplorerFixture f)
        {
            return f.Field<PEListView>("peListView1");
        }

        private static string[] Column(ExplorerFixture f, string name)
        {
            PEListView list = List(f);
            int index = list.Columns.IndexOfKey(name);
            return Enumerable.Range(0, list.VirtualListSize).Select(i => list.Items[i].SubItems[index].Text).ToArray();
        }

        private static string[] Headers(ExplorerFixture f)
        {
            return List(f).Columns.Cast<ColumnHeader>().Select(c => c.Text + ":" + c.Width).ToArray();
        }

        [Fact]
        public void OpeningShowsTheLibraryAsStored()
        {
            using (ExplorerFixture f = new ExplorerFixture())
            {
                Assert.Equal(f.Window.Definition["Name"], f.Field<Control>("libraryNameLabel").Text);
                Assert.Equal(new[] { "Name:160", "Sample ID:100", "Date Modified:140" }, Headers(f));
                Assert.Equal(new[] { "Acetone.sp", "Benzene.sp", "Ethanol.sp", "Water.sp" }, Column(f, "Name"));
                Assert.Equal(new[] { "A-0203", "B-0042", "E-0102", "W-0001" }, Column(f, "Sample ID"));
                Assert.True(List(f).Items[0].ImageIndex >= 0);

                ComboBox combo = f.Field<PELabeledComboBox>("findComboBox").Controls.OfType<ComboBox>().Single();
                Assert.Equal(new[] { "All", "Name", "Sample ID", "Date Modified", "Size", "Type", "Date Created" },
                    combo.Items.Cast<object>().Select(i => i.ToString()).ToArray());
                SplitContainer split = f.Field<SplitContainer>("splitContainer1");
                Assert.Equal(560, split.SplitterDistance);
                Assert.False(split.Panel2Collapsed);
            }
        }
    }
}
