using System;
using System.Windows.Forms;

using MSSupport;

namespace Dralaren.GarmeNex.MSLibraryPluginBase
{
    /// <summary>
    /// A list view that reports mouse presses on its column header through HeaderEvent.
    /// </summary>
    public class PEListView : ListView
    {
        private const int WM_PARENTNOTIFY = 0x0210;

        private const int WM_LBUTTONDOWN = 0x0201;

        private const int WM_RBUTTONDOWN = 0x0204;

        private const int WM_MBUTTONDOWN = 0x0207;

        // Whether the last press on the header was a right one
        private bool headerRightPressed;

        public event PEListViewHeaderEventHandler HeaderEvent;

        /// <summary>
        /// Clears columns and items. A virtual list holds no items of its own, and ListView.Clear()
        /// throws in virtual mode, so there only the columns are cleared.
        /// </summary>
        public new void Clear()
        {
            if (VirtualMode)
                Columns.Clear();
            else
                base.Clear();
        }

        /// <summary>
        /// Under Mono a click in virtual mode ends with the whole list reported deselected, the item
        /// just selected included; a deselected range that still holds a selected item is not
        /// passed on.
        /// </summary>
        protected override void OnVirtualItemsSelectionRangeChanged(ListViewVirtualItemsSelectionRangeChangedEventArgs e)
        {
            if (!e.IsSelected)
            {
                foreach (int index in SelectedIndices)
                {
                    if (index >= e.StartIndex && index <= e.EndIndex)
                        return;
                }
            }
            base.OnVirtualItemsSelectionRangeChanged(e);
        }

        /// <summary>
        /// The header is a child window: a press on it reaches the list as WM_PARENTNOTIFY, with the
        /// button message in the low word of WParam and the point in LParam. A press above the top
        /// item in Details view is on the header, and is raised as that button message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_PARENTNOTIFY && HeaderEvent != null && View == View.Details)
            {
                int button = (int)((long)m.WParam & 0xFFFF);
                int y = (short)(((long)m.LParam >> 16) & 0xFFFF);
                if ((button == WM_LBUTTONDOWN || button == WM_RBUTTONDOWN || button == WM_MBUTTONDOWN) && y < HeaderHeight())
                {
                    headerRightPressed = button == WM_RBUTTONDOWN;
                    HeaderEvent(this, new MessageEventArgs(Message.Create(m.HWnd, button, IntPtr.Zero, m.LParam)));
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Mono reports a right click on the header as a column click too; only a left one sorts.
        /// </summary>
        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            if (!headerRightPressed)
                base.OnColumnClick(e);
            headerRightPressed = false;
        }

        private int HeaderHeight()
        {
            ListViewItem top = (VirtualMode ? VirtualListSize : Items.Count) > 0 ? TopItem : null;
            return top != null ? GetItemRect(top.Index).Top : Font.Height + 8;
        }
    }
}
