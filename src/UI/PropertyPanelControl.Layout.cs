/*
 * Builds the whole control tree of the property panel in one pass: a header and accent strip, a
 * toolbar with refresh and options buttons, two scope radio buttons and a target-file label, a
 * painted separator, a scrollable content area and an apply bar at the bottom. Most children are
 * kept in m_ fields and wired to handlers defined in other members of the partial class, so
 * InitializeComponents must run before those handlers or layout methods use the fields. Docked
 * children are added with the content panel first and the header last; WinForms docks the
 * last-added control first, so the header sits on top and the content panel fills what is left.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI;

/// <summary>
/// Custom WinForms UserControl implementing the CALRIVAN Property Editor panel.
/// Layout: header row, toolbar (target selector + buttons), scrollable content, apply bar.
/// </summary>
internal sealed partial class PropertyPanelControl : UserControl
{
    /// <summary>
    /// Must run after m_showDocumentCategory, m_hideScrollbar, m_applyPropertiesAutomatically,
    /// m_enableMultiSelectEditing, m_allowScrollWheelInLists and m_loadedValues hold their starting
    /// values, because the menu items copy the flags into Checked when created and SetValues reads
    /// m_loadedValues at the end.
    /// </summary>
    private void InitializeComponents()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(0);
        // The parent cannot squeeze the panel below 220 by 276 pixels.
        MinimumSize = new Size(220, 276);

        // ------------------------------------------------------------------ Header
        Resize += PropertyPanelControl_Resize;

        // Created with a 180 ms interval but not started here; a WinForms Timer stays idle until
        // Enabled or Start is set, so no Tick arrives until some other member starts it.
        m_layoutRefreshTimer = new System.Windows.Forms.Timer { Interval = 180 };
        m_layoutRefreshTimer.Tick += LayoutRefreshTimer_Tick;

        // Docked to the top with zero height, so it takes no vertical space unless its Height is
        // changed; the horizontal padding reuses GroupSeparatorRowHeight.
        m_headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 0,
            Padding = new Padding(GroupSeparatorRowHeight, 0, GroupSeparatorRowHeight, 0)
        };

        m_headerLabel = new Label
        {
            Text = "CALRIVAN Property Editor",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        m_headerPanel.Controls.Add(m_headerLabel);

        m_headerAccentPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 0
        };

        // -------------------------------------------- Toolbar
        m_toolPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = LabelColumnMinWidth,
            Padding = new Padding(8, 8, 8, 6)
        };

        // OwnerDraw means the tooltip paints nothing by itself: the Popup handler can set its size
        // and the Draw handler paints it. ShowAlways lets tips appear when the form is not active,
        // and InitialDelay is the 400 ms hover time before the first tip.
        m_toolTip = new ToolTip
        {
            OwnerDraw = true,
            ShowAlways = true,
            InitialDelay = 400
        };
        m_toolTip.Popup += ToolTip_Popup;
        m_toolTip.Draw += ToolTip_Draw;

        // TabStop is set to false below so keyboard focus skips this button; the enter and leave
        // handlers give a hook for hover state.
        m_updateButton = new Button
        {
            Size = new Size(26, 26),
            Location = new Point(2, 6),
            AccessibleName = "Refresh property panel",
            AccessibleDescription = "Refreshes the property values from the current Inventor target."
        };
        m_toolTip.SetToolTip(m_updateButton, "Refresh values in property edit panel");
        m_updateButton.TabStop = false;
        m_updateButton.Click += UpdateButton_Click;
        m_updateButton.MouseEnter += UpdateButton_MouseEnter;
        m_updateButton.MouseLeave += UpdateButton_MouseLeave;

        // ---- Context menu for configurable options ----
        m_menuContextMenu = new ContextMenuStrip();

        // The four thumbnail items each toggle on their own through CheckOnClick; Large starts
        // checked, matching the preview container's starting Height of PreviewSizeLarge further
        // down.
        m_previewLargeMenuItem = new ToolStripMenuItem("Large thumbnail") { CheckOnClick = true, Checked = true };
        m_previewMediumMenuItem = new ToolStripMenuItem("Medium thumbnail") { CheckOnClick = true };
        m_previewSmallMenuItem = new ToolStripMenuItem("Small thumbnail") { CheckOnClick = true };
        m_previewNoneMenuItem = new ToolStripMenuItem("No thumbnail") { CheckOnClick = true };

        // Each item passes a fixed size to SetPreviewSize; zero stands for no thumbnail, the same
        // value the thumbnail menu's Opening handler tests for its None item.
        m_previewLargeMenuItem.Click += (s, e) => SetPreviewSize(PreviewSizeLarge);
        m_previewMediumMenuItem.Click += (s, e) => SetPreviewSize(PreviewSizeMedium);
        m_previewSmallMenuItem.Click += (s, e) => SetPreviewSize(PreviewSizeSmall);
        m_previewNoneMenuItem.Click += (s, e) => SetPreviewSize(0);

        // The five option items share one pattern: Checked starts from the backing field, and on
        // click the handler copies the item's Checked state into the matching property and raises
        // that property's changed event. With CheckOnClick the item flips Checked before Click is
        // raised, so the handler reads the new state.
        m_showDocumentCategoryMenuItem = new ToolStripMenuItem("Show Document Category")
        {
            CheckOnClick = true,
            Checked = m_showDocumentCategory
        };
        m_showDocumentCategoryMenuItem.Click += (s, e) =>
        {
            ShowDocumentCategory = m_showDocumentCategoryMenuItem.Checked;
            ShowDocumentCategoryChanged?.Invoke(this, EventArgs.Empty);
        };

        m_hideScrollbarMenuItem = new ToolStripMenuItem("Hide scrollbar")
        {
            CheckOnClick = true,
            Checked = m_hideScrollbar
        };
        m_hideScrollbarMenuItem.Click += (s, e) =>
        {
            HideScrollbar = m_hideScrollbarMenuItem.Checked;
            HideScrollbarChanged?.Invoke(this, EventArgs.Empty);
        };

        m_applyPropertiesAutomaticallyMenuItem = new ToolStripMenuItem("Apply properties automatically")
        {
            CheckOnClick = true,
            Checked = m_applyPropertiesAutomatically
        };
        m_applyPropertiesAutomaticallyMenuItem.Click += (s, e) =>
        {
            ApplyPropertiesAutomatically = m_applyPropertiesAutomaticallyMenuItem.Checked;
            ApplyPropertiesAutomaticallyChanged?.Invoke(this, EventArgs.Empty);
        };

        m_enableMultiSelectEditingMenuItem = new ToolStripMenuItem("Enable multi-select component editing")
        {
            CheckOnClick = true,
            Checked = m_enableMultiSelectEditing
        };
        m_enableMultiSelectEditingMenuItem.Click += (s, e) =>
        {
            EnableMultiSelectEditing = m_enableMultiSelectEditingMenuItem.Checked;
            EnableMultiSelectEditingChanged?.Invoke(this, EventArgs.Empty);
        };

        m_allowScrollWheelInListsMenuItem = new ToolStripMenuItem("Allow scroll wheel in property lists")
        {
            CheckOnClick = true,
            Checked = m_allowScrollWheelInLists
        };
        m_allowScrollWheelInListsMenuItem.Click += (s, e) =>
        {
            AllowScrollWheelInLists = m_allowScrollWheelInListsMenuItem.Checked;
            AllowScrollWheelInListsChanged?.Invoke(this, EventArgs.Empty);
        };

        // Menu order is the four thumbnail sizes, a separator, the five option toggles, a
        // separator, then Configure Properties.
        m_menuContextMenu.Items.Add(m_previewLargeMenuItem);
        m_menuContextMenu.Items.Add(m_previewMediumMenuItem);
        m_menuContextMenu.Items.Add(m_previewSmallMenuItem);
        m_menuContextMenu.Items.Add(m_previewNoneMenuItem);
        m_menuContextMenu.Items.Add(new ToolStripSeparator());
        m_menuContextMenu.Items.Add(m_showDocumentCategoryMenuItem);
        m_menuContextMenu.Items.Add(m_hideScrollbarMenuItem);
        m_menuContextMenu.Items.Add(m_applyPropertiesAutomaticallyMenuItem);
        m_menuContextMenu.Items.Add(m_enableMultiSelectEditingMenuItem);
        m_menuContextMenu.Items.Add(m_allowScrollWheelInListsMenuItem);
        m_menuContextMenu.Items.Add(new ToolStripSeparator());

        var configureItem = new ToolStripMenuItem("Configure Properties...");
        // The item does no work of its own; it only raises ConfigurePropertiesRequested, and the
        // null-conditional call does nothing when no one has subscribed.
        configureItem.Click += (s, e) => ConfigurePropertiesRequested?.Invoke(this, EventArgs.Empty);
        m_menuContextMenu.Items.Add(configureItem);

        // Set here, before ApplyComboLayoutProfile is called at the end of this method.
        m_comboLayoutDebugProfile = ComboLayoutDebugProfile.ExtraBottomGap;

        // The options menu is not assigned as this button's ContextMenuStrip, so it opens only
        // through MenuButton_Click, not by right-click on the button.
        m_menuButton = new Button
        {
            Text = "☰",
            Size = new Size(26, 26),
            Location = new Point(52, 6),
            AccessibleName = "Property panel options",
            AccessibleDescription = "Open property panel options menu."
        };
        m_menuButton.Click += MenuButton_Click;
        m_menuButton.MouseEnter += MenuButton_MouseEnter;
        m_menuButton.MouseLeave += MenuButton_MouseLeave;
        m_toolTip.SetToolTip(m_menuButton, "Configure user options");

        // Both scope radio buttons share one parent, m_toolPanel, so WinForms treats them as a
        // group: checking one unchecks the other, and CheckedChanged fires on both into
        // ScopeRadioButton_CheckedChanged. Neither is checked here.
        m_activeDocumentRadioButton = new RadioButton
        {
            Text = "Active",
            AutoSize = true,
            Location = new Point(180, 12),
            AccessibleName = "Edit active document",
            AccessibleDescription = "Edits the properties of the active Inventor document."
        };
        m_activeDocumentRadioButton.CheckedChanged += ScopeRadioButton_CheckedChanged;

        m_selectedComponentRadioButton = new RadioButton
        {
            Text = "Selected",
            AutoSize = true,
            Location = new Point(250, 12),
            AccessibleName = "Edit selected component",
            AccessibleDescription = "Edits the properties of the selected component occurrence when available."
        };
        m_selectedComponentRadioButton.CheckedChanged += ScopeRadioButton_CheckedChanged;

        // Context menu for target file label
        m_targetFileContextMenu = new ContextMenuStrip();
        // Four items are kept in fields so other members can reach them; the explorer item is a
        // local, so only its Click handler refers to it.
        m_copyFileNameMenuItem = new ToolStripMenuItem("Copy filename");
        m_copyFilePathMenuItem = new ToolStripMenuItem("Copy file Path and name");
        var openInExplorerMenuItem = new ToolStripMenuItem("Open in file explorer");
        m_propertiesCopyMenuItem = new ToolStripMenuItem("Properties Copy");
        m_propertiesPasteMenuItem = new ToolStripMenuItem("Properties Paste...");

        m_copyFileNameMenuItem.Click += CopyFileNameMenuItem_Click;
        m_copyFilePathMenuItem.Click += CopyFilePathMenuItem_Click;
        openInExplorerMenuItem.Click += OpenInExplorerMenuItem_Click;
        m_propertiesCopyMenuItem.Click += PropertiesCopyMenuItem_Click;
        m_propertiesPasteMenuItem.Click += PropertiesPasteMenuItem_Click;

        m_targetFileContextMenu.Items.Add(m_copyFileNameMenuItem);
        m_targetFileContextMenu.Items.Add(m_copyFilePathMenuItem);
        m_targetFileContextMenu.Items.Add(openInExplorerMenuItem);
        m_targetFileContextMenu.Items.Add(new ToolStripSeparator());
        m_targetFileContextMenu.Items.Add(m_propertiesCopyMenuItem);
        m_targetFileContextMenu.Items.Add(m_propertiesPasteMenuItem);
        // TargetFileContextMenu_Opening runs each time just before the menu shows, before the user
        // can pick an item.
        m_targetFileContextMenu.Opening += TargetFileContextMenu_Opening;

        // Placed at (8, 40), below the 26-pixel buttons that start at y 6; the file menu opens on
        // right-click, and Paint lets TargetFileLabel_Paint draw after the label's own painting.
        m_targetFileLabel = new Label
        {
            Location = new Point(8, 40),
            Size = new Size(252, 22),
            Text = "(No document open)",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ContextMenuStrip = m_targetFileContextMenu,
            AccessibleName = "Target file",
            AccessibleDescription = "Displays the current target file and provides file actions on right click."
        };
        // Registers the label with the tooltip but gives it no text yet; the hover and leave
        // handlers are hooked right after.
        m_toolTip.SetToolTip(m_targetFileLabel, string.Empty);
        m_targetFileLabel.Paint += TargetFileLabel_Paint;
        m_targetFileLabel.MouseHover += TargetFileLabel_MouseHover;
        m_targetFileLabel.MouseLeave += TargetFileLabel_MouseLeave;

        m_toolPanel.Resize += ToolPanel_Resize;

        // Toolbar children are placed by Location rather than docking, so the add order here only
        // sets their z-order.
        m_toolPanel.Controls.Add(m_updateButton);
        m_toolPanel.Controls.Add(m_menuButton);
        m_toolPanel.Controls.Add(m_activeDocumentRadioButton);
        m_toolPanel.Controls.Add(m_selectedComponentRadioButton);
        m_toolPanel.Controls.Add(m_targetFileLabel);

        // -------------------------------------------- Separator line
        m_separator = new Panel
        {
            Dock = DockStyle.Top,
            Height = 7
        };
        // Height 7 gives Separator_Paint a fixed strip to draw in between the toolbar and the
        // content.
        m_separator.Paint += Separator_Paint;
        m_separator.Resize += Separator_Resize;

        // -------------------------------------------- Apply bar (bottom)
        m_bottomPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 40,
            Padding = new Padding(8, 6, 8, 8)
        };

        // No size or position is set here; BottomPanel_Resize is hooked on the bottom bar. With
        // Overlay the image sits at the left and the centred text shares the same area, and the
        // 6-pixel padding keeps both off the edges.
        m_applyButton = new Button
        {
            Text = "Apply",
            AccessibleName = "Apply property changes",
            AccessibleDescription = "Writes the edited properties to the current Inventor target when pending changes exist."
        };
        m_applyButton.ImageAlign = ContentAlignment.MiddleLeft;
        m_applyButton.TextAlign = ContentAlignment.MiddleCenter;
        m_applyButton.TextImageRelation = TextImageRelation.Overlay;
        m_applyButton.Padding = new Padding(6, 0, 6, 0);
        // Built from the button's font as it is at this point, with bold and italic added, and
        // stored for later use rather than applied now.
        m_applyButtonPendingFont = new Font(m_applyButton.Font, FontStyle.Bold | FontStyle.Italic);
        m_applyButton.Click += ApplyButton_Click;
        m_bottomPanel.Controls.Add(m_applyButton);
        m_bottomPanel.Resize += BottomPanel_Resize;

        // -------------------------------------------- Content area (scrollable)
        m_contentPanel = new ScrollbarVisibilityPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(
                8,
                GroupSeparatorRowHeight,
                13,
                8)
        };
        // Called at once so the content padding matches the scrollbar mode before any child is
        // added.
        UpdateContentPanelPaddingForScrollbarMode();

        // Start state is the no-document view: this panel is visible while the property table host
        // and action panel start hidden.
        m_noDocumentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Visible = true
        };
        m_noDocumentLabel = new Label
        {
            Text = "No document open.",
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft,
            Font = new Font("Segoe UI", 8.5f),
            Padding = new Padding(4, 8, 0, 0)
        };
        m_noDocumentPanel.Controls.Add(m_noDocumentLabel);

        // AutoSize with GrowAndShrink lets the host follow the table's height, so the scrollable
        // content panel sees the real height of the rows.
        m_propertyTableHost = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Visible = false
        };

        // Eight rows match indices 0 to 7 used by AddGroupHeaderRow and AddPropertyRow below; the
        // label column is column 0 and the editor column is column 1.
        m_propertyTable = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 8,
            Margin = Padding.Empty,
            Padding = new Padding(0, 2, 0, 2)
        };
        // The label column is fixed at 108 pixels and the editor column takes all remaining width;
        // in a 300-pixel-wide table the editors get about 192 pixels.
        m_propertyTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108f));
        m_propertyTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // Both group toggle buttons share one pair of hover handlers but have their own Click
        // handlers.
        m_group1ToggleButton = CreateGroupToggleButton();
        m_group1ToggleButton.Click += Group1ToggleButton_Click;
        m_group1ToggleButton.MouseEnter += GroupToggleButton_MouseEnter;
        m_group1ToggleButton.MouseLeave += GroupToggleButton_MouseLeave;
        m_group1HeaderLabel = CreateGroupHeaderLabel("Test Group 1");

        m_group2ToggleButton = CreateGroupToggleButton();
        m_group2ToggleButton.Click += Group2ToggleButton_Click;
        m_group2ToggleButton.MouseEnter += GroupToggleButton_MouseEnter;
        m_group2ToggleButton.MouseLeave += GroupToggleButton_MouseLeave;
        m_group2HeaderLabel = CreateGroupHeaderLabel("Test Group 2");

        // Description is editable: text changes go to the shared EditorValueChanged, and the text
        // box's ApplyShortcutRequested goes to EditorApplyShortcutRequested.
        m_descriptionLabel = CreatePropertyLabel("Description");
        m_descriptionTextBox = CreateSingleLineTextBox();
        m_descriptionTextBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
        m_descriptionTextBox.TextChanged += EditorValueChanged;
        m_descriptionEditorPanel = CreateTextEditorHost(m_descriptionTextBox);

        // Author is read-only and skipped by Tab, and no change handler is hooked, so it never
        // raises EditorValueChanged.
        m_authorLabel = CreatePropertyLabel("Author");
        m_authorTextBox = CreateSingleLineTextBox();
        m_authorTextBox.ReadOnly = true;
        m_authorTextBox.TabStop = false;
        m_authorEditorPanel = CreateTextEditorHost(m_authorTextBox);

        // DropDownList allows only picking an existing item, so SelectedIndexChanged alone reports
        // changes; ComboBox_DrawItem paints the items.
        m_testListLabel = CreatePropertyLabel("test_list");
        m_testListComboBox = CreateComboBox();
        m_testListComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        m_testListComboBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
        m_testListComboBox.DrawItem += ComboBox_DrawItem;
        m_testListComboBox.SelectedIndexChanged += EditorValueChanged;
        m_testListComboBox.KeyPress += TestListComboBox_KeyPress;
        m_testListEditorPanel = CreateComboEditorHost(m_testListComboBox);

        // DropDown lets the user type as well as pick, so both TextChanged and
        // SelectedIndexChanged go to EditorValueChanged, and TextUpdate reports typing.
        m_testComboLabel = CreatePropertyLabel("test_combo");
        m_testComboComboBox = CreateComboBox();
        m_testComboComboBox.DropDownStyle = ComboBoxStyle.DropDown;
        m_testComboComboBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
        m_testComboComboBox.DrawItem += ComboBox_DrawItem;
        m_testComboComboBox.TextChanged += EditorValueChanged;
        m_testComboComboBox.SelectedIndexChanged += EditorValueChanged;
        m_testComboComboBox.TextUpdate += TestComboComboBox_TextUpdate;
        m_testComboEditorPanel = CreateComboEditorHost(m_testComboComboBox);

        m_testBoolLabel = CreatePropertyLabel("test_bool");
        // In a table cell, anchoring only to the left keeps the check box at the left edge and
        // centres it vertically in the row.
        m_testBoolCheckBox = new ThemedCheckBox
        {
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 2, 0, 2),
            Text = string.Empty
        };
        m_testBoolCheckBox.CheckedChanged += EditorValueChanged;
        m_testBoolCheckBox.KeyDown += CheckBox_KeyDown;

        // Mass is shown, not edited: a label holds the value and a button asks for recalculation.
        m_massLabel = CreatePropertyLabel("Mass");
        m_massValueLabel = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 8.5f),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = Padding.Empty,
            Text = string.Empty
        };

        m_updateMassButton = new Button
        {
            Text = "⟳",
            Size = new Size(24, 22),
            Dock = DockStyle.Right,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
            Margin = new Padding(2, 0, 0, 0),
            AccessibleName = "Update mass calculation",
            AccessibleDescription = "Forces Inventor to recalculate the physical mass."
        };
        m_updateMassButton.Click += UpdateMassButton_Click;
        m_toolTip.SetToolTip(m_updateMassButton, "Update physical properties");

        // The button is added last, so it is docked first and takes the right 24 pixels; the value
        // label fills the rest and ellipsises long text.
        m_massEditorPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 23,
            Margin = new Padding(0, 2, 0, 2),
            Padding = Padding.Empty
        };
        m_massEditorPanel.Controls.Add(m_massValueLabel);
        m_massEditorPanel.Controls.Add(m_updateMassButton);

        // Row layout: 0 group 1 header, 1 Description, 2 Author, 3 group 2 header, 4 test_list, 5
        // test_combo, 6 test_bool, 7 Mass.
        AddGroupHeaderRow(0, m_group1ToggleButton, m_group1HeaderLabel);
        AddPropertyRow(1, m_descriptionLabel, m_descriptionEditorPanel);
        // Place the collapse button inside the Description label
        m_descriptionLabel.Controls.Add(m_group1ToggleButton);
        // Adding a control to another Controls collection removes it from any earlier parent, so
        // the toggle button now lives inside the label; BringToFront puts it at the front of the
        // label's z-order.
        m_group1ToggleButton.BringToFront();
        AddPropertyRow(2, m_authorLabel, m_authorEditorPanel);
        AddGroupHeaderRow(3, m_group2ToggleButton, m_group2HeaderLabel);
        AddPropertyRow(4, m_testListLabel, m_testListEditorPanel);
        // Place the collapse button inside the test_list label
        m_testListLabel.Controls.Add(m_group2ToggleButton);
        m_group2ToggleButton.BringToFront();
        AddPropertyRow(5, m_testComboLabel, m_testComboEditorPanel);
        AddPropertyRow(6, m_testBoolLabel, m_testBoolCheckBox);
        AddPropertyRow(7, m_massLabel, m_massEditorPanel);

        // Holds the six property labels only; the two group header labels are left out.
        m_propertyLabels = [m_descriptionLabel, m_authorLabel, m_testListLabel, m_testComboLabel, m_testBoolLabel, m_massLabel];

        // The 8-pixel handle shows a split cursor and drives column resizing through press, move
        // and release, plus a double-click handler; only its width and anchor are set here.
        m_labelResizeHandle = new Panel
        {
            Cursor = Cursors.VSplit,
            Width = 8,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            TabStop = false
        };
        m_labelResizeHandle.MouseDown += LabelResizeHandle_MouseDown;
        m_labelResizeHandle.MouseDoubleClick += LabelResizeHandle_MouseDoubleClick;
        m_labelResizeHandle.MouseMove += LabelResizeHandle_MouseMove;
        m_labelResizeHandle.MouseUp += LabelResizeHandle_MouseUp;

        m_propertyTableHost.Controls.Add(m_propertyTable);
        m_propertyTableHost.Controls.Add(m_labelResizeHandle);
        m_propertyTableHost.Resize += PropertyTableHost_Resize;

        // The left padding of LabelColumnWidth starts the action buttons at the editor column, and
        // WrapContents moves them to new lines when they do not fit.
        m_actionPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(LabelColumnWidth, 6, 0, 4),
            Margin = Padding.Empty,
            Visible = false
        };

        m_iLogicButton = new Button
        {
            Text = "Ext iLogic test",
            AutoSize = true,
            Margin = new Padding(0, 2, 6, 2),
            AccessibleName = "Run external iLogic rule",
            AccessibleDescription = "Runs the configured external iLogic rule on the current document."
        };
        m_iLogicButton.Click += ILogicButton_Click;

        m_actionPanel.Controls.Add(m_iLogicButton);

        m_previewSpacer = new Panel
        {
            Dock = DockStyle.Top,
            Height = 0,
            Visible = false
        };

        // Zoom keeps the image's aspect ratio inside the box, and the padding leaves 20 pixels at
        // each side and GroupSeparatorRowHeight above and below.
        m_previewPictureBox = new PictureBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            SizeMode = PictureBoxSizeMode.Zoom,
            Padding = new Padding(
                20,
                GroupSeparatorRowHeight,
                20,
                GroupSeparatorRowHeight),
            Visible = true
        };

        // These items are separate from the options menu ones but call SetPreviewSize with the
        // same values.
        m_thumbnailContextMenu = new ContextMenuStrip();
        var thumbLarge = new ToolStripMenuItem("Large thumbnail") { CheckOnClick = true };
        var thumbMedium = new ToolStripMenuItem("Medium thumbnail") { CheckOnClick = true };
        var thumbSmall = new ToolStripMenuItem("Small thumbnail") { CheckOnClick = true };
        var thumbNone = new ToolStripMenuItem("No thumbnail") { CheckOnClick = true };
        thumbLarge.Click += (s, e) => SetPreviewSize(PreviewSizeLarge);
        thumbMedium.Click += (s, e) => SetPreviewSize(PreviewSizeMedium);
        thumbSmall.Click += (s, e) => SetPreviewSize(PreviewSizeSmall);
        thumbNone.Click += (s, e) => SetPreviewSize(0);
        m_thumbnailContextMenu.Items.Add(thumbLarge);
        m_thumbnailContextMenu.Items.Add(thumbMedium);
        m_thumbnailContextMenu.Items.Add(thumbSmall);
        m_thumbnailContextMenu.Items.Add(thumbNone);
        // Checks are recomputed from m_previewSize each time the menu opens, so each item is
        // checked only when the current size equals its value.
        m_thumbnailContextMenu.Opening += (s, e) =>
        {
            thumbLarge.Checked = m_previewSize == PreviewSizeLarge;
            thumbMedium.Checked = m_previewSize == PreviewSizeMedium;
            thumbSmall.Checked = m_previewSize == PreviewSizeSmall;
            thumbNone.Checked = m_previewSize == 0;
        };
        m_previewPictureBox.ContextMenuStrip = m_thumbnailContextMenu;

        // Document category label — shown above the thumbnail when enabled.
        m_documentCategoryLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 22,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 9f, FontStyle.Italic),
            Visible = false
        };

        // Starts at PreviewSizeLarge in height, matching the Large item checked in the options
        // menu.
        m_previewContainer = new Panel
        {
            Dock = DockStyle.Top,
            Height = PreviewSizeLarge,
            Visible = false,
            Padding = Padding.Empty
        };
        m_previewContainer.Controls.Add(m_previewPictureBox);

        // Dock order in the content panel is the reverse of add order: the table host goes on top,
        // then the action panel, the category label and the preview, and the no-document panel
        // fills the rest.
        m_contentPanel.Controls.Add(m_noDocumentPanel);
        m_contentPanel.Controls.Add(m_previewContainer);
        m_contentPanel.Controls.Add(m_documentCategoryLabel);
        m_contentPanel.Controls.Add(m_actionPanel);
        m_contentPanel.Controls.Add(m_propertyTableHost);
        // Second Resize subscriber; handlers run in subscription order, so
        // PropertyPanelControl_Resize runs before UpdatePreviewVisibility.
        Resize += (s, e) => UpdatePreviewVisibility();

        // -------------------------------------------- Add controls in correct order
        // Content
        Controls.Add(m_contentPanel);
        // Bottom
        Controls.Add(m_bottomPanel);
        // Separator
        Controls.Add(m_separator);
        // Toolbar
        Controls.Add(m_toolPanel);
        // Header accent
        Controls.Add(m_headerAccentPanel);
        // Header
        Controls.Add(m_headerPanel);

        // Runs after every control exists: combo items are filled before SetValues loads
        // m_loadedValues, then the light theme is applied and the layout passes run last.
        ResetComboItems(m_testListComboBox, s_testListOptions);
        ResetComboItems(m_testComboComboBox, s_testComboOptions);
        UpdateGroupLayout();
        SetValues(m_loadedValues);
        ApplyTheme(PanelColors.Light);
        UpdateButtonPositions();
        UpdateToolPanelLayout();
        ApplyComboLayoutProfile();
        ApplyBestLabelColumnWidth();
    }
}
