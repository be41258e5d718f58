// Stand-in for Infragistics.Win.IGControls, Infragistics.Win.UltraWinToolTip and the event types of
// Infragistics.Win.UltraWinGrid (a commercial WinForms suite that no package registry serves):
// only the members the explorer and its controls call, written from those callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Infragistics.Win.IGControls
{
    public class IGContextMenu : ContextMenu
    {
    }

    public class IGMenuItem : MenuItem
    {
        public IGMenuItem(string text) : base(text)
        {
        }

        public IGMenuItem(string text, EventHandler onClick) : base(text, onClick)
        {
        }
    }
}

namespace Infragistics.Win.UltraWinToolTip
{
    /// <summary>The tool tip of one control.</summary>
    public class UltraToolTipInfo
    {
        private readonly UltraToolTipManager manager;

        private readonly Control control;

        private string toolTipText = "";

        internal UltraToolTipInfo(UltraToolTipManager manager, Control control)
        {
            this.manager = manager;
            this.control = control;
        }

        public string ToolTipText
        {
            get { return toolTipText; }
            set
            {
                toolTipText = value ?? "";
                manager.ToolTip.SetToolTip(control, toolTipText);
            }
        }
    }

    /// <summary>Shows the tool tips of the controls it was asked for, through one WinForms ToolTip.</summary>
    public class UltraToolTipManager : Component
    {
        private readonly Dictionary<Control, UltraToolTipInfo> infos = new Dictionary<Control, UltraToolTipInfo>();

        internal readonly ToolTip ToolTip = new ToolTip();

        public UltraToolTipManager(IContainer container)
        {
            if (container != null)
                container.Add(this);
        }

        public Control ContainingControl { get; set; }

        public bool Enabled
        {
            get { return ToolTip.Active; }
            set { ToolTip.Active = value; }
        }

        /// <summary>The tool tip of that control, made on the first call.</summary>
        public UltraToolTipInfo GetUltraToolTip(Control control)
        {
            UltraToolTipInfo info;
            if (!infos.TryGetValue(control, out info))
            {
                info = new UltraToolTipInfo(this, control);
                infos.Add(control, info);
            }
            return info;
        }

        public void HideToolTip()
        {
            foreach (Control control in infos.Keys)
                ToolTip.Hide(control);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                ToolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}

namespace Infragistics.Win.UltraWinGrid
{
    public enum PosChanged { Moved, Sized, Swapped }

    public class UltraGridColumn
    {
        public UltraGridColumn(string key, int width)
        {
            Key = key;
            Width = width;
        }

        public string Key { get; private set; }

        public int Width { get; set; }
    }

    public class ColumnHeader
    {
        public ColumnHeader(UltraGridColumn column)
        {
            Column = column;
        }

        public UltraGridColumn Column { get; private set; }
    }

    public class AfterColPosChangedEventArgs : EventArgs
    {
        public AfterColPosChangedEventArgs(PosChanged posChanged, ColumnHeader[] columnHeaders)
        {
            PosChanged = posChanged;
            ColumnHeaders = columnHeaders;
        }

        public PosChanged PosChanged { get; private set; }

        public ColumnHeader[] ColumnHeaders { get; private set; }
    }

    public delegate void AfterColPosChangedEventHandler(object sender, AfterColPosChangedEventArgs e);
}
