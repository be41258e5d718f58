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
        /// button message in the low word of WParam and the point in LParam. A press above the first
        /// item in Details view is on the header, and is raised as that button message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_PARENTNOTIFY && HeaderEvent != null && View == View.Details)
            {
                int button = (int)((long)m.WParam & 0xFFFF);
                int y = (short)(((long)m.LParam >> 16) & 0xFFFF);
                if ((button == WM_LBUTTONDOWN || button == WM_RBUTTONDOWN || button == WM_MBUTTONDOWN) && y < HeaderHeight())
                    HeaderEvent(this, new MessageEventArgs(Message.Create(m.HWnd, button, IntPtr.Zero, m.LParam)));
            }
            base.WndProc(ref m);
        }

        private int HeaderHeight()
        {
            if (Columns.Count == 0)
                return 0;
            if (VirtualMode ? VirtualListSize > 0 : Items.Count > 0)
                return GetItemRect(0).Top;
            return Font.Height + 8;
        }
    }
}
