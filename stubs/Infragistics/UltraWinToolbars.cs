// Stand-in for Infragistics.Win.UltraWinToolbars, a commercial WinForms suite that no package registry
// serves. Only the members the explorer calls, written from its callers; the toolbars are shown as
// WinForms ToolStrips. A tool on a toolbar or in a popup shares SharedProps, Checked, Control and Tools
// with the manager's tool of the same key.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolbars
{
    public enum DockedPosition { Top, Left, Right, Bottom }

    public enum RuntimeCustomizationOptions { Default, None, All }

    public enum ToolbarStyle { Default, Standard, Office2000, OfficeXP, Office2003 }

    public enum ToolOrientation { Default, Horizontal, Vertical }

    public enum StateButtonMenuDisplayStyle { Default, DisplayToolImage, DisplayCheckmark }

    public enum ToolDisplayStyle { Default, DefaultForToolType, ImageOnlyOnToolbars, TextOnlyAlways, TextOnlyInMenus, ImageAndText }

    public class AppearancesSmall
    {
        private readonly Appearance appearance = new Appearance();

        public Appearance Appearance
        {
            get { return appearance; }
        }
    }

    /// <summary>The properties that every instance of a tool with the same key shows.</summary>
    public class SharedProps
    {
        private string caption = "";

        private bool enabled = true;

        private string toolTipText = "";

        private readonly AppearancesSmall appearancesSmall = new AppearancesSmall();

        internal event EventHandler Changed;

        public SharedProps()
        {
            appearancesSmall.Appearance.Changed += delegate { OnChanged(); };
        }

        public string Caption
        {
            get { return caption; }
            set { caption = value; OnChanged(); }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; OnChanged(); }
        }

        public string ToolTipText
        {
            get { return toolTipText; }
            set { toolTipText = value; OnChanged(); }
        }

        /// <summary>
        /// Stored but never read in this stub, where every item shows image and text. In
        /// Infragistics, this setting chooses whether a tool shows its image, its text or both.
        /// </summary>
        public ToolDisplayStyle DisplayStyle { get; set; }

        public AppearancesSmall AppearancesSmall
        {
            get { return appearancesSmall; }
        }

        private void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }

    public abstract class ToolBase
    {
        private readonly SharedProps sharedProps = new SharedProps();

        internal UltraToolbarsManager Manager;

        protected ToolBase(string key)
        {
            Key = key;
            sharedProps.Changed += delegate { NotifyChanged(); };
        }

        public string Key { get; private set; }

        public SharedProps SharedProps
        {
            get { return Root == this ? sharedProps : Root.SharedProps; }
        }

        /// <summary>The manager's tool of the same key, or this tool while there is none.</summary>
        internal ToolBase Root
        {
            get
            {
                ToolBase root = Manager != null ? Manager.Tools[Key] : null;
                return root ?? this;
            }
        }

        internal void NotifyChanged()
        {
            if (Manager != null)
                Manager.OnToolChanged();
        }
    }

    public class ButtonTool : ToolBase
    {
        public ButtonTool(string key) : base(key)
        {
        }
    }

    public class StateButtonTool : ToolBase
    {
        private bool isChecked;

        public StateButtonTool(string key, string optionSetKey) : base(key)
        {
            OptionSetKey = optionSetKey;
        }

        public string OptionSetKey { get; set; }

        public StateButtonMenuDisplayStyle MenuDisplayStyle { get; set; }

        /// <summary>Checking a tool of an option set unchecks the others of that set. Raises no ToolClick.</summary>
        public bool Checked
        {
            get { return ((StateButtonTool)Root).isChecked; }
            set
            {
                StateButtonTool root = (StateButtonTool)Root;
                root.isChecked = value;
                if (value && Manager != null && Manager.OptionSets[OptionSetKey] != null)
                {
                    foreach (ToolBase tool in Manager.Tools)
                    {
                        StateButtonTool other = tool as StateButtonTool;
                        if (other != null && other != root && other.OptionSetKey == OptionSetKey)
                            other.isChecked = false;
                    }
                }
                NotifyChanged();
            }
        }
    }

    public class ControlContainerTool : ToolBase
    {
        private Control control;

        public ControlContainerTool(string key) : base(key)
        {
        }

        public Control Control
        {
            get { return ((ControlContainerTool)Root).control; }
            set { ((ControlContainerTool)Root).control = value; NotifyChanged(); }
        }
    }

    public class BeforeToolDropdownEventArgs : CancelEventArgs
    {
        public BeforeToolDropdownEventArgs(ToolBase tool)
        {
            Tool = tool;
        }

        public ToolBase Tool { get; private set; }
    }

    public delegate void BeforeToolDropdownEventHandler(object sender, BeforeToolDropdownEventArgs e);

    public class PopupMenuTool : ToolBase
    {
        private readonly ToolsCollection tools = new ToolsCollection();

        public PopupMenuTool(string key) : base(key)
        {
        }

        public event BeforeToolDropdownEventHandler BeforeToolDropdown;

        public ToolsCollection Tools
        {
            get { return Root == this ? tools : ((PopupMenuTool)Root).Tools; }
        }

        internal void OnBeforeToolDropdown()
        {
            if (BeforeToolDropdown != null)
                BeforeToolDropdown(this, new BeforeToolDropdownEventArgs(this));
        }
    }

    public class ToolsCollection : List<ToolBase>
    {
        internal UltraToolbarsManager Manager;

        /// <summary>The tool of that key, or null.</summary>
        public ToolBase this[string key]
        {
            get { return Find(t => t.Key == key); }
        }

        public new void AddRange(IEnumerable<ToolBase> tools)
        {
            foreach (ToolBase tool in tools)
                Add(tool);
        }

        public new void Add(ToolBase tool)
        {
            base.Add(tool);
            UltraToolbarsManager.Attach(tool, Manager);
        }
    }

    public class OptionSet
    {
        public OptionSet(string key)
        {
            Key = key;
            AllowAllUp = true;
        }

        public string Key { get; private set; }

        public bool AllowAllUp { get; set; }
    }

    public class OptionSetsCollection : List<OptionSet>
    {
        public OptionSet this[string key]
        {
            get { return Find(o => o.Key == key); }
        }
    }

    public class ToolbarSettings
    {
        /// <summary>
        /// No setting here is read by this stub, so toolbars stay fixed. In Infragistics, these
        /// settings govern customizing, floating, hiding, tool orientation and caption placement.
        /// </summary>
        public DefaultableBoolean AllowCustomize { get; set; }

        public DefaultableBoolean AllowFloating { get; set; }

        public DefaultableBoolean AllowHiding { get; set; }

        public ToolOrientation ToolOrientation { get; set; }

        public TextPlacement CaptionPlacement { get; set; }
    }

    public class UltraToolbar
    {
        private readonly ToolsCollection tools = new ToolsCollection();

        private readonly ToolbarSettings settings = new ToolbarSettings();

        public UltraToolbar(string key)
        {
            Key = key;
            Text = key;
        }

        public string Key { get; private set; }

        public string Text { get; set; }

        /// <summary>
        /// Ignored by this stub, which adds every toolbar to the top dock area in list order.
        /// Infragistics places a docked toolbar by its row and column.
        /// </summary>
        public int DockedColumn { get; set; }

        public int DockedRow { get; set; }

        /// <summary>
        /// Ignored by this stub. In Infragistics, it makes the toolbar the form's main menu bar.
        /// </summary>
        public bool IsMainMenuBar { get; set; }

        public ToolsCollection NonInheritedTools
        {
            get { return tools; }
        }

        public ToolsCollection Tools
        {
            get { return tools; }
        }

        public ToolbarSettings Settings
        {
            get { return settings; }
        }
    }

    public class ToolbarsCollection : List<UltraToolbar>
    {
        internal UltraToolbarsManager Manager;

        public new void AddRange(IEnumerable<UltraToolbar> toolbars)
        {
            foreach (UltraToolbar toolbar in toolbars)
            {
                Add(toolbar);
                toolbar.Tools.Manager = Manager;
                foreach (ToolBase tool in toolbar.Tools)
                    UltraToolbarsManager.Attach(tool, Manager);
            }
        }
    }

    public class ToolClickEventArgs : EventArgs
    {
        public ToolClickEventArgs(ToolBase tool)
        {
            Tool = tool;
        }

        public ToolBase Tool { get; private set; }
    }

    public delegate void ToolClickEventHandler(object sender, ToolClickEventArgs e);

    /// <summary>Holds the tools and toolbars; its dock areas show them and report clicks here.</summary>
    public class UltraToolbarsManager : Component, ISupportInitialize
    {
        private readonly ToolsCollection tools = new ToolsCollection();

        private readonly ToolbarsCollection toolbars = new ToolbarsCollection();

        private readonly OptionSetsCollection optionSets = new OptionSetsCollection();

        private readonly ToolbarSettings toolbarSettings = new ToolbarSettings();

        internal readonly List<UltraToolbarsDockArea> DockAreas = new List<UltraToolbarsDockArea>();

        internal event EventHandler ToolChanged;

        public UltraToolbarsManager(IContainer container)
        {
            tools.Manager = this;
            toolbars.Manager = this;
            if (container != null)
                container.Add(this);
        }

        public event ToolClickEventHandler ToolClick;

        public int DesignerFlags { get; set; }

        public Control DockWithinContainer { get; set; }

        /// <summary>
        /// Stored but not applied by this stub. In Infragistics, these set run-time customizing,
        /// the delay before full menus show, and the visual style.
        /// </summary>
        public RuntimeCustomizationOptions RuntimeCustomizationOptions { get; set; }

        public int ShowFullMenusDelay { get; set; }

        public ToolbarStyle Style { get; set; }

        public ToolsCollection Tools
        {
            get { return tools; }
        }

        public ToolbarsCollection Toolbars
        {
            get { return toolbars; }
        }

        public OptionSetsCollection OptionSets
        {
            get { return optionSets; }
        }

        public ToolbarSettings ToolbarSettings
        {
            get { return toolbarSettings; }
        }

        /// <summary>
        /// Empty in this stub, which has nothing to defer, whereas Infragistics holds back its
        /// processing until EndInit. Here EndInit alone builds the dock areas' strips.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
            foreach (UltraToolbarsDockArea area in DockAreas)
                area.Build();
        }

        internal static void Attach(ToolBase tool, UltraToolbarsManager manager)
        {
            tool.Manager = manager;
            PopupMenuTool popup = tool as PopupMenuTool;
            if (popup != null && popup.Root == popup)
            {
                popup.Tools.Manager = manager;
                foreach (ToolBase child in popup.Tools)
                    Attach(child, manager);
            }
        }

        internal void OnToolChanged()
        {
            if (ToolChanged != null)
                ToolChanged(this, EventArgs.Empty);
        }

        /// <summary>A user's click: a state button is toggled first (in an option set that may not be
        /// all up, it is checked), then ToolClick is raised with the tool clicked.</summary>
        internal void ClickTool(ToolBase tool)
        {
            StateButtonTool state = tool as StateButtonTool;
            if (state != null)
            {
                OptionSet set = optionSets[state.OptionSetKey];
                state.Checked = (set != null && !set.AllowAllUp) || !state.Checked;
            }
            if (ToolClick != null)
                ToolClick(this, new ToolClickEventArgs(tool));
        }
    }

    /// <summary>A control docked at its DockedPosition that shows the manager's toolbars there (all
    /// toolbars dock at the top).</summary>
    public class UltraToolbarsDockArea : Control
    {
        private UltraToolbarsManager manager;

        private DockedPosition dockedPosition;

        private readonly Dictionary<ToolStripItem, ToolBase> itemTools = new Dictionary<ToolStripItem, ToolBase>();

        public DockedPosition DockedPosition
        {
            get { return dockedPosition; }
            set
            {
                dockedPosition = value;
                Dock = value == DockedPosition.Top ? DockStyle.Top : value == DockedPosition.Bottom ? DockStyle.Bottom
                    : value == DockedPosition.Left ? DockStyle.Left : DockStyle.Right;
            }
        }

        public UltraToolbarsManager ToolbarsManager
        {
            get { return manager; }
            set
            {
                manager = value;
                manager.DockAreas.Add(this);
                manager.ToolChanged += delegate { UpdateItems(); };
            }
        }

        internal void Build()
        {
            Controls.Clear();
            itemTools.Clear();
            if (dockedPosition != DockedPosition.Top)
                return;
            foreach (UltraToolbar toolbar in manager.Toolbars)
            {
                ToolStrip strip = new ToolStrip();
                strip.GripStyle = ToolStripGripStyle.Hidden;
                strip.ShowItemToolTips = true;
                strip.Dock = DockStyle.Fill;
                strip.Text = toolbar.Text;
                foreach (ToolBase tool in toolbar.Tools)
                    strip.Items.Add(CreateItem(tool, false));
                Controls.Add(strip);
            }
            UpdateItems();
        }

        private ToolStripItem CreateItem(ToolBase tool, bool inMenu)
        {
            ToolStripItem item;
            if (tool is ControlContainerTool)
                item = new ToolStripControlHost(new Control());
            else if (tool is PopupMenuTool)
            {
                ToolStripDropDownButton dropDown = new ToolStripDropDownButton();
                PopupMenuTool popup = (PopupMenuTool)tool;
                foreach (ToolBase child in popup.Tools)
                    dropDown.DropDownItems.Add(CreateItem(child, true));
                dropDown.DropDownOpening += delegate { popup.OnBeforeToolDropdown(); UpdateItems(); };
                item = dropDown;
            }
            else
            {
                item = inMenu ? (ToolStripItem)new ToolStripMenuItem() : new ToolStripButton();
                item.Click += delegate { manager.ClickTool(tool); };
            }
            item.TextImageRelation = TextImageRelation.ImageBeforeText;
            item.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            itemTools.Add(item, tool);
            return item;
        }

        /// <summary>Shows every tool's caption, enabled state, image, tool tip, check and control.</summary>
        private void UpdateItems()
        {
            List<ToolStripItem> items = new List<ToolStripItem>(itemTools.Keys);
            foreach (ToolStripItem item in items)
            {
                ToolBase tool = itemTools[item];
                SharedProps props = tool.SharedProps;
                ToolStripControlHost host = item as ToolStripControlHost;
                if (host != null)
                {
                    Control control = ((ControlContainerTool)tool).Control;
                    if (control != null && host.Control != control)
                        ReplaceHost(host, control);
                    continue;
                }
                item.Text = props.Caption;
                item.Enabled = props.Enabled;
                item.Image = props.AppearancesSmall.Appearance.Image;
                item.ToolTipText = props.ToolTipText;
                StateButtonTool state = tool as StateButtonTool;
                if (state != null && item is ToolStripButton)
                    ((ToolStripButton)item).Checked = state.Checked;
                else if (state != null && item is ToolStripMenuItem)
                    ((ToolStripMenuItem)item).Checked = state.Checked;
            }
            foreach (Control strip in Controls)
                Height = Math.Max(Height, strip.PreferredSize.Height);
        }

        private void ReplaceHost(ToolStripControlHost host, Control control)
        {
            ToolStrip strip = host.Owner;
            int index = strip.Items.IndexOf(host);
            ToolStripControlHost newHost = new ControlHost(control);
            itemTools.Add(newHost, itemTools[host]);
            itemTools.Remove(host);
            strip.Items.RemoveAt(index);
            strip.Items.Insert(index, newHost);
        }
    }

    /// <summary>Hosts a control on a toolbar at the control's own size.</summary>
    internal class ControlHost : ToolStripControlHost
    {
        private Size size;

        public ControlHost(Control control) : base(control)
        {
            size = control.Size;
            control.Resize += delegate { size = control.Size; };
        }

        public override Size GetPreferredSize(Size constrainingSize)
        {
            return size;
        }
    }
}
