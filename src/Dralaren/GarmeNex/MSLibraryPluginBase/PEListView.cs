using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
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

        internal const int WM_RBUTTONDOWN = 0x0204;

        private const int WM_MBUTTONDOWN = 0x0207;

        // Whether the last press on the header was a right one
        private bool headerRightPressed;

        // While a press on one of several selected items is handled: the selection before it, and
        // the selection changes held back
        private int[] keptSelection;

        private List<ListViewItemSelectionChangedEventArgs> heldChanges = new List<ListViewItemSelectionChangedEventArgs>();

        // The item pressed, selected alone on a release without a drag, and the box the pointer
        // stays in for that (as the explorer's drag, SystemInformation.DragSize either way)
        private int pressedIndex = -1;

        private Rectangle dragBox;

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
        /// A press without Ctrl or Shift on one of several selected items keeps them selected, so
        /// that they can be dragged together, as on Windows. Mono narrows the selection to the item
        /// after this call, by deselecting each selected item and then selecting the one pressed.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            ListViewItem item = GetItemAt(e.X, e.Y);
            pressedIndex = -1;
            if (e.Button == MouseButtons.Left && ModifierKeys == Keys.None && item != null && item.Selected && SelectedIndices.Count > 1)
            {
                keptSelection = SelectedIndices.Cast<int>().ToArray();
                pressedIndex = item.Index;
                Size drag = SystemInformation.DragSize;
                dragBox = new Rectangle(e.X - drag.Width, e.Y - drag.Height, 2 * drag.Width + 1, 2 * drag.Height + 1);
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Changes during a press that keeps the selection are held back. When the item pressed is
        /// selected again the narrowing is over: the selection is given back and nothing is passed on.
        /// </summary>
        protected override void OnItemSelectionChanged(ListViewItemSelectionChangedEventArgs e)
        {
            if (keptSelection == null)
            {
                base.OnItemSelectionChanged(e);
                return;
            }
            heldChanges.Add(e);
            if (e.IsSelected && e.ItemIndex == pressedIndex)
            {
                foreach (int index in keptSelection)
                {
                    if (index != pressedIndex)
                        SelectedIndices.Add(index);
                }
                keptSelection = null;
                heldChanges.Clear();
            }
        }

        /// <summary>
        /// Where Mono did not take the press as one on the item (it selects by a box then), the
        /// changes held back are passed on at the next move or release.
        /// </summary>
        private void PassHeldChanges()
        {
            if (keptSelection == null)
                return;
            keptSelection = null;
            pressedIndex = -1;
            foreach (ListViewItemSelectionChangedEventArgs change in heldChanges)
                base.OnItemSelectionChanged(change);
            heldChanges.Clear();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            PassHeldChanges();
            if (!dragBox.Contains(e.Location))
                pressedIndex = -1;
            base.OnMouseMove(e);
        }

        /// <summary>
        /// A release without a drag after a press that kept the selection selects just the item pressed.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            PassHeldChanges();
            if (pressedIndex >= 0 && e.Button == MouseButtons.Left)
            {
                foreach (int index in SelectedIndices.Cast<int>().ToArray())
                {
                    if (index != pressedIndex)
                        SelectedIndices.Remove(index);
                }
            }
            pressedIndex = -1;
            base.OnMouseUp(e);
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
