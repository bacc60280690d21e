/*
 * Builds the whole control tree of the configuration dialog in one pass: window settings, a folder
 * row at the top, a button-driven tab strip over a bordered content area, the General, Colour,
 * category, Properties and Lists pages, and a bottom button strip. Most controls are fields that
 * already exist. The method sizes, labels, nests and wires them to handlers, and creates many
 * local panels purely as layout containers. Pages are not held in a TabControl: header buttons go
 * into m_tabHeaderPanel, and every page is docked Fill into the shared m_tabContentPanel. The
 * optional progressCallback receives a status string after each page is added, so a caller can
 * report loading progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// Expects every m_ control it configures to be constructed already, apart from
        /// m_colourTablePanel, m_hideRuleNameLabel and m_hideIfValueLabel, which it creates itself.
        /// Property access on a null field would throw. Because it attaches handlers with += and
        /// appends controls, running it a second time on the same form would wire every handler
        /// twice and add the controls again, so it is meant to run once per dialog instance. A null
        /// progressCallback is allowed; every report goes through ?.Invoke.
        /// </summary>
        private void InitializeComponents(Action<string> progressCallback = null)
        {
            // The title follows the configured ribbon tab name read from the configuration store,
            // so a tab named "Flow" gives the window title "Flow Configuration".
            Text = PropertyToolsConfigurationStore.GetRibbonTabName() + " Configuration";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            // ClientSize sets the interior area below the title bar. MinimumSize applies to the
            // outer window size including its borders, so the resize floor is measured differently
            // from this 1000 by 900 start size.
            ClientSize = new Size(1000, 900);
            MinimumSize = new Size(900, MinimumDialogHeight);
            MaximizeBox = true;
            // Without a minimize box or a taskbar entry, the window behaves as a dialog tied to
            // its owner rather than as a separate application window.
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = true;

            // The root table stacks the folder row and the tab area. Row 0 is sized to the folder
            // row, and row 1 takes all remaining height for the tabs. The OK, Cancel, Apply and
            // Help buttons are not in this table; they sit in buttonContainer, which is docked
            // separately at the bottom of the form.
            TableLayoutPanel root = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12, 8, 12, 8),
                Margin = Padding.Empty
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The root table is kept in a field so other members of the partial class can reach
            // the main layout after construction.
            m_mainContentLayout = root;

            // The folder row uses three columns: an auto-sized label, a 100% text box column and
            // an auto-sized Browse button. When the dialog is widened or narrowed, only the path
            // box changes width.
            TableLayoutPanel configurationFolderRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                Margin = new Padding(0, 0, 0, 8)
            };
            configurationFolderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            configurationFolderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            configurationFolderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Anchored Left only, the label is centred vertically in its auto-sized cell. The
            // 6-pixel top margin nudges it lower, and the 12-pixel right margin separates it from
            // the path box.
            m_configurationFolderLabel.AutoSize = true;
            m_configurationFolderLabel.Anchor = AnchorStyles.Left;
            m_configurationFolderLabel.Text = "Configuration folder";
            m_configurationFolderLabel.Margin = new Padding(0, 6, 12, 0);

            m_configurationFolderTextBox.Dock = DockStyle.Fill;
            m_configurationFolderTextBox.Margin = new Padding(0, 0, 8, 0);
            m_configurationFolderTextBox.AccessibleName = "Configuration folder";
            m_configurationFolderTextBox.AccessibleDescription = "Path to the folder that stores Flow configuration files.";

            m_browseButton.AutoSize = true;
            m_browseButton.Text = "Browse...";
            m_browseButton.Margin = Padding.Empty;
            m_browseButton.AccessibleName = "Browse configuration folder";
            m_browseButton.AccessibleDescription = "Selects the folder that stores Flow configuration files.";
            // BrowseButton_Click handles folder selection. The path text box has no handler
            // attached in this method.
            m_browseButton.Click += BrowseButton_Click;

            configurationFolderRow.Controls.Add(m_configurationFolderLabel, 0, 0);
            configurationFolderRow.Controls.Add(m_configurationFolderTextBox, 1, 0);
            configurationFolderRow.Controls.Add(m_browseButton, 2, 0);

            // tabContainer holds only the header strip and the bordered body. It fills row 1 of
            // root, so the tab area grows and shrinks with the dialog.
            Panel tabContainer = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };

            // With WrapContents and AutoSize on, the header wraps tab buttons onto another line
            // when the dialog is too narrow and grows taller to show them. The body then gets less
            // height, because it fills only what the header leaves. MinimumSize keeps the header
            // at least 34 pixels high.
            m_tabHeaderPanel.Dock = DockStyle.Top;
            m_tabHeaderPanel.WrapContents = true;
            m_tabHeaderPanel.AutoSize = true;
            m_tabHeaderPanel.MinimumSize = new Size(0, 34);
            m_tabHeaderPanel.Margin = Padding.Empty;
            m_tabHeaderPanel.Padding = Padding.Empty;

            // Each header button receives its tab key. PropertiesTabKey and ListsTabKey are also
            // used as the bold heading texts on their pages, so changing a key's value changes
            // that page heading as well.
            ConfigureTabButton(m_generalTabButton, GeneralTabKey);
            ConfigureTabButton(m_colourTabButton, ColourTabKey);
            ConfigureTabButton(m_propertiesTabButton, PropertiesTabKey);
            ConfigureTabButton(m_listsTabButton, ListsTabKey);
            ConfigureTabButton(m_docCategoryTabButton, DocCategoryTabKey);
            ConfigureTabButton(m_groupsTabButton, GroupsTabKey);

            // The add order here is the left-to-right order of the buttons in the header. It
            // differs from the order in which pages are later added to m_tabContentPanel, so a
            // button's position says nothing about its page's index.
            m_tabHeaderPanel.Controls.Add(m_generalTabButton);
            m_tabHeaderPanel.Controls.Add(m_colourTabButton);
            m_tabHeaderPanel.Controls.Add(m_propertiesTabButton);
            m_tabHeaderPanel.Controls.Add(m_listsTabButton);
            m_tabHeaderPanel.Controls.Add(m_docCategoryTabButton);
            m_tabHeaderPanel.Controls.Add(m_groupsTabButton);

            // The 1-pixel padding leaves a one-pixel band between the edge of the border panel and
            // the Fill-docked content panel inside it. The border panel's own background shows
            // through that band as a thin frame round the page content.
            m_tabBodyBorderPanel.Dock = DockStyle.Fill;
            m_tabBodyBorderPanel.Padding = new Padding(1);
            m_tabBodyBorderPanel.Margin = Padding.Empty;

            m_tabContentPanel.Dock = DockStyle.Fill;
            m_tabContentPanel.Margin = Padding.Empty;
            m_tabBodyBorderPanel.Controls.Add(m_tabContentPanel);

            // The body (Fill) is added before the header (Top). WinForms resolves docking starting
            // from the last-added control, so the header claims the top strip first and the body
            // fills what remains beneath it. Reversing the two Add calls would let the body fill
            // the whole container, with the header overlapping it.
            tabContainer.Controls.Add(m_tabBodyBorderPanel);
            tabContainer.Controls.Add(m_tabHeaderPanel);

            // ── General tab ──────────────────────────────────────────────
            m_generalTabPage.Dock = DockStyle.Fill;
            m_generalTabPage.AutoScroll = true;
            m_generalTabPage.Padding = new Padding(12);
            m_generalTabPage.Margin = Padding.Empty;

            // The initializer's ColumnCount of 2 is replaced by 3 once the three column styles
            // exist. Column 0 is auto-sized for labels, and columns 1 and 2 split the remaining
            // width 70:30. For example, with 876 usable pixels and a 140-pixel label column, 736
            // remain: about 515 go to column 1 and 221 to column 2.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ColumnCount = 2
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            layout.ColumnCount = 3;
            // All six rows size to their content. Row 0 holds the tab and panel names, row 1 the
            // About logo, row 2 logging, row 3 the Hover and Thickness block, row 4 Mass, and row
            // 5 the theme information label. Later code fills rows 3 to 5.
            layout.RowCount = 6;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The 16-pixel left margin indents this label relative to the rows that span from
            // column 0.
            m_aboutDialogLogoLabel.AutoSize = true;
            m_aboutDialogLogoLabel.Anchor = AnchorStyles.Left;
            m_aboutDialogLogoLabel.Text = "About dialog logo";
            m_aboutDialogLogoLabel.Margin = new Padding(16, 6, 12, 0);

            // The path text box takes 100% of the row after the two auto-sized buttons, so Browse
            // and Default keep their text width while the path box absorbs any resize.
            TableLayoutPanel aboutLogoRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 3,
                Margin = Padding.Empty
            };
            aboutLogoRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            aboutLogoRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            aboutLogoRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            m_aboutDialogLogoTextBox.Dock = DockStyle.Fill;
            m_aboutDialogLogoTextBox.Margin = new Padding(0, 0, 8, 0);
            m_aboutDialogLogoTextBox.AccessibleName = "About dialog logo";
            m_aboutDialogLogoTextBox.AccessibleDescription = "Image path for the About dialog logo. Use the default button to restore the bundled Prop-tools logo image.";
            m_aboutDialogLogoBrowseButton.AutoSize = true;
            m_aboutDialogLogoBrowseButton.Text = "Browse...";
            m_aboutDialogLogoBrowseButton.Margin = new Padding(0, 0, 8, 0);
            m_aboutDialogLogoBrowseButton.AccessibleName = "Browse About dialog logo";
            m_aboutDialogLogoBrowseButton.AccessibleDescription = "Selects an image file for the About dialog logo.";
            m_aboutDialogLogoBrowseButton.Click += AboutDialogLogoBrowseButton_Click;
            m_aboutDialogLogoAutoButton.AutoSize = true;
            m_aboutDialogLogoAutoButton.Text = "Default";
            m_aboutDialogLogoAutoButton.Margin = Padding.Empty;
            m_aboutDialogLogoAutoButton.AccessibleName = "Default About dialog logo";
            m_aboutDialogLogoAutoButton.AccessibleDescription = "Restores the bundled Prop-tools logo image for the About dialog.";
            m_aboutDialogLogoAutoButton.Click += AboutDialogLogoAutoButton_Click;

            // The check box has no left margin, so it lines up with the left edge of column 1,
            // directly under the logo path box above it.
            m_enableLoggingCheckBox.AutoSize = true;
            m_enableLoggingCheckBox.Margin = new Padding(0, 0, 8, 0);
            m_enableLoggingCheckBox.Text = "Enable diagnostic logging";
            m_enableLoggingCheckBox.AccessibleName = "Enable diagnostic logging";
            m_enableLoggingCheckBox.AccessibleDescription = "Enables writing Flow diagnostic log entries to the temporary log folder.";
            // The lambda ignores sender and arguments and re-runs UpdateLogFolderLinkLabel
            // whenever the box is ticked or cleared. The link label therefore gets refreshed on
            // every change, starting from the hidden state set just below.
            m_enableLoggingCheckBox.CheckedChanged += (s, e) => UpdateLogFolderLinkLabel();

            m_logFolderLinkLabel.AutoSize = true;
            m_logFolderLinkLabel.Anchor = AnchorStyles.Left;
            m_logFolderLinkLabel.Margin = new Padding(0, 0, 0, 0);
            m_logFolderLinkLabel.Visible = false;
            m_logFolderLinkLabel.AccessibleName = "Log folder";
            m_logFolderLinkLabel.AccessibleDescription = "Opens the folder containing Flow diagnostic logs.";
            m_logFolderLinkLabel.LinkClicked += LogFolderLinkLabel_LinkClicked;

            // WrapContents is false, so the folder link stays on the same line as the logging
            // check box instead of dropping beneath it when space is tight.
            FlowLayoutPanel loggingRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 8, 0, 0),
                Padding = Padding.Empty
            };
            loggingRow.Controls.Add(m_enableLoggingCheckBox);
            loggingRow.Controls.Add(m_logFolderLinkLabel);

            // This label's top margin is set again before it is placed in the layout, and only
            // that later value takes effect.
            m_themeModeInfoLabel.AutoSize = true;
            // A maximum width of 840 with a height of 0 (no limit) makes the auto-sized label wrap
            // long text at 840 pixels and grow taller, instead of widening the General layout.
            m_themeModeInfoLabel.MaximumSize = new Size(840, 0);
            m_themeModeInfoLabel.Margin = new Padding(0, 24, 0, 0);
            // The font is built from the form's Font as it stands at this point, one point larger
            // and italic. A 9-point form font, for example, gives a 10-point italic label.
            m_themeModeInfoLabel.Font = new Font(Font.FontFamily, Font.Size + 1f, FontStyle.Italic);
            m_themeModeInfoLabel.AccessibleName = "Theme and donation information";
            m_themeModeInfoLabel.AccessibleDescription = "Shows the active UI theme entitlement information and opens donation details when available.";
            m_themeModeInfoLabel.Click += ThemeModeInfoLabel_Click;

            // PopulateMassDisplayOptions runs here, before the mass unit and precision combo boxes
            // are given their style, width and place in the mass row further down this method.
            PopulateMassDisplayOptions();

            // Column 0 takes the path box and columns 1 and 2 take the two buttons, matching the
            // three column styles set above.
            aboutLogoRow.Controls.Add(m_aboutDialogLogoTextBox, 0, 0);
            aboutLogoRow.Controls.Add(m_aboutDialogLogoBrowseButton, 1, 0);
            aboutLogoRow.Controls.Add(m_aboutDialogLogoAutoButton, 2, 0);

            // This row holds two label and text box pairs side by side without wrapping. Because
            // the ribbon tab name pair starts hidden, the flow layout skips it, and the property
            // panel name pair starts at the left edge.
            FlowLayoutPanel tabNameRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 6),
                Padding = Padding.Empty
            };

            m_tabNameLabel.AutoSize = true;
            m_tabNameLabel.Anchor = AnchorStyles.Left;
            m_tabNameLabel.Text = "Ribbon Tab Name";
            m_tabNameLabel.Margin = new Padding(0, 6, 8, 0);
            m_tabNameLabel.Visible = false;

            // Both name boxes use PropertiesPanel1MinSize as their width, so they stay the same
            // width as each other whichever pair is visible.
            m_tabNameTextBox.Width = PropertiesPanel1MinSize;
            m_tabNameTextBox.Margin = new Padding(0, 3, 20, 0);
            m_tabNameTextBox.AccessibleName = "Ribbon Tab Name";
            m_tabNameTextBox.AccessibleDescription = "Editable Inventor ribbon tab name for Flow.";
            m_tabNameTextBox.Visible = false;

            m_propertyPanelTitleLabel.AutoSize = true;
            m_propertyPanelTitleLabel.Anchor = AnchorStyles.Left;
            m_propertyPanelTitleLabel.Text = "Property panel name";
            m_propertyPanelTitleLabel.Margin = new Padding(0, 6, 8, 0);

            m_propertyPanelTitleTextBox.Width = PropertiesPanel1MinSize;
            m_propertyPanelTitleTextBox.Margin = new Padding(0, 3, 0, 0);
            m_propertyPanelTitleTextBox.AccessibleName = "Property panel name";
            m_propertyPanelTitleTextBox.AccessibleDescription = "Editable title for the Flow dockable panel.";

            tabNameRow.Controls.Add(m_tabNameLabel);
            tabNameRow.Controls.Add(m_tabNameTextBox);
            tabNameRow.Controls.Add(m_propertyPanelTitleLabel);
            tabNameRow.Controls.Add(m_propertyPanelTitleTextBox);

            // The names row spans all three columns, so it ignores the label column and starts at
            // the page's left edge.
            layout.Controls.Add(tabNameRow, 0, 0);
            layout.SetColumnSpan(tabNameRow, 3);
            // The logo row occupies column 1 only, leaving the 30% column 2 empty beside it, so
            // the path box gets the 70% share rather than the full width.
            layout.Controls.Add(m_aboutDialogLogoLabel, 0, 1);
            layout.Controls.Add(aboutLogoRow, 1, 1);
            // Logging sits in column 1 and spans into column 2, so the check box lines up under
            // the logo path box while column 0 stays empty on that row.
            layout.Controls.Add(loggingRow, 1, 2);
            layout.SetColumnSpan(loggingRow, 2);
            m_generalTabPage.Controls.Add(layout);

            // ── Colour tab ───────────────────────────────────────────────
            m_colourTabPage.Dock = DockStyle.Fill;
            m_colourTabPage.Padding = new Padding(12);
            m_colourTabPage.Margin = Padding.Empty;
            m_colourTabPage.AutoScroll = true;

            // The bottom margin of 10 gives this button, and with it the top row of the Colour
            // page, some space above the colour table.
            m_resetAllColoursButton.Text = "Reset all colors to default";
            m_resetAllColoursButton.AutoSize = true;
            m_resetAllColoursButton.Margin = new Padding(0, 0, 0, 10);
            m_resetAllColoursButton.AccessibleName = "Reset all colors to default";
            m_resetAllColoursButton.AccessibleDescription = "Clears all custom category accent colours so the Inventor theme defaults are used.";
            m_resetAllColoursButton.Click += ResetAllColoursButton_Click;

            m_colourModeLabel.AutoSize = true;
            m_colourModeLabel.Anchor = AnchorStyles.Left;
            m_colourModeLabel.Text = "Edit colours for";
            m_colourModeLabel.Margin = new Padding(0, 6, 8, 0);

            // DropDownList keeps the entry fixed to the two items. Index 0, "Light mode", is
            // selected before SelectedIndexChanged is subscribed, so building the dialog does not
            // trigger UpdateColourPreviews.
            m_colourModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_colourModeComboBox.Width = 120;
            m_colourModeComboBox.Margin = new Padding(0, 0, 12, 0);
            m_colourModeComboBox.Items.AddRange(new object[] { "Light mode", "Dark mode" });
            m_colourModeComboBox.SelectedIndex = 0;
            m_colourModeComboBox.AccessibleName = "Colour mode";
            m_colourModeComboBox.AccessibleDescription = "Chooses whether the colour tab edits light-mode or dark-mode category accents.";
            m_colourModeComboBox.SelectedIndexChanged += (s, e) => UpdateColourPreviews();

            // The colour table is created here rather than beforehand. Four auto-sized columns are
            // followed by a 100% column that takes any leftover width. Dock Top with AutoSize
            // makes its height follow its rows while its width follows the host panel.
            m_colourTablePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 5
            };
            m_colourTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            m_colourTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            m_colourTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            m_colourTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            m_colourTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // The mode label, the mode combo and the reset button form a single non-wrapping line
            // above the colour table.
            FlowLayoutPanel colourTopPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            colourTopPanel.Controls.Add(m_colourModeLabel);
            colourTopPanel.Controls.Add(m_colourModeComboBox);
            colourTopPanel.Controls.Add(m_resetAllColoursButton);

            // This one-cell table exists only to give the scroll host a 100% row, so the host
            // fills the whole Colour page.
            TableLayoutPanel colourTabLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            colourTabLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Panel colourTableScrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                AutoScroll = true
            };
            // The table is added before the top row, and both are docked Top. The later-added top
            // row is docked first, so it takes the topmost strip and the colour table stacks
            // directly below it. Swapping the adds would put the reset row underneath the table.
            colourTableScrollHost.Controls.Add(m_colourTablePanel);
            colourTableScrollHost.Controls.Add(colourTopPanel);
            colourTabLayout.Controls.Add(colourTableScrollHost, 0, 0);
            m_colourTabPage.Controls.Add(colourTabLayout);

            // Every page is docked Fill inside the same content panel, so all of them occupy the
            // same rectangle and overlap. Index 0 is frontmost in WinForms z-order, so the General
            // page added first sits in front of the pages added after it.
            m_tabContentPanel.Controls.Add(m_generalTabPage);
            // Each status string is sent right after its page has been added, so the text names
            // the page just built. With no callback, the null-conditional call does nothing.
            progressCallback?.Invoke("Loading General tab…");
            m_tabContentPanel.Controls.Add(m_colourTabPage);
            progressCallback?.Invoke("Loading Colour tab…");

            // ── Doc Category tab ──────────────────────────────────────────
            m_docCategoryTabPage.Dock = DockStyle.Fill;
            m_docCategoryTabPage.AutoScroll = true;
            m_docCategoryTabPage.Padding = new Padding(12, 8, 12, 8);
            m_docCategoryTabPage.Margin = Padding.Empty;

            // The category editor is a single composite control that fills its page; its internals
            // are built by that control, not here.
            m_docCategoryControl.Dock = DockStyle.Fill;

            // The category control's eight move buttons share EditorArrowButton_Paint with the
            // property, list and list-value move buttons further down, so every move button in the
            // dialog is painted by one handler.
            m_docCategoryControl.MoveCategoryUpButton.Paint += EditorArrowButton_Paint;
            m_docCategoryControl.MoveCategoryDownButton.Paint += EditorArrowButton_Paint;
            m_docCategoryControl.MoveGroupUpButton.Paint += EditorArrowButton_Paint;
            m_docCategoryControl.MoveGroupDownButton.Paint += EditorArrowButton_Paint;
            m_docCategoryControl.MoveGroupPropertyUpButton.Paint += EditorArrowButton_Paint;
            m_docCategoryControl.MoveGroupPropertyDownButton.Paint += EditorArrowButton_Paint;
            m_docCategoryControl.MoveCategoryGroupUpButton.Paint += EditorArrowButton_Paint;
            m_docCategoryControl.MoveCategoryGroupDownButton.Paint += EditorArrowButton_Paint;
            // Each time the category control raises RulesRebuilt, the dialog re-applies its theme
            // to the whole control. This is how controls the category control recreates pick up
            // the current theme colours.
            m_docCategoryControl.RulesRebuilt += (s, e) => ApplyThemeToControl(m_docCategoryControl);

            m_docCategoryTabPage.Controls.Add(m_docCategoryControl);
            m_tabContentPanel.Controls.Add(m_docCategoryTabPage);
            progressCallback?.Invoke("Loading Categories & Groups tab…");

            // ── Properties tab ───────────────────────────────────────────
            m_propertiesTabPage.Dock = DockStyle.Fill;
            m_propertiesTabPage.AutoScroll = true;
            m_propertiesTabPage.Padding = new Padding(12, 8, 12, 8);
            m_propertiesTabPage.Margin = Padding.Empty;

            // No handler is attached to this check box in this method, so toggling it does not
            // trigger any immediate refresh from here.
            m_allowEditingReadOnlyCheckBox.AutoSize = true;
            m_allowEditingReadOnlyCheckBox.Margin = new Padding(0, 0, 0, 4);
            m_allowEditingReadOnlyCheckBox.Text = "Allow editing of properties on read-only files";
            m_allowEditingReadOnlyCheckBox.AccessibleName = "Allow editing of properties on read-only files";
            m_allowEditingReadOnlyCheckBox.AccessibleDescription = "When enabled, property changes can be applied to read-only files. File check-out is handled by Vault and Inventor.";

            // Row 0 sizes to the check box, and rows 1 and 2 split the rest 90:10. With 700 pixels
            // and a 24-pixel check box row, 676 remain: about 608 for the split container and 68
            // for row 2, which gets no control here and shows as blank space under it.
            TableLayoutPanel propPanelsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            propPanelsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            propPanelsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 90f));
            propPanelsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 10f));

            // The check box is wrapped in a panel that grows and shrinks to fit it, so the
            // auto-sized row 0 is exactly as tall as the check box.
            Panel allowEditingRow = new Panel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            allowEditingRow.Controls.Add(m_allowEditingReadOnlyCheckBox);

            // With Panel1 fixed, resizing the dialog keeps the property list pane's width and
            // gives all extra width to the editor pane. IsSplitterFixed set to false still lets
            // the user drag the splitter.
            m_propertiesSplitContainer.Dock = DockStyle.Fill;
            m_propertiesSplitContainer.FixedPanel = FixedPanel.Panel1;
            m_propertiesSplitContainer.IsSplitterFixed = false;
            m_propertiesSplitContainer.Margin = new Padding(0, 0, 0, 12);
            m_propertiesSplitContainer.Panel2.AutoScroll = true;

            // The heading text is the PropertiesTabKey value. The bold font is derived from the
            // label's own current font, not from SystemFonts.
            m_propertiesHeaderLabel.AutoSize = true;
            m_propertiesHeaderLabel.Text = PropertiesTabKey;
            m_propertiesHeaderLabel.Margin = new Padding(0, 0, 0, 6);
            m_propertiesHeaderLabel.Font = new Font(m_propertiesHeaderLabel.Font, FontStyle.Bold);

            // This grid holds the heading in row 0 across both columns, the arrow buttons and list
            // box in row 1, and the add button in row 2. Row 3 is auto-sized and left empty. Row 1
            // is the 100% row, so the list box gets whatever height the other rows leave.
            TableLayoutPanel listArea = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(0, 8, 0, 0),
                Margin = Padding.Empty
            };
            listArea.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            listArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            listArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            listArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            listArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            listArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Anchored Top only, the arrow column sits at the top of its cell and is centred
            // horizontally within the auto-sized column 0. TopDown flow stacks the up button above
            // the down button.
            FlowLayoutPanel arrows = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Anchor = AnchorStyles.Top,
                Margin = new Padding(0, 6, 12, 0)
            };
            // The move buttons are given no text here. They are fixed 28-pixel squares whose face
            // is drawn by EditorArrowButton_Paint.
            m_movePropertyUpButton.Size = new Size(28, 28);
            m_movePropertyUpButton.AccessibleName = "Move property up";
            m_movePropertyUpButton.AccessibleDescription = "Moves the selected property up in the property panel order.";
            m_movePropertyDownButton.Size = new Size(28, 28);
            m_movePropertyDownButton.AccessibleName = "Move property down";
            m_movePropertyDownButton.AccessibleDescription = "Moves the selected property down in the property panel order.";
            m_movePropertyUpButton.Click += MovePropertyUpButton_Click;
            m_movePropertyDownButton.Click += MovePropertyDownButton_Click;
            m_movePropertyUpButton.Paint += EditorArrowButton_Paint;
            m_movePropertyDownButton.Paint += EditorArrowButton_Paint;
            arrows.Controls.Add(m_movePropertyUpButton);
            arrows.Controls.Add(m_movePropertyDownButton);

            // With IntegralHeight off, the list box height is not rounded down to a whole number
            // of item rows, so it fills its docked cell exactly without a gap at the bottom.
            m_propertyListBox.Dock = DockStyle.Fill;
            m_propertyListBox.IntegralHeight = false;
            m_propertyListBox.Margin = Padding.Empty;
            // The Format event is raised only when FormattingEnabled is true.
            // PropertyListBox_Format therefore decides the text shown for each item, and switching
            // formatting off would fall back to each item's ToString().
            m_propertyListBox.FormattingEnabled = true;
            m_propertyListBox.AccessibleName = "Configured property list";
            m_propertyListBox.AccessibleDescription = "Shows the configured properties for the property panel.";
            m_propertyListBox.Format += PropertyListBox_Format;
            m_propertyListBox.SelectedIndexChanged += PropertyListBox_SelectedIndexChanged;
            // The list box has a MouseDown handler as well as a context menu. The Opening handler
            // on the menu runs before each display and can change or cancel what is shown.
            m_propertyListBox.MouseDown += PropertyListBox_MouseDown;
            m_propertyListBox.ContextMenuStrip = m_propertyListContextMenu;
            m_propertyListContextMenu.Opening += PropertyListContextMenu_Opening;
            // The menu holds Duplicate, a separator and Delete, in that order.
            m_propertyListContextMenu.Items.Add(m_duplicatePropertyMenuItem);
            m_duplicatePropertyMenuItem.Click += DuplicatePropertyMenuItem_Click;
            m_propertyListContextMenu.Items.Add(new ToolStripSeparator());
            m_propertyListContextMenu.Items.Add(m_deletePropertyMenuItem);
            m_deletePropertyMenuItem.Click += DeletePropertyMenuItem_Click;

            // ConfigureSecondaryButton receives the visible caption, an accessible name and an
            // accessible description, in that order, as the same call pattern shows for the other
            // secondary buttons. AutoSize is set after it so the button fits the caption.
            ConfigureSecondaryButton(m_addPropertyButton, "+ (add property)", "Add property", "Starts a new property definition.");
            m_addPropertyButton.AutoSize = true;
            m_addPropertyButton.Click += AddPropertyButton_Click;

            listArea.Controls.Add(m_propertiesHeaderLabel, 0, 0);
            listArea.SetColumnSpan(m_propertiesHeaderLabel, 2);
            listArea.Controls.Add(arrows, 0, 1);
            listArea.Controls.Add(m_propertyListBox, 1, 1);
            // Spanning rows 1 and 2 keeps the arrow column beside both the list box and the add
            // button, so the add button lines up under the list box rather than under the arrows.
            listArea.SetRowSpan(arrows, 2);
            listArea.Controls.Add(m_addPropertyButton, 1, 2);

            // The 12-pixel right padding leaves a gap between the list area and the splitter.
            m_propertiesSplitContainer.Panel1.Padding = new Padding(0, 0, 12, 0);
            m_propertiesSplitContainer.Panel1.Controls.Add(listArea);

            // Docked Top and auto-sized with GrowAndShrink, the group box height follows the
            // editor grid inside it rather than the height of Panel2.
            m_propertyEditorGroupBox.Dock = DockStyle.Top;
            m_propertyEditorGroupBox.AutoSize = true;
            m_propertyEditorGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            m_propertyEditorGroupBox.Text = "Property Definition";
            m_propertyEditorGroupBox.Margin = new Padding(0, 4, 0, 0);
            m_propertyEditorGroupBox.Padding = new Padding(12);

            // Column 0 holds the left labels, column 1 the name and display-name boxes, column 2
            // the Type and List? labels, and column 3 the rest. Rows: 0 is name and type, 1 the
            // three flag check boxes, 2 display name and list choice, 3 unique ID with tooltip, 4
            // the linked-list block, 5 the hide rule, and 6 the hide-rule and save/cancel buttons.
            // Rows 1, 4, 5 and 6 span all four columns.
            TableLayoutPanel editor = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 7,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // Column 1 is fixed at 220 pixels, so the name and display-name boxes keep that width.
            // Column 3, at 100%, takes whatever the two auto columns and the 220 leave. In a
            // 700-pixel-wide editor with label columns of 90 and 60 pixels, for example, it gets
            // 330.
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            ConfigurePropertyEditorLabel(m_propertyNameLabel, "Name");
            ConfigurePropertyEditorLabel(m_propertyTypeLabel, "Type");
            // The left margin of 12 on the Type label, and on the List? label below, separates
            // these second-column labels from the boxes in column 1. The bottom margin of 12
            // matches the boxes' bottom spacing.
            m_propertyTypeLabel.Margin = new Padding(12, 6, 12, 12);
            ConfigurePropertyEditorLabel(m_propertyDisplayNameLabel, "Display name");
            ConfigurePropertyEditorLabel(m_propertyIdLabel, "Unique ID");
            m_propertyIdLabel.Margin = new Padding(0, 4, 12, 0);
            // The unique ID label carries a hover tooltip, while the ID box itself is read-only
            // and skipped by Tab.
            m_dialogToolTip.SetToolTip(m_propertyIdLabel, "For internal use");
            ConfigurePropertyEditorLabel(m_propertyListLabel, "List?");
            m_propertyListLabel.Margin = new Padding(12, 6, 12, 12);

            // The name box has both a Leave handler and TextChanged. Leave runs once focus moves
            // out, while PropertyEditor_Changed runs on every keystroke.
            m_propertyNameTextBox.Dock = DockStyle.Fill;
            m_propertyNameTextBox.Margin = new Padding(0, 0, 12, 12);
            m_propertyNameTextBox.AccessibleName = "Property name";
            m_propertyNameTextBox.AccessibleDescription = "Property name used when reading and writing the Inventor property.";
            m_propertyNameTextBox.Leave += PropertyNameTextBox_Leave;
            m_propertyNameTextBox.TextChanged += PropertyEditor_Changed;
            // One AutoCompleteStringCollection is shared by the property name box, the linked-list
            // source box and the hide-if name box, so all three offer the same suggestions.
            // ToArray copies the catalog's names at this moment; entries added to the catalog
            // later do not reach the collection.
            var propertyNameCollection = new AutoCompleteStringCollection();
            propertyNameCollection.AddRange(InventorStandardPropertyCatalog.PropertyNames.ToArray());
            // SuggestAppend shows a drop-down of matching names and also completes the typed text
            // inline. CustomSource limits suggestions to the shared collection.
            m_propertyNameTextBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            m_propertyNameTextBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
            m_propertyNameTextBox.AutoCompleteCustomSource = propertyNameCollection;

            m_propertyTypeComboBox.Anchor = AnchorStyles.Left;
            m_propertyTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_propertyTypeComboBox.Width = 170;
            m_propertyTypeComboBox.Margin = new Padding(0, 0, 0, 12);
            m_propertyTypeComboBox.AccessibleName = "Property type";
            m_propertyTypeComboBox.AccessibleDescription = "Selects whether the property is edited as text, number, or yes/no.";
            // The index of these items, 0 Text, 1 Number and 2 Yes/No, is what the selection
            // represents. SelectedIndex 0 is set before either handler is attached, so the initial
            // "Text" choice raises no change events.
            m_propertyTypeComboBox.Items.AddRange(new object[] { "Text", "Number", "Yes/No" });
            m_propertyTypeComboBox.SelectedIndex = 0;
            // PropertyTypeOrReadOnly_Changed is subscribed before PropertyEditor_Changed, and
            // handlers run in subscription order, so it completes before PropertyEditor_Changed
            // sees the change. The read-only and mandatory check boxes below are wired in the same
            // order.
            m_propertyTypeComboBox.SelectedIndexChanged += PropertyTypeOrReadOnly_Changed;
            m_propertyTypeComboBox.SelectedIndexChanged += PropertyEditor_Changed;

            m_propertyListComboBox.Anchor = AnchorStyles.Left;
            m_propertyListComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_propertyListComboBox.Width = 170;
            m_propertyListComboBox.Margin = new Padding(0, 0, 0, 12);
            m_propertyListComboBox.AccessibleName = "Property list";
            m_propertyListComboBox.AccessibleDescription = "Selects whether this property uses a predefined list of values.";
            m_propertyListComboBox.Items.Add("No list");
            m_propertyListComboBox.Items.Add("Linked lists");
            // With OwnerDrawFixed the combo does not draw item text itself;
            // PropertyListComboBox_DrawItem paints every entry. DrawItem is attached before
            // SelectedIndex is set, and SelectedIndexChanged only after it, so the initial "No
            // list" choice does not trigger PropertyEditor_Changed.
            m_propertyListComboBox.DrawMode = DrawMode.OwnerDrawFixed;
            m_propertyListComboBox.DrawItem += PropertyListComboBox_DrawItem;
            m_propertyListComboBox.SelectedIndex = 0;
            m_propertyListComboBox.SelectedIndexChanged += PropertyEditor_Changed;

            // The label is placed in column 0 of the linked-list block, beside the source property
            // box.
            ConfigurePropertyEditorLabel(m_linkedListPropertyLabel, "Linked list based on iProperty:");
            m_linkedListPropertyLabel.Margin = new Padding(0, 6, 12, 6);

            m_linkedListPropertyTextBox.Dock = DockStyle.Fill;
            m_linkedListPropertyTextBox.Margin = new Padding(0, 0, 12, 8);
            m_linkedListPropertyTextBox.AccessibleName = "Linked list source property";
            m_linkedListPropertyTextBox.AccessibleDescription = "Inventor iProperty name used to select which list this property shows.";
            m_linkedListPropertyTextBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            m_linkedListPropertyTextBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
            m_linkedListPropertyTextBox.AutoCompleteCustomSource = propertyNameCollection;
            m_linkedListPropertyTextBox.TextChanged += PropertyEditor_Changed;

            // Details view with full-row selection and grid lines shows each mapping as one row of
            // property value and list. HideSelection is false, so the selected row stays
            // highlighted when focus moves to the Edit or Delete button.
            m_linkedListMappingsListView.View = View.Details;
            m_linkedListMappingsListView.FullRowSelect = true;
            m_linkedListMappingsListView.GridLines = true;
            m_linkedListMappingsListView.HideSelection = false;
            // The Height of 100 is overridden once the list view is docked Fill into its 106-pixel
            // table row. Its real height is that row less its 8-pixel bottom margin, which is 98.
            m_linkedListMappingsListView.Height = 100;
            m_linkedListMappingsListView.Dock = DockStyle.Fill;
            m_linkedListMappingsListView.Margin = new Padding(0, 0, 12, 8);
            m_linkedListMappingsListView.Columns.Add("Property Value", 150);
            m_linkedListMappingsListView.Columns.Add("List", 180);
            m_linkedListMappingsListView.SelectedIndexChanged += LinkedListMappingsListView_SelectedIndexChanged;

            // The Add, Edit and Delete buttons for mappings sit in one non-wrapping row under the
            // list view.
            FlowLayoutPanel linkedListMappingButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = Padding.Empty
            };
            ConfigureSecondaryButton(m_addLinkedListMappingButton, "Add", "Add linked list mapping", "Adds a linked-list value mapping.");
            ConfigureSecondaryButton(m_editLinkedListMappingButton, "Edit", "Edit linked list mapping", "Edits the selected linked-list value mapping.");
            ConfigureSecondaryButton(m_deleteLinkedListMappingButton, "Delete", "Delete linked list mapping", "Deletes the selected linked-list value mapping.");
            m_addLinkedListMappingButton.Click += AddLinkedListMappingButton_Click;
            m_editLinkedListMappingButton.Click += EditLinkedListMappingButton_Click;
            m_deleteLinkedListMappingButton.Click += DeleteLinkedListMappingButton_Click;
            linkedListMappingButtons.Controls.Add(m_addLinkedListMappingButton);
            linkedListMappingButtons.Controls.Add(m_editLinkedListMappingButton);
            linkedListMappingButtons.Controls.Add(m_deleteLinkedListMappingButton);

            // Every text edit in this box marks the editor as changed, the same as the name,
            // linked-list, tooltip and hide-rule boxes do.
            m_propertyDisplayNameTextBox.Dock = DockStyle.Fill;
            m_propertyDisplayNameTextBox.Margin = new Padding(0, 0, 0, 12);
            m_propertyDisplayNameTextBox.AccessibleName = "Property display name";
            m_propertyDisplayNameTextBox.AccessibleDescription = "Property name shown in the property panel.";
            m_propertyDisplayNameTextBox.TextChanged += PropertyEditor_Changed;

            // The ID box is read-only and has TabStop off, so the user can select and copy the ID
            // but Tab skips over it. Its margin and anchor set here are replaced further down,
            // before it is placed in its row.
            m_propertyIdTextBox.Width = ButtonStripHeight;
            m_propertyIdTextBox.Anchor = AnchorStyles.Left;
            m_propertyIdTextBox.Margin = new Padding(0, 0, 12, 12);
            m_propertyIdTextBox.ReadOnly = true;
            m_propertyIdTextBox.TabStop = false;
            m_propertyIdTextBox.AccessibleName = "Property unique ID";
            m_propertyIdTextBox.AccessibleDescription = "Read-only unique identifier used internally for this configured property.";

            // This left margin is replaced further down, where the check box is moved into the
            // flags row.
            m_isCustomPropertyCheckBox.AutoSize = true;
            m_isCustomPropertyCheckBox.Margin = new Padding(8, 2, 0, 0);
            m_isCustomPropertyCheckBox.Text = "Custom property";
            m_isCustomPropertyCheckBox.AccessibleName = "Custom property";
            m_isCustomPropertyCheckBox.AccessibleDescription = "Treats the property as a custom Inventor property instead of a predefined standard property.";
            m_isCustomPropertyCheckBox.CheckedChanged += PropertyEditor_Changed;
            m_isCustomPropertyCheckBox.Anchor = AnchorStyles.Left;

            m_isReadOnlyPropertyCheckBox.AutoSize = true;
            m_isReadOnlyPropertyCheckBox.Margin = new Padding(8, 2, 0, 0);
            m_isReadOnlyPropertyCheckBox.Text = "Read-only";
            m_isReadOnlyPropertyCheckBox.AccessibleName = "Read-only property";
            m_isReadOnlyPropertyCheckBox.AccessibleDescription = "Shows the property in the panel without allowing edits.";
            m_isReadOnlyPropertyCheckBox.CheckedChanged += PropertyTypeOrReadOnly_Changed;
            m_isReadOnlyPropertyCheckBox.CheckedChanged += PropertyEditor_Changed;
            m_isReadOnlyPropertyCheckBox.Anchor = AnchorStyles.Left;

            m_isMandatoryCheckBox.AutoSize = true;
            m_isMandatoryCheckBox.Margin = new Padding(8, 2, 0, 0);
            m_isMandatoryCheckBox.Text = "Mandatory";
            m_isMandatoryCheckBox.AccessibleName = "Mandatory property";
            m_isMandatoryCheckBox.AccessibleDescription = "Requires a non-empty value before Apply succeeds.";
            // The tooltip spells out the precedence between this property-level flag and the
            // list-level Allow blank setting.
            m_dialogToolTip.SetToolTip(m_isMandatoryCheckBox, "Mandatory overrides 'Allow blank' — a blank value will not be accepted on Apply.");
            m_isMandatoryCheckBox.CheckedChanged += PropertyTypeOrReadOnly_Changed;
            m_isMandatoryCheckBox.CheckedChanged += PropertyEditor_Changed;
            m_isMandatoryCheckBox.Anchor = AnchorStyles.Left;

            // The tooltip box is anchored both left and right later on, so it stretches across the
            // 100% column of the ID row.
            m_propertyTooltipTextBox.Dock = DockStyle.Fill;
            m_propertyTooltipTextBox.Margin = new Padding(0, 0, 0, 8);
            m_propertyTooltipTextBox.AccessibleName = "Property tooltip";
            m_propertyTooltipTextBox.AccessibleDescription = "Optional tooltip shown when hovering over this property in the panel.";
            m_propertyTooltipTextBox.TextChanged += PropertyEditor_Changed;

            // The ID box and the "Tooltip:" label take auto-sized columns, and the tooltip box
            // gets the 100% column, so only the tooltip field widens with the dialog.
            TableLayoutPanel idTooltipRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            idTooltipRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            idTooltipRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            idTooltipRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            idTooltipRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Single FlowLayoutPanel holds all three checkboxes on one row.
            FlowLayoutPanel propertyFlagsRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 6),
                Padding = Padding.Empty
            };
            // Replace the 8px left margins with right margins so the checkboxes align with the Name label
            // and are separated on the same row.
            m_isCustomPropertyCheckBox.Margin = new Padding(0, 2, 16, 0);
            m_isReadOnlyPropertyCheckBox.Margin = new Padding(0, 2, 16, 0);
            m_isMandatoryCheckBox.Margin = new Padding(0, 2, 0, 0);
            // The add order is the left-to-right order: Custom property, Read-only, Mandatory.
            propertyFlagsRow.Controls.Add(m_isCustomPropertyCheckBox);
            propertyFlagsRow.Controls.Add(m_isReadOnlyPropertyCheckBox);
            propertyFlagsRow.Controls.Add(m_isMandatoryCheckBox);

            editor.Controls.Add(m_propertyNameLabel, 0, 0);
            editor.Controls.Add(m_propertyNameTextBox, 1, 0);
            // The type combo is anchored Left and wrapped in a one-cell table, so it keeps its
            // 170-pixel width at the left of column 3 instead of being stretched or centred across
            // it.
            TableLayoutPanel typeCell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            typeCell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            typeCell.Controls.Add(m_propertyTypeComboBox, 0, 0);
            // Row 0 pairs the Type label in column 2 with the wrapped combo in column 3, beside
            // the name label and box in columns 0 and 1.
            editor.Controls.Add(m_propertyTypeLabel, 2, 0);
            editor.Controls.Add(typeCell, 3, 0);
            editor.Controls.Add(propertyFlagsRow, 0, 1);
            editor.SetColumnSpan(propertyFlagsRow, 4);
            editor.Controls.Add(m_propertyDisplayNameLabel, 0, 2);
            editor.Controls.Add(m_propertyDisplayNameTextBox, 1, 2);
            editor.Controls.Add(m_propertyListLabel, 2, 2);
            // This wrapper does the same for the list combo as typeCell does for the type combo.
            TableLayoutPanel listCell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            listCell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            listCell.Controls.Add(m_propertyListComboBox, 0, 0);
            editor.Controls.Add(listCell, 3, 2);

            // The linked-list block has an auto-sized label column and a 100% field column. Rows 1
            // and 2 put the mapping list view and its buttons under the source property box,
            // leaving column 0 empty on those rows.
            TableLayoutPanel linkedListLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 3,
                Margin = new Padding(0, 8, 0, 0),
                Padding = Padding.Empty
            };
            linkedListLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            linkedListLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            linkedListLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The fixed 106-pixel row sets the list view's height regardless of how many mappings
            // it holds; more rows scroll inside the list view.
            linkedListLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 106f));
            linkedListLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            linkedListLayout.Controls.Add(m_linkedListPropertyLabel, 0, 0);
            linkedListLayout.Controls.Add(m_linkedListPropertyTextBox, 1, 0);
            linkedListLayout.Controls.Add(m_linkedListMappingsListView, 1, 1);
            linkedListLayout.Controls.Add(linkedListMappingButtons, 1, 2);

            // These values replace the margin and anchor given to the ID box earlier. Only this
            // 1-pixel top and 8-pixel right margin apply, because the earlier values are
            // overwritten before the box is placed.
            m_propertyIdTextBox.Margin = new Padding(0, 1, 8, 0);
            m_propertyIdTextBox.Anchor = AnchorStyles.Left;
            m_propertyTooltipTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            // The label is local and needs no field, because nothing changes it after
            // construction.
            Label tooltipLabel = new Label
            {
                Text = "Tooltip:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(8, 4, 8, 0)
            };

            idTooltipRow.Controls.Add(m_propertyIdTextBox, 0, 0);
            idTooltipRow.Controls.Add(tooltipLabel, 1, 0);
            idTooltipRow.Controls.Add(m_propertyTooltipTextBox, 2, 0);

            // The ID label sits in column 0, and the ID/tooltip row spans columns 1 to 3, so the
            // tooltip box can stretch to the editor's right edge.
            editor.Controls.Add(m_propertyIdLabel, 0, 3);
            editor.Controls.Add(idTooltipRow, 1, 3);
            editor.SetColumnSpan(idTooltipRow, 3);
            editor.Controls.Add(linkedListLayout, 0, 4);
            editor.SetColumnSpan(linkedListLayout, 4);

            // The hide-rule grid alternates label and field columns: auto, fixed 110, auto, fixed
            // 220. Row 0 holds the "Hide if:" caption across all columns, row 1 source type and
            // name, and row 2 operator and value. Row 3 is auto-sized and left empty. The 12-pixel
            // right padding keeps the fixed columns off the group box edge.
            TableLayoutPanel hideRuleLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = new Padding(0, 0, 12, 0)
            };
            hideRuleLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            hideRuleLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            hideRuleLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            hideRuleLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f));
            hideRuleLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            hideRuleLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            hideRuleLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            hideRuleLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // This caption's italic font is derived from SystemFonts.DefaultFont, not from the
            // form's font, so it does not follow a change to the dialog's Font.
            Label hideIfLabel = new Label
            {
                AutoSize = true,
                Text = "Hide if:",
                Margin = new Padding(0, 4, 0, 4),
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Italic)
            };

            Label hideRuleTypeLabel = new Label
            {
                Text = "Source type:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 4, 8, 4)
            };

            // "Property" is index 0 and "Special" is index 1. The default is set before the lambda
            // below is attached, so construction does not run UpdateHideRuleControls.
            m_hideIfSourceTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_hideIfSourceTypeComboBox.Dock = DockStyle.Fill;
            m_hideIfSourceTypeComboBox.Margin = new Padding(0, 2, 8, 4);
            m_hideIfSourceTypeComboBox.Items.AddRange(new object[] { "Property", "Special" });
            m_hideIfSourceTypeComboBox.SelectedIndex = 0;
            m_hideIfSourceTypeComboBox.AccessibleName = "Hide-if source type";
            // UpdateHideRuleControls runs on every source type change. The editor button state is
            // refreshed only while m_ignorePropertyEvents is false, so loading a definition with
            // that flag set can change the source type without the buttons reacting.
            m_hideIfSourceTypeComboBox.SelectedIndexChanged += (s, e) =>
            {
                UpdateHideRuleControls();
                if (!m_ignorePropertyEvents) UpdatePropertyEditorButtonState();
            };

            // This label and m_hideIfValueLabel are created here and stored in fields rather than
            // locals, so other members can reach them later, for example to change their text or
            // visibility.
            m_hideRuleNameLabel = new Label
            {
                Text = "iProperty name:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(12, 4, 8, 4)
            };

            // The minimum width of 180 keeps the name box usable even if its 220-pixel column is
            // squeezed.
            m_hideIfPropertyNameTextBox.Margin = new Padding(0, 2, 0, 4);
            m_hideIfPropertyNameTextBox.Dock = DockStyle.Fill;
            m_hideIfPropertyNameTextBox.MinimumSize = new Size(180, 0);
            m_hideIfPropertyNameTextBox.AccessibleName = "Hide-if property name";
            m_hideIfPropertyNameTextBox.AccessibleDescription = "Inventor property name to evaluate for the hide rule.";
            m_hideIfPropertyNameTextBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            m_hideIfPropertyNameTextBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
            // This box uses the same suggestion collection as the property name box, so the hide
            // rule can be written against any catalogued property name.
            m_hideIfPropertyNameTextBox.AutoCompleteCustomSource = propertyNameCollection;
            m_hideIfPropertyNameTextBox.TextChanged += PropertyEditor_Changed;

            Label hideRuleOperatorLabel = new Label
            {
                Text = "Operator:",
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, 2, 8, 0)
            };

            m_hideIfValueLabel = new Label
            {
                Text = "Value:",
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(12, 2, 8, 0)
            };

            // The operator has two entries, "Is" at index 0 and "Is not" at index 1. Its default
            // is selected before PropertyEditor_Changed is attached.
            m_hideIfOperatorComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_hideIfOperatorComboBox.Dock = DockStyle.Fill;
            m_hideIfOperatorComboBox.Margin = new Padding(0, 0, 8, 4);
            m_hideIfOperatorComboBox.Items.AddRange(new object[] { "Is", "Is not" });
            m_hideIfOperatorComboBox.SelectedIndex = 0;
            m_hideIfOperatorComboBox.AccessibleName = "Hide-if operator";
            m_hideIfOperatorComboBox.SelectedIndexChanged += PropertyEditor_Changed;

            // The value text box and the sub-type combo below are both docked Fill inside
            // hideRuleValuePanel, so they occupy the same rectangle.
            m_hideIfValueTextBox.Margin = Padding.Empty;
            m_hideIfValueTextBox.Dock = DockStyle.Fill;
            m_hideIfValueTextBox.MinimumSize = new Size(180, 0);
            m_hideIfValueTextBox.AccessibleName = "Hide-if value";
            m_hideIfValueTextBox.AccessibleDescription = "Value compared against the iProperty or sub-type.";
            m_hideIfValueTextBox.TextChanged += PropertyEditor_Changed;

            // The three sub-type entries are fixed. The combo starts hidden with index 0 chosen,
            // so by default the free-text value box is the one visible in the shared cell.
            m_hideIfSubTypeValueComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_hideIfSubTypeValueComboBox.Dock = DockStyle.Fill;
            m_hideIfSubTypeValueComboBox.Margin = Padding.Empty;
            m_hideIfSubTypeValueComboBox.MinimumSize = new Size(180, 0);
            m_hideIfSubTypeValueComboBox.Visible = false;
            m_hideIfSubTypeValueComboBox.AccessibleName = "Hide-if document sub-type value";
            m_hideIfSubTypeValueComboBox.Items.AddRange(new object[] { "Sheet metal", "Weldment assembly", "Content Center part" });
            m_hideIfSubTypeValueComboBox.SelectedIndex = 0;
            m_hideIfSubTypeValueComboBox.SelectedIndexChanged += PropertyEditor_Changed;

            // This panel lets two alternative value controls share column 3 of row 2; whichever is
            // visible covers the whole cell.
            Panel hideRuleValuePanel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 4)
            };
            hideRuleValuePanel.Controls.Add(m_hideIfValueTextBox);
            hideRuleValuePanel.Controls.Add(m_hideIfSubTypeValueComboBox);

            // The Clear and Test buttons get their captions and accessible texts from
            // ConfigureSecondaryButton, after which their margins are overridden.
            ConfigureSecondaryButton(m_clearHideRuleButton, "Clear", "Clear hide rule", "Removes the hide rule for this property.");
            m_clearHideRuleButton.Margin = new Padding(0, 2, 8, 0);
            m_clearHideRuleButton.Click += ClearHideRuleButton_Click;
            ConfigureSecondaryButton(m_testHideRuleButton, "Test on document", "Test hide rule", "Tests the hide rule against the currently active Inventor document.");
            m_testHideRuleButton.Margin = new Padding(0, 2, 0, 0);
            m_testHideRuleButton.Click += TestHideRuleButton_Click;

            // Docked Left, these buttons hug the left edge of their cell.
            FlowLayoutPanel hideRuleButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = Padding.Empty
            };
            hideRuleButtons.Controls.Add(m_clearHideRuleButton);
            hideRuleButtons.Controls.Add(m_testHideRuleButton);

            hideRuleLayout.Controls.Add(hideIfLabel, 0, 0);
            hideRuleLayout.SetColumnSpan(hideIfLabel, 4);
            hideRuleLayout.Controls.Add(hideRuleTypeLabel, 0, 1);
            hideRuleLayout.Controls.Add(m_hideIfSourceTypeComboBox, 1, 1);
            hideRuleLayout.Controls.Add(m_hideRuleNameLabel, 2, 1);
            hideRuleLayout.Controls.Add(m_hideIfPropertyNameTextBox, 3, 1);
            hideRuleLayout.Controls.Add(hideRuleOperatorLabel, 0, 2);
            hideRuleLayout.Controls.Add(m_hideIfOperatorComboBox, 1, 2);
            hideRuleLayout.Controls.Add(m_hideIfValueLabel, 2, 2);
            hideRuleLayout.Controls.Add(hideRuleValuePanel, 3, 2);

            // Column 0 is auto-sized for the hide-rule buttons, and column 1 takes the rest, so
            // the save/cancel group can sit at the far right.
            TableLayoutPanel actionButtonsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = Padding.Empty,
                Margin = new Padding(0, 2, 0, 0)
            };
            actionButtonsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actionButtonsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            ConfigureSecondaryButton(m_savePropertyButton, "Save property", "Save property", "Saves the property definition shown in the editor.");
            ConfigureSecondaryButton(m_cancelPropertyButton, "Cancel", "Cancel property", "Clears the current property editor without saving changes.");
            m_savePropertyButton.Click += SavePropertyButton_Click;
            m_cancelPropertyButton.Click += CancelPropertyButton_Click;

            // The flow runs right to left and is docked Right, so the first button added, Save
            // property, ends up rightmost, with Cancel to its left.
            FlowLayoutPanel actionButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoSize = true
            };
            actionButtons.Controls.Add(m_savePropertyButton);
            actionButtons.Controls.Add(m_cancelPropertyButton);

            actionButtonsLayout.Controls.Add(hideRuleButtons, 0, 0);
            actionButtonsLayout.Controls.Add(actionButtons, 1, 0);
            // The hide-rule grid fills row 5 and the button row fills row 6, both spanning all
            // four editor columns.
            editor.Controls.Add(hideRuleLayout, 0, 5);
            editor.SetColumnSpan(hideRuleLayout, 4);
            editor.Controls.Add(actionButtonsLayout, 0, 6);
            editor.SetColumnSpan(actionButtonsLayout, 4);

            // The editor grid goes into the group box, and the group box into the right-hand pane
            // of the split container.
            m_propertyEditorGroupBox.Controls.Add(editor);
            m_propertiesSplitContainer.Panel2.Controls.Add(m_propertyEditorGroupBox);

            // Only rows 0 and 1 receive controls; the 10% row 2 is left empty below the split
            // container.
            propPanelsLayout.Controls.Add(allowEditingRow, 0, 0);
            propPanelsLayout.Controls.Add(m_propertiesSplitContainer, 0, 1);
            propPanelsLayout.SetRowSpan(m_propertiesSplitContainer, 1);
            m_propertiesTabPage.Controls.Add(propPanelsLayout);
            m_tabContentPanel.Controls.Add(m_propertiesTabPage);
            progressCallback?.Invoke("Loading Properties tab…");

            // ── Lists tab ────────────────────────────────────────────────
            m_listsSplitContainer.Dock = DockStyle.Fill;
            // With Panel1 fixed, window resizing only changes the width of the list editor pane.
            // The splitter can still be dragged.
            m_listsSplitContainer.FixedPanel = FixedPanel.Panel1;
            m_listsSplitContainer.IsSplitterFixed = false;
            m_listsSplitContainer.Margin = new Padding(0, 0, 0, 12);
            m_listsSplitContainer.Panel2.AutoScroll = true;

            // The lists area uses the same grid as the property list area: heading in row 0,
            // arrows and list box in row 1, add button in row 2, and an empty auto row 3.
            TableLayoutPanel listsArea = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(0, 8, 0, 0),
                Margin = Padding.Empty
            };
            listsArea.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            listsArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            listsArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            listsArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            listsArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            listsArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The heading shows the ListsTabKey value in a bold version of the label's own font.
            m_listsHeaderLabel.AutoSize = true;
            m_listsHeaderLabel.Text = ListsTabKey;
            m_listsHeaderLabel.Margin = new Padding(0, 0, 0, 6);
            m_listsHeaderLabel.Font = new Font(m_listsHeaderLabel.Font, FontStyle.Bold);

            // Anchored Top only, the arrow stack sits at the top of its column and is centred
            // horizontally.
            FlowLayoutPanel listsArrows = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Anchor = AnchorStyles.Top,
                Margin = new Padding(0, 6, 12, 0)
            };
            // These two move buttons get accessible names but no accessible descriptions, unlike
            // the property move buttons.
            m_moveListUpButton.Size = new Size(28, 28);
            m_moveListDownButton.Size = new Size(28, 28);
            m_moveListUpButton.AccessibleName = "Move list up";
            m_moveListDownButton.AccessibleName = "Move list down";
            m_moveListUpButton.Click += MoveListUpButton_Click;
            m_moveListDownButton.Click += MoveListDownButton_Click;
            m_moveListUpButton.Paint += EditorArrowButton_Paint;
            m_moveListDownButton.Paint += EditorArrowButton_Paint;
            listsArrows.Controls.Add(m_moveListUpButton);
            listsArrows.Controls.Add(m_moveListDownButton);

            // IntegralHeight off lets the list box fill its cell exactly. As with the property
            // list, a MouseDown handler runs alongside the context menu.
            m_listsListBox.Dock = DockStyle.Fill;
            m_listsListBox.IntegralHeight = false;
            m_listsListBox.Margin = Padding.Empty;
            m_listsListBox.SelectedIndexChanged += ListsListBox_SelectedIndexChanged;
            m_listsListBox.MouseDown += ListsListBox_MouseDown;
            // The list context menu holds only Delete, and no Opening handler is attached to it in
            // this method.
            m_listsListBox.ContextMenuStrip = m_listsListContextMenu;
            m_listsListContextMenu.Items.Add(m_deleteListMenuItem);
            m_deleteListMenuItem.Click += DeleteListMenuItem_Click;

            ConfigureSecondaryButton(m_addListButton, "+ (add list)", "Add list", "Starts a new list definition.");
            m_addListButton.AutoSize = true;
            m_addListButton.Click += AddListButton_Click;

            // The header spans both columns, the arrows span rows 1 and 2, and the add button sits
            // under the list box in column 1.
            listsArea.Controls.Add(m_listsHeaderLabel, 0, 0);
            listsArea.SetColumnSpan(m_listsHeaderLabel, 2);
            listsArea.Controls.Add(listsArrows, 0, 1);
            listsArea.Controls.Add(m_listsListBox, 1, 1);
            listsArea.SetRowSpan(listsArrows, 2);
            listsArea.Controls.Add(m_addListButton, 1, 2);

            // The 12-pixel right padding separates the lists area from the splitter.
            m_listsSplitContainer.Panel1.Padding = new Padding(0, 0, 12, 0);
            m_listsSplitContainer.Panel1.Controls.Add(listsArea);

            // Unlike the property editor group box, this one is docked Fill and not auto-sized, so
            // it always takes the full height of Panel2.
            m_listEditorGroupBox.Dock = DockStyle.Fill;
            m_listEditorGroupBox.Text = "List Definition";
            m_listEditorGroupBox.Margin = new Padding(0, 4, 0, 0);
            m_listEditorGroupBox.Padding = new Padding(12);

            // Main layout: 4 columns, 4 rows
            // Row 0: [Name label] [Name textbox] [Values label] [Values area spanning rows 0-2]
            // Row 1: [spacer]     [List only checkbox] [Allow blank checkbox]
            // Row 3: [Save / Cancel spanning all 4 cols]
            TableLayoutPanel listEditor = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // The two percent columns share what is left after the 95-pixel absolute column and
            // the auto-sized column 2. With a 600-pixel editor and a 60-pixel Values label, 445
            // remain: about 169 go to the name box column and 276 to the values column.
            listEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95f));  // col 0: Name label
            listEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38f));   // col 1: Name textbox (wide)
            listEditor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));       // col 2: Values label
            listEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62f));   // col 3: Values list box (wide)
            listEditor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            listEditor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 2 is the only percent row. Because the values area spans rows 0 to 2, this row
            // absorbs extra height and lets the values list box grow, while the name and check box
            // rows stay at their natural height.
            listEditor.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            listEditor.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            ConfigurePropertyEditorLabel(m_listNameLabel, "Name");
            m_listNameTextBox.Dock = DockStyle.Fill;
            m_listNameTextBox.Margin = new Padding(0, 0, 12, 12);
            m_listNameTextBox.TextChanged += ListEditor_Changed;

            // CategoryItem and the Sub-item to combo each have their own handler, not
            // ListEditor_Changed. They apply to individual values, not to the list definition as a
            // whole.
            m_listValueCategoryCheckBox.AutoSize = true;
            m_listValueCategoryCheckBox.Text = "Category item";
            m_listValueCategoryCheckBox.Margin = new Padding(0, 0, 12, 8);
            m_listValueCategoryCheckBox.CheckedChanged += ListValueCategoryCheckBox_CheckedChanged;

            ConfigurePropertyEditorLabel(m_listValueSubItemToLabel, "Sub-item to");
            m_listValueSubItemToLabel.Margin = new Padding(0, 0, 6, 8);

            m_listValueSubItemToComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_listValueSubItemToComboBox.Width = 180;
            m_listValueSubItemToComboBox.Margin = new Padding(0, 0, 12, 8);
            // With DisplayMember set to "Name", each item added to this combo is shown by its Name
            // property.
            m_listValueSubItemToComboBox.DisplayMember = "Name";
            m_listValueSubItemToComboBox.SelectedIndexChanged += ListValueSubItemToComboBox_SelectedIndexChanged;

            // Both list-level check boxes report changes through ListEditor_Changed, the same
            // handler as the name box.
            m_listOnlyCheckBox.AutoSize = true;
            m_listOnlyCheckBox.Text = "List only";
            m_listOnlyCheckBox.Margin = new Padding(0, 0, 12, 12);
            m_listOnlyCheckBox.CheckedChanged += ListEditor_Changed;

            m_allowBlankCheckBox.AutoSize = true;
            m_allowBlankCheckBox.Text = "Allow blank";
            m_allowBlankCheckBox.Margin = new Padding(12, 0, 12, 12);
            m_allowBlankCheckBox.CheckedChanged += ListEditor_Changed;

            ConfigurePropertyEditorLabel(m_listValuesLabel, "Values");
            m_listValuesLabel.Margin = new Padding(12, 6, 12, 12);

            // The values area has a 100% list column and an auto-sized arrow column. Its rows are
            // the list box (100%), the category/sub-item row and the add/edit/delete buttons.
            TableLayoutPanel listValuesArea = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            listValuesArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            listValuesArea.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            listValuesArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            listValuesArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            listValuesArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            m_listValuesListBox.Dock = DockStyle.Fill;
            m_listValuesListBox.IntegralHeight = false;
            m_listValuesListBox.Margin = new Padding(0, 0, 8, 8);
            m_listValuesListBox.FormattingEnabled = true;
            // MultiExtended lets the user select several values at once with Shift and Ctrl
            // clicks, as well as single values.
            m_listValuesListBox.SelectionMode = SelectionMode.MultiExtended;
            // As with the property list, ListValuesListBox_Format supplies each item's display
            // text, and this works only because FormattingEnabled is true.
            m_listValuesListBox.Format += ListValuesListBox_Format;
            m_listValuesListBox.SelectedIndexChanged += ListValuesListBox_SelectedIndexChanged;
            // KeyDown is handled on the values list box, so keyboard actions there run through
            // ListValuesListBox_KeyDown.
            m_listValuesListBox.KeyDown += ListValuesListBox_KeyDown;

            // The value arrows are not anchored, so they sit at the top-left of the auto-sized
            // column 1, beside the values list box.
            FlowLayoutPanel listValuesArrows = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Margin = Padding.Empty
            };
            m_moveListValueUpButton.Size = new Size(28, 28);
            m_moveListValueDownButton.Size = new Size(28, 28);
            m_moveListValueUpButton.Click += MoveListValueUpButton_Click;
            m_moveListValueDownButton.Click += MoveListValueDownButton_Click;
            m_moveListValueUpButton.Paint += EditorArrowButton_Paint;
            m_moveListValueDownButton.Paint += EditorArrowButton_Paint;
            listValuesArrows.Controls.Add(m_moveListValueUpButton);
            listValuesArrows.Controls.Add(m_moveListValueDownButton);

            // Add, Edit and Delete for values sit in one non-wrapping row under the
            // category/sub-item row.
            FlowLayoutPanel listValuesButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = Padding.Empty
            };
            ConfigureSecondaryButton(m_addListValueButton, "+ (add)", "Add list value", "Adds one or more values to the list. Paste multiple lines at once.");
            ConfigureSecondaryButton(m_editListValueButton, "Edit", "Edit selected value(s)", "Opens an editor for the selected value(s).");
            ConfigureSecondaryButton(m_deleteListValueButton, "- (delete)", "Delete list value", "Deletes the selected item(s).");
            m_addListValueButton.Click += AddListValueButton_Click;
            m_editListValueButton.Click += EditListValueButton_Click;
            m_deleteListValueButton.Click += DeleteListValueButton_Click;
            listValuesButtons.Controls.Add(m_addListValueButton);
            listValuesButtons.Controls.Add(m_editListValueButton);
            listValuesButtons.Controls.Add(m_deleteListValueButton);

            // Context menu for the list values box (add / edit / delete)
            m_listValuesContextMenu.Items.Add(m_addListValueMenuItem);
            m_listValuesContextMenu.Items.Add(m_editListValueMenuItem);
            m_listValuesContextMenu.Items.Add(new ToolStripSeparator());
            m_listValuesContextMenu.Items.Add(m_deleteListValueMenuItem);
            // The context menu items reuse the Add, Edit and Delete button handlers, so both entry
            // points behave the same. ListValuesContextMenu_Opening runs before each display of
            // the menu.
            m_addListValueMenuItem.Click += AddListValueButton_Click;
            m_editListValueMenuItem.Click += EditListValueButton_Click;
            m_deleteListValueMenuItem.Click += DeleteListValueButton_Click;
            m_listValuesContextMenu.Opening += ListValuesContextMenu_Opening;
            m_listValuesListBox.ContextMenuStrip = m_listValuesContextMenu;

            // The category check box, the "Sub-item to" label and its combo share a single
            // non-wrapping line under the values list box.
            FlowLayoutPanel listValueExtrasRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6)
            };
            listValueExtrasRow.Controls.Add(m_listValueCategoryCheckBox);
            listValueExtrasRow.Controls.Add(m_listValueSubItemToLabel);
            listValueExtrasRow.Controls.Add(m_listValueSubItemToComboBox);

            // Column 1 holds the arrows only in row 0. The extras and button rows occupy column 0
            // alone, under the list box.
            listValuesArea.Controls.Add(m_listValuesListBox, 0, 0);
            listValuesArea.Controls.Add(listValuesArrows, 1, 0);
            listValuesArea.Controls.Add(listValueExtrasRow, 0, 1);
            listValuesArea.Controls.Add(listValuesButtons, 0, 2);

            // Right-to-left flow puts Save list, added first, at the right, with Cancel to its
            // left.
            FlowLayoutPanel listActionButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0),
                Padding = Padding.Empty,
                AutoSize = true
            };
            ConfigureSecondaryButton(m_saveListButton, "Save list", "Save list", "Saves the list definition.");
            ConfigureSecondaryButton(m_cancelListButton, "Cancel", "Cancel list", "Clears without saving.");
            m_saveListButton.Click += SaveListButton_Click;
            m_cancelListButton.Click += CancelListButton_Click;
            listActionButtons.Controls.Add(m_saveListButton);
            listActionButtons.Controls.Add(m_cancelListButton);

            listEditor.Controls.Add(m_listNameLabel, 0, 0);
            listEditor.Controls.Add(m_listNameTextBox, 1, 0);
            listEditor.Controls.Add(m_listValuesLabel, 2, 0);
            listEditor.Controls.Add(listValuesArea, 3, 0);
            // Spanning rows 0 to 2 places the values area beside the name row, the check box row
            // and the stretching row 2.
            listEditor.SetRowSpan(listValuesArea, 3);
            listEditor.Controls.Add(m_listOnlyCheckBox, 1, 1);
            listEditor.Controls.Add(m_allowBlankCheckBox, 2, 1);
            listEditor.Controls.Add(listActionButtons, 0, 3);
            listEditor.SetColumnSpan(listActionButtons, 4);

            // The list editor grid goes into its group box, and the group box into the right-hand
            // pane of the lists split container.
            m_listEditorGroupBox.Controls.Add(listEditor);
            m_listsSplitContainer.Panel2.Controls.Add(m_listEditorGroupBox);

            m_listsTabPage.Dock = DockStyle.Fill;
            m_listsTabPage.AutoScroll = true;
            m_listsTabPage.Padding = new Padding(12, 8, 12, 8);
            m_listsTabPage.Margin = Padding.Empty;

            // The lists page repeats the 90:10 split. Row 0 holds the split container, and row 1
            // receives no control.
            TableLayoutPanel listsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            listsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 90f));
            listsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 10f));
            listsLayout.Controls.Add(m_listsSplitContainer, 0, 0);
            m_listsTabPage.Controls.Add(listsLayout);

            // The Lists page is the last page added to m_tabContentPanel in this method, so it is
            // furthest back in the z-order.
            m_tabContentPanel.Controls.Add(m_listsTabPage);
            progressCallback?.Invoke("Loading Lists tab…");

            // ── Other tab ─────────────────────────────────────────────────
            m_otherTabPage.Dock = DockStyle.Fill;
            m_otherTabPage.Padding = new Padding(12);
            m_otherTabPage.Margin = Padding.Empty;

            // This heading's margin is set again further down, with a 20-pixel top margin that
            // separates the Thickness section from the Hover rows above it.
            Label thicknessSectionLabel = new Label
            {
                AutoSize = true,
                Text = "Thickness analysis",
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8)
            };

            // Neither the check box nor the length box has a handler here. Their values are only
            // read by other members, and the text box does no input checking of its own.
            m_thicknessShowRayCheckBox.AutoSize = true;
            m_thicknessShowRayCheckBox.Text = "Show ray";
            m_thicknessShowRayCheckBox.Margin = new Padding(0, 3, 12, 0);
            m_thicknessShowRayCheckBox.AccessibleName = "Show ray";
            m_thicknessShowRayCheckBox.AccessibleDescription = "Shows the thickness measurement ray graphic in the viewport when hovering over a surface.";

            Label rayLengthLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Text = "Length (mm) orange attack ray",
                Margin = new Padding(0, 3, 6, 0)
            };

            m_thicknessRayLengthTextBox.Width = 60;
            m_thicknessRayLengthTextBox.Margin = Padding.Empty;
            m_thicknessRayLengthTextBox.AccessibleName = "Length (mm) orange attack ray";
            m_thicknessRayLengthTextBox.AccessibleDescription = "Length in millimetres of the orange normal ray. Use 0 to show only the red thickness ray.";

            // The check box, length label and length box stay on one unwrapped line.
            FlowLayoutPanel rayRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty
            };
            rayRow.Controls.Add(m_thicknessShowRayCheckBox);
            rayRow.Controls.Add(rayLengthLabel);
            rayRow.Controls.Add(m_thicknessRayLengthTextBox);

            // Both section headings use a bold font derived from SystemFonts.DefaultFont,
            // independent of the form's Font.
            Label hoverSectionLabel = new Label
            {
                AutoSize = true,
                Text = "Hover",
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8)
            };

            // The hover row puts the group label, the group combo and the thumbnail check box on a
            // single line. The combo receives no items in this method.
            FlowLayoutPanel hoverRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 8)
            };
            Label tooltipGroupLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Text = "Property group:",
                Margin = new Padding(0, 3, 8, 0)
            };
            m_hoverPropertyGroupComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_hoverPropertyGroupComboBox.Width = 200;
            m_hoverPropertyGroupComboBox.Margin = Padding.Empty;
            m_hoverPropertyGroupComboBox.AccessibleName = "Hover tooltip property group";
            m_hoverPropertyGroupComboBox.AccessibleDescription = "Property group shown in Hover tooltips. 'Default properties' uses built-in behavior.";
            // Hover starts with the thumbnail on, and Thickness starts with it off. These defaults
            // are set with no handlers attached, so they raise nothing during construction.
            m_hoverShowThumbnailCheckBox.AutoSize = true;
            m_hoverShowThumbnailCheckBox.Text = "Show thumbnail";
            m_hoverShowThumbnailCheckBox.Checked = true;
            m_hoverShowThumbnailCheckBox.Margin = new Padding(12, 1, 0, 0);
            hoverRow.Controls.Add(tooltipGroupLabel);
            hoverRow.Controls.Add(m_hoverPropertyGroupComboBox);
            hoverRow.Controls.Add(m_hoverShowThumbnailCheckBox);

            // The opacity box has no range checking of its own; the 75 to 100 range appears only
            // in its accessible description and the hint label below.
            FlowLayoutPanel hoverOpacityRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 8)
            };
            Label hoverOpacityLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Text = "Opacity (%)",
                Margin = new Padding(0, 3, 8, 0)
            };
            // Both opacity boxes reuse ButtonStripHeight as their width, so they stay the same
            // width as each other and as the unique ID box.
            m_hoverTooltipOpacityTextBox.Width = ButtonStripHeight;
            m_hoverTooltipOpacityTextBox.Margin = Padding.Empty;
            m_hoverTooltipOpacityTextBox.AccessibleName = "Hover tooltip opacity";
            m_hoverTooltipOpacityTextBox.AccessibleDescription = "Sets Hover tooltip opacity. Enter a value from 75 to 100, where 100 is fully opaque.";
            hoverOpacityRow.Controls.Add(hoverOpacityLabel);
            hoverOpacityRow.Controls.Add(m_hoverTooltipOpacityTextBox);

            Label hoverOpacityHintLabel = new Label
            {
                AutoSize = true,
                Text = "100% = no transparency. 75% = lowest acceptable value.",
                Margin = new Padding(0, 0, 0, 8)
            };

            // ── Thickness tooltip row ────────────────────────────────────────
            thicknessSectionLabel.Margin = new Padding(0, 20, 0, 8);

            // The Thickness group row copies the Hover row's structure: label, 200-pixel combo and
            // thumbnail check box.
            FlowLayoutPanel thicknessGroupRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 0)
            };
            Label thicknessGroupLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Text = "Property group:",
                Margin = new Padding(0, 3, 8, 0)
            };
            m_thicknessTooltipGroupComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_thicknessTooltipGroupComboBox.Width = 200;
            m_thicknessTooltipGroupComboBox.Margin = Padding.Empty;
            m_thicknessTooltipGroupComboBox.AccessibleName = "Thickness tooltip property group";
            m_thicknessTooltipGroupComboBox.AccessibleDescription = "Property group shown in Thickness tooltips. 'Default properties' uses built-in behavior.";
            m_thicknessShowThumbnailCheckBox.AutoSize = true;
            m_thicknessShowThumbnailCheckBox.Text = "Show thumbnail";
            m_thicknessShowThumbnailCheckBox.Checked = false;
            m_thicknessShowThumbnailCheckBox.Margin = new Padding(12, 1, 0, 0);
            thicknessGroupRow.Controls.Add(thicknessGroupLabel);
            thicknessGroupRow.Controls.Add(m_thicknessTooltipGroupComboBox);
            thicknessGroupRow.Controls.Add(m_thicknessShowThumbnailCheckBox);

            // The Thickness opacity row mirrors the Hover opacity row, with its own label and text
            // box.
            FlowLayoutPanel thicknessOpacityRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 8)
            };
            Label thicknessOpacityLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Text = "Opacity (%)",
                Margin = new Padding(0, 3, 8, 0)
            };
            m_thicknessTooltipOpacityTextBox.Width = ButtonStripHeight;
            m_thicknessTooltipOpacityTextBox.Margin = Padding.Empty;
            m_thicknessTooltipOpacityTextBox.AccessibleName = "Thickness tooltip opacity";
            m_thicknessTooltipOpacityTextBox.AccessibleDescription = "Sets Thickness tooltip opacity. Enter a value from 75 to 100, where 100 is fully opaque.";
            thicknessOpacityRow.Controls.Add(thicknessOpacityLabel);
            thicknessOpacityRow.Controls.Add(m_thicknessTooltipOpacityTextBox);

            Label thicknessOpacityHintLabel = new Label
            {
                AutoSize = true,
                Text = "100% = no transparency. 75% = lowest acceptable value.",
                Margin = new Padding(0, 0, 0, 8)
            };

            // m_otherLayout is a single-column table of nine auto-sized rows that stacks the Hover
            // and Thickness sections, in that order, one control per row.
            m_otherLayout.Dock = DockStyle.Top;
            m_otherLayout.AutoSize = true;
            m_otherLayout.ColumnCount = 1;
            m_otherLayout.RowCount = 9;
            m_otherLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            m_otherLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            m_otherLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            m_otherLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            m_otherLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            m_otherLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            m_otherLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            m_otherLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            m_otherLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            m_otherLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The rows run in order: Hover heading, group row, opacity row, hint, Thickness
            // heading, ray row, group row, opacity row, hint.
            m_otherLayout.Controls.Add(hoverSectionLabel, 0, 0);
            m_otherLayout.Controls.Add(hoverRow, 0, 1);
            m_otherLayout.Controls.Add(hoverOpacityRow, 0, 2);
            m_otherLayout.Controls.Add(hoverOpacityHintLabel, 0, 3);
            m_otherLayout.Controls.Add(thicknessSectionLabel, 0, 4);
            m_otherLayout.Controls.Add(rayRow, 0, 5);
            m_otherLayout.Controls.Add(thicknessGroupRow, 0, 6);
            m_otherLayout.Controls.Add(thicknessOpacityRow, 0, 7);
            m_otherLayout.Controls.Add(thicknessOpacityHintLabel, 0, 8);

            // The block is placed in row 3 of the General page layout, spanning all three columns,
            // with a 16-pixel gap above it. This puts it under the logging row.
            m_otherLayout.Margin = new Padding(0, 16, 0, 0);
            layout.Controls.Add(m_otherLayout, 0, 3);
            layout.SetColumnSpan(m_otherLayout, 3);

            // The mass options are not licence-gated like the Hover and Thickness sections above them.
            FlowLayoutPanel massRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 8)
            };
            // The unit and precision combos receive no items or handlers in this method. Their
            // width and style are set here, after PopulateMassDisplayOptions has already run.
            m_massUnitComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_massUnitComboBox.Width = 150;
            m_massUnitComboBox.Margin = Padding.Empty;
            m_massUnitComboBox.AccessibleName = "Mass unit";
            m_massUnitComboBox.AccessibleDescription = "Unit of the mass shown by the property panel and the tooltips.";
            m_massPrecisionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_massPrecisionComboBox.Width = 150;
            m_massPrecisionComboBox.Margin = Padding.Empty;
            m_massPrecisionComboBox.AccessibleName = "Mass decimals";
            m_massPrecisionComboBox.AccessibleDescription = "Number of decimals of the mass shown by the property panel and the tooltips.";
            // The "Unit:" and "Decimals:" labels are created inline, because nothing refers to
            // them after construction.
            massRow.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Unit:", Margin = new Padding(0, 3, 8, 0) });
            massRow.Controls.Add(m_massUnitComboBox);
            massRow.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Decimals:", Margin = new Padding(12, 3, 8, 0) });
            massRow.Controls.Add(m_massPrecisionComboBox);

            // A top-down flow puts the bold "Mass" heading above the unit and precision row.
            FlowLayoutPanel massSection = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = Padding.Empty
            };
            massSection.Controls.Add(new Label { AutoSize = true, Text = "Mass", Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) });
            massSection.Controls.Add(massRow);
            // The mass section fills row 4 of the General layout, between the Hover/Thickness
            // block and the theme information label.
            layout.Controls.Add(massSection, 0, 4);
            layout.SetColumnSpan(massSection, 3);

            // This replaces the 24-pixel top margin given to the label earlier, so the gap above
            // the theme text is 16 pixels.
            m_themeModeInfoLabel.Margin = new Padding(0, 16, 0, 0);
            layout.Controls.Add(m_themeModeInfoLabel, 0, 5);
            layout.SetColumnSpan(m_themeModeInfoLabel, 3);

            // ── Dialog-level buttons ─────────────────────────────────────
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Margin = Padding.Empty
            };
            m_okButton.AutoSize = true;
            m_okButton.Text = "OK";
            // DialogResult.None means clicking OK does not close the dialog on its own.
            // OkButton_Click runs, and the form stays open unless that handler closes it.
            m_okButton.DialogResult = DialogResult.None;
            m_okButton.Margin = new Padding(8, 0, 0, 0);
            m_okButton.AccessibleName = "OK";
            m_okButton.AccessibleDescription = "Saves and closes the Flow configuration dialog.";
            m_okButton.Click += OkButton_Click;

            m_cancelButton.AutoSize = true;
            m_cancelButton.Text = "Cancel";
            // With DialogResult.Cancel, a click closes a modal dialog with a Cancel result without
            // needing a Click handler. None is attached in this method.
            m_cancelButton.DialogResult = DialogResult.Cancel;
            m_cancelButton.Margin = new Padding(8, 0, 0, 0);
            m_cancelButton.AccessibleName = "Cancel configuration";
            m_cancelButton.AccessibleDescription = "Closes the Flow configuration dialog without saving.";

            // Apply and Help also use DialogResult.None, so their handlers run and the dialog
            // stays open.
            m_applyButton.AutoSize = true;
            m_applyButton.Text = "Apply";
            m_applyButton.DialogResult = DialogResult.None;
            m_applyButton.Margin = Padding.Empty;
            m_applyButton.AccessibleName = "Apply configuration";
            m_applyButton.AccessibleDescription = "Applies the Flow configuration changes without closing the dialog.";
            m_applyButton.Click += ApplyButton_Click;

            m_helpButton.AutoSize = true;
            m_helpButton.Text = "Help";
            m_helpButton.DialogResult = DialogResult.None;
            m_helpButton.Margin = new Padding(8, 0, 0, 0);
            m_helpButton.AccessibleName = "Configuration help";
            m_helpButton.AccessibleDescription = "Shows help for the active configuration tab.";
            m_helpButton.Click += HelpButton_Click;

            // The strip flows right to left, so the first button added lands rightmost. Reading
            // from left to right, the buttons are Help, OK, Cancel and Apply.
            buttons.Controls.Add(m_applyButton);
            buttons.Controls.Add(m_cancelButton);
            buttons.Controls.Add(m_okButton);
            buttons.Controls.Add(m_helpButton);

            // root gets just two children: the folder row in row 0 and the tab area in the 100%
            // row 1.
            root.Controls.Add(configurationFolderRow, 0, 0);
            root.Controls.Add(tabContainer, 0, 1);
            // The button strip is a fixed ButtonStripHeight tall and docked to the bottom of the
            // form. Its padding insets the right-to-left button flow from the window edges.
            Panel buttonContainer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = ButtonStripHeight,
                Padding = new Padding(12, 8, 12, 12)
            };
            buttonContainer.Controls.Add(buttons);
            // root is docked Fill only now, after its content is in place. It is then added to the
            // form before the button container.
            root.Dock = DockStyle.Fill;

            // root is added before buttonContainer. WinForms docks controls starting from the last
            // added, so the button container claims its strip at the bottom first and root fills
            // what is left above it. Reversing these two adds would let root fill the whole client
            // area, with the button strip overlapping its bottom edge.
            Controls.Add(root);
            Controls.Add(buttonContainer);
            // Setting AcceptButton makes Enter click OK, so it goes through OkButton_Click.
            // CancelButton makes Escape act like clicking Cancel, which closes the dialog with
            // DialogResult.Cancel.
            AcceptButton = m_okButton;
            CancelButton = m_cancelButton;
        }
    }
}
