/*
 * Shows one library's records in a virtual-mode list view. A toolbar above the list offers find,
 * clear, view style, admin and a toggle for the custom-fields pane on the right side of a
 * splitter. The constructor stores the host, the library and default-layout IDs, the dataset and
 * the column captions. It then picks row sorters and builds the UI from the LibraryExplorerLayout
 * and LibraryExplorerColumnLayout tables of a data-storage plugin. List items are built on demand
 * from DataRows or from API-loaded datasets, cached per requested range and partly owner-drawn,
 * and the shared finding flag switches every row lookup, sort and style change between the library
 * sorter and the find-result sorter. Dragging out publishes datasets as Spectrum16 handle strings,
 * and dropping in reads named file mappings back into datasets that are saved as new library
 * files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;

using Dralaren.GarmeNex.Support;
using Dralaren.GarmeNex.MSControls;
using Dralaren.GarmeNex.MSInterfaces;
using PEDATASERVERLib;
using MSSupport;

namespace Dralaren.GarmeNex.MSLibraryPluginBase
{
    public class PEVirtualLibraryExplorer : UserControl
    {
        /// <summary>
        /// Opens an existing named file mapping. GetDSet2C1I calls it with FILE_MAP_READ to reach
        /// the dataset memory that a drag source has published, and a zero handle means the name
        /// could not be opened.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern
        IntPtr OpenFileMapping(
          Int32 dwDesiredAccess,
          bool bInheritHandle,
          string lpName);

        /// <summary>
        /// Read-only access flag. It is passed both when opening the mapping and when mapping the
        /// view, so the two requests agree.
        /// </summary>
        const int FILE_MAP_READ = 0x0004;

        /// <summary>
        /// Maps a view of an opened mapping into this process. GetDSet2C1I passes offsets 0 and 0
        /// and the byte count taken from the drop data, so the view starts at the beginning of the
        /// block.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern IntPtr MapViewOfFile(
          IntPtr hFileMappingObject,
          UInt32 dwDesiredAccess,
          UInt32 dwFileOffsetHigh,
          UInt32 dwFileOffsetLow,
          UInt32 dwNumberOfBytesToMap);

        /// <summary>
        /// Releases the view mapped in GetDSet2C1I once the dataset has been loaded from it.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        /// <summary>
        /// Closes the mapping handle after its view has been unmapped.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool CloseHandle(UInt32 hHandle);

        // Static thumbnail size
        private static Size ThumbnailSize = new Size(64, 64);
     
        /// <summary>
        /// Large image size used by the Details and Icons views. SetListViewStyle resets the large
        /// list to this size on every call, then switches it to ThumbnailSize for the Thumbnails
        /// style.
        /// </summary>
        private static Size LargeIconSize = new Size(32, 32);

        /// <summary>
        /// Used to dispose the component.
        /// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes the designer components, then detaches the Synchronize handler that
			// InitializeUI attached, so the host no longer calls into a disposed control.
			if( disposing && ( components != null ) )
				components.Dispose();
			IMSSynch synch = host as IMSSynch;
			// A freshly created SynchDelegate removes the earlier subscription because delegate
			// removal compares target and method, not the delegate instance.
			if( disposing && ( synch != null ) )
				synch.Synchronize -= new SynchDelegate(SynchEventHandler);
			base.Dispose( disposing );
		}

        #region Component Designer generated code

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Owns the single toolbar and the shared tool collection. Other code reaches the toolbar
        /// as Toolbars[0] and finds tools by the ControlKeys strings, so tool keys must stay in
        /// step with those constants.
        /// </summary>
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsManager explorerToolbarsManager;
        private System.Windows.Forms.Panel PEGridLibraryExplorer_Fill_Panel;
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea _PEGridLibraryExplorer_Toolbars_Dock_Area_Left;
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea _PEGridLibraryExplorer_Toolbars_Dock_Area_Right;
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea _PEGridLibraryExplorer_Toolbars_Dock_Area_Top;
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea _PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private Infragistics.Win.Misc.UltraLabel libraryNameLabel;
        /// <summary>
        /// The virtual list that shows either library rows or find results. The events wired below
        /// drive caching, owner drawing, selection tracking, sorting and drag and drop.
        /// </summary>
        private PEListView peListView1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        /// <summary>
        /// Right-hand pane that shows the custom fields of one record, chosen through its Caption
        /// and FilterID.
        /// </summary>
        private Dralaren.GarmeNex.MSControls.PECustomFieldsUserControl peCustomFieldsUserControl1;
        private Infragistics.Win.UltraWinToolTip.UltraToolTipManager ultraToolTipManager1;

        /// <summary>
        /// Designer-built layout: a fill panel holds a splitter, whose left side stacks the library
        /// name label over the list view and whose right side holds the custom-fields control, plus
        /// four toolbar dock areas. Tool keys declared here, such as Find, Clear, Admin, View,
        /// CustomFields and the view-state keys, are matched later against the ControlKeys
        /// constants in InitializeToolbar and in the ToolClick switch.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.OptionSet optionSet1 = new Infragistics.Win.UltraWinToolbars.OptionSet("View");
            Infragistics.Win.UltraWinToolbars.UltraToolbar ultraToolbar1 = new Infragistics.Win.UltraWinToolbars.UltraToolbar("UltraToolbar1");
            Infragistics.Win.UltraWinToolbars.ControlContainerTool controlContainerTool1 = new Infragistics.Win.UltraWinToolbars.ControlContainerTool("FindTextControlContainer");
            Infragistics.Win.UltraWinToolbars.ControlContainerTool controlContainerTool2 = new Infragistics.Win.UltraWinToolbars.ControlContainerTool("FindComboControlContainer");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool1 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Find");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool2 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Clear");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool1 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool("View");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool3 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Admin");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool1 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("CustomFields", "");
            Infragistics.Win.UltraWinToolbars.ControlContainerTool controlContainerTool3 = new Infragistics.Win.UltraWinToolbars.ControlContainerTool("FindTextControlContainer");
            Infragistics.Win.UltraWinToolbars.ControlContainerTool controlContainerTool4 = new Infragistics.Win.UltraWinToolbars.ControlContainerTool("FindComboControlContainer");
            Infragistics.Win.UltraWinToolbars.ControlContainerTool controlContainerTool5 = new Infragistics.Win.UltraWinToolbars.ControlContainerTool("FindButtonControlContainer");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool2 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool("View");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool2 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("Details", "View");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool3 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("Icons", "View");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool4 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("List", "View");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool5 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("Thumbnails", "View");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool4 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Admin");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool5 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Clear");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool6 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Find");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool6 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("Details", "View");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool7 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("Icons", "View");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool8 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("List", "View");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool9 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("Tiles", "View");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool10 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("Thumbnails", "View");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool11 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("CustomFields", "");
            this.PEGridLibraryExplorer_Fill_Panel = new System.Windows.Forms.Panel();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.libraryNameLabel = new Infragistics.Win.Misc.UltraLabel();
            this.peListView1 = new PEListView();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.peCustomFieldsUserControl1 = new Dralaren.GarmeNex.MSControls.PECustomFieldsUserControl();
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this.explorerToolbarsManager = new Infragistics.Win.UltraWinToolbars.UltraToolbarsManager(this.components);
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this.ultraToolTipManager1 = new Infragistics.Win.UltraWinToolTip.UltraToolTipManager(this.components);
            this.PEGridLibraryExplorer_Fill_Panel.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.explorerToolbarsManager)).BeginInit();
            this.SuspendLayout();
            // 
            // PEGridLibraryExplorer_Fill_Panel
            // 
            this.PEGridLibraryExplorer_Fill_Panel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.PEGridLibraryExplorer_Fill_Panel.Controls.Add(this.splitContainer1);
            this.PEGridLibraryExplorer_Fill_Panel.Cursor = System.Windows.Forms.Cursors.Default;
            this.PEGridLibraryExplorer_Fill_Panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PEGridLibraryExplorer_Fill_Panel.Location = new System.Drawing.Point(0, 24);
            this.PEGridLibraryExplorer_Fill_Panel.Name = "PEGridLibraryExplorer_Fill_Panel";
            this.PEGridLibraryExplorer_Fill_Panel.Size = new System.Drawing.Size(629, 140);
            this.PEGridLibraryExplorer_Fill_Panel.TabIndex = 0;
            // 
            // splitContainer1
            // 
            this.splitContainer1.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.tableLayoutPanel1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer1.Panel2.Controls.Add(this.tableLayoutPanel2);
            this.splitContainer1.Size = new System.Drawing.Size(629, 140);
            this.splitContainer1.SplitterDistance = 408;
            this.splitContainer1.TabIndex = 0;
            this.splitContainer1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.splitContainer1_MouseDown);
            this.splitContainer1.SizeChanged += new System.EventHandler(this.splitContainer1_SizeChanged);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.BackColor = System.Drawing.SystemColors.Control;
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.libraryNameLabel, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.peListView1, 0, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(408, 140);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // libraryNameLabel
            // 
            appearance1.BorderColor = System.Drawing.SystemColors.GradientInactiveCaption;
            appearance1.TextHAlignAsString = "Center";
            appearance1.TextTrimming = Infragistics.Win.TextTrimming.EllipsisWord;
            appearance1.TextVAlignAsString = "Middle";
            this.libraryNameLabel.Appearance = appearance1;
            this.libraryNameLabel.BorderStyleOuter = Infragistics.Win.UIElementBorderStyle.Solid;
            this.libraryNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.libraryNameLabel.Location = new System.Drawing.Point(3, 3);
            this.libraryNameLabel.Name = "libraryNameLabel";
            this.libraryNameLabel.Size = new System.Drawing.Size(402, 20);
            this.libraryNameLabel.TabIndex = 1;
            this.libraryNameLabel.Text = "Title";
            // 
            // peListView1
            // 
            this.peListView1.AllowDrop = true;
            this.peListView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.peListView1.Location = new System.Drawing.Point(3, 29);
            this.peListView1.Name = "peListView1";
            this.peListView1.OwnerDraw = true;
            this.peListView1.Size = new System.Drawing.Size(402, 108);
            this.peListView1.TabIndex = 2;
            this.peListView1.UseCompatibleStateImageBehavior = false;
            this.peListView1.HeaderEvent += new PEListViewHeaderEventHandler(this.peListView1_HeaderEvent);
            this.peListView1.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.peListView1_DrawColumnHeader);
            this.peListView1.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.peListView1_DrawItem);
            this.peListView1.ColumnWidthChanged += new System.Windows.Forms.ColumnWidthChangedEventHandler(this.peListView1_ColumnWidthChanged);
            this.peListView1.VirtualItemsSelectionRangeChanged += new System.Windows.Forms.ListViewVirtualItemsSelectionRangeChangedEventHandler(this.peListView1_VirtualItemsSelectionRangeChanged);
            this.peListView1.SizeChanged += new System.EventHandler(this.peListView1_SizeChanged);
            this.peListView1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.peListView1_MouseUp);
            this.peListView1.DragDrop += new System.Windows.Forms.DragEventHandler(this.peListView1_DragDrop);
            this.peListView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.peListView1_ColumnClick);
            this.peListView1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.peListView1_MouseMove);
            this.peListView1.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.peListView1_RetrieveVirtualItem);
            this.peListView1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.peListView1_MouseDown);
            this.peListView1.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.peListView1_ItemSelectionChanged);
            this.peListView1.CacheVirtualItems += new System.Windows.Forms.CacheVirtualItemsEventHandler(this.peListView1_CacheVirtualItems);
            this.peListView1.DragOver += new System.Windows.Forms.DragEventHandler(this.peListView1_DragOver);
            this.peListView1.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.peListView1_DrawSubItem);
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.Controls.Add(this.peCustomFieldsUserControl1, 0, 0);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 140F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(217, 140);
            this.tableLayoutPanel2.TabIndex = 0;
            // 
            // peCustomFieldsUserControl1
            // 
            this.peCustomFieldsUserControl1.AutoScroll = true;
            this.peCustomFieldsUserControl1.Caption = "";
            this.peCustomFieldsUserControl1.DataView = null;
            this.peCustomFieldsUserControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.peCustomFieldsUserControl1.FilterID = "*";
            this.peCustomFieldsUserControl1.Location = new System.Drawing.Point(3, 3);
            this.peCustomFieldsUserControl1.Name = "peCustomFieldsUserControl1";
            this.peCustomFieldsUserControl1.Size = new System.Drawing.Size(211, 134);
            this.peCustomFieldsUserControl1.TabIndex = 0;
            // 
            // _PEGridLibraryExplorer_Toolbars_Dock_Area_Left
            // 
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left.BackColor = System.Drawing.SystemColors.Control;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Left;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left.ForeColor = System.Drawing.SystemColors.ControlText;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left.Location = new System.Drawing.Point(0, 24);
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left.Name = "_PEGridLibraryExplorer_Toolbars_Dock_Area_Left";
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left.Size = new System.Drawing.Size(0, 140);
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left.ToolbarsManager = this.explorerToolbarsManager;
            // 
            // explorerToolbarsManager
            // 
            this.explorerToolbarsManager.DesignerFlags = 1;
            this.explorerToolbarsManager.DockWithinContainer = this;
            optionSet1.AllowAllUp = false;
            this.explorerToolbarsManager.OptionSets.Add(optionSet1);
            this.explorerToolbarsManager.RuntimeCustomizationOptions = Infragistics.Win.UltraWinToolbars.RuntimeCustomizationOptions.None;
            this.explorerToolbarsManager.ShowFullMenusDelay = 500;
            this.explorerToolbarsManager.Style = Infragistics.Win.UltraWinToolbars.ToolbarStyle.OfficeXP;
            ultraToolbar1.DockedColumn = 0;
            ultraToolbar1.DockedRow = 0;
            ultraToolbar1.IsMainMenuBar = true;
            ultraToolbar1.NonInheritedTools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            controlContainerTool1,
            controlContainerTool2,
            buttonTool1,
            buttonTool2,
            popupMenuTool1,
            buttonTool3,
            stateButtonTool1});
            ultraToolbar1.Settings.AllowCustomize = Infragistics.Win.DefaultableBoolean.False;
            ultraToolbar1.Settings.AllowFloating = Infragistics.Win.DefaultableBoolean.False;
            ultraToolbar1.Text = "UltraToolbar1";
            this.explorerToolbarsManager.Toolbars.AddRange(new Infragistics.Win.UltraWinToolbars.UltraToolbar[] {
            ultraToolbar1});
            this.explorerToolbarsManager.ToolbarSettings.AllowCustomize = Infragistics.Win.DefaultableBoolean.False;
            this.explorerToolbarsManager.ToolbarSettings.AllowFloating = Infragistics.Win.DefaultableBoolean.False;
            this.explorerToolbarsManager.ToolbarSettings.AllowHiding = Infragistics.Win.DefaultableBoolean.False;
            this.explorerToolbarsManager.ToolbarSettings.ToolOrientation = Infragistics.Win.UltraWinToolbars.ToolOrientation.Vertical;
            controlContainerTool3.SharedProps.Caption = "FindTextControlContainerTool";
            controlContainerTool4.SharedProps.Caption = "FindComboControlContainerTool";
            controlContainerTool5.SharedProps.Caption = "FindButtonControlContainerTool";
            popupMenuTool2.SharedProps.Caption = "View";
            stateButtonTool2.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool3.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool4.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool5.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            popupMenuTool2.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            stateButtonTool2,
            stateButtonTool3,
            stateButtonTool4,
            stateButtonTool5});
            buttonTool4.SharedProps.Caption = "Admin";
            buttonTool4.SharedProps.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.ImageAndText;
            buttonTool5.SharedProps.Caption = "Clear";
            buttonTool5.SharedProps.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.ImageAndText;
            buttonTool6.SharedProps.Caption = "Find";
            buttonTool6.SharedProps.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.ImageAndText;
            stateButtonTool6.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool6.OptionSetKey = "View";
            stateButtonTool6.SharedProps.Caption = "Details";
            stateButtonTool7.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool7.OptionSetKey = "View";
            stateButtonTool7.SharedProps.Caption = "Icons";
            stateButtonTool8.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool8.OptionSetKey = "View";
            stateButtonTool8.SharedProps.Caption = "List";
            stateButtonTool9.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool9.OptionSetKey = "View";
            stateButtonTool9.SharedProps.Caption = "Tiles";
            stateButtonTool10.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool10.OptionSetKey = "View";
            stateButtonTool10.SharedProps.Caption = "Thumbnails";
            stateButtonTool11.SharedProps.Caption = "CustomFields";
            stateButtonTool11.SharedProps.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.ImageAndText;
            this.explorerToolbarsManager.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            controlContainerTool3,
            controlContainerTool4,
            controlContainerTool5,
            popupMenuTool2,
            buttonTool4,
            buttonTool5,
            buttonTool6,
            stateButtonTool6,
            stateButtonTool7,
            stateButtonTool8,
            stateButtonTool9,
            stateButtonTool10,
            stateButtonTool11});
            this.explorerToolbarsManager.ToolClick += new Infragistics.Win.UltraWinToolbars.ToolClickEventHandler(this.explorerToolbarsManager_ToolClick);
            // 
            // _PEGridLibraryExplorer_Toolbars_Dock_Area_Right
            // 
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right.BackColor = System.Drawing.SystemColors.Control;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Right;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right.ForeColor = System.Drawing.SystemColors.ControlText;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right.Location = new System.Drawing.Point(629, 24);
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right.Name = "_PEGridLibraryExplorer_Toolbars_Dock_Area_Right";
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right.Size = new System.Drawing.Size(0, 140);
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right.ToolbarsManager = this.explorerToolbarsManager;
            // 
            // _PEGridLibraryExplorer_Toolbars_Dock_Area_Top
            // 
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top.BackColor = System.Drawing.SystemColors.Control;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Top;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top.ForeColor = System.Drawing.SystemColors.ControlText;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top.Location = new System.Drawing.Point(0, 0);
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top.Name = "_PEGridLibraryExplorer_Toolbars_Dock_Area_Top";
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top.Size = new System.Drawing.Size(629, 24);
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top.ToolbarsManager = this.explorerToolbarsManager;
            // 
            // _PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom
            // 
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom.BackColor = System.Drawing.SystemColors.Control;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Bottom;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom.ForeColor = System.Drawing.SystemColors.ControlText;
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom.Location = new System.Drawing.Point(0, 164);
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom.Name = "_PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom";
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom.Size = new System.Drawing.Size(629, 0);
            this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom.ToolbarsManager = this.explorerToolbarsManager;
            // 
            // ultraToolTipManager1
            // 
            this.ultraToolTipManager1.ContainingControl = this;
            // 
            // PEVirtualLibraryExplorer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.PEGridLibraryExplorer_Fill_Panel);
            this.Controls.Add(this._PEGridLibraryExplorer_Toolbars_Dock_Area_Left);
            this.Controls.Add(this._PEGridLibraryExplorer_Toolbars_Dock_Area_Right);
            this.Controls.Add(this._PEGridLibraryExplorer_Toolbars_Dock_Area_Top);
            this.Controls.Add(this._PEGridLibraryExplorer_Toolbars_Dock_Area_Bottom);
            this.Name = "PEVirtualLibraryExplorer";
            this.Size = new System.Drawing.Size(629, 164);
            this.Load += new System.EventHandler(this.PEVirtualLibraryExplorer_Load);
            this.PEGridLibraryExplorer_Fill_Panel.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.explorerToolbarsManager)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        #region Control Structures

        /// <summary>
        /// String keys shared by the designer tools and the handlers. Several must equal the
        /// designer keys exactly (Find, Clear, Admin, View, CustomFields and the view-state names),
        /// because tools are looked up by them and ToolClick switches on e.Tool.Key.
        /// </summary>
        private struct ControlKeys
        {
            public const string FindTextKey = "FindText";

            public const string FindComboKey = "FindOptions";

            public const string FindButtonKey = "Find";

            public const string ClearButtonKey = "Clear";

            /// <summary>
            /// DataValue of the first find-combo entry. FindButtonClick treats this value as a
            /// request to search every column in possibleListViewColumns.
            /// </summary>
            public const string AllOptionKey = "All";

            /// <summary>
            /// Keys of the designer's control-container tools. InitializeToolbar fills these tools
            /// with the find text box and the find combo.
            /// </summary>
            public const string FindTextContainerKey = "FindTextControlContainer";

            public const string FindComboContainerKey = "FindComboControlContainer";

            /// <summary>
            /// Same string as OptionSetKey: the View popup tool and the option set that groups the
            /// view-state buttons share the name View.
            /// </summary>
            public const string ViewStyleButtonKey = "View";

            public const string AdminButtonKey = "Admin";

            public const string CustomFieldsButtonKey = "CustomFields";

            public const string OptionSetKey = "View";

            public const string DetailsToolItemKey = "Details";

            public const string IconsToolItemKey = "Icons";

            public const string ListToolItemKey = "List";

            /// <summary>
            /// Tiles has a toolbar tool and a ToolClick case, but it has no body context-menu
            /// entry. SetListViewStyle has no case for it, so it is shown as Details.
            /// </summary>
            public const string TilesToolItemKey = "Tiles";

            public const string ThumbnailsToolItemKey = "Thumbnails";
        }

        /// <summary>
        /// File names of the toolbar and fallback images. FallbackIcon is joined directly to
        /// Locations.ImagesFolder, while the others are loaded through Support.Load.Image.
        /// </summary>
        private struct IconNames
        {
            public const string BackIcon = "Library Back.ico";

            public const string FindIcon = "Library Find.ico";

            public const string StopFindIcon = "Library Stop Find.ico";

            public const string AdminIcon = "Library Admin.ico";

            public const string ViewStyleIcon = "Library Viewstyle.ico";

            public const string DotIcon = "Library Dot.ico";

            public const string CustomFieldsIcon = "Library Custom Fields.ico";

            public const string FallbackIcon = "Library Fallback.ico";
        }

        /// <summary>
        /// Applied to both the find text box and the find combo so the two have equal widths.
        /// </summary>
        private struct LayoutDefault
        {
            public const int FindComboWidth = 200;
        }

        /// <summary>
        /// Tags stored on body context-menu items, which ListViewBodyContextMenuItem_Click switches
        /// on. Any other string tag on a child of the ArrangeIconsBy item is taken as a column
        /// name.
        /// </summary>
        private struct ListViewContextMenuTags
        {
            public const string Details = "Details";

            public const string Icons = "Icons";

            public const string List = "List";

            public const string Thumbnails = "Thumbnails";

            public const string ArrangeIconsBy = "ArrangeIconsBy";

            /// <summary>
            /// Has a case in the click handler that does nothing; InitializeListViewBodyContextMenu
            /// never builds an item with this tag.
            /// </summary>
            public const string ShowGroups = "ShowGroups";
        }
        #endregion
 
        #region Private Member Variables

        /// <summary>
        /// This library's ID. It selects this library's rows in the layout tables, finds the
        /// library plugin and is the initial filter of the custom-fields pane.
        /// </summary>
        private string ID = "";

        /// <summary>
        /// ID of the default layout. Changes to width, splitter distance, view style and the
        /// custom-fields toggle are written to its rows as well as to this library's.
        /// </summary>
        private string defaultLayoutID = "";

        /// <summary>
        /// Library definition row. The code reads its Name, ID, Path and ReadOnly fields.
        /// </summary>
        private DataRow libraryDefinition = null;

        /// <summary>
        /// Dataset holding the LibraryDetails and LibraryCustomParameters tables. It is shared with
        /// the editor dialog, gains rows on drops and is rewritten by the API custom-field path.
        /// </summary>
        private DataSet dsLibrary = null;

        private IMSHost host;

        /// <summary>
        /// Maps column IDs to display captions. It is indexed directly, so every column ID that the
        /// layout or the find code meets must have an entry.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> columnNames;

        // Fallback icon
	    private Icon fallbackIcon16;

        private ModuleLocalString localString;

        // The components placed on the toolbar
	    private PELabeledTextBox findTextBox;

	    /// <summary>
	    /// Its first entry is always the All option; every later entry uses a column ID as its
	    /// value and the column caption as its text.
	    /// </summary>
	    private PELabeledComboBox findComboBox;

        // View Options context menu
        private Infragistics.Win.IGControls.IGContextMenu viewOptionsContextMenu;

        /// <summary>
        /// Read from this library's layout row at start-up and changed by the view-style menus
        /// while not finding.
        /// </summary>
        private PEViewStyle libraryViewStyle;

        private PEViewStyle findViewStyle;

        /// <summary>
        /// True from a find until Clear. It selects the find sorter, the find view style and the
        /// find index space in every lookup.
        /// </summary>
        private bool finding = false;

        // Image lists
        private ImageList smallImageList;

        /// <summary>
        /// Holds icons or thumbnails for the large-icon views. Its image size is set by
        /// SetListViewStyle.
        /// </summary>
        private ImageList largeImageList;

        // Selectable on ContextMenu
        private Dictionary<string, string> possibleListViewColumns;

        // ListViewContextMenu
        private Infragistics.Win.IGControls.IGContextMenu listViewBodyContextMenu;

        // Column header context menu
        private Infragistics.Win.IGControls.IGContextMenu listViewHeaderContextMenu;

        // Library view column ids
        private List<string> libraryViewVisibleColumnIDs;

        /// <summary>
        /// Ordered row sources for the list view: display index i is row i of whichever sorter the
        /// finding flag selects.
        /// </summary>
        private IMSLibraryListSorter sortedLibraryViewRows;

        private IMSLibraryListSorter sortedFindViewRows;

        /// <summary>
        /// Copied from a plugin that implements IMSAPILoad. When true, items, find and the custom
        /// pane come from the plugin's datasets instead of DataRows.
        /// </summary>
        private bool apiLoad = false;

        /// <summary>
        /// Items built for the range last requested by CacheVirtualItems. Null means there is no
        /// cache, and ClearCache sets it to null whenever columns, sort order or style change.
        /// </summary>
        private ListViewItem[] displayItemsCache = null;

        /// <summary>
        /// Display index of displayItemsCache[0].
        /// </summary>
        private int firstCacheIndex;

        /// <summary>
        /// When false (Thumbnails style), the large image list receives thumbnails instead of the
        /// row icons.
        /// </summary>
        private bool useLargeIcons;

        // Array of the indeces of the selected items
        //  in the current library view/search result
        private List<int> selectedItemsRowIndeces;

        // Add drag and drop from library to main window
        private IMSLibrary libraryPlugin = null;

        /// <summary>
        /// Set on a left press and cleared by ResetDragDrop on release and by CompleteDrag after a
        /// drag.
        /// </summary>
        private bool mouseDown;

        /// <summary>
        /// Set by the drag timer's tick after a left press on an item. A drag may start only once
        /// it is true.
        /// </summary>
        private bool dragTimeElapsed;

        private Timer dragTimer;

        /// <summary>
        /// Press location. Moving farther than SystemInformation.DragSize from it starts a drag.
        /// </summary>
        private Point mouseDragPoint;

        /// <summary>
        /// Datasets gathered for the current drag. CompleteDrag notifies each one after DoDragDrop
        /// returns.
        /// </summary>
        private ArrayList dragDropBuffer;

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the inputs, chooses the sorters and builds the UI. The order matters: the sorters
        /// must exist before InitializeUI sorts by Name, and InitializeComponent must create
        /// peListView1 before VirtualMode is set.
        /// </summary>
        public PEVirtualLibraryExplorer(IMSHost host, string ID, string defaultID, DataSet data, System.Collections.Generic.Dictionary<string, string> columnNames, DataRow libraryDefinition)
        {
            // Localized strings are loaded from the first module of this assembly.
            localString = new ModuleLocalString(Assembly.GetExecutingAssembly().GetModules()[0]);
            dsLibrary = data;
            this.host = host;
            this.ID = ID;
            this.defaultLayoutID = defaultID;
            this.columnNames = columnNames;
            this.libraryDefinition = libraryDefinition;

            string fallbackIconFullPath = Locations.ImagesFolder + IconNames.FallbackIcon;
            // Loaded at 16×16 and used whenever neither the row nor the plugin supplies an icon. A
            // missing file throws here, before any try block in this constructor.
            fallbackIcon16 = new Icon(fallbackIconFullPath, new Size(16, 16));

            smallImageList = new System.Windows.Forms.ImageList();
            largeImageList = new System.Windows.Forms.ImageList();
            // This 48×48 size lasts only until the first SetListViewStyle call, which resets the
            // size to LargeIconSize or ThumbnailSize.
            largeImageList.ImageSize = new Size(48, 48);

            possibleListViewColumns = new System.Collections.Generic.Dictionary<string, string>();

            listViewBodyContextMenu = new Infragistics.Win.IGControls.IGContextMenu();
            listViewHeaderContextMenu = new Infragistics.Win.IGControls.IGContextMenu();

            selectedItemsRowIndeces = new System.Collections.Generic.List<int>();

            libraryViewVisibleColumnIDs = new List<string>();
            // Set up sorter objects
            libraryPlugin = host.FindPlugin(this.ID) as IMSLibrary;

            // A plugin that implements IMSAPILoad supplies its own library and find sorters and
            // the APILoad flag. Otherwise two RowSorter objects wrap the dataset, one for the
            // library view and one for find results.
            IMSAPILoad apiload = libraryPlugin as IMSAPILoad;
            if (apiload != null)
            {
                apiLoad = apiload.APILoad;
                sortedLibraryViewRows = apiload.RowSorter;
                sortedFindViewRows = apiload.FindSorter;
            }
            else
            {
                sortedLibraryViewRows = new RowSorter(dsLibrary);
                sortedFindViewRows = new RowSorter(dsLibrary);
            }

            InitializeComponent();
            // Virtual mode stays off until InitializeLibraryView has created the columns and set
            // the list size; it switches virtual mode on after that.
            peListView1.VirtualMode = false;

            InitializeUI();
        }

        #endregion
 
        #region Initialization

        /// <summary>
        /// Runs the setup steps in order under a wait cursor. The toolbar comes first because
        /// InitializeLibraryView fills the find combo, and the library view comes before both
        /// context menus because they read the columns and possibleListViewColumns it creates. An
        /// exception skips every remaining step, including drag setup.
        /// </summary>
        private void InitializeUI()
        {
            Cursor = Cursors.WaitCursor;

            try
            {
                InitializeToolbar();

                splitContainer1.BackColor = Infragistics.Win.Office2003Colors.MainMenuBarGradientLight;

                InitializeLibraryView();

                InitializeListViewHeaderContextMenu();

                InitializeListViewBodyContextMenu();

                // Assign ContextMenu to peListView1
                peListView1.ContextMenu = this.listViewBodyContextMenu;

                this.InitializeCustomFieldsControl();

                // Register for IMSSynch events
                IMSSynch synch = host as IMSSynch;
                // Dispose removes this subscription again.
                if (synch != null)
                    synch.Synchronize += new SynchDelegate(SynchEventHandler);

                // Creates the drag timer and buffer that the mouse handlers use.
                InitializeDragDrop();
            }
            catch (Exception)
            {
            }

            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Loads localized captions and images, places the find text box and the find combo inside
        /// their container tools, then sets the caption, image, enabled state and tooltip of each
        /// tool found by key in Toolbars[0].
        /// </summary>
        private void InitializeToolbar()
        {
            try
            {
                string strSearchText = localString.LString(ResIds.IDS_SEARCHTEXTCAPTION);
                string strSearchCombo = localString.LString(ResIds.IDS_SEARCHCOMBOCAPTION);
                string strSearchComboAll = localString.LString(ResIds.IDS_SEARCHCOMBOALLOPTION);
                string strSearchButton = localString.LString(ResIds.IDS_SEARCHBUTTONCAPTION);
                string strClearButton = localString.LString(ResIds.IDS_BACKTEXTCAPTION);
                string strViewStyleButton = localString.LString(ResIds.IDS_VIEWSTYLECAPTION);
                string strAdminButton = localString.LString(ResIds.IDS_ADMINBUTTONCAPTION);
                string strCustomFieldsButton = localString.LString(ResIds.IDS_CUSTOMFIELDS_CAPTION);

                Image imgFind = Dralaren.GarmeNex.Support.Load.Image(IconNames.FindIcon);
                Image imgClear = Dralaren.GarmeNex.Support.Load.Image(IconNames.BackIcon);
                Image imgViewStyle = Dralaren.GarmeNex.Support.Load.Image(IconNames.ViewStyleIcon);
                Image imgAdmin = Dralaren.GarmeNex.Support.Load.Image(IconNames.AdminIcon);
                Image imgCustomFields = Dralaren.GarmeNex.Support.Load.Image(IconNames.CustomFieldsIcon);

                // Show captions
                explorerToolbarsManager.ToolbarSettings.CaptionPlacement = Infragistics.Win.TextPlacement.RightOfImage;

                // Add controls to the Toolbar
                // The first will hold the find text textbox
                Infragistics.Win.UltraWinToolbars.UltraToolbar lVPEMolUltraToolbar = explorerToolbarsManager.Toolbars[0];
                // Tools are looked up by key on the toolbar instance. A missing key gives null,
                // and the next member access throws into the method's catch.
                Infragistics.Win.UltraWinToolbars.ControlContainerTool findTextControlContainer = lVPEMolUltraToolbar.Tools[ControlKeys.FindTextContainerKey] as Infragistics.Win.UltraWinToolbars.ControlContainerTool;
                findTextBox = new PELabeledTextBox(strSearchText, "", "FindText");
                findTextControlContainer.Control = findTextBox;
                findTextBox.Width = LayoutDefault.FindComboWidth;
                // Typing enables the Find button, and pressing Enter in the box runs the same find
                // as the button.
                findTextBox.SettingValueChanged += new System.EventHandler(this.FindTextBox_SettingValueChanged);
                findTextBox.EnterPressed += new PELabeledTextBox.EnterPressedDelegate(FindTextBox_EnterPressed);

                Infragistics.Win.UltraWinToolbars.ControlContainerTool findComboControlContainer = lVPEMolUltraToolbar.Tools[ControlKeys.FindComboContainerKey] as Infragistics.Win.UltraWinToolbars.ControlContainerTool;
                findComboBox = new PELabeledComboBox(strSearchCombo, ControlKeys.FindComboKey);
                findComboControlContainer.Control = findComboBox;
                // All must be the first entry: both library-view builders set SelectedIndex to 0
                // to select it, and FindButtonClick recognizes it by its DataValue.
                findComboBox.AddListItem(ControlKeys.AllOptionKey, strSearchComboAll);

                Infragistics.Win.UltraWinToolbars.ButtonTool lVPEMolUltraButtonToolClear = lVPEMolUltraToolbar.Tools[ControlKeys.ClearButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;
                lVPEMolUltraButtonToolClear.SharedProps.AppearancesSmall.Appearance.Image = imgClear;
                lVPEMolUltraButtonToolClear.SharedProps.Caption = strClearButton;
                // Clear and Find both start disabled. Typing text enables Find, and a completed
                // find enables Clear.
                lVPEMolUltraButtonToolClear.SharedProps.Enabled = false;

                Infragistics.Win.UltraWinToolbars.ButtonTool lVPEMolUltraButtonToolFind = lVPEMolUltraToolbar.Tools[ControlKeys.FindButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;
                lVPEMolUltraButtonToolFind.SharedProps.AppearancesSmall.Appearance.Image = imgFind;
                lVPEMolUltraButtonToolFind.SharedProps.Caption = strSearchButton;
                lVPEMolUltraButtonToolFind.SharedProps.Enabled = false;

                Infragistics.Win.UltraWinToolbars.PopupMenuTool lVPEMolPopupMenuToolView = lVPEMolUltraToolbar.Tools[ControlKeys.ViewStyleButtonKey] as Infragistics.Win.UltraWinToolbars.PopupMenuTool;
                lVPEMolPopupMenuToolView.SharedProps.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.ImageAndText;
                lVPEMolPopupMenuToolView.SharedProps.AppearancesSmall.Appearance.Image = imgViewStyle;
                lVPEMolPopupMenuToolView.SharedProps.Caption = strViewStyleButton;

                Infragistics.Win.UltraWinToolbars.ButtonTool lVPEMolUltraButtonToolAdmin = lVPEMolUltraToolbar.Tools[ControlKeys.AdminButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;
                lVPEMolUltraButtonToolAdmin.SharedProps.AppearancesSmall.Appearance.Image = imgAdmin;
                lVPEMolUltraButtonToolAdmin.SharedProps.Caption = strAdminButton;

                Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolStateButtonToolCustomFields = lVPEMolUltraToolbar.Tools[ControlKeys.CustomFieldsButtonKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                lVPEMolStateButtonToolCustomFields.SharedProps.AppearancesSmall.Appearance.Image = imgCustomFields;
                lVPEMolStateButtonToolCustomFields.SharedProps.Caption = strCustomFieldsButton;
                // Starts checked; InitializeLibraryView then overwrites it from the stored layout.
                lVPEMolStateButtonToolCustomFields.Checked = true;

                // Set tooltips
                SetToolTip(findTextControlContainer, localString.LString(ResIds.IDS_FINDTEXT_TOOLTIP));
                SetToolTip(findComboControlContainer, localString.LString(ResIds.IDS_FINDCOMBO_TOOLTIP));
                SetToolTip(lVPEMolUltraButtonToolClear, localString.LString(ResIds.IDS_CLEAR_BUTTON_TOOLTIP));
                SetToolTip(lVPEMolUltraButtonToolFind, localString.LString(ResIds.IDS_FIND_BUTTON_TOOLTIP));
                SetToolTip(lVPEMolPopupMenuToolView, localString.LString(ResIds.IDS_VIEW_POPUP_TOOLTIP));
                SetToolTip(lVPEMolUltraButtonToolAdmin, localString.LString(ResIds.IDS_ADMIN_BUTTON_TOOLTIP));
                SetToolTip(lVPEMolStateButtonToolCustomFields, localString.LString(ResIds.IDS_CUSTOMFIELDS_BUTTON_TOOLTIP));

                // Hard-wired to only have one toolbar - used in spectrum and structure searching
                //  but NOT in library management
                if (explorerToolbarsManager.Toolbars.Count > 0)
                {
                    // The view-state buttons are looked up in the manager's shared Tools
                    // collection by key, because they are reached through the View popup rather
                    // than directly on the toolbar.
                    Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolStateButtonToolDetails = explorerToolbarsManager.Tools[ControlKeys.DetailsToolItemKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                    Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolStateButtonToolIcons = explorerToolbarsManager.Tools[ControlKeys.IconsToolItemKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                    Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolStateButtonToolList = explorerToolbarsManager.Tools[ControlKeys.ListToolItemKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                    Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolStateButtonToolThumbnails = explorerToolbarsManager.Tools[ControlKeys.ThumbnailsToolItemKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                    if (lVPEMolStateButtonToolDetails != null)
                        lVPEMolStateButtonToolDetails.SharedProps.Caption = localString.LString(ResIds.IDS_VIEWSTYLEDETAILSOPTION);
                    if (lVPEMolStateButtonToolIcons != null)
                        lVPEMolStateButtonToolIcons.SharedProps.Caption = localString.LString(ResIds.IDS_VIEWSTYLEICONOPTION);
                    if (lVPEMolStateButtonToolList != null)
                        lVPEMolStateButtonToolList.SharedProps.Caption = localString.LString(ResIds.IDS_VIEWSTYLELISTOPTION);
                    if (lVPEMolStateButtonToolThumbnails != null)
                        lVPEMolStateButtonToolThumbnails.SharedProps.Caption = localString.LString(ResIds.IDS_VIEWSTYLETHUMBNAILSOPTION);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the library view from the stored layout. It reads this library's
        /// LibraryExplorerLayout row for view style, splitter distance and the custom-fields
        /// toggle. It then reads the row's ColumnRelation child rows to create columns and to fill
        /// the find combo, the column chooser list and libraryViewVisibleColumnIDs. Finally it
        /// sizes the virtual list from the plugin's ReferenceCount, turns virtual mode on and sorts
        /// by Name.
        /// </summary>
        private void InitializeLibraryView()
        {
            peListView1.BeginUpdate();
            try
            {
                peListView1.Clear();

                // Get Library Layout table
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                // The layout tables come from the data-storage plugin that is found under that
                // fixed ID; every method that reads or writes layout repeats the same lookup.
                DataTable dtLibraryLayout = dataStorageManager.GetDataTable("LibraryExplorerLayout");
                DataTable dtColumnLayout = dataStorageManager.GetDataTable("LibraryExplorerColumnLayout");
                if (dtLibraryLayout != null && dtColumnLayout != null)
                {
                    string filter = String.Format("{0} = '{1}'", "LibraryID", ID);
                    DataRow[] rowsLibraryLayout = dtLibraryLayout.Select(filter);
                    // Takes the first layout row for this library. When there is none, the index
                    // throws and the catch skips the rest of setup.
                    DataRow dr = rowsLibraryLayout[0];
                    libraryViewStyle = (PEViewStyle)dr["Library View Style"];
                    splitContainer1.SplitterDistance = (int)dr["Splitter Distance"];
                    Infragistics.Win.UltraWinToolbars.UltraToolbar lvUltraToolbar = explorerToolbarsManager.Toolbars[0];
                    Infragistics.Win.UltraWinToolbars.StateButtonTool lvUltraStateButtonTool = lvUltraToolbar.Tools[ControlKeys.CustomFieldsButtonKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                    lvUltraStateButtonTool.Checked = (bool)dr["Custom Fields Grid Toggle"];
                    // Panel 2, the custom-fields pane, is collapsed when the stored toggle is off.
                    splitContainer1.Panel2Collapsed = !lvUltraStateButtonTool.Checked;

                    DataRow[] childRows = dr.GetChildRows("ColumnRelation");
                    foreach (DataRow crow in childRows)
                    {
                        // When the child table has no ColumnName column, every child row is
                        // skipped and no columns are created.
                        if( crow.Table.Columns.Contains( "ColumnName" ) )
                        {
							string name = (string)crow["ColumnName"];
							ColumnVisibility visible = (ColumnVisibility)crow["Visible"];
							// Visible columns are fixed: they are always shown, can be searched
							// and appear in the chooser. HiddenVisible columns are shown but can
							// be removed, Hidden columns can be searched and appear in the chooser
							// but are not shown, and Invisible columns are left out entirely. Only
							// Visible and HiddenVisible columns enter libraryViewVisibleColumnIDs,
							// which ClearButtonClick uses to rebuild the library columns.
							if (visible == ColumnVisibility.Visible)
							{
								int width = (int)crow["Width"];
								ColumnHeader columnHeader = peListView1.Columns.Add(name, columnNames[name], width);
								// The header Tag keeps the column's visibility so the chooser and
								// InitializeFindView can tell fixed columns from removable ones.
								columnHeader.Tag = visible;
								findComboBox.AddListItem(name, columnNames[name]);
								// Dictionary.Add throws on a duplicate column name, which ends the
								// remaining setup through the catch.
								possibleListViewColumns.Add(name, columnNames[name]);
								libraryViewVisibleColumnIDs.Add(name);
							}
							else if (visible != ColumnVisibility.Invisible)
							{
								if (visible != ColumnVisibility.Hidden)
								{
									int width = (int)crow["Width"];
									ColumnHeader columnHeader = peListView1.Columns.Add(name, columnNames[name], width);
									columnHeader.Tag = visible;
								}
								findComboBox.AddListItem(name, columnNames[name]);
								possibleListViewColumns.Add(name, columnNames[name]);
								if (visible == ColumnVisibility.HiddenVisible)
									libraryViewVisibleColumnIDs.Add(name);
							}
						}
                    }

                    findComboBox.SelectedIndex = 0;
                    findComboBox.Width = LayoutDefault.FindComboWidth;

                    // Get library name
                    libraryNameLabel.Text = libraryDefinition["Name"].ToString();

                    // Get library row count
                    int count = libraryPlugin.ReferenceCount;
                    peListView1.LabelWrap = true;
                    // SetListViewStyle empties both image lists and the cache, so it runs before
                    // the list size is set and any items are requested.
                    SetListViewStyle(libraryViewStyle);
                    peListView1.SmallImageList = smallImageList;
                    peListView1.LargeImageList = largeImageList;
                    // SetVirtualListSize also drops the cache and the remembered selection
                    // indices.
                    SetVirtualListSize(count);
                    peListView1.VirtualMode = true;
                    peListView1.OwnerDraw = true;
                    // The initial order is by Name. Column clicks later change the sort column or
                    // flip its direction.
                    sortedLibraryViewRows.Sort("Name");

                    Infragistics.Win.UltraWinToolbars.PopupMenuTool lvUltraPopupMenuTool = lvUltraToolbar.Tools[ControlKeys.ViewStyleButtonKey] as Infragistics.Win.UltraWinToolbars.PopupMenuTool;
                    // Before the View popup opens, its checked button is synced to the style of
                    // the current mode.
                    lvUltraPopupMenuTool.BeforeToolDropdown += new Infragistics.Win.UltraWinToolbars.BeforeToolDropdownEventHandler(ViewStylePopup_BeforeToolDropdown);
                }

            }
            catch (Exception)
            {
            }
            // EndUpdate runs after the catch, so it always pairs with BeginUpdate even when setup
            // fails.
            peListView1.EndUpdate();
        }

        /// <summary>
        /// Changes the list length. Cached items and remembered selection indices belong to the old
        /// index space, so both are dropped first.
        /// </summary>
        private void SetVirtualListSize(int numRows)
        {
            // Clear the item caches
            ClearCache();
            // Clear row selection array
            selectedItemsRowIndeces.Clear();

            peListView1.VirtualListSize = numRows;
        }

        /// <summary>
        /// Maps a PEViewStyle to a ListView view and an image mode. Both image lists are emptied
        /// because item ImageIndex values point into them, and the cache is dropped so items are
        /// rebuilt with new images. Example: Thumbnails sets View.LargeIcon with 64×64 large images
        /// and useLargeIcons false, so GetListItem asks the plugin for thumbnails. List leaves
        /// useLargeIcons at its previous value.
        /// </summary>
        public void SetListViewStyle(PEViewStyle style)
        {
            peListView1.BeginUpdate();
            smallImageList.Images.Clear();
            largeImageList.Images.Clear();
            largeImageList.ImageSize = LargeIconSize;

            switch (style)
            {
                case PEViewStyle.Details:
                    peListView1.View = View.Details;
                    // Details stays owner-drawn so DrawSubItem can paint thumbnails, icons and
                    // wrapped values.
                    peListView1.OwnerDraw = true;
                    useLargeIcons = true;
                    break;
                case PEViewStyle.Icons:
                    peListView1.View = View.LargeIcon;
                    useLargeIcons = true;
                    break;
                case PEViewStyle.List:
                    peListView1.View = View.List;
                    // List changes only the view; the image mode from the previous style is kept.
                    break;
                case PEViewStyle.Thumbnails:
                    peListView1.View = View.LargeIcon;
                    useLargeIcons = false;
                    largeImageList.ImageSize = ThumbnailSize;
                    break;
                // Any other value, Tiles included, falls back to Details.
                default:
                    peListView1.View = View.Details;
                    useLargeIcons = true;
                    break;
            }

            this.ClearCache();

            peListView1.EndUpdate();
        }

 	    /// <summary>
 	    /// Rebuilds the column chooser. It creates one item per entry in possibleListViewColumns,
 	    /// captioned with the display name and tagged with the column ID, and checks the item when
 	    /// the list view currently has that column.
 	    /// </summary>
 	    private void InitializeListViewHeaderContextMenu()
	    {
	        try
		    {
                if (listViewHeaderContextMenu != null)
                {
                    listViewHeaderContextMenu.MenuItems.Clear();
                    // Add a menu for all possible listview columns
                    string[] keysPossibleColumns = new string[possibleListViewColumns.Keys.Count];
                    possibleListViewColumns.Keys.CopyTo(keysPossibleColumns, 0);
                    for (int i = 0; i < keysPossibleColumns.Length; i++)
                    {
                        string strText = possibleListViewColumns[keysPossibleColumns[i]];
                        Infragistics.Win.IGControls.IGMenuItem mnu =
                            new Infragistics.Win.IGControls.IGMenuItem(strText,
                            new EventHandler(ListViewHeaderContextMenuItem_Click));
                        // The check mark reflects the columns present right now, so the chooser is
                        // rebuilt after each full view rebuild.
                        mnu.Checked = peListView1.Columns.ContainsKey(keysPossibleColumns[i]);
                        mnu.Tag = keysPossibleColumns[i];
                        listViewHeaderContextMenu.MenuItems.Add( mnu );
                    }
                }
		    }
		    catch (Exception)
		    {
		    }
	    }

        /// <summary>
        /// Rebuilds the right-click menu before each use. It holds four view-style items checked
        /// against the style of the current mode, a separator, and an Arrange Icons By submenu with
        /// one item per current column, checked when that column is the active sort column of the
        /// current sorter.
        /// </summary>
        private void InitializeListViewBodyContextMenu()
	    {
		    try
		    {
                if (listViewBodyContextMenu != null)
                {
                    listViewBodyContextMenu.MenuItems.Clear();
                    // Add necessary menu items
                    PEViewStyle currentStyle = libraryViewStyle;
                    // During a find the menu reflects the find style, not the library style.
                    if (finding)
                        currentStyle = findViewStyle;

					string strDetails = localString.LString(ResIds.IDS_VIEWSTYLEDETAILSOPTION);
					Infragistics.Win.IGControls.IGMenuItem mnuDetails = new Infragistics.Win.IGControls.IGMenuItem(strDetails, new EventHandler(ListViewBodyContextMenuItem_Click));
					mnuDetails.Tag = ListViewContextMenuTags.Details;
					mnuDetails.Checked = (currentStyle == PEViewStyle.Details);
					listViewBodyContextMenu.MenuItems.Add(mnuDetails);

					string strIcons = localString.LString(ResIds.IDS_VIEWSTYLEICONOPTION);
					Infragistics.Win.IGControls.IGMenuItem mnuIcons = new Infragistics.Win.IGControls.IGMenuItem(strIcons, new EventHandler(ListViewBodyContextMenuItem_Click));
					mnuIcons.Tag = ListViewContextMenuTags.Icons;
					mnuIcons.Checked = (currentStyle == PEViewStyle.Icons);
					listViewBodyContextMenu.MenuItems.Add(mnuIcons);

					string strList = localString.LString(ResIds.IDS_VIEWSTYLELISTOPTION);
					Infragistics.Win.IGControls.IGMenuItem mnuList = new Infragistics.Win.IGControls.IGMenuItem(strList, new EventHandler(ListViewBodyContextMenuItem_Click));
					mnuList.Tag = ListViewContextMenuTags.List;
					mnuList.Checked = (currentStyle == PEViewStyle.List);
					listViewBodyContextMenu.MenuItems.Add(mnuList);

					string strThumbnails = localString.LString(ResIds.IDS_VIEWSTYLETHUMBNAILSOPTION);
					Infragistics.Win.IGControls.IGMenuItem mnuThumbnails = new Infragistics.Win.IGControls.IGMenuItem(strThumbnails, new EventHandler(ListViewBodyContextMenuItem_Click));
					mnuThumbnails.Tag = ListViewContextMenuTags.Thumbnails;
					mnuThumbnails.Checked = (currentStyle == PEViewStyle.Thumbnails);
					listViewBodyContextMenu.MenuItems.Add(mnuThumbnails);

					listViewBodyContextMenu.MenuItems.Add(new Infragistics.Win.IGControls.IGMenuItem("-"));

					string strArrangeIcons = localString.LString(ResIds.IDS_CONTEXTMENUARRANGEICONS);
					// The submenu parent has no click handler; its tag lets the click handler
					// recognize the parent's child items.
					Infragistics.Win.IGControls.IGMenuItem mnuArrangeIconsBy = new Infragistics.Win.IGControls.IGMenuItem(strArrangeIcons);
					mnuArrangeIconsBy.Tag = ListViewContextMenuTags.ArrangeIconsBy;
					listViewBodyContextMenu.MenuItems.Add(mnuArrangeIconsBy);

					ListView.ColumnHeaderCollection columns = peListView1.Columns;
					for (int i = 0; i < peListView1.Columns.Count; i++)
					{
						string columnText = peListView1.Columns[i].Text;
						Infragistics.Win.IGControls.IGMenuItem mnuColumn = new Infragistics.Win.IGControls.IGMenuItem(columnText, new EventHandler(ListViewBodyContextMenuItem_Click));
						// Column items are tagged with the column key (its Name), which
						// ArrangeIconsBy resolves with IndexOfKey.
						mnuColumn.Tag = peListView1.Columns[i].Name;
                        string sortColumn;
                        if (finding)
                            sortColumn = sortedFindViewRows.SortColumn;
                        else
                            sortColumn = sortedLibraryViewRows.SortColumn;
                        mnuColumn.Checked = (string)mnuColumn.Tag == sortColumn;
						mnuArrangeIconsBy.MenuItems.Add(mnuColumn);
					}
				}
		    }
		    catch (Exception)
		    {
		    }
	    }

        /// <summary>
        /// Gives the custom-fields control the default view of LibraryCustomParameters, this
        /// library's ID as the initial filter, the PEGridIDLayout table, and localized Property and
        /// Information headers and tooltips. PopulateCustomColumnsUserControl later changes its
        /// Caption and FilterID to show a single record.
        /// </summary>
        private void InitializeCustomFieldsControl()
        {
            try
			{
                // Get the unique table in the new configuration
                string customFields = localString.LString(ResIds.IDS_CUSTOMFIELDS_CAPTION);
                DataTable customDataTable = dsLibrary.Tables["LibraryCustomParameters"];
                DataView customDataView = customDataTable.DefaultView;
                string filterID = this.ID;
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable layoutDataTable = dataStorageManager.GetDataTable("PEGridIDLayout");

                // Headers
                System.Collections.Generic.Dictionary<string, string> headers = new System.Collections.Generic.Dictionary<string, string>();
                headers.Add("Property", localString.LString(ResIds.IDS_COLUMN_ITEM));
                headers.Add("Information", localString.LString(ResIds.IDS_COLUMN_INFORMATION));

                // ToolTips
                System.Collections.Generic.Dictionary<string, string> toolTips = new System.Collections.Generic.Dictionary<string, string>();
                toolTips.Add("Property", localString.LString(ResIds.IDS_COLUMN_ITEM_TOOLTIP));
                toolTips.Add("Information", localString.LString(ResIds.IDS_COLUMN_INFORMATION_TOOLTIP));

                peCustomFieldsUserControl1.InitializeControl(customFields, customDataView, filterID,
                    layoutDataTable, headers, toolTips, "");

                // Column resizes in that grid are written to PEGridIDLayout by
                // AfterCustomFieldsColPosChanged.
                peCustomFieldsUserControl1.AfterGridColPosChanged += new Infragistics.Win.UltraWinGrid.AfterColPosChangedEventHandler(AfterCustomFieldsColPosChanged);
            }
            catch (Exception)
            {
            }
        }

        #endregion
 
        #region Close library explorer methods

        /// <summary>
        /// Detaches the splitter-moved handler, so later splitter changes are no longer written to
        /// the layout.
        /// </summary>
        public void Close()
        {
            this.EnableEvents(false);
        }

        /// <summary>
        /// The splitter-moved handler is attached on a mouse press on the splitter, so splitter
        /// changes made during setup, before any press, are not stored.
        /// </summary>
        private void EnableEvents(bool bEnable)
        {
            if (bEnable)
            {
                this.splitContainer1.SplitterMoved += new SplitterEventHandler(splitContainer1_SplitterMoved);
            }
            else
            {
                this.splitContainer1.SplitterMoved -= new SplitterEventHandler(splitContainer1_SplitterMoved);
            }
        }

        #endregion

        #region Find

        /// <summary>
        /// Search for libraries that are not API-loaded. It converts the wildcard text to a regex,
        /// then for each column key scans LibraryDetails when the key is one of its string or
        /// DateTime columns, and scans the LibraryCustomParameters rows whose Property is that key.
        /// Each hit is added to sortedFindViewRows once, keyed by ID and bound to its
        /// LibraryDetails row.
        /// </summary>
        private void FindInColumns(string[] columnKeys, string findString)
        {
            try
            {
                // Transform find expression to regular expression
                string expression = Expression(findString);
                // Clear the latest find results
                sortedFindViewRows.Clear();
                // The sorter was emptied just above, so results replace the previous find; the
                // same sorter object is reused.
                DataView detailsView = new DataView(dsLibrary.Tables["LibraryDetails"]);
                DataView customView = new DataView(dsLibrary.Tables["LibraryCustomParameters"]);
                for (int columnIndex = 0; columnIndex < columnKeys.Length; columnIndex++)
                {
                    string columnKey = columnKeys[columnIndex];
                    if (detailsView.Table.Columns.Contains(columnKey))
                    {
                        try
                        {
                            // Only text and date columns are tested, and dates are matched against
                            // their ToString form. Other column types are skipped.
                            if (detailsView.Table.Columns[columnKey].DataType == typeof(string) ||
                                 detailsView.Table.Columns[columnKey].DataType == typeof(DateTime))
                            {
                                for (int i = 0; i < detailsView.Table.Rows.Count; i++)
                                {
                                    string information = detailsView.Table.Rows[i][columnKey].ToString();
                                    if (LikeString(information, expression))
                                    {
                                        string id = detailsView.Table.Rows[i]["ID"].ToString();
                                        // The key check keeps a record from being added twice when
                                        // it matches in several columns.
                                        if (!sortedFindViewRows.ContainsKey(id))
                                            sortedFindViewRows.Add(id, detailsView.Table.Rows[i]);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Custom parameters hold one row per record and property, so filtering by
                    // Property selects this column's value for every record.
                    string filter = string.Format("{0} = '{1}'", "Property", columnKey);
                    customView.RowFilter = filter;
                    if (customView.Count > 0)
                    {
                        for (int i = 0; i < customView.Count; i++)
                        {
                            try
                            {
                                object customInformation = customView[i]["Information"];
                                // Values wrapped in PEXmlSerializableObject are unwrapped first.
                                // Thumbnails and icons are never matched, named strings match on
                                // their Information text, and anything else matches on ToString.
                                if (customInformation.GetType() == typeof(PEXmlSerializableObject))
                                    customInformation = ((PEXmlSerializableObject)customInformation).Object;
                                if (customInformation.GetType() != typeof(PEThumbnail) && customInformation.GetType() != typeof(PEIcon))
                                {
                                    string information;
                                    if (customInformation.GetType() == typeof(PENamedString))
                                        information = ((PENamedString)customInformation).Information;
                                    else
                                        information = customInformation.ToString();
                                    if (LikeString(information, expression))
                                    {
                                        string id = customView[i]["ID"].ToString();
                                        if (!sortedFindViewRows.ContainsKey(id))
                                        {
                                            // Rows.Find looks up the primary key of
                                            // LibraryDetails. The hit is stored against the
                                            // details row so the list shows the record, not the
                                            // custom parameter row.
                                            DataRow detailsRow = detailsView.Table.Rows.Find(id);
                                            sortedFindViewRows.Add(id, detailsRow);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Switches the display to find results. It sets the title to the search caption plus the
        /// search text, then walks the chooser items so searched columns and Name are shown and
        /// checked while removable columns that were not searched are removed. It then clears the
        /// selection and the custom pane, sizes the list to the result count, applies the current
        /// library style as the find style and selects the first result for the custom pane.
        /// </summary>
        private void InitializeFindView(string[] findColumnIDs)
        {
            peListView1.BeginUpdate();
            try
            {
                // Get Library Layout table
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable dtColumnLayout = dataStorageManager.GetDataTable("LibraryExplorerColumnLayout");
                if (dtColumnLayout != null)
                {
                    string strSearch = localString.LString(ResIds.IDS_SEARCHTEXTCAPTION);
                    libraryNameLabel.Text = strSearch + findTextBox.TextToDisplay;

                    ContextMenu.MenuItemCollection menuItems = listViewHeaderContextMenu.MenuItems;
                    foreach (Infragistics.Win.IGControls.IGMenuItem mnu in menuItems)
                    {
                        string id = mnu.Tag.ToString();
                        bool foundID = false;

                        // The Name item counts as found on the first pass and is disabled, which
                        // keeps the Name column in find views.
                        for (int i = 0; i < findColumnIDs.Length && !foundID; i++)
                        {
						    if (id == "Name")
						    {
							    foundID = true;
							    mnu.Enabled = false;
						    }
						    else
						    {
							    foundID = findColumnIDs[i] == id;
						    }
                        }

                        mnu.Checked = foundID;

                        if (foundID)
                        {
                            // make sure column exists.
                            if (!peListView1.Columns.ContainsKey(id))
                            {
                                // The stored layout row supplies the width and visibility of a
                                // searched column that is not yet shown.
                                string filter = String.Format("{0} = '{1}' AND {2} = '{3}'", "LibraryID", ID, "ColumnName", id);
                                DataRow[] rows = dtColumnLayout.Select(filter);
                                DataRow dr = rows[0];
                                ColumnVisibility visible = (ColumnVisibility)dr["Visible"];
                                if (visible != ColumnVisibility.Invisible)
                                {
                                    int width = (int)dr["Width"];
                                    ColumnHeader columnHeader = peListView1.Columns.Add(id, columnNames[id], width);
                                    // Removable columns added here are tagged HiddenVisible so the
                                    // chooser can remove them again.
                                    if (visible == ColumnVisibility.Visible)
                                        columnHeader.Tag = ColumnVisibility.Visible;
                                    else
                                        columnHeader.Tag = ColumnVisibility.HiddenVisible;
                                }
                            }
                        }
                        else
                        {
                            // make sure column does NOT exist.
                            if (peListView1.Columns.ContainsKey(id))
                            {
                                ColumnHeader columnHeader = peListView1.Columns[id];
                                // Fixed (Visible) columns stay even when they were not searched.
                                if ((ColumnVisibility)columnHeader.Tag != ColumnVisibility.Visible)
                                    peListView1.Columns.RemoveByKey(id);
                            }
                        }
                    }
                }

                // Clear the selected row indeces list
                selectedItemsRowIndeces.Clear();

                // Since we're not blanking out the "custom fields" panel
                //  whenever we enter a search, it's possible that this panel
                //  in the dialog will be populated with data between the search result sets
                //  Invoke this method to not leave this panel populated with info
                //  from an earlier search.  
                this.ClearCustomColumnsUserControl();

                // Set up the number of rows that will be displayed
                SetVirtualListSize(sortedFindViewRows.Count);

                // Set the view style
                findViewStyle = libraryViewStyle;
                // The find view always starts in the library's current style.
                SetListViewStyle(findViewStyle);

                // Force selection of the first row, so the panel of
                //  selected/custom columns can be populated if the
                //  search result has any rows
                if (sortedFindViewRows.Count > 0)
                {
                    // A synthetic selection event for index 0 updates selectedItemsRowIndeces and
                    // fills the custom pane; the list's own selection is not changed.
                    ListViewItemSelectionChangedEventArgs changeArgs =
                        new ListViewItemSelectionChangedEventArgs(null, 0, true);

                    this.peListView1_ItemSelectionChanged(null, changeArgs);
                }
            }
            catch (Exception)
            {
            }

            peListView1.EndUpdate();
        }

        /// <summary>
        /// Sorts from the context submenu by reusing the header-click path. Example: when Name is
        /// the sort column, choosing the checked Name item does nothing, so the direction is not
        /// flipped, while choosing another column passes its index to peListView1_ColumnClick,
        /// which makes it the sort column.
        /// </summary>
        private void ArrangeIconsBy(Infragistics.Win.IGControls.IGMenuItem menuItem)
        {
            if (!menuItem.Checked)
            {
                string menuTag = menuItem.Tag.ToString();
                if (peListView1.Columns.ContainsKey(menuTag))
                {
                    int index = peListView1.Columns.IndexOfKey(menuTag);
                    ColumnClickEventArgs ar = new ColumnClickEventArgs(index);
                    this.peListView1_ColumnClick(peListView1, ar);
                }
            }
        }

        #endregion

        #region Library Management

        /// <summary>
        /// Full rebuild after a layout change. It empties the find combo (re-adding All), the
        /// column sets, the selection, the chooser, both sorters and the cache, then rebuilds the
        /// library view and both context menus. The chooser is rebuilt after
        /// ReInitializeLibraryView because it reads the refilled possibleListViewColumns.
        /// </summary>
        private void ReinitializeView()
        {
            peListView1.BeginUpdate();
            try
            {
                findComboBox.ListItems.Clear();
                findComboBox.AddListItem(ControlKeys.AllOptionKey, localString.LString(ResIds.IDS_SEARCHCOMBOALLOPTION));

                possibleListViewColumns.Clear();

                libraryViewVisibleColumnIDs.Clear();

                selectedItemsRowIndeces.Clear();

                listViewHeaderContextMenu.MenuItems.Clear();

                sortedLibraryViewRows.Clear();

                // Find results are discarded here, while the finding flag and the toolbar's
                // enabled states are left as they were.
                sortedFindViewRows.Clear();

                // Caching is causing a problem when editing the library layout - 
                //  Adding a column to a layout, checking the display of the custom
                //  fields pane & hitting OK in the dialog causes the custom fields
                //  pane to remain EMPTY.
                ClearCache();

                ReInitializeLibraryView();

                this.InitializeListViewHeaderContextMenu();

                this.InitializeListViewBodyContextMenu();
            }
            catch (Exception)
            {
            }
            peListView1.EndUpdate();
        }

        /// <summary>
        /// Uses the same column and label setup as InitializeLibraryView but keeps the current view
        /// style, splitter distance and custom-fields toggle. It does not check for a ColumnName
        /// column and does not attach the View popup handler again.
        /// </summary>
        private void ReInitializeLibraryView()
        {
            try
            {
                peListView1.Clear();

                // With a list size of zero, no item requests can reach rows while the columns are
                // being rebuilt.
                this.SetVirtualListSize( 0 );

                // Get Library Layout table
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable dtLibraryLayout = dataStorageManager.GetDataTable("LibraryExplorerLayout");
                DataTable dtColumnLayout = dataStorageManager.GetDataTable("LibraryExplorerColumnLayout");
                if (dtLibraryLayout != null && dtColumnLayout != null)
                {
                    string filter = String.Format("{0} = '{1}'", "LibraryID", ID);
                    DataRow[] rowsLibraryLayout = dtLibraryLayout.Select(filter);
                    DataRow dr = rowsLibraryLayout[0];
                    DataRow[] childRows = dr.GetChildRows("ColumnRelation");
                    foreach (DataRow crow in childRows)
                    {
                        string name = (string)crow["ColumnName"];
                        ColumnVisibility visible = (ColumnVisibility)crow["Visible"];
                        if (visible == ColumnVisibility.Visible)
                        {
                            int width = (int)crow["Width"];
                            ColumnHeader columnHeader = peListView1.Columns.Add(name, columnNames[name], width);
                            columnHeader.Tag = visible;
                            findComboBox.AddListItem(name, columnNames[name]);
                            possibleListViewColumns.Add(name, columnNames[name]);
                            libraryViewVisibleColumnIDs.Add(name);
                        }
                        else if (visible != ColumnVisibility.Invisible)
                        {
                            if (visible != ColumnVisibility.Hidden)
                            {
                                int width = (int)crow["Width"];
                                ColumnHeader columnHeader = peListView1.Columns.Add(name, columnNames[name], width);
                                columnHeader.Tag = visible;
                            }
                            findComboBox.AddListItem(name, columnNames[name]);
                            possibleListViewColumns.Add(name, columnNames[name]);
                            if (visible == ColumnVisibility.HiddenVisible)
                                libraryViewVisibleColumnIDs.Add(name);
                        }
                    }

                    findComboBox.SelectedIndex = 0;
                    findComboBox.Width = LayoutDefault.FindComboWidth;

                    // Get library name
                    libraryNameLabel.Text = libraryDefinition["Name"].ToString();

                    // Get library row count
                    int count = libraryPlugin.ReferenceCount;

                    SetListViewStyle(libraryViewStyle);

                    peListView1.SmallImageList = smallImageList;
                    peListView1.LargeImageList = largeImageList;
                    SetVirtualListSize(count);
                    peListView1.VirtualMode = true;
                    peListView1.OwnerDraw = true;

                    sortedLibraryViewRows.Sort("Name");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Acts only when the event's library row has this explorer's ID. It asks the plugin to
        /// reload its layout, then rebuilds the view from that layout.
        /// </summary>
        private void RefreshExplorer(DataRow libraryDefinition)
        {
            try
            {
                String id = libraryDefinition["ID"].ToString();
                if (id == ID)
                {
                    libraryPlugin.RefreshLayout();
                    ReinitializeView();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Like RefreshExplorer, but first passes one added or edited column (bAdd true) or deleted
        /// column (bAdd false) to the plugin by name.
        /// </summary>
        private void RefreshExplorerColumn(bool bAdd, LibrarySynchColumn data)
        {
            try
            {
                String id = data.LibraryDefinition["ID"].ToString();
                if (id == ID)
                {
                    libraryPlugin.RefreshColumnLayout(bAdd,data.ColumnName);
                    ReinitializeView();
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Private helper methods

        private void SetToolTip(Infragistics.Win.UltraWinToolbars.ToolBase tool, string tooltipText)
        {
            tool.SharedProps.ToolTipText = tooltipText;
        }

        /// <summary>
        /// Checks the state button of the current mode's style just before the View popup opens.
        /// The buttons share the View option set, which has AllowAllUp off, so one of them always
        /// stays checked. Tiles takes the default branch and shows as Details.
        /// </summary>
        private void ViewStylePopup_BeforeToolDropdown(object sender, Infragistics.Win.UltraWinToolbars.BeforeToolDropdownEventArgs e)
        {
            try
            {
                Infragistics.Win.UltraWinToolbars.PopupMenuTool oTool = sender as Infragistics.Win.UltraWinToolbars.PopupMenuTool;
                if (oTool != null)
                {
                    Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolStateButtonToolDetails = explorerToolbarsManager.Tools[ControlKeys.DetailsToolItemKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                    Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolStateButtonToolIcons = explorerToolbarsManager.Tools[ControlKeys.IconsToolItemKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                    Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolStateButtonToolList = explorerToolbarsManager.Tools[ControlKeys.ListToolItemKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                    Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolStateButtonToolThumbnails = explorerToolbarsManager.Tools[ControlKeys.ThumbnailsToolItemKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                    PEViewStyle style = libraryViewStyle;
                    if (finding)
                        style = findViewStyle;
                    switch (style)
                    {
                        case PEViewStyle.Details:
                            lVPEMolStateButtonToolDetails.Checked = true;
                            break;
                        case PEViewStyle.Icons:
                            lVPEMolStateButtonToolIcons.Checked = true;			
                            break;
                        case PEViewStyle.List:
                            lVPEMolStateButtonToolList.Checked = true;			
                            break;
                        case PEViewStyle.Thumbnails:
                            lVPEMolStateButtonToolThumbnails.Checked = true;			
                            break;
                        default:
                            lVPEMolStateButtonToolDetails.Checked = true;			
                            break;
                    }                    
                }
            }
            catch (Exception)
            {                
            }
        }

        #endregion
                                                
        #region Control Events
  
        /// <summary>
        /// Dispatches toolbar clicks by tool key. Command keys go to their button handlers. View
        /// keys choose a style that is applied and saved only when it differs from the current
        /// mode's style: outside a find to libraryViewStyle with SaveLibraryView, during a find to
        /// findViewStyle with SaveFindView.
        /// </summary>
        private void explorerToolbarsManager_ToolClick(object sender, Infragistics.Win.UltraWinToolbars.ToolClickEventArgs e)
        {
            try
            {
                // Placeholder value; it is read only when a view case has also set isViewStyle.
                PEViewStyle listViewStyle = PEViewStyle.Details;
                bool isViewStyle = false;
                switch (e.Tool.Key)
                {
                    case ControlKeys.DetailsToolItemKey:
                        listViewStyle = PEViewStyle.Details;
                        isViewStyle = true;
                        break;
                    case ControlKeys.IconsToolItemKey:
                        listViewStyle = PEViewStyle.Icons;
                        isViewStyle = true;
                        break;
                    case ControlKeys.ListToolItemKey:
                        listViewStyle = PEViewStyle.List;
                        isViewStyle = true;
                        break;
                    case ControlKeys.TilesToolItemKey:
                        listViewStyle = PEViewStyle.Tiles;
                        isViewStyle = true;
                        break;
                    case ControlKeys.ThumbnailsToolItemKey:
                        listViewStyle = PEViewStyle.Thumbnails;
                        isViewStyle = true;
                        break;
                    case ControlKeys.CustomFieldsButtonKey:
                        this.CustomFieldsButtonClick(sender, e);
                        break;
                    case ControlKeys.FindButtonKey:
                        this.FindButtonClick(sender, e);
                        break;
                    case ControlKeys.ClearButtonKey:
                        this.ClearButtonClick(sender, e);
                        break;
                    case ControlKeys.AdminButtonKey:
                        this.AdminButtonClick(sender, e);
                        break;
                }

                if (isViewStyle)
                {
                    if (!finding)
                    {
                        if (listViewStyle != this.libraryViewStyle)
                        {
                            this.libraryViewStyle = listViewStyle;
                            this.SetListViewStyle(this.libraryViewStyle);

                            this.SaveLibraryView();
                        }
                    }
                    else
                    {
                        if (listViewStyle != this.findViewStyle)
                        {
                            this.findViewStyle = listViewStyle;
                            this.SetListViewStyle(this.findViewStyle);

                            this.SaveFindView();
                        }
                    }
	            }
            }
            catch (Exception)
            {
            }
        }

        public void peListView1_HeaderEvent(object sender, MessageEventArgs e)
        {
            // A right press (WM_RBUTTONDOWN) on the header switches to the column chooser
            // menu. A right mouse-down on the body switches back to the view menu.
            if (e.Msg.Msg == PEListView.WM_RBUTTONDOWN)
                peListView1.ContextMenu = listViewHeaderContextMenu;
        }

        /// <summary>
        /// A right press rebuilds the body menu so its check marks match the current style and
        /// sort, and makes it the active menu again after a header press swapped in the chooser. A
        /// left press records the start of a possible drag, and the timer starts only when an item
        /// is under the cursor, so a press on empty space never allows a drag.
        /// </summary>
        private void peListView1_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.Button == MouseButtons.Right)
                {
                    InitializeListViewBodyContextMenu();
                    peListView1.ContextMenu = listViewBodyContextMenu;
                }
                // Prepare a possible drag of the rows selected
                else if (e.Button == MouseButtons.Left)
                {
                    ListViewHitTestInfo info = peListView1.HitTest(e.Location);
                    ListViewItem lvw = info.Item;

                    mouseDown = true;

                    if (lvw != null)
                    {
                        // start timer
                        mouseDragPoint = e.Location;
                        // The 10 ms timer sets dragTimeElapsed on its tick and keeps running until
                        // a drag starts or the button is released.
                        dragTimer.Start();
                    }
                }
            }
            catch (Exception)
            {                
            }
        }

        /// <summary>
        /// Starts a drag when the left button is held, the timer has ticked and the pointer has
        /// moved farther than the system drag size on either axis. Example: with a 4×4 drag size,
        /// moving 5 pixels right starts a drag, while moving 3 right and 3 down does not. The
        /// tooltip is updated on every move either way.
        /// </summary>
        private void peListView1_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left &&
                mouseDown == true &&
                dragTimeElapsed == true)
            {
                if (System.Math.Abs(e.X - mouseDragPoint.X) > SystemInformation.DragSize.Width ||
                     System.Math.Abs(e.Y - mouseDragPoint.Y) > SystemInformation.DragSize.Height)
                {
                    dragTimer.Stop();

                    DragDropEffects allowedEffects = DragDropEffects.None;
                    object data = null;
                    // PrepareDrag leaves data null when it has nothing to offer, and then no drag
                    // starts.
                    PrepareDrag(sender, ref data, ref allowedEffects);

                    if (data != null)
                    {
                        // DoDragDrop blocks until the drop is finished; CompleteDrag then tells
                        // each buffered dataset that its Spectrum16 save is complete.
                        DoDragDrop(data, allowedEffects);
                        CompleteDrag();
                    }
                }
            }

            ResetTooltip(e);
        }

        /// <summary>
        /// A left release ends any pending drag: it stops the timer, clears both flags and empties
        /// the buffer.
        /// </summary>
        private void peListView1_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ResetDragDrop();
            }
        }

        /// <summary>
        /// Column chooser toggle. A shown column that is not fixed is removed, its item unchecked
        /// and Hidden stored in its layout row. An absent column that is not Invisible is added
        /// with its stored width, its item checked and HiddenVisible stored. Outside a find the
        /// change is mirrored in libraryViewVisibleColumnIDs so Clear restores these columns;
        /// during a find it is not mirrored.
        /// </summary>
        private void ListViewHeaderContextMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Infragistics.Win.IGControls.IGMenuItem mnu = sender as Infragistics.Win.IGControls.IGMenuItem;
                if (mnu != null)
                {
                    // Cached items carry sub-items for the old column set, so the cache is dropped
                    // before the columns change.
                    ClearCache();

                    string id = mnu.Tag.ToString();

                    // Add the column to the new layout table and also to the display
                    IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                    DataTable dtColumnLayout = dataStorageManager.GetDataTable("LibraryExplorerColumnLayout");
                    if (dtColumnLayout != null)
                    {
                        string filter = String.Format("{0} = '{1}' AND {2} = '{3}'", "LibraryID", ID, "ColumnName", id);
                        DataRow[] rows = dtColumnLayout.Select(filter);
                        DataRow dr = rows[0];

                        if (peListView1.Columns.ContainsKey(id))
                        {
                            ColumnVisibility visible = (ColumnVisibility)peListView1.Columns[id].Tag;
                            // Make sure column is not fixed
                            if (visible != ColumnVisibility.Visible)
                            {
                                peListView1.Columns.RemoveByKey(id);
                                mnu.Checked = false;
                                dr["Visible"] = ColumnVisibility.Hidden;
                                if (!finding)
                                {
                                    if (libraryViewVisibleColumnIDs.Contains(id))
                                        libraryViewVisibleColumnIDs.Remove(id);
                                }
                            }
                        }
                        else
                        {
                            ColumnVisibility visible = (ColumnVisibility)dr["Visible"];
                            if (visible != ColumnVisibility.Invisible)
                            {
                                int width = (int)dr["Width"];
                                ColumnHeader columnHeader = peListView1.Columns.Add(id, columnNames[id], width);
                                columnHeader.Tag = visible;
                                dr["Visible"] = ColumnVisibility.HiddenVisible;
                                mnu.Checked = true;
                                if (!finding)
                                {
                                    if (!libraryViewVisibleColumnIDs.Contains(id))
                                        libraryViewVisibleColumnIDs.Add(id);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {                
            }
        }

        /// <summary>
        /// Handles body menu clicks. The four view tags change the style in the same way the
        /// toolbar does. Any other string tag on a child of the Arrange Icons By item is a column
        /// key and goes to ArrangeIconsBy.
        /// </summary>
        private void ListViewBodyContextMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Infragistics.Win.IGControls.IGMenuItem mnu = sender as Infragistics.Win.IGControls.IGMenuItem;
                if (mnu != null)
                {
                    bool isViewStyle = false;
                    PEViewStyle viewStyle = PEViewStyle.Details;
                    if (mnu.Tag is string)
                    {
                        string tag = mnu.Tag.ToString();
                        switch (tag)
                        {
                            case ListViewContextMenuTags.ShowGroups:
                                break;
                            case ListViewContextMenuTags.Details:
                                viewStyle = PEViewStyle.Details;
                                isViewStyle = true;
                                break;
                            case ListViewContextMenuTags.Icons:
                                viewStyle = PEViewStyle.Icons;
                                isViewStyle = true;
                                break;
                            case ListViewContextMenuTags.List:
                                viewStyle = PEViewStyle.List;
                                isViewStyle = true;
                                break;
                            case ListViewContextMenuTags.Thumbnails:
                                viewStyle = PEViewStyle.Thumbnails;
                                isViewStyle = true;
                                break;
                            default:
                                if (mnu.Parent != null)
                                {
                                    // Tag is an object and the constant is a string, so this is a
                                    // reference comparison. It holds because the parent's Tag was
                                    // assigned that same interned constant.
                                    if (mnu.Parent.Tag == ListViewContextMenuTags.ArrangeIconsBy)
                                        this.ArrangeIconsBy(mnu);
                                }
                                break;
                        }
                    }
                    if (isViewStyle)
                    {
                        if (!finding)
                        {
                            if (viewStyle != this.libraryViewStyle)
                            {
                                this.libraryViewStyle = viewStyle;
                                this.SetListViewStyle(this.libraryViewStyle);

                                this.SaveLibraryView();
                            }
                        }
                        else
                        {
                            if (viewStyle != this.findViewStyle)
                            {
                                this.findViewStyle = viewStyle;
                                this.SetListViewStyle(this.findViewStyle);
                                
                                this.SaveFindView();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the resized column's new width to its layout row for the default layout and to
        /// its row for this library, when each row exists.
        /// </summary>
        private void peListView1_ColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            try
            {
                // Save the column width to the default and the library layout
                string name = peListView1.Columns[e.ColumnIndex].Name;
                int width = peListView1.Columns[e.ColumnIndex].Width;

                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable dtColumnLayout = dataStorageManager.GetDataTable("LibraryExplorerColumnLayout");

                string filter = String.Format("{0} = '{1}' AND {2} = '{3}'", "LibraryID", defaultLayoutID, "ColumnName", name);
                DataRow[] rows = dtColumnLayout.Select(filter);
                if (rows.Length > 0)
                    rows[0]["Width"] = width;

                filter = String.Format("{0} = '{1}' AND {2} = '{3}'", "LibraryID", ID, "ColumnName", name);
                rows = dtColumnLayout.Select(filter);
                if (rows.Length > 0)
                    rows[0]["Width"] = width;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores the current splitter distance in both the default layout row and this library's
        /// row. The handler is attached only after a press on the splitter (see EnableEvents).
        /// </summary>
        private void splitContainer1_SplitterMoved(object sender, SplitterEventArgs e)
        {
            try
            {
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable dtLibraryLayout = dataStorageManager.GetDataTable("LibraryExplorerLayout");
                if (dtLibraryLayout != null)
                {
                    string filter = String.Format("{0} = '{1}'", "LibraryID", defaultLayoutID);
                    DataRow[] rows = dtLibraryLayout.Select(filter);
                    DataRow dr = rows[0];
                    dr["Splitter Distance"] = splitContainer1.SplitterDistance;
                    filter = String.Format("{0} = '{1}'", "LibraryID", ID);
                    rows = dtLibraryLayout.Select(filter);
                    dr = rows[0];
                    dr["Splitter Distance"] = splitContainer1.SplitterDistance;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// On a column resize in the custom-fields grid, copies each resized column's width into
        /// this library's PEGridIDLayout rows whose ColumnName matches the column key. Moves and
        /// other position changes are ignored.
        /// </summary>
        private void AfterCustomFieldsColPosChanged(object sender,
            Infragistics.Win.UltraWinGrid.AfterColPosChangedEventArgs e)
        {
            try
            {
                if (e.PosChanged == Infragistics.Win.UltraWinGrid.PosChanged.Sized)
                {
                    IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                    DataTable dtLayout = dataStorageManager.GetDataTable("PEGridIDLayout");
                    string gridID = this.ID;

                    if (dtLayout != null)
                    {
                        string filter = String.Format("{0} = '{1}'", "LibraryID", gridID);
                        DataRow[] rows = dtLayout.Select(filter);
                        foreach (DataRow row in rows)
                        {
                            string columnKey = (string)row["ColumnName"];
                            foreach (Infragistics.Win.UltraWinGrid.ColumnHeader colHeader in e.ColumnHeaders)
                            {
                                if (colHeader.Column.Key == columnKey)
                                    row["Width"] = colHeader.Column.Width;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void splitContainer1_MouseDown(object sender, MouseEventArgs e)
        {
            EnableEvents(true);
        }

        private void PEVirtualLibraryExplorer_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// On every resize, restores the stored splitter distance for this library and, when the
        /// list has rows, selects item 0 and focuses the list.
        /// </summary>
        private void splitContainer1_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                // Get session settings
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable dtLibraryLayout = dataStorageManager.GetDataTable("LibraryExplorerLayout");
                DataTable dtColumnLayout = dataStorageManager.GetDataTable("LibraryExplorerColumnLayout");
                if (dtLibraryLayout != null && dtColumnLayout != null)
                {
                    string filter = String.Format("{0} = '{1}'", "LibraryID", ID);
                    DataRow[] rowsLibraryLayout = dtLibraryLayout.Select(filter);
                    DataRow dr = rowsLibraryLayout[0];
                    splitContainer1.SplitterDistance = (int)dr["Splitter Distance"];

                    // Make the first row of the result set current
                    if(peListView1.VirtualListSize > 0)
					{
						// In virtual mode, Items[0] is obtained through RetrieveVirtualItem.
						peListView1.Items[0].Selected = true;
                        // Clear the list that holds the selected items
                        selectedItemsRowIndeces.Clear();
                        peListView1.Select();
					}
				}
            }
            catch (Exception)
            {                
            }
        }

        /// <summary>
        /// Acts only while Find is disabled and enables it as soon as the find text is non-empty.
        /// </summary>
        private void FindTextBox_SettingValueChanged(object sender, EventArgs e)
        {
            try
            {
                Infragistics.Win.UltraWinToolbars.UltraToolbar lVPEMolUltraToolbar = explorerToolbarsManager.Toolbars[0];
                Infragistics.Win.UltraWinToolbars.ButtonTool find = lVPEMolUltraToolbar.Tools[ControlKeys.FindButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;
                if (!find.SharedProps.Enabled)
                {
                    if (findTextBox.TextToDisplay.Length > 0)
                    {
                        find.SharedProps.Enabled = true;
                    }
                    else if (find.SharedProps.Enabled && findTextBox.TextToDisplay.Length == 0)
                    {
                        find.SharedProps.Enabled = false;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Enter runs the same find as the button when the text is non-empty. Null sender and
        /// arguments are acceptable because FindButtonClick does not read them.
        /// </summary>
        private void FindTextBox_EnterPressed()
        {
            if (findTextBox.TextToDisplay.Length > 0)
                FindButtonClick(null, null);
        }

        /// <summary>
        /// Enters find mode. It disables Find, the text box, the combo and Admin, sets finding, and
        /// builds the column keys: every chooser column for the All entry, otherwise the selected
        /// column ID. It then runs the API or DataRow search, switches the display with
        /// InitializeFindView and enables Clear. Example: with Name selected and text ab*, the keys
        /// are {Name} and the pattern becomes ab.*.
        /// </summary>
        private void FindButtonClick(object sender, Infragistics.Win.UltraWinToolbars.ToolClickEventArgs e)
        {
            try
            {
                // Find
                Infragistics.Win.UltraWinToolbars.UltraToolbar lVPEMolUltraToolbar = explorerToolbarsManager.Toolbars[0];
                Infragistics.Win.UltraWinToolbars.ButtonTool lVPEMolUltraButtonToolAdmin = lVPEMolUltraToolbar.Tools[ControlKeys.AdminButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;
                Infragistics.Win.UltraWinToolbars.ButtonTool lVPEMolUltraButtonToolClear = lVPEMolUltraToolbar.Tools[ControlKeys.ClearButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;
                Infragistics.Win.UltraWinToolbars.ButtonTool lVPEMolUltraButtonToolFind = lVPEMolUltraToolbar.Tools[ControlKeys.FindButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;

                // Disable the find toolbar button
                lVPEMolUltraButtonToolFind.SharedProps.Enabled = false;
                findTextBox.Enabled = false;
                findComboBox.Enabled = false;
                lVPEMolUltraButtonToolAdmin.SharedProps.Enabled = false;

                // Must be set before InitializeFindView, whose style change and synthetic
                // selection read rows through the find sorter.
                finding = true;

                int index = findComboBox.SelectedIndex;
                Infragistics.Win.ValueListItem selectedItem = findComboBox.ListItems[index];
                string findString = findTextBox.TextToDisplay;

                string[] columnKeys;
                if ((string)(selectedItem.DataValue) == ControlKeys.AllOptionKey)
                {
                    columnKeys = new string[possibleListViewColumns.Count];
                    possibleListViewColumns.Keys.CopyTo(columnKeys, 0);
                }
                else
                {
                    columnKeys = new string[1];
                    columnKeys[0] = selectedItem.DataValue.ToString();
                }

                if (apiLoad)
                    APIFindInColumns(columnKeys, findString);
                else
                    FindInColumns(columnKeys, findString);

                this.InitializeFindView(columnKeys); 

                // Enable the clear toolbar button
                lVPEMolUltraButtonToolClear.SharedProps.Enabled = true;
            }
            catch (Exception)
            {                
            }
        }

        /// <summary>
        /// Leaves find mode. It re-enables Find, Admin and the find controls, clears finding and
        /// disables Clear. It then rebuilds the columns from libraryViewVisibleColumnIDs with their
        /// stored widths, rechecks their chooser items, restores the library title and resizes the
        /// list to the full row count in the library style.
        /// </summary>
        private void ClearButtonClick(object sender, Infragistics.Win.UltraWinToolbars.ToolClickEventArgs e)
        {
            peListView1.BeginUpdate();
            try
            {
                Infragistics.Win.UltraWinToolbars.UltraToolbar lVPEMolUltraToolbar = explorerToolbarsManager.Toolbars[0];
                Infragistics.Win.UltraWinToolbars.ButtonTool lVPEMolUltraButtonToolAdmin = lVPEMolUltraToolbar.Tools[ControlKeys.AdminButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;
                Infragistics.Win.UltraWinToolbars.ButtonTool lVPEMolUltraButtonToolClear = lVPEMolUltraToolbar.Tools[ControlKeys.ClearButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;
                Infragistics.Win.UltraWinToolbars.ButtonTool lVPEMolUltraButtonToolFind = lVPEMolUltraToolbar.Tools[ControlKeys.FindButtonKey] as Infragistics.Win.UltraWinToolbars.ButtonTool;

                lVPEMolUltraButtonToolFind.SharedProps.Enabled = true;
                lVPEMolUltraButtonToolAdmin.SharedProps.Enabled = true;
                findTextBox.Enabled = true;
                findComboBox.Enabled = true;

                // Set the finder flag to false to signal the current state of the user interface.
                finding = false;

                // Disable the clear toolbar button
                lVPEMolUltraButtonToolClear.SharedProps.Enabled = false;

                // Restore the grids to library state.
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable dtColumnLayout = dataStorageManager.GetDataTable("LibraryExplorerColumnLayout");
                if (dtColumnLayout != null)
                {
                    // Clear lists
                    peListView1.Columns.Clear();

                    ContextMenu.MenuItemCollection menuItems = listViewHeaderContextMenu.MenuItems;
                    foreach (Infragistics.Win.IGControls.IGMenuItem mnu in menuItems)
                    {
                        mnu.Checked = false;
                    }

                    // Columns come back in the order of libraryViewVisibleColumnIDs: layout order,
                    // followed by any columns added through the chooser outside a find.
                    for (int i = 0; i < libraryViewVisibleColumnIDs.Count; i++)
                    {
                        string id = libraryViewVisibleColumnIDs[i];

                        // Add the column to the display
                        string filter = String.Format("{0} = '{1}' AND {2} = '{3}'", "LibraryID", ID, "ColumnName", id);
                        DataRow[] rows = dtColumnLayout.Select(filter);
                        DataRow dr = rows[0];
                        ColumnVisibility visible = (ColumnVisibility)dr["Visible"];
                        if (visible != ColumnVisibility.Invisible)
                        {
                            int width = (int)dr["Width"];
                            ColumnHeader columnHeader = peListView1.Columns.Add(id, columnNames[id], width);
                            if (visible == ColumnVisibility.Visible)
                                columnHeader.Tag = ColumnVisibility.Visible;
                            else
                                columnHeader.Tag = ColumnVisibility.HiddenVisible;
                        }

                        foreach (Infragistics.Win.IGControls.IGMenuItem mnu in menuItems)
                        {
                            string tag = mnu.Tag.ToString();
                            if (tag == id)
                                mnu.Checked = true;
                            // The Name item stays disabled in the library view as well.
                            if (tag == "Name")
                                mnu.Enabled = false;
                        }
                    }

                    libraryNameLabel.Text = libraryDefinition["Name"].ToString();

                    // Get library row count
                    int count = 0;
                    IMSAPILoad apiload = libraryPlugin as IMSAPILoad;
                    // The row count comes from the API sorter when the plugin is API-loaded, and
                    // otherwise from the LibraryDetails row count, not from ReferenceCount as at
                    // start-up.
                    if (apiload != null && apiload.APILoad)
                        count = apiload.RowSorter.Count;
                    else
                    {
                        DataTable dtDetails = dsLibrary.Tables["LibraryDetails"];
                        count = dtDetails.Rows.Count;
                    }

                    this.SetListViewStyle(this.libraryViewStyle);

                    this.SetVirtualListSize(count);
                }
            }
            catch (Exception)
            {
            }

            peListView1.EndUpdate();
        }

        /// <summary>
        /// Opens the library editor modally with this explorer's dataset, host, IDs, column
        /// captions and definition row. When the dialog reports changes, the plugin for this
        /// library's ID saves with the dialog's write-protect setting, and the whole view is
        /// rebuilt.
        /// </summary>
        private void AdminButtonClick(object sender, Infragistics.Win.UltraWinToolbars.ToolClickEventArgs e)
        {
            try
            {
                Dralaren.GarmeNex.MSLibraryEditor.LibraryEditorDlg librarydlg = new Dralaren.GarmeNex.MSLibraryEditor.LibraryEditorDlg();
                librarydlg.DsLibrary = this.dsLibrary;
                librarydlg.Host = host;
                librarydlg.LibraryID = ID;
                librarydlg.DefaultID = this.defaultLayoutID;
                librarydlg.ColumnNames = this.columnNames;
                librarydlg.LibraryDefinition = this.libraryDefinition;
                librarydlg.DoModal();

                if (librarydlg.IsDirty)
                {
                    string libid = (string)this.libraryDefinition["ID"];
                    IMSLibrary lib = host.FindPlugin(libid) as IMSLibrary;
                    if (lib != null)
                        lib.Save(librarydlg.WriteProtected);

                    this.ReinitializeView();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A header click sorts the current mode's sorter. Clicking the current sort column flips
        /// its direction; clicking another column makes that column the sort column. Example:
        /// sorted by Name ascending, clicking Name gives Name descending, and clicking Size then
        /// sorts by Size. The cache is dropped because cached items sit at their old display
        /// positions.
        /// </summary>
        private void peListView1_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            peListView1.BeginUpdate();
            this.Cursor = Cursors.WaitCursor;
            try
            {
                ClearCache();
                int columnClickedIndex = e.Column;
                string columnClickedName = peListView1.Columns[columnClickedIndex].Name;
                if (finding)
                {
                    string sortColumn = sortedFindViewRows.SortColumn;
                    if (sortColumn == columnClickedName)
                        sortedFindViewRows.SortAscending = !sortedFindViewRows.SortAscending;
                    else
                        sortedFindViewRows.SortColumn = columnClickedName;
                }
                else
                {
                    string sortColumn = sortedLibraryViewRows.SortColumn;
                    if (sortColumn == columnClickedName)
                        sortedLibraryViewRows.SortAscending = !sortedLibraryViewRows.SortAscending;
                    else
                        sortedLibraryViewRows.SortColumn = columnClickedName;
                }
            }
            catch (Exception)
            {
            }
            this.Cursor = Cursors.Default;
            peListView1.EndUpdate();
        }
        #endregion

        /// <summary>
        /// Handles host broadcasts. It dispatches on the event ID and casts e.Data to the type each
        /// event carries, either a library DataRow or a LibrarySynchColumn. Each target compares
        /// the library ID with its own, so events for other libraries change nothing, and unknown
        /// IDs are ignored.
        /// </summary>
        private void SynchEventHandler(object sender, SynchEventArgs e)
        {
            // Handle our own message
            switch (e.EventID)
            {
                case "ChangeLibraryName":
                    ChangeLibraryName((DataRow)(e.Data));
                    break;
                case "LoadRefreshExplorer":
                case "RefreshExplorer":
                    RefreshExplorer((DataRow)(e.Data));
                    break;
                case "RefreshExplorerAddEditColumn":
                    RefreshExplorerColumn(true,(Dralaren.GarmeNex.Support.LibrarySynchColumn)(e.Data));
                    break;
                case "RefreshExplorerDeleteColumn":
                    RefreshExplorerColumn(false,(Dralaren.GarmeNex.Support.LibrarySynchColumn)(e.Data));
                    break;
            }
        }

        /// <summary>
        /// The label is updated only if the renamed library is this one and is loaded as a plugin.
        /// </summary>
        private void ChangeLibraryName(DataRow libraryRow)
        {
            try
            {
                String id = libraryRow["ID"].ToString();
                IMSLibrary lib = host.FindPlugin(id) as IMSLibrary;
                if (lib != null && id == ID)
                {
                    String name = (string)libraryRow["Name"];
                    // Uses the localized library-label format, whereas the start-up code shows the
                    // bare name.
                    this.libraryNameLabel.Text = String.Format(localString.LString(ResIds.IDS_LIBRARY_LABEL), name);
                }
            }
            catch (Exception)
            {
            }
        }

        #region Virtual Mode Methods

        /// <summary>
        /// Invalidates the whole list on resize, so every visible owner-drawn item is painted
        /// again.
        /// </summary>
        private void peListView1_SizeChanged(object sender, EventArgs e)
        {
            peListView1.Invalidate();
        }
        #endregion

        public void DisplayHelp()
        {
            try
            {
				HelpIDs help = HelpIDs.IDLIBRARYEXPLORERHELP;
				AppHelp.ShowTopic(help);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Serves an item from the cache when its index falls inside the cached range, and
        /// otherwise builds a new item. Example: with firstCacheIndex 20 and a 10-item cache, index
        /// 25 returns cache[5], while index 30 is built directly.
        /// </summary>
        private void peListView1_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            // Establish if the cached data contain the row.
            if (displayItemsCache != null && e.ItemIndex >= firstCacheIndex && e.ItemIndex < firstCacheIndex + displayItemsCache.Length)
            {
                e.Item = this.displayItemsCache[e.ItemIndex - firstCacheIndex];
            }
            else
            {
                if (apiLoad)
                    e.Item = APILoadListItem(e.ItemIndex);
                else
                    e.Item = GetListItem(e.ItemIndex);
            }
        }

        /// <summary>
        /// Builds the item for one display index from DataRows. The Name column becomes the item
        /// text, other LibraryDetails columns become text sub-items, and custom columns come from
        /// LibraryCustomParameters by ID and Property, with an empty named sub-item when there is
        /// no value. It then appends one image to each image list. Any failure returns a blank
        /// DummyItem, so the list always receives an item.
        /// </summary>
        private ListViewItem GetListItem(int index)
        {
            ListViewItem lvi = null;
            try
            {
                if (!apiLoad)
                {
                    // Get the index'th item from the current display source (library or result set)
                    DataTable dtDetails = dsLibrary.Tables["LibraryDetails"];
                    DataTable dtCustom = dsLibrary.Tables["LibraryCustomParameters"];

                    DataRow dr = GetItemRow(index);
                    if (dr != null)
                    {
                        // Create and add the ListViewItem
                        ListView.ColumnHeaderCollection columns = peListView1.Columns;
                        for (int i = 0; i < columns.Count; i++)
                        {
                            string columnName = columns[i].Name;
                            bool isDetails = dtDetails.Columns.Contains(columnName);
                            if (isDetails)
                            {
                                // The item is created only when the Name column is reached, so
                                // detail columns placed before Name add nothing. A custom column
                                // placed before Name throws on the null item, and the DummyItem is
                                // returned instead.
                                if (lvi == null && columnName == "Name")
                                {
                                    lvi = new ListViewItem(dr["Name"].ToString());
                                    // ItemTag keeps the row and column so drawing and tooltips can
                                    // reach the value behind the text.
                                    lvi.Tag = new ItemTag(dr, "Name");
                                    lvi.Name = columnName;
                                    lvi.SubItems[0].Name = columnName;
                                }
                                else if (lvi != null)
                                {
                                    ListViewItem.ListViewSubItem details = new ListViewItem.ListViewSubItem(lvi, dr[columnName].ToString());
                                    details.Tag = new ItemTag(dr, columnName);
                                    lvi.SubItems.Add(details);
                                    details.Name = columnName;
                                }
                            }
                            else
                            {
                                // Filter the custom columns
                                string filterString = string.Format("{0} = '{1}' AND {2} = '{3}'", "ID", dr["ID"].ToString().Replace("'", "''"), "Property", columnName);
                                // Quotes in the ID are doubled so the Select filter stays valid.
                                DataRow[] customRows = dtCustom.Select(filterString);
                                ListViewItem.ListViewSubItem customItem = null;
                                if (customRows.Length > 0)
                                {
                                    customItem = GetCustomColumnListViewSubItem(lvi, dr, customRows[0]);
                                    if (customItem != null)
                                        lvi.SubItems.Add(customItem);
                                }
                                // An empty placeholder keeps sub-item positions aligned with the
                                // columns when a record has no value for this custom column.
                                if (customItem == null)
                                {
                                    customItem = new ListViewItem.ListViewSubItem();
                                    customItem.Name = columnName;
                                    lvi.SubItems.Add(customItem);
                                }
                            }
                        }

                        // The Icon column must hold a PEIcon. A stored icon is used first, then
                        // the plugin's icon for the row, then the fallback.
                        PEIcon peIcon = (PEIcon)dr["Icon"];
                        Icon icon = null;

                        if (peIcon.Icon != null)
                        {
                            icon = peIcon.Icon;
                        }
                        else
                        {
                            if (this.libraryPlugin != null)
                                icon = libraryPlugin.GetIcon(dr);

                            if (icon == null)
                            {
                                icon = this.fallbackIcon16;
                            }
                        }

                        // An image is appended for every built item. The lists are emptied only by
                        // CacheVirtualItems and SetListViewStyle, so they grow with each retrieval
                        // outside the cache.
                        smallImageList.Images.Add(icon);
                        if (useLargeIcons)
                        {
                            largeImageList.Images.Add(icon);
                        }
                        else
                        {
                            Image thumbnail = libraryPlugin.GetThumbnail(dr, ThumbnailSize);
                            if (thumbnail != null)
                            {
                                largeImageList.Images.Add(thumbnail);
                            }
                            else
                            {
                                largeImageList.Images.Add(icon);
                            }
                        }
                        // Both lists received exactly one image for this item, so the last large
                        // index is also the matching small index.
                        lvi.ImageIndex = largeImageList.Images.Count - 1;
                    }
                }
            }
            catch (Exception)
            {
                lvi = null;
            }

            // Make sure we have a ListViewItem with which to work
            if (lvi == null)
                lvi = this.DummyItem();

            return lvi;
        }

        /// <summary>
        /// Blank item with one empty sub-item per extra column, so the sub-item count matches the
        /// columns. Each pass through the loop appends a fallback image to both lists and points
        /// ImageIndex at the newest one. With no columns the loop never runs and null is returned.
        /// </summary>
        private ListViewItem DummyItem()
        {
            // Create a null item
            ListViewItem lvi = null;
            ListView.ColumnHeaderCollection columns = peListView1.Columns;
            for (int i = 0; i < columns.Count; i++)
            {
                if (i == 0)
                {
                    lvi = new ListViewItem("");
                }
                else if (lvi != null)
                {
                    ListViewItem.ListViewSubItem details = new ListViewItem.ListViewSubItem(lvi, "");
                    lvi.SubItems.Add(details);
                }
                smallImageList.Images.Add(this.fallbackIcon16);
                largeImageList.Images.Add(this.fallbackIcon16);
                lvi.ImageIndex = largeImageList.Images.Count - 1;
            }
            return lvi;
        }

        /// <summary>
        /// Maps a display index to a DataRow through the find or library sorter, as chosen by
        /// finding. Any exception from the sorter gives null.
        /// </summary>
        private DataRow GetItemRow(int displayIndex)
        {
            DataRow dr = null;
            try
            {
                if (finding)
                    dr = sortedFindViewRows.Item<DataRow>(displayIndex);
                else
                    dr = sortedLibraryViewRows.Item<DataRow>(displayIndex);
            }
            catch (Exception)
            {
            }
            return dr;
        }

        /// <summary>
        /// Builds the sub-item for one custom-parameter row when its Property is a known column,
        /// after asking the plugin to load the record's content. The text is the raw ToString of
        /// Information, and the tag keeps the value so DrawSubItem can paint thumbnails, icons and
        /// named strings. Unknown properties give null.
        /// </summary>
        private ListViewItem.ListViewSubItem GetCustomColumnListViewSubItem(ListViewItem owner, DataRow rowDetails, DataRow row)
        {
            ListViewItem.ListViewSubItem item = null;

            try
            {
                string columnID = row["Property"].ToString();

                if (possibleListViewColumns.ContainsKey(columnID))
                {
                    IMSLibrary lib = host.FindPlugin(this.ID) as IMSLibrary;
                    if (lib != null)
                        lib.LoadContent(rowDetails);

                    object infoObject = row["Information"];
                    // String containing unformatted data
                    item = new ListViewItem.ListViewSubItem(owner, infoObject.ToString());
                    item.Tag = new ItemTag(row, "Information");
                    item.Name = columnID;
                }
            }
            catch (Exception)
            {
            }

            return item;
        }
        
        /// <summary>
        /// Rebuilds the cache only when the requested range is not fully inside it. Example: with a
        /// cache covering 0–19, a request for 5–15 keeps the cache, while a request for 15–30
        /// rebuilds it as indices 15–30, which is 16 items. Both image lists are emptied first, so
        /// the rebuilt items add their images from index 0.
        /// </summary>
        private void peListView1_CacheVirtualItems(object sender, CacheVirtualItemsEventArgs e)
        {
            // Check if the cache needs to be refreshed.
            if (this.displayItemsCache == null || e.StartIndex < firstCacheIndex || e.EndIndex >= firstCacheIndex + this.displayItemsCache.Length)
            {
                // Retrieve the range of ListViewItems into the cache.
                this.firstCacheIndex = e.StartIndex;
                int length = e.EndIndex - e.StartIndex + 1;
                this.displayItemsCache = new ListViewItem[length];

                peListView1.SmallImageList.Images.Clear();
                peListView1.LargeImageList.Images.Clear();
                for (int i = 0; i < this.displayItemsCache.Length; i++)
                {
                    if (apiLoad)
                        this.displayItemsCache[i] = APILoadListItem(firstCacheIndex + i);
                    else
                        this.displayItemsCache[i] = GetListItem(firstCacheIndex + i);
                }
            }
        }

        /// <summary>
        /// Setting the array to null makes the next cache and retrieve requests build items again;
        /// the image lists are left unchanged.
        /// </summary>
        private void ClearCache()
        {
            displayItemsCache = null;
        }

        /// <summary>
        /// Paints sub-items whose tag data is a PEXmlSerializableObject: thumbnails scaled to fit
        /// the cell, icons as a square at row height, and other values as one line of text with an
        /// ellipsis. All other sub-items use default drawing.
        /// </summary>
        private void peListView1_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            try
            {
                //Have the default do the work
                e.DrawDefault = true;

                ItemTag itemTag = e.SubItem.Tag as ItemTag;
                if (itemTag != null)
                {
                    Object objectData = itemTag.Data;

                    if (objectData != null &&
                        objectData is PEXmlSerializableObject)
                    {
                        //Tell it not to do the default draw of the item
                        e.DrawDefault = false;      
                        
                        PEXmlSerializableObject peX = (PEXmlSerializableObject)objectData;

                        if (peX.Object.GetType() == typeof(PEThumbnail))
                        {
                            Image image = ((PEThumbnail)(peX.Object)).Image;

                            System.Drawing.GraphicsUnit unit = GraphicsUnit.Display;

                            // The source bounds are measured in display units, and the destination
                            // starts as the cell widened to the column's width.
                            RectangleF srcRect = image.GetBounds(ref unit);

                            ColumnHeader header = peListView1.Columns[e.ColumnIndex];
                            int w = header.Width;
                            RectangleF destRect = e.Bounds;
                            destRect.Width = w;

                            RectangleF src = srcRect;
                            RectangleF dst = destRect;

                            float scale;

                            // The height is capped at the image's own height, so an image is never
                            // stretched taller than it is.
                            scale = srcRect.Height;
                            if (destRect.Height > scale)
                                dst.Height = scale;

                            // The width follows from the aspect ratio at that height. Example: a
                            // 100×50 image in a cell 40 wide and 20 high gives width 100×20/50 =
                            // 40, which fits, so it is drawn at 40×20. In a cell 30 wide, 40 does
                            // not fit, so the width stays 30 and the source width becomes 30×50/20
                            // = 75, drawing only the left 75 pixels of the image.
                            scale = srcRect.Width * dst.Height;
                            scale /= srcRect.Height;
                            if (scale <= dst.Width)
                                dst.Width = scale;
                            else
                            {
                                scale = dst.Width;
                                scale *= srcRect.Height;
                                scale /= dst.Height;
                                src.Width = scale;
                            }

                            e.Graphics.DrawImage(image, dst, src, unit);
                        }
                        else if (peX.Object.GetType() == typeof(PEIcon))
                        {
                            System.Drawing.Icon icon = ((PEIcon)(peX.Object)).Icon;
                            Rectangle iconRect = e.Bounds;
                            // A square as tall as the row, placed at the cell's left edge.
                            iconRect.Width = iconRect.Height;
                            e.Graphics.DrawIcon(icon, iconRect);
                        }
                        else
                        {
                            String information;
                            if (peX.Object.GetType() == typeof(PENamedString))
                                information = ((PENamedString)(peX.Object)).Information;
                            else
                                information = peX.Object.ToString();
                            System.Drawing.Font font = peListView1.Font;
                            System.Drawing.Brush textBrush = System.Drawing.SystemBrushes.WindowText;
                            RectangleF rc = e.Bounds;
                            ColumnHeader header = peListView1.Columns[e.ColumnIndex];
                            int w = header.Width;
                            rc.Width = w;
                            // NoWrap together with EllipsisCharacter keeps the text on one line
                            // and trims it with an ellipsis at the column width.
                            StringFormat fmt = new StringFormat(StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap);
                            fmt.Trimming = StringTrimming.EllipsisCharacter;
                            e.Graphics.MeasureString(information, font, w, fmt);

                            e.Graphics.DrawString(information, font, textBrush, rc, fmt);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handler of virtual ListView items DrawItem event
        /// </summary>
        /// <remarks>
        /// Note that all the items are displayed in virtual mode, so this event
        /// is only raised when the items are actually drawn and will be called
        /// as many times as necessary to draw all the currently visible items.
        /// </remarks>
        private void peListView1_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            // Outside Details the list draws whole items itself. In Details each cell goes through
            // DrawSubItem.
            e.DrawDefault = (peListView1.View != View.Details);
        }

        /// <summary>
        /// Handler of virtual ListView header DrawColumnHeader event
        /// </summary>
        private void peListView1_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Writes libraryViewStyle into the Library View Style field of the default layout row and
        /// of this library's row. Both layout tables must be present, although only
        /// LibraryExplorerLayout is written.
        /// </summary>
        private void SaveLibraryView()
        {
            try
            {
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable dtLibraryLayout = dataStorageManager.GetDataTable("LibraryExplorerLayout");
                DataTable dtColumnLayout = dataStorageManager.GetDataTable("LibraryExplorerColumnLayout");
                if (dtLibraryLayout != null && dtColumnLayout != null)
                {
                    string filter = String.Format("{0} = '{1}'", "LibraryID", this.defaultLayoutID);
                    DataRow[] rowsLibraryLayout = dtLibraryLayout.Select(filter);
                    DataRow dr = rowsLibraryLayout[0];
                    dr["Library View Style"] = this.libraryViewStyle;

                    filter = String.Format("{0} = '{1}'", "LibraryID", ID);
                    rowsLibraryLayout = dtLibraryLayout.Select(filter);
                    dr = rowsLibraryLayout[0];
                    dr["Library View Style"] = this.libraryViewStyle;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as SaveLibraryView, but writes findViewStyle to the Find View Style field.
        /// </summary>
        private void SaveFindView()
        {
            try
            {
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable dtLibraryLayout = dataStorageManager.GetDataTable("LibraryExplorerLayout");
                DataTable dtColumnLayout = dataStorageManager.GetDataTable("LibraryExplorerColumnLayout");
                if (dtLibraryLayout != null && dtColumnLayout != null)
                {
                    string filter = String.Format("{0} = '{1}'", "LibraryID", this.defaultLayoutID);
                    DataRow[] rowsLibraryLayout = dtLibraryLayout.Select(filter);
                    DataRow dr = rowsLibraryLayout[0];
                    dr["Find View Style"] = this.findViewStyle;

                    filter = String.Format("{0} = '{1}'", "LibraryID", ID);
                    rowsLibraryLayout = dtLibraryLayout.Select(filter);
                    dr = rowsLibraryLayout[0];
                    dr["Find View Style"] = this.findViewStyle;
                }
            }
            catch (Exception)
            {
            }
        }
        #region Selected items handling

        /// <summary>
        /// A range selection replaces the whole index list with StartIndex through EndIndex and
        /// shows the custom fields of EndIndex, the last index added. Example: selecting 3–6 stores
        /// {3,4,5,6} and shows record 6. A deselected range empties the list and clears the pane.
        /// </summary>
        private void peListView1_VirtualItemsSelectionRangeChanged(object sender, ListViewVirtualItemsSelectionRangeChangedEventArgs e)
        {
            try
            {
                selectedItemsRowIndeces.Clear();
                if (e.IsSelected)
                {
                    for (int rngIndex = e.StartIndex; rngIndex <= e.EndIndex; rngIndex++)
                    {
                        if (selectedItemsRowIndeces.IndexOf(rngIndex) == -1)
                            selectedItemsRowIndeces.Add(rngIndex);
                    }
                    PopulateCustomColumnsUserControl(selectedItemsRowIndeces[selectedItemsRowIndeces.Count - 1]);

                }
                else
                {
                    this.ClearCustomColumnsUserControl();
                }
            }
            catch(Exception)
            {
            }        
        }

        /// <summary>
        /// Keeps selectedItemsRowIndeces in the order items were selected and shows the most
        /// recently added index that is still selected. Example: selecting 2, then adding 7, then
        /// deselecting 7 gives {2}, {2,7} and {2}, and the pane shows 2, then 7, then 2 again.
        /// </summary>
        private void peListView1_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            try
            {
                if (e.IsSelected)
                {
                    if (selectedItemsRowIndeces.IndexOf(e.ItemIndex) == -1)
                        selectedItemsRowIndeces.Add(e.ItemIndex);
                }
                else
                {
                    selectedItemsRowIndeces.Remove(e.ItemIndex);
                }

                if (selectedItemsRowIndeces.Count > 0)
                    PopulateCustomColumnsUserControl(selectedItemsRowIndeces[selectedItemsRowIndeces.Count - 1]);
                else
                    this.ClearCustomColumnsUserControl();
            }
            catch (Exception)
            {
            }        
        }

        /// <summary>
        /// Populates the custom fields grid with the custom fields associated
        /// with the item given by the index - the row in the DataSet
        /// </summary>
        /// <param name="index">Index of the row in the DataSet.</param>
        private void PopulateCustomColumnsUserControl(int index)
        {
            // The index is a display index and is mapped through GetItemRow. Libraries that are
            // not API-loaded load the record's content and point the pane at its ID with the name
            // as caption; API-loaded libraries go through APIPopulateCustomFieldControl instead.
            try
            {
                IMSLibrary library = host.FindPlugin(this.ID) as IMSLibrary;
                IMSAPILoad apiload = library as IMSAPILoad;
                if (library != null && (apiload == null || !apiload.APILoad))
                {
                    DataRow row = GetItemRow(index);
                    string id = row["ID"].ToString();
                    string name = row["Name"].ToString();
                    library.LoadContent(row);
                    // Set the custom fields for this row
                    peCustomFieldsUserControl1.Caption = name;
                    peCustomFieldsUserControl1.FilterID = id;
                }
                if (apiload != null && apiload.APILoad)
                    APIPopulateCustomFieldControl(index);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clear custom fields user control datagrid
        /// </summary>
        private void ClearCustomColumnsUserControl()
        {
            // Empties the caption and the filter that PopulateCustomColumnsUserControl sets.
            try
            {
                // Clear the custom fields display
                peCustomFieldsUserControl1.Caption = "";
                peCustomFieldsUserControl1.FilterID = "";
            }
            catch (Exception)
            {
            }        
        }

        #endregion

        /// <summary>
        /// Writes the button's Checked state to both layout rows, then collapses or shows the
        /// custom pane to match it.
        /// </summary>
        private void CustomFieldsButtonClick(object sender, Infragistics.Win.UltraWinToolbars.ToolClickEventArgs e)
        {
            try
            {
                Infragistics.Win.UltraWinToolbars.UltraToolbar lVPEMolUltraToolbar = explorerToolbarsManager.Toolbars[0];
                Infragistics.Win.UltraWinToolbars.StateButtonTool lVPEMolUltraStateButtonTool = lVPEMolUltraToolbar.Tools[ControlKeys.CustomFieldsButtonKey] as Infragistics.Win.UltraWinToolbars.StateButtonTool;
                // Get session settings
                IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                DataTable dtLibraryLayout = dataStorageManager.GetDataTable("LibraryExplorerLayout");
                if (dtLibraryLayout != null)
                {
                    // Set both the library and find to same value
                    string filter = String.Format("{0} = '{1}'", "LibraryID", this.defaultLayoutID);
                    DataRow[] rowsLibraryLayout = dtLibraryLayout.Select(filter);
                    DataRow dr = rowsLibraryLayout[0];
                    dr["Custom Fields Grid Toggle"] = lVPEMolUltraStateButtonTool.Checked;

                    filter = String.Format("{0} = '{1}'", "LibraryID", ID);
                    rowsLibraryLayout = dtLibraryLayout.Select(filter);
                    dr = rowsLibraryLayout[0];
                    dr["Custom Fields Grid Toggle"] = lVPEMolUltraStateButtonTool.Checked;

                    splitContainer1.Panel2Collapsed = !lVPEMolUltraStateButtonTool.Checked;
                }
            }
            catch (Exception)
            {
            }
        }

        #region Drag and Drop support

        /// <summary>
        /// Creates the drag timer and the buffer. The 10 ms interval is the hold time before a
        /// press may turn into a drag.
        /// </summary>
        private void InitializeDragDrop()
        {
            // Setup drag events
            dragTimer = new Timer();
            dragTimer.Tick += new EventHandler(MouseDownTimerEventProcessor);
            dragTimer.Interval = 10;
            mouseDragPoint = new Point();
            dragDropBuffer = new ArrayList();
            mouseDown = false;
        }

        /// <summary>
        /// The null checks cover a release that happens before InitializeDragDrop has run.
        /// </summary>
        private void ResetDragDrop()
        {
            if (dragTimer != null)
                dragTimer.Stop();
            
            mouseDown = false;
            dragTimeElapsed = false;

            if (dragDropBuffer != null)
                dragDropBuffer.Clear();
        }

        private void MouseDownTimerEventProcessor(object sender, EventArgs e)
        {
            dragTimeElapsed = true;
        }

        private void PrepareDrag(object sender, ref object data, ref DragDropEffects allowedEffects)
        {
            try
            {
                PEListView senderview = (PEListView)sender;
                allowedEffects = DragDropEffects.None;

                if (dragDropBuffer != null)
                {
                    // Get the library plugin
                    IMSLibrary ipelib = host.FindPlugin(this.ID) as IMSLibrary;

                    // Get the library data table
                    DataTable libtable = dsLibrary.Tables["LibraryDetails"];

                    // Collect the datasets of the selected rows
                    dragDropBuffer.Clear();

                    // API loaded libraries supply the datasets directly
                    foreach (int selectedRowIndex in selectedItemsRowIndeces)
                    {
                        IMSAPILoad apiload = ipelib as IMSAPILoad;
                        IDSet2C1I droppeddataset = null;
                        if (apiload != null && apiload.APILoad)
                            droppeddataset = apiload.GetSpectrum(finding, selectedRowIndex);
                        else
                        {
                            DataRow droppedrow = GetItemRow(selectedRowIndex);
                            droppeddataset = ipelib.GetLatestDataSet(droppedrow, true);
                        }
                        if (droppeddataset != null)
                            dragDropBuffer.Add(droppeddataset);
                    }

                    // Put the datasets of dragDropBuffer in Spectrum16 handle format for the main window to handle the drop
                    string id16handle = PrepareDragDatasets(dragDropBuffer);
                    if (id16handle.Length > 0)
                    {
                        // Write buffer to memory stream
                        MemoryStream droppedDataStream = new MemoryStream();
                        Encoding encoding = Encoding.Unicode;

                        byte[] bufferEncoded = encoding.GetBytes(id16handle.ToCharArray());

                        // GetUpperBound(0)+1 is the array length, so the whole encoded string,
                        // including its closing NUL, is written.
                        droppedDataStream.Write(bufferEncoded, 0, bufferEncoded.GetUpperBound(0) + 1);

                        DataFormats.Format format = DataFormats.GetFormat("IDSet2C1I");
                        DataObject returnedDragData = new DataObject();
                        // autoConvert false keeps the stream available only under this format
                        // name.
                        returnedDragData.SetData(format.Name, false, droppedDataStream);

                        data = returnedDragData;

                        allowedEffects = DragDropEffects.Copy;
                    }

                    // 011012: collect copyright protected datasets
                    id16handle = PrepareCopyrightDragDatasets(dragDropBuffer);
                    if (id16handle.Length > 0)
                    {
                        // Write buffer to memory stream
                        MemoryStream droppedDataStream = new MemoryStream();
                        Encoding encoding = Encoding.Unicode;

                        byte[] bufferEncoded = encoding.GetBytes(id16handle.ToCharArray());

                        droppedDataStream.Write(bufferEncoded, 0, bufferEncoded.GetUpperBound(0) + 1);

                        DataFormats.Format format = DataFormats.GetFormat("IDSet2C1I.Copyright");
                        // Reuses the object created above when ordinary datasets were dragged too,
                        // so a single drop can carry both formats.
                        DataObject returnedDragData = data as DataObject ?? new DataObject();
                        returnedDragData.SetData(format.Name, false, droppedDataStream);

                        data = returnedDragData;

                        allowedEffects = DragDropEffects.Copy;
                    }
                }
            }
            catch (Exception)
            {                
            }
        }

        private string PrepareDragDatasets(ArrayList datasets)
        {
            StringBuilder id16 = new StringBuilder();

            for (int i = 0; i < datasets.Count; i++)
            {
                // 011012: skip datasets with Copyright protection
                if (((IDSet2C1I)datasets[i]).SavePermission == SavePermit.enumSavePermitCopyrightProtected)
                    continue;

                try
                {
                    // A dataset that cannot be cast or saved is skipped by the catch below.
                    ISpectrum16Support support16 = ((ISpectrum16Support)(datasets[i]));

                    if (support16 != null)
                    {
                        string handle16 = null;

                        // SaveForSpectrum16 fills handle16 with the handle text. The matching
                        // SaveForSpectrum16Completed call comes from CompleteDrag after the drop.
                        support16.SaveForSpectrum16(ref handle16);

                        id16.Append(handle16);
                        id16.Append('|');
                    }
                }
                catch (Exception)
                {
                }
            }
            if (id16.Length > 0)
                id16.Append('\0');
            return id16.ToString();
        }

        // 011012: collect copyright protected datasets
        private string PrepareCopyrightDragDatasets(ArrayList datasets)
        {
            StringBuilder id16 = new StringBuilder();

            for (int i = 0; i < datasets.Count; i++)
            {
                if (((IDSet2C1I)datasets[i]).SavePermission != SavePermit.enumSavePermitCopyrightProtected)
                    continue;

                try
                {
                    ISpectrum16Support support16 = ((ISpectrum16Support)(datasets[i]));

                    if (support16 != null)
                    {
                        string handle16 = null;

                        support16.SaveForSpectrum16(ref handle16);

                        id16.Append(handle16);
                        id16.Append('|');
                    }
                }
                catch (Exception)
                {
                }
            }
            if (id16.Length > 0)
                id16.Append('\0');
            return id16.ToString();
        }

        /// <summary>
        /// Called after DoDragDrop returns, whatever the outcome. It clears mouseDown and signals
        /// completion to each buffered dataset.
        /// </summary>
        private void CompleteDrag()
        {
            mouseDown = false;

            for (int i = 0; i < dragDropBuffer.Count; i++)
            {
                try
                {
                    ISpectrum16Support support16 = ((ISpectrum16Support)(dragDropBuffer[i]));
                    if (support16 != null)
                    {
                        support16.SaveForSpectrum16Completed();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Case- and culture-insensitive regex search anywhere in the text, not a whole-string
        /// match. Example: the pattern ab matches xABy. An invalid pattern, such as an unbalanced
        /// '(' typed by the user, throws in the constructor and counts as no match.
        /// </summary>
        private bool LikeString(string information, string expression)
        {
            bool rtn = false;

            try
            {
                RegexOptions regexOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
                
                Regex expr = new Regex(expression, regexOptions);
                
                rtn = expr.Match(information).Success;
            }
            catch (Exception)
            {
            }
            return rtn;
        }

        /// <summary>
        /// Turns find text into a regex. '*' becomes '.*', '?' becomes one word character, and '.',
        /// '^' and '$' are escaped; all other characters pass through unchanged, including regex
        /// symbols such as '(' or '+'. Example: a?c*.sp becomes a\wc.*\.sp, which also matches
        /// inside longer text because LikeString is unanchored.
        /// </summary>
        private string Expression(string findString)
        {
            StringBuilder expr = new StringBuilder();
            for (int i = 0; i < findString.Length; i++)
            {
                if (findString[i] == '*')
                    expr.Append(".*");
                else if (findString[i] == '?')
                    expr.Append("\\w");
                else if (findString[i] == '.')
                    expr.Append("\\.");
                else if (findString[i] == '^')
                    expr.Append("\\^");
                else if (findString[i] == '$')
                    expr.Append("\\$");
                else
                    expr.Append(findString[i]);
            }
            return expr.ToString();
        }

        /// <summary>
        /// Does the wildcard match in one call; APIFindInColumns passes it to the plugin as the
        /// matcher.
        /// </summary>
        private bool Match(string information, string findstring)
        {
            string expression = Expression(findstring);
            return LikeString(information, expression);
        }

        /// <summary>
        /// On each mouse move, computes the tooltip text for the item or sub-item under the
        /// pointer. Only when that text differs from the current tip does it replace the text, hide
        /// the shown tip and switch the tooltip manager off and on.
        /// </summary>
        private void ResetTooltip(MouseEventArgs e)
        {
            try
            {
                ListViewHitTestInfo info = peListView1.HitTest(e.X, e.Y);
                string tiptext = this.GetToolTipText(info);
                string currenttip = "";
                Infragistics.Win.UltraWinToolTip.UltraToolTipInfo tipinfo = ultraToolTipManager1.GetUltraToolTip(peListView1);
                if (tipinfo != null)
                    currenttip = tipinfo.ToolTipText;
                if (currenttip != tiptext)
                {
                    tipinfo.ToolTipText = tiptext;
                    ultraToolTipManager1.HideToolTip();
                    ultraToolTipManager1.Enabled = false;
                    ultraToolTipManager1.Enabled = true;
                }
            }
            catch (Exception)
            {                
            }
        }

        /// <summary>
        /// Uses the sub-item text when the hit has a sub-item, falls back to the item text
        /// otherwise, and returns empty when nothing is under the pointer.
        /// </summary>
        private string GetToolTipText(ListViewHitTestInfo info)
        {
            string toolTipText = "";
            try
            {
                if (info != null)
                {
                    ListViewItem item = info.Item;
                    ListViewItem.ListViewSubItem subItem = null;
                    if (info != null)
                        subItem = info.SubItem;
                    if (subItem != null)
                        toolTipText = GetSubItemToolTipText(subItem);
                    else if (item != null)
                        toolTipText = item.Text;
                }
            }
            catch (Exception)
            {                
            }

            return toolTipText;
        }
        
        /// <summary>
        /// Starts from the shown text, replaces it with the tagged value's text when there is one
        /// (empty for thumbnails and icons), then blanks it when the text fits the column, so a tip
        /// appears only for truncated text. For Name, 16 pixels are kept for the icon. Example: a
        /// 120-pixel Name column leaves 104, so text measuring 90 gets no tip while text measuring
        /// 150 does.
        /// </summary>
        private string GetSubItemToolTipText(ListViewItem.ListViewSubItem subItem)
        {
            string tipText = "";
            try
            {
                if (subItem != null)
                {
                    tipText = subItem.Text;

                    ItemTag itemTag = subItem.Tag as ItemTag;
                    if (itemTag != null)
                    {
                        object data = itemTag.Data;
                        if (data != null)
                        {
                            if (data is PEXmlSerializableObject)
                            {
                                PEXmlSerializableObject serializable = (PEXmlSerializableObject)data;
                                if (serializable != null)
                                {
                                    if (serializable.Object.GetType() == typeof(PEThumbnail))
                                    {
                                        tipText = "";
                                    }
                                    else if (serializable.Object.GetType() == typeof(PEIcon))
                                    {
                                        tipText = "";
                                    }
                                    else 
                                    {
                                        tipText = serializable.Object.ToString();
                                    }
                                }
                            }
                            else
                            {
                                tipText = data.ToString();
                            }
                        }
                    }

                    if (peListView1.Columns.ContainsKey(subItem.Name))
                    {
                        Graphics g = peListView1.CreateGraphics();
                        if (g != null)
                        {
                            Font font = subItem.Font;
                            SizeF textSize = g.MeasureString(tipText, font);
                            StringFormat fmt = new StringFormat(StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap);
                            fmt.Trimming = StringTrimming.EllipsisCharacter;

                            string name = subItem.Name;
                            int w = peListView1.Columns[subItem.Name].Width;
                            if (name == "Name")
                                w -= 16;    // make room for icon
                            // libgdiplus measures past the given width, where GDI+ stops at it.
                            if (Math.Min(g.MeasureString(tipText, font, w, fmt).Width, w) >= textSize.Width)
                                tipText = "";

                            g.Dispose();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return tipText;
        }
        
        /// <summary>
        /// Public entry points that let a host window forward its own drag events to the same
        /// handlers as the list.
        /// </summary>
        public void LibraryExplorerDragOver(object sender, System.Windows.Forms.DragEventArgs e)
        {
            this.peListView1_DragOver(sender, e);
        }

        public void LibraryExplorerDragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            this.peListView1_DragDrop(sender, e);
        }

        /// <summary>
        /// Allows Copy only when the library is writable, the data offers one of the three dataset
        /// formats and the source permits copying. In every other case the effect stays None.
        /// </summary>
        private void peListView1_DragOver(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.None;
            // ReadOnly is cast directly to bool, so the definition row must hold a non-null
            // boolean in that field.
            if ((bool)libraryDefinition["ReadOnly"] == false)
            {
                // 011107: Added "16" support path
                if (e.Data.GetDataPresent("IDSet2C1I") || 
                    e.Data.GetDataPresent("IDSet2C1I.16") ||
                    e.Data.GetDataPresent("IDSet2C1I.Copyright"))
                {
                    if ((e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy)
                    {
                        e.Effect = DragDropEffects.Copy;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the dropped dataset and builds the name &lt;alias without extension&gt;.sp in the
        /// library's rooted folder. When no such file exists, it saves the dataset there and adds
        /// its row. When the file exists, it adds a row only if LibraryDetails has no row with that
        /// name. Example: the alias C:\data\run1.spc gives run1.sp.
        /// </summary>
        private void peListView1_DragDrop(object sender, DragEventArgs e)
        {
            try
            {
                // retreive the datasets
                IDSet2C1I droppedDSet = GetDroppedIDSet2C1Is(sender,e);

                // 011025: adjusted filenaming using Alias Field of DSet2C1
                string name = System.IO.Path.GetFileNameWithoutExtension(droppedDSet.Alias);
                string extension = ".sp";

                string path = libraryDefinition["Path"].ToString();
                string rootedPath = SearchLibraryUtils.GetLibRootedPath(path);
                // The file path is built from the rooted form of the library's Path field.
                string filePath = System.IO.Path.Combine(rootedPath, name + extension);

                // Check for an existing file
                FileInfo fileInfo = new FileInfo(filePath);

                // Search directory for existing file
                string[] matches = Directory.GetFiles(rootedPath, fileInfo.Name);
                if (matches.Length == 0 )
                {
                    IMSDataStorage dataStorageManager = host.FindPlugin("59e77e29-f9e9-11da-99d7-00142250015e") as IMSDataStorage;
                    if (dataStorageManager != null)
                    {
                        // Save spectrum to a file
                        dataStorageManager.SaveSPFile(filePath, droppedDSet, false);
                    }

                    // Get file info
                    fileInfo = new FileInfo(filePath);

                    // Create row
                    // 011107: seperated row creation into new method
                    CreateRowForDragDrop(fileInfo, droppedDSet);
                }
                else
                {
                    // The file is already located in the library folder;
                    //  add a row only if the library doesn't list it yet.
                    DataTable libTable = dsLibrary.Tables["LibraryDetails"];
                    // Quotes are doubled for the filter. The lookup is by Name, which
                    // CreateRowForDragDrop sets to the file name including its extension.
                    string filter = String.Format("{0} = '{1}'", "Name", fileInfo.Name.Replace("'", "''"));
                    DataRow[] rows = libTable.Select(filter);
                    if (rows.Length == 0)
                    {
                        // Create the new row for this new library member.
                        CreateRowForDragDrop(fileInfo, droppedDSet);
                    }
                    // Otherwise, do nothing - the row is already in the library.
                }
            }
            catch (Exception)
            {                
            }
        }

        // 011107: Added helper method to build row in library and call library manager
        private void CreateRowForDragDrop(FileInfo fileInfo, IDSet2C1I droppedDataSet)
        {
            // Add row to library details table
            DataTable detailsTable = dsLibrary.Tables["LibraryDetails"];
            // Adds one LibraryDetails row for the file with a new GUID ID, the file dates, name,
            // extension and size, an empty PEIcon and no dataset. It also adds one
            // LibraryCustomParameters row that holds the dataset's description, or the file name
            // when there is none, under the sample-ID property. It then saves the library through
            // its plugin and rebuilds the view with RefreshExplorer.
            DataRow detailsRow = detailsTable.NewRow();
            detailsRow["ID"] = Guid.NewGuid();
            detailsRow["DateCreated"] = fileInfo.CreationTime;
            detailsRow["DateModified"] = fileInfo.LastWriteTime;
            detailsRow["Name"] = fileInfo.Name;
            detailsRow["FileType"] = fileInfo.Extension;
            detailsRow["FileSize"] = fileInfo.Length;
            PEIcon nullIcon = new PEIcon(null, false);
            // Built from null, so when its Icon is null GetListItem asks the plugin for the row's
            // icon or uses the fallback.
            detailsRow["Icon"] = nullIcon;
            // Null this out - go get the dataset later if needed
            detailsRow["Spectrum"] = null;
            detailsTable.Rows.Add(detailsRow);

            // Add records to library description table
            DataTable customTable = dsLibrary.Tables["LibraryCustomParameters"];
            DataRow customRow = customTable.NewRow();

            // Get the description of this dataset if there is one.
            string description = IDSet2C1Iex.GetDescription(droppedDataSet);
            if (description.Length == 0)
                description = fileInfo.Name;

            PENamedString nstr = new PENamedString("Desc", description);

            customRow["ID"] = detailsRow["ID"];
            customRow["Property"] = GlobalStrings.LString(GlobalStringId.IDS_SAMPLE_ID);
            // Wrapped in PEXmlSerializableObject so DrawSubItem and FindInColumns unwrap it and
            // read the named string's Information.
            customRow["Information"] = new PEXmlSerializableObject(nstr);
            customTable.Rows.Add(customRow);

            // Save library changes
            string libid = (string)this.libraryDefinition["ID"];
            IMSLibrary lib = host.FindPlugin(libid) as IMSLibrary;
            if (lib != null)
                lib.Save(false);

            this.RefreshExplorer(this.libraryDefinition);
        }

        private IDSet2C1I GetDroppedIDSet2C1Is(object sender, DragEventArgs e)
        {
            IDSet2C1I dset = null;

            // Handle a drop of one or more datasets
            if (e.Data.GetDataPresent("IDSet2C1I", false))
            {
                MemoryStream ms = new MemoryStream();
                try
                {
                    ms = (MemoryStream)e.Data.GetData("IDSet2C1I");
                    Encoding encoding = Encoding.Unicode;
                    // ToArray copies the whole buffer, whatever the stream's current position.
                    char[] chars = encoding.GetChars(ms.ToArray());
                    string ids2c1s = new string(chars);
                    char[] sep = new char[] { '|' };
                    string[] set = ids2c1s.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                    // The sender's string ends with |\0, so after splitting the last entry is the
                    // lone NUL, and stopping below GetUpperBound(0) skips it. Example: a|b|\0
                    // splits into {a, b, \0} with upper bound 2, so entries 0 and 1 are read.
                    int len = set.GetUpperBound(0);
                    for (int i = 0; i < len; i++)
                    {
                        try
                        {
                            char[] sep2 = new char[] { '\n' };
                            string[] subset = set[i].Split(sep2, StringSplitOptions.None);
                            StringBuilder mapHandle = new StringBuilder("MMF_");
                            mapHandle.Append(subset[1]);
                            mapHandle.Append("DATASET");
                            // A missing or non-numeric size throws here, and the inner catch skips
                            // that entry.
                            UInt32 size = UInt32.Parse(subset[2]);
                            Trace.WriteLine(mapHandle.ToString() + " " + size.ToString() + "\n");
                            dset = GetDSet2C1I(mapHandle.ToString(), size);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // 011808: added handling for copyright protected datasets
            if (e.Data.GetDataPresent("IDSet2C1I.Copyright", false))
            {
                MemoryStream ms = new MemoryStream();
                try
                {
                    ms = (MemoryStream)e.Data.GetData("IDSet2C1I.Copyright");
                    Encoding encoding = Encoding.Unicode;
                    char[] chars = encoding.GetChars(ms.ToArray());
                    string ids2c1s = new string(chars);
                    char[] sep = new char[] { '|' };
                    string[] set = ids2c1s.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                    int len = set.GetUpperBound(0);
                    for (int i = 0; i < len; i++)
                    {
                        try
                        {
                            char[] sep2 = new char[] { '\n' };
                            string[] subset = set[i].Split(sep2, StringSplitOptions.None);
                            StringBuilder mapHandle = new StringBuilder("MMF_");
                            mapHandle.Append(subset[1]);
                            mapHandle.Append("DATASET");
                            UInt32 size = UInt32.Parse(subset[2]);
                            Trace.WriteLine(mapHandle.ToString() + " " + size.ToString() + "\n");
                            dset = GetDSet2C1I(mapHandle.ToString(), size);

                            dset.SavePermission = SavePermit.enumSavePermitCopyrightProtected;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return dset;
        }

        /// <summary>
        /// Opens the named mapping read-only, maps filelength bytes from its start and loads a new
        /// dataset from that memory through ISpectrum16Support, then unmaps the view and closes the
        /// handle. Returns null when the mapping or the view cannot be opened.
        /// </summary>
        private static IDSet2C1I GetDSet2C1I(string fileName, UInt32 filelength)
        {
            IDSet2C1I dset = null;

            IntPtr hMapFile = OpenFileMapping(FILE_MAP_READ, false, fileName);
            if (hMapFile != IntPtr.Zero)
            {
                IntPtr pView = MapViewOfFile(hMapFile, (UInt32)FILE_MAP_READ, 0, 0, filelength);
                if (pView != IntPtr.Zero)
                {
                    DSet2C1IClass dset2c1i = new DSet2C1IClass();
                    ISpectrum16Support support16 = (ISpectrum16Support)dset2c1i;
                    if (support16 != null)
                    {
                        // Get the address of the memory.
                        // pin the handle and get the address:
                        GCHandle tmpBufferHandle = GCHandle.Alloc(pView, GCHandleType.Pinned);
                        // keep the object alive:
                        tmpBufferHandle.Target = pView;
                        // conver the C++ pointer to a CLR pointer:
                        IntPtr tmpPtr = tmpBufferHandle.AddrOfPinnedObject();
                        // Now that we have the address, we can load the dataset.
                        support16.LoadFromSpectrum16Memory(filelength, (Int32)tmpPtr);

                        // Indicate we have loaded the data.
                        support16.SaveForSpectrum16Completed();
                        dset = dset2c1i;

                        // Gets rid of tmpBufferHandle
                        tmpBufferHandle.Free();
                    }

                    UnmapViewOfFile(pView);
                }

                CloseHandle((UInt32)(Int32)hMapFile);
            }

            return dset;
        }

        #region API Load Methods

        /// <summary>
        /// Method GetListItem is the API load replacement
        /// </summary>
        /// <param name="displayIndex"></param>
        /// <returns></returns>
        private ListViewItem APILoadListItem(int displayIndex)
        {
            // Create and add the ListViewItem
            ListViewItem lvi = null;

            // Builds the item from the API plugin's dataset at this display index, taken from the
            // find or library set according to finding. The description becomes the item text and
            // the dataset GUID string the tag. Each non-Name column gets a sub-item from the
            // dataset's custom fields, empty when the field is missing. Any failure gives a
            // DummyItem.
            try
            {
                // Get the index'th item from the current display source (library or result set)
                DataTable dtDetails = dsLibrary.Tables["LibraryDetails"];
                DataTable dtCustom = dsLibrary.Tables["LibraryCustomParameters"];

                IMSAPILoad apiload = libraryPlugin as IMSAPILoad;
                IDSet2C1I dataSet = apiload.GetSpectrum(finding, displayIndex);
                object customNVP;
                dataSet.GetCustomFields(out customNVP);
                ICustomFields customFields = customNVP as ICustomFields;
                
                // Create and add the ListViewItem
                ListView.ColumnHeaderCollection columns = peListView1.Columns;

                if (lvi == null)
                {
                    string fn = IDSet2C1Iex.GetDescription(dataSet);
                    lvi = new ListViewItem(fn);
                    lvi.Name = "Name";
                    lvi.SubItems[0].Name = "Name";
                    // APIPopulateCustomFieldControl reads this GUID string back to key the custom
                    // pane.
                    lvi.Tag = IDSet2C1Iex.GUID(dataSet).ToString();
                }

                if (lvi != null)
                {
                    // The icon is requested with the display index as a string; the fallback icon
                    // is used when none comes back.
                    Icon icon = apiload.GetIcon(displayIndex.ToString());
                    if (icon == null)
                    {
                        icon = this.fallbackIcon16;
                    }
                    smallImageList.Images.Add(icon);
                    if (useLargeIcons)
                    {
                        largeImageList.Images.Add(icon);
                    }
                    else
                    {
                        Image thumbnail = null;
                        IDSet2C1Iex.GetThumbnail(dataSet, ThumbnailSize, ref thumbnail);
                        if (thumbnail != null)
                        {
                            largeImageList.Images.Add(thumbnail);
                        }
                        else
                        {
                            largeImageList.Images.Add(icon);
                        }
                    }
                    // Both lists received one image here, so the small-list index is also the
                    // matching large-list index.
                    lvi.ImageIndex = smallImageList.Images.Count - 1;

                    // When the dataset has no custom fields, the item gets no sub-items at all.
                    if (customFields != null)
                    {
                        for (int i = 0; i < columns.Count; i++)
                        {
                            string columnName = columns[i].Name;
                            if (columnName != "Name")
                            {
                                CustomField customField = customFields.Find(columnName);
                                if (customField != null)
                                {
                                    ListViewItem.ListViewSubItem details = new ListViewItem.ListViewSubItem(lvi, customField.Value.ToString());
                                    details.Tag = new ItemTag(null, columnName);
                                    lvi.SubItems.Add(details);
                                    details.Name = columnName;
                                }
                                else
                                {
                                    ListViewItem.ListViewSubItem details = new ListViewItem.ListViewSubItem(lvi, "");
                                    details.Tag = new ItemTag(null, columnName);
                                    lvi.SubItems.Add(details);
                                    details.Name = columnName;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                lvi = null;
            }

            // Make sure we have a ListViewItem with which to work
            if (lvi == null)
                lvi = this.DummyItem();

            return lvi;
        }

        /// <summary>
        /// For API libraries the custom pane is fed by rewriting the shared tables. LibraryDetails
        /// and LibraryCustomParameters are emptied and refilled with one details row and one custom
        /// row per field, all keyed by the item's GUID. The pane is then pointed at that GUID with
        /// the dataset alias as caption. Any earlier rows in those two tables are discarded.
        /// </summary>
        private void APIPopulateCustomFieldControl(int displayIndex)
        {
            IMSAPILoad apiload = libraryPlugin as IMSAPILoad;
            IDSet2C1I dataSet = apiload.GetSpectrum(finding, displayIndex);

            // Items[displayIndex] goes through RetrieveVirtualItem, so Tag holds the GUID string
            // that APILoadListItem set; that GUID is written back onto the dataset.
            ListViewItem lvi = peListView1.Items[displayIndex];
            string guid = lvi.Tag.ToString();
            IDSet2C1Iex.SetGUID(dataSet, new Guid(guid));
            string fileName = dataSet.Alias;

            // from api dataset...
            object customNVP;
            dataSet.GetCustomFields(out customNVP);
            ICustomFields customFields = customNVP as ICustomFields;

            //  ... into the custom columns table
            DataTable customDetailTable = dsLibrary.Tables["LibraryCustomParameters"];
            customDetailTable.Rows.Clear();

            DataTable detailsTable = dsLibrary.Tables["LibraryDetails"];
            detailsTable.Rows.Clear();
            DataRow detailsRow = detailsTable.NewRow();
            detailsRow["ID"] = guid;
            detailsTable.Rows.Add(detailsRow);
            detailsTable.AcceptChanges();

            if (customFields != null)
            {
                // Custom fields are indexed from 1 to Count inclusive.
                for (int i = 1; i <= customFields.Count; i++)
                {
                    CustomField field = customFields[i];
                    string name = field.Name;
                    object value = field.Value;
                    DataRow customRow = customDetailTable.NewRow();
                    customRow["ID"] = guid;
                    customRow["Property"] = name;
                    // Every value is stored as a wrapped string, so the pane shows text even for
                    // fields that are not strings.
                    customRow["Information"] = new PEXmlSerializableObject(value.ToString());
                    customDetailTable.Rows.Add(customRow);
                }
            }
            customDetailTable.AcceptChanges();

            // Set the custom fields for this row
            peCustomFieldsUserControl1.Caption = fileName;
            peCustomFieldsUserControl1.FilterID = guid;
       }

        /// <summary>
        /// Hands the search to the plugin with Match as the wildcard matcher. The results must end
        /// up in the plugin's FindSorter, which this control holds as sortedFindViewRows and uses
        /// to size the find view.
        /// </summary>
        private void APIFindInColumns(string[] columnKeys, string findString)
        {
            IMSAPILoad apiload = libraryPlugin as IMSAPILoad;
            apiload.FindInColumns(columnKeys, findString, Match);
        }

        #endregion

        #endregion
 
    }
}
