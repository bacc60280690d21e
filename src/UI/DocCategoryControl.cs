/*
 * Edits two linked lists in one user control: document categories, each holding a name, match
 * rules and an ordered list of group IDs, and property groups, each holding a name, a collapsed
 * flag and an ordered list of property IDs. Each list is a BindingList shown in a ListBox.
 * Selecting an item stores the live instance as the selected item and a Clone as the editing copy;
 * the editor controls write only to the copy and set a dirty flag, and Save or CommitPendingEdits
 * copies the fields back onto the live instance. Callers fill the control with LoadCategories,
 * LoadGroups and SetAvailableProperties, and read results back with GetCategories and GetGroups,
 * which commit pending edits first. Categories refer to groups by Id, so every change to the group
 * list also refreshes the category editor's group pickers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;

namespace PropertyTools.UI
{
    /// <summary>
    /// UI wrapper that edits document categories and property groups.
    /// </summary>
    internal sealed class DocCategoryControl : UserControl
    {
        /// <summary>
        /// Chooses which of the two editor panels is shown; UpdateDisplayMode applies it by
        /// resizing and hiding rows of the main layout.
        /// </summary>
        internal enum DisplayMode
        {
            All,
            CategoriesOnly,
            GroupsOnly
        }

        // Category editor components
        private readonly ListBox m_categoryListBox = new ListBox();
        private readonly Button m_addCategoryButton = new Button();
        private readonly Button m_moveCategoryUpButton = new Button();
        private readonly Button m_moveCategoryDownButton = new Button();
        private readonly ContextMenuStrip m_categoryContextMenu = new ContextMenuStrip();
        private readonly TextBox m_categoryNameTextBox = new TextBox();
        private readonly Panel m_rulesPanel = new Panel();
        private readonly Button m_addRuleButton = new Button();
        private readonly Button m_testRuleButton = new Button();
        private readonly ListBox m_categoryGroupListBox = new ListBox();
        private readonly ComboBox m_categoryGroupComboBox = new ComboBox();
        private readonly Button m_addCategoryGroupButton = new Button();
        private readonly Button m_removeCategoryGroupButton = new Button();
        private readonly Button m_moveCategoryGroupUpButton = new Button();
        private readonly Button m_moveCategoryGroupDownButton = new Button();
        /// <summary>
        /// Backing list for the category ListBox, bound in SetupBindings. Its order is the saved
        /// order, because GetCategories rewrites SortOrder from each item's list position.
        /// </summary>
        private readonly BindingList<DocumentCategoryDefinition> m_categories = new BindingList<DocumentCategoryDefinition>();

        // Property Group editor components
        private readonly ListBox m_groupListBox = new ListBox();
        private readonly Button m_addGroupButton = new Button();
        private readonly Button m_moveGroupUpButton = new Button();
        private readonly Button m_moveGroupDownButton = new Button();
        private readonly ContextMenuStrip m_groupContextMenu = new ContextMenuStrip();
        private readonly TextBox m_groupNameTextBox = new TextBox();
        private readonly CheckBox m_groupCollapsedByDefaultCheckBox = new CheckBox();
        private readonly ListBox m_groupPropertyListBox = new ListBox();
        private readonly ComboBox m_groupPropertyComboBox = new ComboBox();
        private readonly Button m_addGroupPropertyButton = new Button();
        private readonly Button m_removeGroupPropertyButton = new Button();
        private readonly Button m_moveGroupPropertyUpButton = new Button();
        private readonly Button m_moveGroupPropertyDownButton = new Button();
        /// <summary>
        /// Backing list for the group ListBox. It is also the source of the category editor's group
        /// combo and of every lookup from a group Id to a group name.
        /// </summary>
        private readonly BindingList<PropertyPanelGroupDefinition> m_groups = new BindingList<PropertyPanelGroupDefinition>();
        /// <summary>
        /// Next Id handed out by AddGroupButton_Click. LoadGroups resets it to one past the highest
        /// loaded Id, and deleting a group never lowers it, so Ids are not handed out twice in one
        /// load.
        /// </summary>
        private int m_nextGroupId = 1;
        /// <summary>
        /// Selectable property definitions used to turn property IDs into display text and to fill
        /// the add-property combo; it stays empty until SetAvailableProperties runs.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyDefinition> m_availableProperties = Array.Empty<PropertyPanelPropertyDefinition>();

        // Category edit state
        private DocumentCategoryDefinition m_selectedCategory;
        private readonly Button m_saveCategoryButton = new Button();
        private readonly Button m_cancelCategoryButton = new Button();
        /// <summary>
        /// Clone of m_selectedCategory that the name box, the rule-row handlers and the group
        /// pickers edit. Null when nothing is selected, and every category editor handler returns
        /// early on null.
        /// </summary>
        private DocumentCategoryDefinition m_editingCategory;
        /// <summary>
        /// Set by SetCategoryDirty. It enables Save and Cancel, and CommitCategoryEdits does
        /// nothing while it is false.
        /// </summary>
        private bool m_categoryEditorDirty;

        // Group edit state
        private readonly Button m_saveGroupButton = new Button();
        private readonly Button m_cancelGroupButton = new Button();
        /// <summary>
        /// Same selected-instance and editing-copy pair as the category fields, used the same way
        /// by the group editor.
        /// </summary>
        private PropertyPanelGroupDefinition m_selectedGroup;
        private PropertyPanelGroupDefinition m_editingGroup;
        private bool m_groupEditorDirty;

        /// <summary>
        /// Built in InitializeComponent and kept as fields so UpdateDisplayMode and
        /// ApplySplitterDistances can reach them later.
        /// </summary>
        private TableLayoutPanel m_mainLayout;
        private Panel m_docCategoryPanel;
        private Panel m_groupsPanel;
        private SplitContainer m_categorySplitContainer;
        private SplitContainer m_groupSplitContainer;
        private DisplayMode m_displayMode = DisplayMode.All;

        /// <summary>
        /// The control tree is built before the list boxes are bound, and SetupBindings attaches
        /// the selection handlers.
        /// </summary>
        public DocCategoryControl()
        {
            InitializeComponent();
            SetupBindings();
        }

        /// <summary>
        /// Each time the control becomes visible, the splitter adjustment is posted with
        /// BeginInvoke. It then runs from the message queue after the current layout work, when the
        /// split containers have their final widths.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                // Defer until after layout to ensure correct split sizing.
                BeginInvoke(new Action(() =>
                {
                    ApplySplitterDistances();
                }));
            }
        }

        /// <summary>
        /// Sets each left pane to 230 pixels, but only when the width left after subtracting 200
        /// and the splitter width is above 230. Example: width 700 with splitter 4 gives 496, so
        /// the distance becomes 230; width 420 gives 216, so the splitter is left where it is.
        /// </summary>
        private void ApplySplitterDistances()
        {
            if (m_categorySplitContainer != null)
            {
                // Same test for the category splitter; the group splitter below uses an identical
                // calculation.
                var rightWidthC = m_categorySplitContainer.Width - 200 - m_categorySplitContainer.SplitterWidth;
                if (rightWidthC > 230)
                    m_categorySplitContainer.SplitterDistance = 230;
            }

            if (m_groupSplitContainer != null)
            {
                var rightWidthG = m_groupSplitContainer.Width - 200 - m_groupSplitContainer.SplitterWidth;
                if (rightWidthG > 230)
                    m_groupSplitContainer.SplitterDistance = 230;
            }
        }

        /// <summary>
        /// Row 0 holds the category panel, row 1 the group panel and row 2 a 10 percent spacer. A
        /// hidden panel's row is set to an absolute height of 0 and the shown panel gets 90
        /// percent; the default mode splits the space 47 and 43 percent.
        /// </summary>
        private void UpdateDisplayMode()
        {
            // Returns while the layout objects don't exist yet, which covers any call made before
            // InitializeComponent has finished.
            if (m_mainLayout == null || m_docCategoryPanel == null || m_groupsPanel == null)
                return;

            switch (m_displayMode)
            {
                case DisplayMode.CategoriesOnly:
                    m_docCategoryPanel.Visible = true;
                    m_groupsPanel.Visible = false;
                    m_mainLayout.RowStyles[0].SizeType = SizeType.Percent;
                    m_mainLayout.RowStyles[0].Height = 90;
                    m_mainLayout.RowStyles[1].SizeType = SizeType.Absolute;
                    m_mainLayout.RowStyles[1].Height = 0.0F;
                    m_mainLayout.RowStyles[2].SizeType = SizeType.Percent;
                    m_mainLayout.RowStyles[2].Height = 10;
                    break;
                case DisplayMode.GroupsOnly:
                    m_docCategoryPanel.Visible = false;
                    m_groupsPanel.Visible = true;
                    m_mainLayout.RowStyles[0].SizeType = SizeType.Absolute;
                    m_mainLayout.RowStyles[0].Height = 0F;
                    m_mainLayout.RowStyles[1].SizeType = SizeType.Percent;
                    m_mainLayout.RowStyles[1].Height = 90;
                    m_mainLayout.RowStyles[2].SizeType = SizeType.Percent;
                    m_mainLayout.RowStyles[2].Height = 10;
                    break;
                default:
                    m_docCategoryPanel.Visible = true;
                    m_groupsPanel.Visible = true;
                    m_mainLayout.RowStyles[0].SizeType = SizeType.Percent;
                    m_mainLayout.RowStyles[0].Height = 47;
                    m_mainLayout.RowStyles[1].SizeType = SizeType.Percent;
                    m_mainLayout.RowStyles[1].Height = 43;
                    m_mainLayout.RowStyles[2].SizeType = SizeType.Percent;
                    m_mainLayout.RowStyles[2].Height = 10;
                    break;
            }
        }

        /// <summary>
        /// Returns a copy of the current document category list for persistence.
        /// </summary>
        public IReadOnlyList<DocumentCategoryDefinition> GetCategories()
        {
            // Pending edits in both editors are committed first, so unsaved changes are part of
            // the result.
            CommitPendingEdits();
            // The returned list holds the same instances as m_categories, not clones, and each
            // instance's SortOrder is overwritten with its position. Example: the third item in
            // the list gets SortOrder 2.
            return m_categories.Select((c, i) =>
            {
                c.SortOrder = i;
                return c;
            }).ToList();
        }

        /// <summary>
        /// Loads the supplied categories into the UI for editing.
        /// </summary>
        public void LoadCategories(IReadOnlyList<DocumentCategoryDefinition> categories)
        {
            // The list is rebuilt from clones, so edits here never touch the caller's objects.
            // Null input counts as empty, and items are sorted by SortOrder and then by Id.
            m_categories.Clear();
            // A tie on SortOrder falls back to Id. Example: two items with SortOrder 0 and Ids 5
            // and 2 load in the order Id 2, Id 5.
            foreach (var category in (categories ?? Array.Empty<DocumentCategoryDefinition>()).OrderBy(c => c.SortOrder).ThenBy(c => c.Id))
            {
                m_categories.Add(category.Clone());
            }

            // Selecting index 0 raises SelectedIndexChanged, which loads the editor. With no items
            // there is no selection, so UpdateRightPanel is called directly to clear and disable
            // the editor.
            if (m_categories.Count > 0)
            {
                m_categoryListBox.SelectedIndex = 0;
            }
            else
            {
                UpdateRightPanel();
            }

            UpdateCategoryListButtonState();
        }

        /// <summary>
        /// Exposes the arrow buttons, which get no Text in this control, to code outside it.
        /// </summary>
        public Button MoveCategoryUpButton => m_moveCategoryUpButton;
        public Button MoveCategoryDownButton => m_moveCategoryDownButton;
        public Button MoveGroupUpButton => m_moveGroupUpButton;
        public Button MoveGroupDownButton => m_moveGroupDownButton;
        public Button MoveGroupPropertyUpButton => m_moveGroupPropertyUpButton;
        public Button MoveGroupPropertyDownButton => m_moveGroupPropertyDownButton;
        public Button MoveCategoryGroupUpButton => m_moveCategoryGroupUpButton;
        public Button MoveCategoryGroupDownButton => m_moveCategoryGroupDownButton;

        /// <summary>
        /// Returns a copy of the current property groups for persistence.
        /// </summary>
        public IReadOnlyList<PropertyPanelGroupDefinition> GetGroups()
        {
            // Edits are committed before the snapshot is taken. Both the live group and the
            // returned clone get SortOrder equal to the list position.
            CommitPendingEdits();
            return m_groups.Select((g, i) =>
            {
                g.SortOrder = i;
                return g.Clone();
            }).ToList();
        }

        /// <summary>
        /// Groups are committed before categories. Each commit returns at once when its editor is
        /// not dirty.
        /// </summary>
        internal void CommitPendingEdits()
        {
            CommitGroupEdits();
            CommitCategoryEdits();
        }

        /// <summary>
        /// Updates editor helpers with available property definitions for group membership pickers.
        /// </summary>
        public void SetAvailableProperties(IReadOnlyList<PropertyPanelPropertyDefinition> properties)
        {
            // The incoming definitions are passed through SpecialPropertyCatalog, and the result
            // replaces the current list. Both group editor views are then rebuilt, so IDs
            // previously shown as placeholders can now get real names.
            m_availableProperties = SpecialPropertyCatalog.CreateGroupSelectablePropertyDefinitions(properties);
            RefreshGroupPropertyCombo();
            RefreshGroupPropertyList();
        }

        /// <summary>
        /// Removes the specified property ID from all property groups.
        /// </summary>
        internal void RemovePropertyFromAllGroups(int propertyId)
        {
            // Acts only on the committed groups in m_groups. The selected group's editing copy and
            // the lists on screen are left as they are.
            foreach (var group in m_groups)
            {
                group.PropertyIds.RemoveAll(id => id == propertyId);
            }
        }

        /// <summary>
        /// Returns group names that currently include the specified property ID.
        /// </summary>
        internal IReadOnlyList<string> GetGroupsContainingProperty(int propertyId)
        {
            // Reads committed group state only. Two groups with the same name both appear, and the
            // result is empty when no group holds the ID.
            var names = new List<string>();
            foreach (var group in m_groups)
            {
                if (group.PropertyIds.Contains(propertyId))
                    names.Add(group.Name);
            }
            return names;
        }

        /// <summary>
        /// Loads the supplied property groups into the UI for editing.
        /// </summary>
        public void LoadGroups(IReadOnlyList<PropertyPanelGroupDefinition> groups)
        {
            // The Id counter restarts along with the list and is raised past every loaded Id.
            m_groups.Clear();
            m_nextGroupId = 1;
            // Null input counts as empty; groups load as clones sorted by SortOrder and then by
            // Id.
            foreach (var group in (groups ?? Array.Empty<PropertyPanelGroupDefinition>()).OrderBy(g => g.SortOrder).ThenBy(g => g.Id))
            {
                m_groups.Add(group.Clone());
                // Example: loaded Ids 3 and 7 leave m_nextGroupId at 8, whatever order they arrive
                // in.
                m_nextGroupId = Math.Max(m_nextGroupId, group.Id + 1);
            }
            // Selecting the first group loads it into the editor through SelectedIndexChanged;
            // with no groups the editor is cleared directly.
            if (m_groups.Count > 0)
                m_groupListBox.SelectedIndex = 0;
            else
                UpdateGroupRightPanel();
            // The category editor is redrawn against the new groups. Because of this, loading
            // categories before groups still ends with real names in place of "(Unknown group: n)"
            // entries.
            RefreshCategoryGroupSelectors();
        }

        /// <summary>
        /// Builds the whole control tree inside a SuspendLayout block. The main layout has three
        /// rows: the category editor, the group editor and a spacer. Each editor is a split
        /// container with a list, arrow buttons and an add button on the left, and a GroupBox
        /// editor with disabled Save and Cancel buttons on the right. It ends with
        /// UpdateDisplayMode, so the initial m_displayMode sets the row sizes.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            m_mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = Padding.Empty,
                Margin = new Padding(0, 0, 0, 12)
            };
            m_mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 47));
            m_mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 43));
            m_mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 10));

            m_docCategoryPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 4)
            };

            // Category Editor
            var docCategoryPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            docCategoryPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            docCategoryPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Category Editor Heading  
            var categoryHeadingLabel = new Label
            {
                AutoSize = true,
                Text = "Document Categories",
                Margin = new Padding(0, 0, 0, 6),
                Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont, System.Drawing.FontStyle.Bold),
                Dock = DockStyle.Top
            };

            docCategoryPanel.Controls.Add(categoryHeadingLabel, 0, 0);

            m_categorySplitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                Panel1MinSize = 180,
                FixedPanel = FixedPanel.Panel1,
                Margin = Padding.Empty
            };

            var leftContainer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(0, 8, 0, 0),
                Margin = Padding.Empty
            };
            leftContainer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            leftContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            leftContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            leftContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // + (add category)
            leftContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var docCategoryArrows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Anchor = AnchorStyles.Top, Margin = new Padding(0, 6, 12, 0) };
            m_moveCategoryUpButton.Size = new System.Drawing.Size(28, 28);
            m_moveCategoryUpButton.FlatStyle = FlatStyle.Flat;
            m_moveCategoryUpButton.FlatAppearance.BorderSize = 1;
            m_moveCategoryUpButton.AccessibleName = "Move category up";
            m_moveCategoryUpButton.Click += MoveCategoryUpButton_Click;
            m_moveCategoryDownButton.Size = new System.Drawing.Size(28, 28);
            m_moveCategoryDownButton.FlatStyle = FlatStyle.Flat;
            m_moveCategoryDownButton.FlatAppearance.BorderSize = 1;
            m_moveCategoryDownButton.AccessibleName = "Move category down";
            m_moveCategoryDownButton.Click += MoveCategoryDownButton_Click;

            docCategoryArrows.Controls.Add(m_moveCategoryUpButton);
            docCategoryArrows.Controls.Add(m_moveCategoryDownButton);

            m_categoryListBox.Dock = DockStyle.Fill;
            m_categoryListBox.DisplayMember = "Name";
            m_categoryListBox.IntegralHeight = false;
            var deleteMenuItem = new ToolStripMenuItem("Delete");
            deleteMenuItem.Click += DeleteMenuItem_Click;
            m_categoryContextMenu.Items.Add(deleteMenuItem);
            m_categoryListBox.ContextMenuStrip = m_categoryContextMenu;
            m_categoryListBox.MouseDown += CategoryListBox_MouseDown;

            m_addCategoryButton.Text = "+ (add category)";
            m_addCategoryButton.AutoSize = true;
            m_addCategoryButton.Click += AddCategoryButton_Click;

            leftContainer.Controls.Add(docCategoryArrows, 0, 0);
            leftContainer.Controls.Add(m_categoryListBox, 1, 0);
            leftContainer.SetRowSpan(docCategoryArrows, 2);

            leftContainer.Controls.Add(m_addCategoryButton, 1, 1);

            m_testRuleButton.Text = "Test Category";
            m_testRuleButton.AutoSize = true;
            m_testRuleButton.Dock = DockStyle.Bottom;
            m_testRuleButton.Margin = new Padding(0, 4, 0, 0);
            m_testRuleButton.Click += TestRuleButton_Click;

            m_categorySplitContainer.Panel1.Padding = new Padding(0, 0, 12, 0);
            m_categorySplitContainer.Panel1.Controls.Add(leftContainer);
            m_categorySplitContainer.Panel1.Controls.Add(m_testRuleButton);

            var categoryEditorGroup = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = "Document Category Definition",
                Margin = Padding.Empty,
                Padding = new Padding(8)
            };

            var categoryEditorLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
                Padding = Padding.Empty
            };
            categoryEditorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            categoryEditorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // rows: 0 name, 1 add rule, 2 rules, 3-4 property groups
            categoryEditorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            categoryEditorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            categoryEditorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F)); // rule list grows
            categoryEditorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));     // property groups label
            categoryEditorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60F)); // property groups pickers/list

            var nameLabel = new Label
            {
                Text = "Name:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 12, 12)
            };
            m_categoryNameTextBox.Dock = DockStyle.Fill;
            m_categoryNameTextBox.Margin = new Padding(0, 0, 12, 12);
            m_categoryNameTextBox.TextChanged += CategoryNameTextBox_TextChanged;

            categoryEditorLayout.Controls.Add(nameLabel, 0, 0);
            categoryEditorLayout.Controls.Add(m_categoryNameTextBox, 1, 0);

            var rulesLabel = new Label
            {
                Text = "Rules:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 12, 6)
            };
            m_addRuleButton.Text = "+ (add rule)";
            m_addRuleButton.AutoSize = true;
            m_addRuleButton.Margin = new Padding(0, 4, 0, 6);
            m_addRuleButton.Click += AddRuleButton_Click;

            categoryEditorLayout.Controls.Add(rulesLabel, 0, 1);
            categoryEditorLayout.Controls.Add(m_addRuleButton, 1, 1);

            m_rulesPanel.Dock = DockStyle.Fill;
            m_rulesPanel.AutoScroll = true;
            m_rulesPanel.Margin = Padding.Empty;
            categoryEditorLayout.Controls.Add(m_rulesPanel, 1, 2);

            // Property Groups block
            var docGroupsLabel = new Label
            {
                Text = "Property Groups:",
                AutoSize = true,
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
                Margin = new Padding(0, 6, 12, 8)
            };

            var docGroupsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Margin = Padding.Empty
            };
            docGroupsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
            docGroupsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            docGroupsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            docGroupsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            docGroupsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var categoryAddGroupLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            };
            categoryAddGroupLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            categoryAddGroupLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            m_categoryGroupComboBox.Dock = DockStyle.Fill;
            m_categoryGroupComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_categoryGroupComboBox.Margin = new Padding(0, 0, 8, 0);
            m_categoryGroupComboBox.DisplayMember = "Name";
            m_addCategoryGroupButton.Text = "Add";
            m_addCategoryGroupButton.AutoSize = true;
            m_addCategoryGroupButton.Margin = Padding.Empty;
            m_addCategoryGroupButton.Click += AddCategoryGroupButton_Click;
            categoryAddGroupLayout.Controls.Add(m_categoryGroupComboBox, 0, 0);
            categoryAddGroupLayout.Controls.Add(m_addCategoryGroupButton, 1, 0);

            docGroupsLayout.Controls.Add(categoryAddGroupLayout, 0, 0);

            m_categoryGroupListBox.Dock = DockStyle.Fill;
            m_categoryGroupListBox.IntegralHeight = false;
            m_categoryGroupListBox.Margin = new Padding(0, 0, 4, 0);
            m_categoryGroupListBox.SelectedIndexChanged += CategoryGroupListBox_SelectedIndexChanged;
            docGroupsLayout.Controls.Add(m_categoryGroupListBox, 0, 1);

            var categoryGroupArrows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = Padding.Empty };
            m_moveCategoryGroupUpButton.Size = new System.Drawing.Size(28, 28);
            m_moveCategoryGroupUpButton.FlatStyle = FlatStyle.Flat;
            m_moveCategoryGroupUpButton.FlatAppearance.BorderSize = 1;
            m_moveCategoryGroupUpButton.Margin = Padding.Empty;
            m_moveCategoryGroupUpButton.AccessibleName = "Move category group up";
            m_moveCategoryGroupUpButton.Click += MoveCategoryGroupUpButton_Click;
            m_moveCategoryGroupDownButton.Size = new System.Drawing.Size(28, 28);
            m_moveCategoryGroupDownButton.FlatStyle = FlatStyle.Flat;
            m_moveCategoryGroupDownButton.FlatAppearance.BorderSize = 1;
            m_moveCategoryGroupDownButton.Margin = Padding.Empty;
            m_moveCategoryGroupDownButton.AccessibleName = "Move category group down";
            m_moveCategoryGroupDownButton.Click += MoveCategoryGroupDownButton_Click;
            m_removeCategoryGroupButton.Size = new System.Drawing.Size(28, 28);
            m_removeCategoryGroupButton.Text = "✕";
            m_removeCategoryGroupButton.FlatStyle = FlatStyle.Flat;
            m_removeCategoryGroupButton.FlatAppearance.BorderSize = 1;
            m_removeCategoryGroupButton.Margin = Padding.Empty;
            m_removeCategoryGroupButton.Click += RemoveCategoryGroupButton_Click;
            categoryGroupArrows.Controls.Add(m_moveCategoryGroupUpButton);
            categoryGroupArrows.Controls.Add(m_moveCategoryGroupDownButton);
            categoryGroupArrows.Controls.Add(m_removeCategoryGroupButton);
            docGroupsLayout.Controls.Add(categoryGroupArrows, 1, 1);

            categoryEditorLayout.Controls.Add(docGroupsLabel, 0, 3);
            categoryEditorLayout.Controls.Add(docGroupsLayout, 1, 3);
            categoryEditorLayout.SetRowSpan(docGroupsLabel, 2);
            categoryEditorLayout.SetRowSpan(docGroupsLayout, 2);

            var categoryEditorButtonsPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 36
            };

            var categoryEditorButtons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0, 4, 0, 4)
            };
            categoryEditorButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            categoryEditorButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            categoryEditorButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            m_cancelCategoryButton.Text = "Cancel";
            m_cancelCategoryButton.AutoSize = true;
            m_cancelCategoryButton.Enabled = false;
            m_cancelCategoryButton.Margin = new Padding(0, 0, 8, 0);
            m_cancelCategoryButton.Click += CancelCategoryButton_Click;

            m_saveCategoryButton.Text = "Save";
            m_saveCategoryButton.AutoSize = true;
            m_saveCategoryButton.Enabled = false;
            m_saveCategoryButton.Click += SaveCategoryButton_Click;

            categoryEditorButtons.Controls.Add(m_cancelCategoryButton, 1, 0);
            categoryEditorButtons.Controls.Add(m_saveCategoryButton, 2, 0);

            categoryEditorButtonsPanel.Controls.Add(categoryEditorButtons);

            categoryEditorGroup.Controls.Add(categoryEditorLayout);
            categoryEditorGroup.Controls.Add(categoryEditorButtonsPanel);

            m_categorySplitContainer.Panel2.Controls.Add(categoryEditorGroup);

            docCategoryPanel.Controls.Add(m_categorySplitContainer, 0, 1);
            m_docCategoryPanel.Controls.Add(docCategoryPanel);

            m_mainLayout.Controls.Add(m_docCategoryPanel, 0, 0);

            // Property Groups
            m_groupsPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };

            var groupsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            groupsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            groupsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var groupsHeadingLabel = new Label
            {
                AutoSize = true,
                Text = "Property Groups",
                Margin = new Padding(0, 0, 0, 6),
                Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont, System.Drawing.FontStyle.Bold),
                Dock = DockStyle.Top
            };

            m_groupSplitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                Panel1MinSize = 180,
                FixedPanel = FixedPanel.Panel1,
                Margin = Padding.Empty
            };

            var leftPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(0, 8, 0, 0),
                Margin = Padding.Empty
            };
            leftPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            leftPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var arrowsPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Anchor = AnchorStyles.Top, Margin = new Padding(0, 6, 12, 0) };
            m_moveGroupUpButton.Size = new System.Drawing.Size(28, 28);
            m_moveGroupUpButton.FlatStyle = FlatStyle.Flat;
            m_moveGroupUpButton.FlatAppearance.BorderSize = 1;
            m_moveGroupUpButton.Margin = Padding.Empty;
            m_moveGroupUpButton.AccessibleName = "Move group up";
            m_moveGroupDownButton.Size = new System.Drawing.Size(28, 28);
            m_moveGroupDownButton.FlatStyle = FlatStyle.Flat;
            m_moveGroupDownButton.FlatAppearance.BorderSize = 1;
            m_moveGroupDownButton.Margin = Padding.Empty;
            m_moveGroupDownButton.AccessibleName = "Move group down";
            m_moveGroupUpButton.Click += MoveGroupUpButton_Click;
            m_moveGroupDownButton.Click += MoveGroupDownButton_Click;
            arrowsPanel.Controls.Add(m_moveGroupUpButton);
            arrowsPanel.Controls.Add(m_moveGroupDownButton);

            m_groupListBox.Dock = DockStyle.Fill;
            m_groupListBox.DisplayMember = "Name";
            m_groupListBox.IntegralHeight = false;
            var deleteGroupMenuItem = new ToolStripMenuItem("Delete");
            deleteGroupMenuItem.Click += DeleteGroupMenuItem_Click;
            m_groupContextMenu.Items.Add(deleteGroupMenuItem);
            m_groupListBox.ContextMenuStrip = m_groupContextMenu;
            m_groupListBox.MouseDown += GroupListBox_MouseDown;

            m_addGroupButton.Text = "+ (add group)";
            m_addGroupButton.AutoSize = true;
            m_addGroupButton.Click += AddGroupButton_Click;

            leftPanel.Controls.Add(arrowsPanel, 0, 1);
            leftPanel.Controls.Add(m_groupListBox, 1, 1);
            leftPanel.SetRowSpan(arrowsPanel, 2);
            leftPanel.Controls.Add(m_addGroupButton, 1, 2);

            m_groupSplitContainer.Panel1.Padding = new Padding(0, 0, 12, 0);
            m_groupSplitContainer.Panel1.Controls.Add(leftPanel);

            var rightGroupBox = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = "Group Definition",
                Padding = new Padding(8)
            };

            var editorLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var groupNameLabel = new Label
            {
                Text = "Name:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 12, 12)
            };
            m_groupNameTextBox.Dock = DockStyle.Fill;
            m_groupNameTextBox.Margin = new Padding(0, 0, 8, 8);
            m_groupNameTextBox.TextChanged += GroupNameTextBox_TextChanged;

            m_groupCollapsedByDefaultCheckBox.Text = "Initially collapsed";
            m_groupCollapsedByDefaultCheckBox.AutoSize = true;
            m_groupCollapsedByDefaultCheckBox.Checked = false;
            m_groupCollapsedByDefaultCheckBox.Margin = new Padding(0, 3, 0, 8);
            m_groupCollapsedByDefaultCheckBox.CheckedChanged += GroupCollapsedByDefaultCheckBox_CheckedChanged;

            var nameRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            nameRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            nameRow.Controls.Add(m_groupNameTextBox, 0, 0);
            nameRow.Controls.Add(m_groupCollapsedByDefaultCheckBox, 1, 0);

            editorLayout.Controls.Add(groupNameLabel, 0, 0);
            editorLayout.Controls.Add(nameRow, 1, 0);

            var groupPropLabel = new Label
            {
                Text = "Add:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 12, 8)
            };

            var propAddLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                AutoSize = true,
                Margin = Padding.Empty
            };
            propAddLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            propAddLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            m_groupPropertyComboBox.Dock = DockStyle.Fill;
            m_groupPropertyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_groupPropertyComboBox.Margin = new Padding(0, 0, 8, 0);
            m_groupPropertyComboBox.FormattingEnabled = true;
            m_groupPropertyComboBox.Format += GroupPropertyComboBox_Format;
            m_addGroupPropertyButton.Text = "Add";
            m_addGroupPropertyButton.AutoSize = true;
            m_addGroupPropertyButton.Margin = Padding.Empty;
            m_addGroupPropertyButton.AccessibleName = "Add property to group";
            m_addGroupPropertyButton.Click += AddGroupPropertyButton_Click;
            propAddLayout.Controls.Add(m_groupPropertyComboBox, 0, 0);
            propAddLayout.Controls.Add(m_addGroupPropertyButton, 1, 0);

            editorLayout.Controls.Add(groupPropLabel, 0, 1);
            editorLayout.Controls.Add(propAddLayout, 1, 1);

            var groupPropertiesLabel = new Label
            {
                Text = "Properties:",
                AutoSize = true,
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
                Margin = new Padding(0, 4, 12, 0)
            };

            var propListPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty
            };
            propListPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
            propListPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            propListPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            propListPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            m_groupPropertyListBox.Dock = DockStyle.Fill;
            m_groupPropertyListBox.IntegralHeight = false;
            m_groupPropertyListBox.Margin = new Padding(0, 0, 4, 0);
            m_groupPropertyListBox.SelectedIndexChanged += GroupPropertyListBox_SelectedIndexChanged;

            var propButtonsPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = Padding.Empty };
            m_moveGroupPropertyUpButton.Size = new System.Drawing.Size(28, 28);
            m_moveGroupPropertyUpButton.FlatStyle = FlatStyle.Flat;
            m_moveGroupPropertyUpButton.FlatAppearance.BorderSize = 1;
            m_moveGroupPropertyUpButton.Margin = Padding.Empty;
            m_moveGroupPropertyDownButton.Size = new System.Drawing.Size(28, 28);
            m_moveGroupPropertyDownButton.FlatStyle = FlatStyle.Flat;
            m_moveGroupPropertyDownButton.FlatAppearance.BorderSize = 1;
            m_moveGroupPropertyDownButton.Margin = Padding.Empty;
            m_removeGroupPropertyButton.Text = "✕";
            m_removeGroupPropertyButton.Size = new System.Drawing.Size(28, 28);
            m_removeGroupPropertyButton.FlatStyle = FlatStyle.Flat;
            m_removeGroupPropertyButton.FlatAppearance.BorderSize = 1;
            m_removeGroupPropertyButton.Margin = Padding.Empty;
            m_removeGroupPropertyButton.AccessibleName = "Remove property from group";
            m_moveGroupPropertyUpButton.Click += MoveGroupPropertyUpButton_Click;
            m_moveGroupPropertyDownButton.Click += MoveGroupPropertyDownButton_Click;
            m_removeGroupPropertyButton.Click += RemoveGroupPropertyButton_Click;
            propButtonsPanel.Controls.Add(m_moveGroupPropertyUpButton);
            propButtonsPanel.Controls.Add(m_moveGroupPropertyDownButton);
            propButtonsPanel.Controls.Add(m_removeGroupPropertyButton);

            propListPanel.Controls.Add(m_groupPropertyListBox, 0, 0);
            propListPanel.Controls.Add(propButtonsPanel, 1, 0);
            editorLayout.Controls.Add(groupPropertiesLabel, 0, 2);
            editorLayout.Controls.Add(propListPanel, 1, 2);

            var groupEditorButtonsPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 36
            };

            var groupEditorButtons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0, 4, 0, 4)
            };
            groupEditorButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            groupEditorButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            groupEditorButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            m_cancelGroupButton.Text = "Cancel";
            m_cancelGroupButton.AutoSize = true;
            m_cancelGroupButton.Enabled = false;
            m_cancelGroupButton.Margin = new Padding(0, 0, 8, 0);
            m_cancelGroupButton.Click += CancelGroupButton_Click;

            m_saveGroupButton.Text = "Save";
            m_saveGroupButton.AutoSize = true;
            m_saveGroupButton.Enabled = false;
            m_saveGroupButton.Click += SaveGroupButton_Click;

            groupEditorButtons.Controls.Add(m_cancelGroupButton, 1, 0);
            groupEditorButtons.Controls.Add(m_saveGroupButton, 2, 0);

            groupEditorButtonsPanel.Controls.Add(groupEditorButtons);

            rightGroupBox.Controls.Add(editorLayout);
            rightGroupBox.Controls.Add(groupEditorButtonsPanel);
            m_groupSplitContainer.Panel2.Controls.Add(rightGroupBox);
            
            groupsPanel.Controls.Add(groupsHeadingLabel, 0, 0);
            groupsPanel.Controls.Add(m_groupSplitContainer, 0, 1);
            m_groupsPanel.Controls.Add(groupsPanel);

            m_mainLayout.Controls.Add(m_groupsPanel, 0, 1);

            Controls.Add(m_mainLayout);

            UpdateDisplayMode();
            ResumeLayout(false);
        }

        /// <summary>
        /// Binds each ListBox to its BindingList, so adding, removing and reordering items in the
        /// lists updates what is shown.
        /// </summary>
        private void SetupBindings()
        {
            // The selection handler is attached after DataSource is set, so the initial binding
            // does not run the editor-loading code.
            m_categoryListBox.DataSource = m_categories;
            m_categoryListBox.SelectedIndexChanged += CategoryListBox_SelectedIndexChanged;

            m_groupListBox.DataSource = m_groups;
            m_groupListBox.SelectedIndexChanged += GroupListBox_SelectedIndexChanged;
        }

        /// <summary>
        /// Selection changes in the inner lists only toggle their arrow and remove buttons.
        /// </summary>
        private void GroupPropertyListBox_SelectedIndexChanged(object sender, EventArgs e) => UpdateGroupPropertyButtonState();

        private void CategoryGroupListBox_SelectedIndexChanged(object sender, EventArgs e) => UpdateCategoryGroupButtonState();

        /// <summary>
        /// Trims and lower-cases the input, then maps true, yes and 1 to "true", and false, no and
        /// 0 to "false". Anything else comes back trimmed and lower-cased. Examples: " Yes " gives
        /// "true", and "2" gives "2".
        /// </summary>
        private static string NormalizeBoolish(string value)
        {
            // Null becomes an empty string, so the result is never null.
            var t = (value ?? string.Empty).Trim().ToLowerInvariant();
            switch (t)
            {
                case "true":
                case "yes":
                case "1":
                    return "true";
                case "false":
                case "no":
                case "0":
                    return "false";
                default:
                    return t;
            }
        }

        /// <summary>
        /// Raised at the end of UpdateRightPanel each time the rule grid is rebuilt for a non-null
        /// editing category. It is not raised when the editor is cleared.
        /// </summary>
        public event EventHandler RulesRebuilt;

        /// <summary>
        /// A right-click selects the item under the pointer, so the Delete menu item acts on that
        /// item.
        /// </summary>
        private void GroupListBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // IndexFromPoint gives -1 over empty space, and then the current selection is
                // kept.
                var idx = m_groupListBox.IndexFromPoint(e.Location);
                if (idx >= 0)
                    m_groupListBox.SelectedIndex = idx;
            }
        }

        /// <summary>
        /// Deletes the selected live group and drops any unsaved edits to it. Categories that still
        /// list its Id keep that Id and show it as "(Unknown group: n)".
        /// </summary>
        private void DeleteGroupMenuItem_Click(object sender, EventArgs e)
        {
            if (m_selectedGroup == null)
                return;
            // Removing from the bound list also removes the row from the ListBox.
            m_groups.Remove(m_selectedGroup);
            m_selectedGroup = null;
            m_editingGroup = null;
            m_groupEditorDirty = false;
            UpdateGroupEditorButtonState();
            UpdateGroupRightPanel();
            RefreshCategoryGroupSelectors();
        }

        /// <summary>
        /// A new group takes the next Id from the counter, and its SortOrder equals the current
        /// count, which places it last.
        /// </summary>
        private void AddGroupButton_Click(object sender, EventArgs e)
        {
            // Example: with m_nextGroupId at 4, the group gets Id 4 and the counter moves to 5.
            var group = new PropertyPanelGroupDefinition
            {
                Id = m_nextGroupId++,
                Name = "New Group",
                SortOrder = m_groups.Count
            };
            m_groups.Add(group);
            // The category combo is rebuilt before selecting, so the new group can be picked at
            // once. Selecting it loads it into the group editor.
            RefreshCategoryGroupSelectors();
            m_groupListBox.SelectedItem = group;
        }

        /// <summary>
        /// Moves the selected group up by removing it and inserting it one place earlier. Example:
        /// index 2 becomes index 1.
        /// </summary>
        private void MoveGroupUpButton_Click(object sender, EventArgs e)
        {
            var idx = m_groupListBox.SelectedIndex;
            if (idx <= 0)
                return;
            // Returns at index 0 or when nothing is selected, which is -1.
            var group = m_groups[idx];
            m_groups.RemoveAt(idx);
            m_groups.Insert(idx - 1, group);
            // The category group combo lists groups in m_groups order, so it is rebuilt after the
            // move.
            RefreshCategoryGroupSelectors();
            m_groupListBox.SelectedIndex = idx - 1;
            UpdateGroupListButtonState();
        }

        /// <summary>
        /// Moves the selected group one place later, by the same remove and insert steps.
        /// </summary>
        private void MoveGroupDownButton_Click(object sender, EventArgs e)
        {
            var idx = m_groupListBox.SelectedIndex;
            // Example: with three groups, index 2 is already last and the method returns.
            if (idx < 0 || idx >= m_groups.Count - 1)
                return;
            var group = m_groups[idx];
            m_groups.RemoveAt(idx);
            m_groups.Insert(idx + 1, group);
            RefreshCategoryGroupSelectors();
            m_groupListBox.SelectedIndex = idx + 1;
            UpdateGroupListButtonState();
        }

        /// <summary>
        /// Any change of selection replaces the editing copy with a fresh clone and clears the
        /// dirty flag, so uncommitted edits to the previous group are dropped without being saved.
        /// </summary>
        private void GroupListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_selectedGroup = m_groupListBox.SelectedItem as PropertyPanelGroupDefinition;
            // A null selection leaves the editing copy null, which disables the group editor.
            m_editingGroup = m_selectedGroup?.Clone();
            m_groupEditorDirty = false;
            UpdateGroupEditorButtonState();
            UpdateGroupRightPanel();
            UpdateGroupListButtonState();
        }

        /// <summary>
        /// This also fires when UpdateGroupRightPanel sets the text, which is why that method
        /// clears the dirty flag afterwards.
        /// </summary>
        private void GroupNameTextBox_TextChanged(object sender, EventArgs e)
        {
            if (m_editingGroup == null)
                return;
            m_editingGroup.Name = m_groupNameTextBox.Text;
            SetGroupDirty();
        }

        /// <summary>
        /// Like the name box, this also fires when the editor is loaded programmatically.
        /// </summary>
        private void GroupCollapsedByDefaultCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (m_editingGroup == null)
                return;
            m_editingGroup.CollapsedByDefault = m_groupCollapsedByDefaultCheckBox.Checked;
            SetGroupDirty();
        }

        /// <summary>
        /// Example with three groups: index 0 enables only Down, index 2 enables only Up, and index
        /// 1 enables both.
        /// </summary>
        private void UpdateGroupListButtonState()
        {
            var idx = m_groupListBox.SelectedIndex;
            var hasSelection = m_selectedGroup != null;
            // Selection is judged from m_selectedGroup, while the position comes from the list box
            // index.
            m_moveGroupUpButton.Enabled = hasSelection && idx > 0;
            m_moveGroupDownButton.Enabled = hasSelection && idx < m_groups.Count - 1;
            m_moveGroupUpButton.Invalidate();
            m_moveGroupDownButton.Invalidate();
        }

        /// <summary>
        /// Enables the group editor only when there is an editing copy, then either clears the
        /// fields or loads them from the copy.
        /// </summary>
        private void UpdateGroupRightPanel()
        {
            var hasGroup = m_editingGroup != null;
            m_groupNameTextBox.Enabled = hasGroup;
            m_groupCollapsedByDefaultCheckBox.Enabled = hasGroup;
            m_groupPropertyComboBox.Enabled = hasGroup;
            m_addGroupPropertyButton.Enabled = hasGroup;

            if (!hasGroup)
            {
                m_groupNameTextBox.Text = string.Empty;
                m_groupCollapsedByDefaultCheckBox.Checked = false;
                m_groupPropertyListBox.Items.Clear();
                UpdateGroupPropertyButtonState();
            }
            else
            {
                m_groupNameTextBox.Text = m_editingGroup.Name;
                m_groupCollapsedByDefaultCheckBox.Checked = m_editingGroup.CollapsedByDefault;
                // Setting the text box and the check box above runs their change handlers, which
                // mark the editor dirty. The flag is cleared here so that loading a group does not
                // enable Save.
                m_groupEditorDirty = false;
                UpdateGroupEditorButtonState();
                RefreshGroupPropertyList();
                RefreshGroupPropertyCombo();
                UpdateGroupPropertyButtonState();
            }
        }

        /// <summary>
        /// Rebuilds the property list as plain strings, one per ID, in PropertyIds order. A list
        /// index therefore equals a PropertyIds index, and the remove and move handlers rely on
        /// that.
        /// </summary>
        private void RefreshGroupPropertyList()
        {
            m_groupPropertyListBox.BeginUpdate();
            m_groupPropertyListBox.Items.Clear();
            if (m_editingGroup != null)
            {
                // An ID with no matching definition is shown as "(id=n)" and is kept in the group.
                foreach (var propId in m_editingGroup.PropertyIds)
                {
                    var def = m_availableProperties.FirstOrDefault(p => p.Id == propId);
                    // Example: ID 12 with no definition in m_availableProperties is shown as
                    // "(id=12)".
                    var display = def != null ? GetPropertyDisplayText(def) : $"(id={propId})";
                    m_groupPropertyListBox.Items.Add(display);
                }
            }
            m_groupPropertyListBox.EndUpdate();
        }

        /// <summary>
        /// Uses the trimmed DisplayName, or the trimmed Name when DisplayName is empty, and appends
        /// the Id when another property has the same display name.
        /// </summary>
        private string GetPropertyDisplayText(PropertyPanelPropertyDefinition definition)
        {
            if (definition == null)
            {
                return string.Empty;
            }

            var displayName = definition.DisplayName?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(displayName))
            {
                displayName = definition.Name?.Trim() ?? string.Empty;
            }

            // Example: two properties both called "Mass", with Ids 4 and 9, show as "Mass (ID: 4)"
            // and "Mass (ID: 9)".
            if (HasDuplicatePropertyDisplayName(definition))
            {
                return $"{displayName} (ID: {definition.Id})";
            }

            return displayName;
        }

        /// <summary>
        /// Returns true when at least two available properties share this trimmed DisplayName,
        /// compared case-insensitively. A property with no DisplayName never counts as a duplicate,
        /// even if it falls back to a shared Name.
        /// </summary>
        private bool HasDuplicatePropertyDisplayName(PropertyPanelPropertyDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }

            var displayName = definition.DisplayName?.Trim();
            if (string.IsNullOrEmpty(displayName))
            {
                return false;
            }

            var count = 0;
            // The definition itself is usually in the list and counts as one match, so the loop
            // stops as soon as it finds a second.
            foreach (var candidate in m_availableProperties)
            {
                if (!string.Equals(candidate.DisplayName?.Trim(), displayName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                count++;
                if (count > 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The combo holds the definition objects themselves, and this handler supplies the text
        /// shown for each; it runs because FormattingEnabled is set.
        /// </summary>
        private void GroupPropertyComboBox_Format(object sender, ListControlConvertEventArgs e)
        {
            if (e.ListItem is PropertyPanelPropertyDefinition definition)
            {
                e.Value = GetPropertyDisplayText(definition);
            }
        }

        /// <summary>
        /// Fills the combo with the properties not already in the editing group, sorted
        /// case-insensitively by DisplayName, then Name, then Id. With no editing group every
        /// property is offered. The first entry is preselected.
        /// </summary>
        private void RefreshGroupPropertyCombo()
        {
            // Built from the editing copy, so properties added but not yet saved are excluded as
            // well.
            var usedIds = m_editingGroup != null ? new HashSet<int>(m_editingGroup.PropertyIds) : new HashSet<int>();
            m_groupPropertyComboBox.BeginUpdate();
            m_groupPropertyComboBox.Items.Clear();
            // Example: "bolt" and "Axle" sort as Axle before bolt, because the comparison ignores
            // case.
            foreach (var def in m_availableProperties.OrderBy(def => def.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(def => def.Name, StringComparer.OrdinalIgnoreCase).ThenBy(def => def.Id))
            {
                if (!usedIds.Contains(def.Id))
                    m_groupPropertyComboBox.Items.Add(def);
            }
            if (m_groupPropertyComboBox.Items.Count > 0)
                m_groupPropertyComboBox.SelectedIndex = 0;
            m_groupPropertyComboBox.EndUpdate();
        }

        /// <summary>
        /// Up is disabled on the first row, Down on the last row, and Remove whenever no row is
        /// selected.
        /// </summary>
        private void UpdateGroupPropertyButtonState()
        {
            var idx = m_groupPropertyListBox.SelectedIndex;
            var hasSelection = idx >= 0;
            m_moveGroupPropertyUpButton.Enabled = hasSelection && idx > 0;
            m_moveGroupPropertyDownButton.Enabled = hasSelection && idx < m_groupPropertyListBox.Items.Count - 1;
            m_removeGroupPropertyButton.Enabled = hasSelection;
            m_moveGroupPropertyUpButton.Invalidate();
            m_moveGroupPropertyDownButton.Invalidate();
        }

        /// <summary>
        /// Appends the chosen property's ID to the editing copy, rebuilds both views so the
        /// property moves from the combo to the list, and selects the new last row.
        /// </summary>
        private void AddGroupPropertyButton_Click(object sender, EventArgs e)
        {
            var item = m_groupPropertyComboBox.SelectedItem;
            if (m_editingGroup == null || !(item is PropertyPanelPropertyDefinition def))
                return;
            m_editingGroup.PropertyIds.Add(def.Id);
            RefreshGroupPropertyList();
            RefreshGroupPropertyCombo();
            // The new ID was appended to the end, so the last list row is the one just added.
            m_groupPropertyListBox.SelectedIndex = m_groupPropertyListBox.Items.Count - 1;
            UpdateGroupPropertyButtonState();
            SetGroupDirty();
        }

        /// <summary>
        /// Removes by list index, which matches the PropertyIds index because the list is rebuilt
        /// in the same order.
        /// </summary>
        private void RemoveGroupPropertyButton_Click(object sender, EventArgs e)
        {
            var idx = m_groupPropertyListBox.SelectedIndex;
            if (m_editingGroup == null || idx < 0)
                return;
            // RemoveAt removes only this position, so a duplicate ID elsewhere in the list stays.
            m_editingGroup.PropertyIds.RemoveAt(idx);
            RefreshGroupPropertyList();
            RefreshGroupPropertyCombo();
            // Keeps the selection at the same position, or at the new last row. Example: with
            // three items, removing index 2 selects index 1.
            if (m_groupPropertyListBox.Items.Count > 0)
                m_groupPropertyListBox.SelectedIndex = Math.Min(idx, m_groupPropertyListBox.Items.Count - 1);
            UpdateGroupPropertyButtonState();
            SetGroupDirty();
        }

        /// <summary>
        /// Swaps the selected ID with the one before it in the editing copy. The combo is not
        /// rebuilt, because the set of member IDs is unchanged.
        /// </summary>
        private void MoveGroupPropertyUpButton_Click(object sender, EventArgs e)
        {
            var idx = m_groupPropertyListBox.SelectedIndex;
            if (m_editingGroup == null || idx <= 0)
                return;
            var id = m_editingGroup.PropertyIds[idx];
            m_editingGroup.PropertyIds[idx] = m_editingGroup.PropertyIds[idx - 1];
            m_editingGroup.PropertyIds[idx - 1] = id;
            // The list is rebuilt from the swapped IDs, and the selection then follows the moved
            // item.
            RefreshGroupPropertyList();
            m_groupPropertyListBox.SelectedIndex = idx - 1;
            UpdateGroupPropertyButtonState();
            SetGroupDirty();
        }

        /// <summary>
        /// Swaps the selected ID with the one after it; the guard stops at the last index.
        /// </summary>
        private void MoveGroupPropertyDownButton_Click(object sender, EventArgs e)
        {
            var idx = m_groupPropertyListBox.SelectedIndex;
            if (m_editingGroup == null || idx < 0 || idx >= m_editingGroup.PropertyIds.Count - 1)
                return;
            var id = m_editingGroup.PropertyIds[idx];
            m_editingGroup.PropertyIds[idx] = m_editingGroup.PropertyIds[idx + 1];
            m_editingGroup.PropertyIds[idx + 1] = id;
            RefreshGroupPropertyList();
            m_groupPropertyListBox.SelectedIndex = idx + 1;
            UpdateGroupPropertyButtonState();
            SetGroupDirty();
        }

        private void SaveGroupButton_Click(object sender, EventArgs e)
        {
            CommitGroupEdits();
        }

        /// <summary>
        /// Copies Name, CollapsedByDefault and a new PropertyIds list from the editing copy onto
        /// the live group; Id and SortOrder are not copied. The separate list means later editor
        /// changes do not reach the saved group until the next commit.
        /// </summary>
        private void CommitGroupEdits()
        {
            if (!m_groupEditorDirty)
            {
                return;
            }

            if (m_editingGroup == null || m_selectedGroup == null)
            {
                return;
            }
            m_selectedGroup.Name = m_editingGroup.Name;
            m_selectedGroup.CollapsedByDefault = m_editingGroup.CollapsedByDefault;
            // A new List, so the live group and the editing copy do not share one PropertyIds
            // instance.
            m_selectedGroup.PropertyIds = new List<int>(m_editingGroup.PropertyIds);
            var idx = m_groupListBox.SelectedIndex;
            // ResetItem makes the bound ListBox read the item again, so a renamed group shows its
            // new name.
            if (idx >= 0)
                m_groups.ResetItem(idx);
            // Category group lists show group names, so they are rebuilt after a rename.
            RefreshCategoryGroupSelectors();
            m_groupEditorDirty = false;
            UpdateGroupEditorButtonState();
        }

        /// <summary>
        /// Discards edits by cloning the live group again and reloading the editor from that clone.
        /// </summary>
        private void CancelGroupButton_Click(object sender, EventArgs e)
        {
            m_editingGroup = m_selectedGroup?.Clone();
            m_groupEditorDirty = false;
            UpdateGroupEditorButtonState();
            UpdateGroupRightPanel();
        }

        private void SetGroupDirty()
        {
            m_groupEditorDirty = true;
            UpdateGroupEditorButtonState();
        }

        /// <summary>
        /// Save and Cancel are enabled together, and only when an editing copy exists and has
        /// changes.
        /// </summary>
        private void UpdateGroupEditorButtonState()
        {
            var hasEditor = m_editingGroup != null;
            m_saveGroupButton.Enabled = hasEditor && m_groupEditorDirty;
            m_cancelGroupButton.Enabled = hasEditor && m_groupEditorDirty;
        }

        /// <summary>
        /// Example with four categories: index 3 enables only Up, and -1 disables both buttons.
        /// </summary>
        private void UpdateCategoryListButtonState()
        {
            var idx = m_categoryListBox.SelectedIndex;
            var hasSelection = idx >= 0;
            m_moveCategoryUpButton.Enabled = hasSelection && idx > 0;
            m_moveCategoryDownButton.Enabled = hasSelection && idx < m_categories.Count - 1;
            m_moveCategoryUpButton.Invalidate();
            m_moveCategoryDownButton.Invalidate();
        }

        /// <summary>
        /// Lists the editing category's groups by name, in GroupIds order, so a list index equals a
        /// GroupIds index. With no editing category the old items stay; UpdateRightPanel disables
        /// the list in that case.
        /// </summary>
        private void RefeshCategoryGroupBox()
        {
            if (m_editingCategory == null)
            {
                return;
            }
            m_categoryGroupListBox.BeginUpdate();
            m_categoryGroupListBox.Items.Clear();
            // Group names are looked up in the current m_groups, so renames show at once.
            foreach (var groupId in m_editingCategory.GroupIds)
            {
                var grp = m_groups.FirstOrDefault(g => g.Id == groupId);
                if (grp != null)
                {
                    m_categoryGroupListBox.Items.Add(grp.Name);
                }
                else
                {
                    // An Id with no matching group stays in the category and is shown by number.
                    m_categoryGroupListBox.Items.Add($"(Unknown group: {groupId})");
                }
            }
            m_categoryGroupListBox.EndUpdate();
            UpdateCategoryGroupButtonState();
        }

        /// <summary>
        /// Offers the groups not yet in the editing category, in m_groups order, and preselects the
        /// first one.
        /// </summary>
        private void RefreshCategoryGroupCombo()
        {
            if (m_editingCategory == null)
            {
                return;
            }
            var usedIds = new HashSet<int>(m_editingCategory.GroupIds);
            m_categoryGroupComboBox.BeginUpdate();
            m_categoryGroupComboBox.Items.Clear();
            // Groups added to m_groups but not yet committed still appear here, since only
            // membership in GroupIds is checked.
            foreach (var grp in m_groups)
            {
                if (!usedIds.Contains(grp.Id))
                    m_categoryGroupComboBox.Items.Add(grp);
            }
            if (m_categoryGroupComboBox.Items.Count > 0)
                m_categoryGroupComboBox.SelectedIndex = 0;
            m_categoryGroupComboBox.EndUpdate();
        }

        /// <summary>
        /// Same enabling rule as the property list: no Up on the first row, no Down on the last
        /// row, and no Remove without a selection.
        /// </summary>
        private void UpdateCategoryGroupButtonState()
        {
            var idx = m_categoryGroupListBox.SelectedIndex;
            var hasSelection = idx >= 0;
            m_moveCategoryGroupUpButton.Enabled = hasSelection && idx > 0;
            m_moveCategoryGroupDownButton.Enabled = hasSelection && idx < m_categoryGroupListBox.Items.Count - 1;
            m_removeCategoryGroupButton.Enabled = hasSelection;
        }

        /// <summary>
        /// Appends the chosen group's Id to the editing copy, rebuilds both pickers so the group
        /// moves from the combo to the list, and selects the new last row.
        /// </summary>
        private void AddCategoryGroupButton_Click(object sender, EventArgs e)
        {
            if (m_editingCategory == null)
                return;
            var grp = m_categoryGroupComboBox.SelectedItem as PropertyPanelGroupDefinition;
            if (grp == null)
                return;
            m_editingCategory.GroupIds.Add(grp.Id);
            RefeshCategoryGroupBox();
            RefreshCategoryGroupCombo();
            m_categoryGroupListBox.SelectedIndex = m_categoryGroupListBox.Items.Count - 1;
            UpdateCategoryGroupButtonState();
            SetCategoryDirty();
        }

        /// <summary>
        /// Removes by list index and then reselects the same position, or the last one. Example:
        /// removing index 0 of two items selects index 0, which is the former second item.
        /// </summary>
        private void RemoveCategoryGroupButton_Click(object sender, EventArgs e)
        {
            var idx = m_categoryGroupListBox.SelectedIndex;
            if (m_editingCategory == null || idx < 0)
                return;
            m_editingCategory.GroupIds.RemoveAt(idx);
            RefeshCategoryGroupBox();
            RefreshCategoryGroupCombo();
            if (m_categoryGroupListBox.Items.Count > 0)
                m_categoryGroupListBox.SelectedIndex = Math.Min(idx, m_categoryGroupListBox.Items.Count - 1);
            UpdateCategoryGroupButtonState();
            SetCategoryDirty();
        }

        /// <summary>
        /// Swaps the selected group Id with the one before it; only the list is rebuilt, because
        /// membership is unchanged.
        /// </summary>
        private void MoveCategoryGroupUpButton_Click(object sender, EventArgs e)
        {
            var idx = m_categoryGroupListBox.SelectedIndex;
            if (m_editingCategory == null || idx <= 0)
                return;
            var id = m_editingCategory.GroupIds[idx];
            m_editingCategory.GroupIds[idx] = m_editingCategory.GroupIds[idx - 1];
            m_editingCategory.GroupIds[idx - 1] = id;
            RefeshCategoryGroupBox();
            m_categoryGroupListBox.SelectedIndex = idx - 1;
            UpdateCategoryGroupButtonState();
            SetCategoryDirty();
        }

        /// <summary>
        /// Swaps the selected group Id with the one after it; the guard stops at the last index.
        /// </summary>
        private void MoveCategoryGroupDownButton_Click(object sender, EventArgs e)
        {
            var idx = m_categoryGroupListBox.SelectedIndex;
            if (m_editingCategory == null || idx < 0 || idx >= m_editingCategory.GroupIds.Count - 1)
                return;
            var id = m_editingCategory.GroupIds[idx];
            m_editingCategory.GroupIds[idx] = m_editingCategory.GroupIds[idx + 1];
            m_editingCategory.GroupIds[idx + 1] = id;
            RefeshCategoryGroupBox();
            m_categoryGroupListBox.SelectedIndex = idx + 1;
            UpdateCategoryGroupButtonState();
            SetCategoryDirty();
        }

        private void SaveCategoryButton_Click(object sender, EventArgs e)
        {
            CommitCategoryEdits();
        }

        /// <summary>
        /// Drops the edits by cloning the live category again, then rebuilds the editor from that
        /// clone.
        /// </summary>
        private void CancelCategoryButton_Click(object sender, EventArgs e)
        {
            m_editingCategory = m_selectedCategory?.Clone();
            m_categoryEditorDirty = false;
            UpdateCategoryEditorButtonState();
            UpdateRightPanel(); // Refreshes UI elements to reflect saved category
        }

        private void SetCategoryDirty()
        {
            m_categoryEditorDirty = true;
            UpdateCategoryEditorButtonState();
        }

        private void UpdateCategoryEditorButtonState()
        {
            var hasEditor = m_editingCategory != null;
            m_saveCategoryButton.Enabled = hasEditor && m_categoryEditorDirty;
            m_cancelCategoryButton.Enabled = hasEditor && m_categoryEditorDirty;
        }

        /// <summary>
        /// Copies Name, a fresh clone of every rule and a new GroupIds list onto the live category;
        /// Id and SortOrder are not copied. Returns when the editor is not dirty or either object
        /// is null.
        /// </summary>
        private void CommitCategoryEdits()
        {
            if (!m_categoryEditorDirty || m_editingCategory == null || m_selectedCategory == null)
            {
                return;
            }

            m_selectedCategory.Name = m_editingCategory.Name;
            // The rule-row handlers hold references to the editing copy's rule objects. Cloning
            // keeps later editor changes from reaching the saved rules.
            m_selectedCategory.Rules = m_editingCategory.Rules.ConvertAll(r => r.Clone());
            m_selectedCategory.GroupIds = new List<int>(m_editingCategory.GroupIds);
            var idx = m_categoryListBox.SelectedIndex;
            // ResetItem makes the ListBox show the new name.
            if (idx >= 0)
            {
                m_categories.ResetItem(idx);
            }
            m_categoryEditorDirty = false;
            UpdateCategoryEditorButtonState();
        }

        /// <summary>
        /// Rebuilds the category's group list and combo, and keeps the selected row at the same
        /// position where possible.
        /// </summary>
        private void RefreshCategoryGroupSelectors()
        {
            if (m_editingCategory == null)
            {
                return;
            }
            var idx = m_categoryGroupListBox.SelectedIndex;
            RefeshCategoryGroupBox();
            RefreshCategoryGroupCombo();
            if (m_categoryGroupListBox.Items.Count > 0)
            {
                // Example: a previous index of 4 with three items now gives 2. A previous -1 gives
                // 0, so the first item becomes selected.
                m_categoryGroupListBox.SelectedIndex = Math.Clamp(idx, 0, m_categoryGroupListBox.Items.Count - 1);
            }
        }

        /// <summary>
        /// A right-click on an item selects it, so Delete applies to that item.
        /// </summary>
        private void CategoryListBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                int index = m_categoryListBox.IndexFromPoint(e.Location);
                if (index != ListBox.NoMatches)
                {
                    m_categoryListBox.SelectedIndex = index; // makes context menu act on clicked item
                }
                else
                {
                    // A right-click on empty space closes the menu, so Delete cannot act on an
                    // item that was not clicked.
                    m_categoryContextMenu.Close(); // no item under cursor → close menu
                }
            }
        }

        /// <summary>
        /// Deletes the selected live category. If it was the one being edited, the editing state is
        /// cleared, and the selection moves to a neighbouring item.
        /// </summary>
        private void DeleteMenuItem_Click(object sender, EventArgs e)
        {
            if (m_categoryListBox.SelectedItem is DocumentCategoryDefinition category)
            {
                // The index is read before removal, so the neighbour can be found afterwards.
                var idx = m_categoryListBox.SelectedIndex;
                m_categories.Remove(category);
                // The editing state is cleared before reselecting, so the reselection loads a
                // fresh clone of the new item.
                if (ReferenceEquals(m_selectedCategory, category))
                {
                    m_selectedCategory = null;
                    m_editingCategory = null;
                    m_categoryEditorDirty = false;
                    UpdateCategoryEditorButtonState();
                }
                // Example: deleting index 3 of four items selects index 2, the new last item.
                if (m_categories.Count > 0)
                    m_categoryListBox.SelectedIndex = Math.Min(idx, m_categories.Count - 1);
            }
        }

        /// <summary>
        /// Adds a category with Id one above the current maximum, places it last and selects it for
        /// editing.
        /// </summary>
        private void AddCategoryButton_Click(object sender, EventArgs e)
        {
            // Example: Ids 1, 5 and 3 give 6; an empty list gives 1. There is no stored counter,
            // so deleting the highest Id lets that Id be used again.
            var newId = m_categories.Count > 0 ? m_categories.Max(c => c.Id) + 1 : 1;
            var newCategory = new DocumentCategoryDefinition { Id = newId, Name = "New Category", SortOrder = m_categories.Count };
            m_categories.Add(newCategory);
            m_categoryListBox.SelectedItem = newCategory; // often triggers SelectedIndexChanged too
        }

        /// <summary>
        /// Moves the selected category up by removing it and inserting it one place earlier; index
        /// 0 and no selection do nothing.
        /// </summary>
        private void MoveCategoryUpButton_Click(object sender, EventArgs e)
        {
            if (m_categoryListBox.SelectedIndex > 0)
            {
                int idx = m_categoryListBox.SelectedIndex;
                var category = m_categories[idx];
                m_categories.RemoveAt(idx);
                m_categories.Insert(idx - 1, category);
                m_categoryListBox.SelectedIndex = idx - 1;
                UpdateCategoryListButtonState();
            }
        }

        /// <summary>
        /// Moves the selected category one place later; the last item and no selection do nothing.
        /// </summary>
        private void MoveCategoryDownButton_Click(object sender, EventArgs e)
        {
            if (m_categoryListBox.SelectedIndex >= 0 && m_categoryListBox.SelectedIndex < m_categories.Count - 1)
            {
                int idx = m_categoryListBox.SelectedIndex;
                var category = m_categories[idx];
                m_categories.RemoveAt(idx);
                m_categories.Insert(idx + 1, category);
                m_categoryListBox.SelectedIndex = idx + 1;
                UpdateCategoryListButtonState();
            }
        }

        /// <summary>
        /// A new selection replaces the editing copy and clears the dirty flag, so uncommitted
        /// edits to the previous category are dropped.
        /// </summary>
        private void CategoryListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_selectedCategory = m_categoryListBox.SelectedItem as DocumentCategoryDefinition;
            // Null when the list is empty, which makes UpdateRightPanel clear and disable the
            // editor.
            m_editingCategory = m_selectedCategory?.Clone();
            m_categoryEditorDirty = false;
            UpdateCategoryEditorButtonState();
            UpdateCategoryListButtonState();
            UpdateRightPanel();
        }

        /// <summary>
        /// Also fires when UpdateRightPanel loads the name; that method restores the previous dirty
        /// flag afterwards.
        /// </summary>
        private void CategoryNameTextBox_TextChanged(object sender, EventArgs e)
        {
            if (m_editingCategory == null)
                return;
            m_editingCategory.Name = m_categoryNameTextBox.Text;
            SetCategoryDirty();
        }

        /// <summary>
        /// Adds a default rule, file extension Is "ipt", to the editing copy, then rebuilds the
        /// rule grid so the new row appears.
        /// </summary>
        private void AddRuleButton_Click(object sender, EventArgs e)
        {
            if (m_editingCategory == null)
                return;
            // The rule Id is one above the category's highest rule Id. Example: rules 1 and 4 give
            // 5, and no rules give 1.
            var newId = m_editingCategory.Rules.Count > 0 ? m_editingCategory.Rules.Max(r => r.Id) + 1 : 1;
            var rule = new DocumentCategoryRule { Id = newId, SourceType = "File extension", Operator = "Is", Value = "ipt" };
            m_editingCategory.Rules.Add(rule);
            SetCategoryDirty();
            UpdateRightPanel();
        }

        /// <summary>
        /// Searches every property set in order and returns the first property whose name matches
        /// case-insensitively. Bool values become "True" or "False", and a null value becomes "". A
        /// blank name, no match or an exception returns null.
        /// </summary>
        private string? GetPropertyValue(Inventor.Document doc, string? propName)
        {
            if (string.IsNullOrWhiteSpace(propName))
                return null;

            try
            {
                // Nothing stops the search at one property set, so a name found in an earlier set
                // is the one used.
                foreach (Inventor.PropertySet propSet in doc.PropertySets)
                {
                    foreach (Inventor.Property p in propSet)
                    {
                        if (string.Equals(p.Name, propName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: a bool true becomes "True", which NormalizeBoolish later
                            // turns into "true".
                            return p.Value is bool b ? b.ToString() : (p.Value?.ToString() ?? "");
                        }
                    }
                }
            }
            catch { }

            // Reached when no property matched or when the lookup threw.
            return null;
        }

        /// <summary>
        /// Selects the item equal to the value. When nothing ends up selected, it falls back to
        /// defaultIndex if the combo has that many items. Example: "Is not" selects index 1, while
        /// null or an unknown value selects index 0, "Is".
        /// </summary>
        private static void SelectComboValue(ComboBox comboBox, string? value, int defaultIndex = 0)
        {
            ArgumentNullException.ThrowIfNull(comboBox);

            if (!string.IsNullOrEmpty(value))
            {
                // SelectedItem matches an item by equality, so a value not in the list leaves
                // SelectedIndex at -1.
                comboBox.SelectedItem = value;
            }

            // The fallback also covers an empty value, which skips the assignment above.
            if (comboBox.SelectedIndex < 0 && comboBox.Items.Count > defaultIndex)
            {
                comboBox.SelectedIndex = defaultIndex;
            }
        }

        /// <summary>
        /// Tests the committed categories in list order against the active document and reports the
        /// first one whose rules all match. Unsaved changes in the editor are not part of the test.
        /// </summary>
        private void TestRuleButton_Click(object sender, EventArgs e)
        {
            if (InventorApp == null || InventorApp.ActiveDocument == null)
            {
                MessageBox.Show("No active document open to test against.", "Test Rule", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var doc = InventorApp.ActiveDocument;
            DocumentCategoryDefinition matchedCat = null;

            // The first match wins, so list order decides between categories that overlap.
            foreach (var cat in m_categories)
            {
                // A category with no rules is skipped, not treated as a match.
                if (cat.Rules == null || cat.Rules.Count == 0)
                    continue;
                // A category with any "Is Virtual" sub-type rule is skipped entirely.
                var isDefaultVirtual = cat.Rules.Exists(r => (r.SourceType == "Special" || r.SourceType == "Document sub-type") && string.Equals(r.Value, "Virtual", StringComparison.OrdinalIgnoreCase) && r.Operator == "Is");
                if (isDefaultVirtual)
                {
                    continue;
                }

                // Rules are combined with AND: the first rule that fails stops the loop and
                // rejects the category.
                bool isMatch = true;
                foreach (var rule in cat.Rules)
                {
                    bool ruleMatch = false;
                    if (rule.SourceType == "File extension")
                    {
                        // The extension is taken from the file name without its dot and
                        // lower-cased. Example: "C:\\a\\b.IAM" gives "iam".
                        string ext = System.IO.Path.GetExtension(doc.FullFileName)?.TrimStart('.').ToLowerInvariant() ?? "";
                        // An unsaved document has no extension, so the document type supplies one.
                        if (string.IsNullOrWhiteSpace(ext))
                        {
                            // Fallback for document types that don't have a saved filename yet
                            ext = doc.DocumentType switch
                            {
                                Inventor.DocumentTypeEnum.kPartDocumentObject => "ipt",
                                Inventor.DocumentTypeEnum.kAssemblyDocumentObject => "iam",
                                Inventor.DocumentTypeEnum.kDrawingDocumentObject => "idw",
                                Inventor.DocumentTypeEnum.kPresentationDocumentObject => "ipn",
                                _ => ""
                            };
                        }

                        bool equalsRes;
                        // The combined "idw/dwg" value matches either extension.
                        if (rule.Value == "idw/dwg")
                        {
                            equalsRes = ext == "idw" || ext == "dwg";
                        }
                        else
                        {
                            equalsRes = string.Equals(ext, rule.Value, StringComparison.OrdinalIgnoreCase);
                        }

                        // Any operator other than "Is" inverts the result, so "Is not" negates the
                        // equality test.
                        ruleMatch = rule.Operator == "Is" ? equalsRes : !equalsRes;
                    }
                    else if (rule.SourceType == "Property" || rule.SourceType == "iProperty")
                    {
                        // A missing property compares as an empty string.
                        var val = GetPropertyValue(doc, rule.PropertyName) ?? "";
                        // Both sides are normalized. Example: a rule value "yes" matches a
                        // property whose value is the bool true, which GetPropertyValue returns as
                        // "True".
                        var equalsRes = string.Equals(NormalizeBoolish(val), NormalizeBoolish(rule.Value), StringComparison.OrdinalIgnoreCase);
                        ruleMatch = rule.Operator == "Is" ? equalsRes : !equalsRes;
                    }
                    else if (rule.SourceType == "Document sub-type" || rule.SourceType == "Special")
                    {
                        // Stays false if a sub-type check throws.
                        bool val = false;
                        try
                        {
                            // Each sub-type is checked against the document's kind and component
                            // definition; "Virtual" and unknown values always give false.
                            val = rule.Value switch
                            {
                                "Virtual" => false,
                                "Sheet metal" => doc is Inventor.PartDocument partDoc && partDoc.ComponentDefinition is Inventor.SheetMetalComponentDefinition,
                                "Weldment assembly" => doc is Inventor.AssemblyDocument assmDoc && assmDoc.ComponentDefinition is Inventor.WeldmentComponentDefinition,
                                "Content Center part" => doc is Inventor.PartDocument contentCenterPart && contentCenterPart.ComponentDefinition?.IsContentMember == true,
                                _ => false
                            };
                        }
                        catch { }
                        // Example: "Is not" with "Sheet metal" on an assembly document gives val
                        // false, so the rule matches.
                        ruleMatch = rule.Operator == "Is" ? val : !val;
                    }

                    // A rule with an unknown SourceType keeps ruleMatch false, so it fails the
                    // category.
                    if (!ruleMatch)
                    {
                        isMatch = false;
                        break;
                    }
                }

                // Reached with isMatch still true only when every rule passed.
                if (isMatch)
                {
                    matchedCat = cat;
                    break;
                }
            }

            if (matchedCat != null)
            {
                MessageBox.Show($"The active document matches category: '{matchedCat.Name}'.", "Test Category", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("The active document does not match any configured categories.", "Test Category", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Rebuilds the whole rule grid and the group pickers from the editing copy. Row handlers
        /// write straight into the copy's rule objects and mark the editor dirty; handlers that
        /// change the row layout call this method again.
        /// </summary>
        private void UpdateRightPanel()
        {
            // Old rows are removed first, since each call builds a completely new grid.
            m_rulesPanel.Controls.Clear();
            // With no editing copy, every editor control is cleared or disabled, except the Test
            // button, which depends only on the active document.
            if (m_editingCategory == null)
            {
                m_categoryNameTextBox.Text = string.Empty;
                m_categoryNameTextBox.Enabled = false;
                m_addRuleButton.Enabled = false;
                m_testRuleButton.Enabled = InventorApp?.ActiveDocument != null;
                m_saveCategoryButton.Enabled = false;
                m_cancelCategoryButton.Enabled = false;
                m_categoryGroupComboBox.Enabled = false;
                m_categoryGroupListBox.Enabled = false;
                m_addCategoryGroupButton.Enabled = false;
                m_moveCategoryGroupUpButton.Enabled = false;
                m_moveCategoryGroupDownButton.Enabled = false;
                m_removeCategoryGroupButton.Enabled = false;
                return;
            }

            m_categoryNameTextBox.Enabled = true;
            // Setting the name text runs CategoryNameTextBox_TextChanged, which marks the editor
            // dirty. The flag saved here is put back, and the button-state call at the end then
            // uses the correct value.
            var wasDirty = m_categoryEditorDirty;
            m_categoryNameTextBox.Text = m_editingCategory.Name;
            m_categoryEditorDirty = wasDirty;
            m_addRuleButton.Enabled = true;
            m_testRuleButton.Enabled = InventorApp?.ActiveDocument != null;
            m_categoryGroupComboBox.Enabled = true;
            m_categoryGroupListBox.Enabled = true;
            m_addCategoryGroupButton.Enabled = true;

            // One row per rule, five columns: source type, property name, operator, value and
            // remove.
            var gridLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 5,
                RowCount = m_editingCategory.Rules.Count,
            };
            gridLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            gridLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            gridLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            gridLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            gridLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            for (int i = 0; i < m_editingCategory.Rules.Count; i++)
            {
                var rule = m_editingCategory.Rules[i];
                // The index is copied into a local variable for this row.
                int rowIdx = i;

                var sourceTypeCombo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    AutoSize = true,
                    Margin = new Padding(0, 0, 8, 8)
                };
                sourceTypeCombo.Items.Add("File extension");
                sourceTypeCombo.Items.Add("iProperty");
                sourceTypeCombo.Items.Add("Special");
                // The older names "Property" and "Document sub-type" are shown under the same
                // entries as "iProperty" and "Special"; anything else shows as File extension. The
                // handler is attached later, so this initial selection does not mark the editor
                // dirty.
                sourceTypeCombo.SelectedIndex = rule.SourceType switch
                {
                    "Property" => 1,
                    "iProperty" => 1,
                    "Document sub-type" => 2,
                    "Special" => 2,
                    _ => 0,
                };

                // Created for every row but added to the grid only for property rules. The
                // source-type handler still reads its text when switching to iProperty.
                var propertyNameTextBox = new TextBox
                {
                    Text = rule.PropertyName ?? "",
                    Width = 100,
                    Visible = rule.SourceType is "Property" or "iProperty",
                    Margin = new Padding(0, 0, 8, 8)
                };
                // Writes straight into the editing copy's rule object captured for this row.
                propertyNameTextBox.TextChanged += (s, ev) =>
                {
                    rule.PropertyName = propertyNameTextBox.Text;
                    SetCategoryDirty();
                };

                var operatorCombo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    AutoSize = true,
                    Margin = new Padding(0, 0, 8, 8)
                };
                operatorCombo.Items.AddRange(new object[] { "Is", "Is not" });
                // Called before the operator handler is attached, so choosing the fallback item
                // does not change the rule or mark the editor dirty.
                SelectComboValue(operatorCombo, rule.Operator);

                Control valueControl;
                // The kind of value control follows the rule's source type: a fixed extension
                // list, a fixed sub-type list, or free text for property rules.
                if (rule.SourceType == "File extension")
                {
                    var valueCombo = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Width = 100,
                        Margin = new Padding(0, 0, 8, 8)
                    };
                    valueCombo.Items.AddRange(new object[] { "ipt", "iam", "idw/dwg", "ipn" });
                    SelectComboValue(valueCombo, rule.Value);
                    valueCombo.SelectedIndexChanged += (s, ev) =>
                    {
                        rule.Value = valueCombo.SelectedItem?.ToString() ?? "";
                        SetCategoryDirty();
                    };
                    valueControl = valueCombo;
                }
                else if (rule.SourceType == "Document sub-type" || rule.SourceType == "Special")
                {
                    var subTypeCombo = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Width = 160,
                        Margin = new Padding(0, 0, 8, 8)
                    };
                    subTypeCombo.Items.AddRange(new object[] { "Virtual", "Sheet metal", "Weldment assembly", "Content Center part" });
                    SelectComboValue(subTypeCombo, rule.Value);
                    subTypeCombo.SelectedIndexChanged += (s, ev) =>
                    {
                        rule.Value = subTypeCombo.SelectedItem?.ToString() ?? "";
                        SetCategoryDirty();
                    };
                    valueControl = subTypeCombo;
                }
                else
                {
                    var valueTextBox = new TextBox { Text = rule.Value, Width = 150, Margin = new Padding(0, 0, 8, 8) };
                    valueTextBox.TextChanged += (s, ev) =>
                    {
                        rule.Value = valueTextBox.Text;
                        SetCategoryDirty();
                    };
                    valueControl = valueTextBox;
                }

                // Switching to File extension resets the value to "ipt", and switching to Special
                // resets it to "Virtual" and clears the property name. Switching to iProperty
                // keeps the value and takes the name from the row's text box.
                sourceTypeCombo.SelectedIndexChanged += (s, ev) =>
                {
                    rule.SourceType = sourceTypeCombo.SelectedItem?.ToString() ?? "File extension";
                    // Example: a Special rule switched to File extension ends up as "Is ipt" with
                    // its old property name unchanged.
                    if (rule.SourceType == "File extension")
                        rule.Value = "ipt";
                    else if (rule.SourceType == "Special")
                    {
                        rule.Value = "Virtual";
                        rule.PropertyName = null;
                    }
                    else
                        rule.PropertyName = propertyNameTextBox.Text;
                    SetCategoryDirty();
                    // Rebuilding swaps in the value control that matches the new source type.
                    UpdateRightPanel(); // Force grid redraw to swap property values dynamically
                };

                operatorCombo.SelectedIndexChanged += (s, ev) =>
                {
                    rule.Operator = operatorCombo.SelectedItem?.ToString() ?? "Is";
                    SetCategoryDirty();
                };

                var removeBtn = new Button { Text = "✕", Size = new System.Drawing.Size(28, 28), FlatStyle = FlatStyle.Flat, Margin = new Padding(4, 0, 0, 8) };
                removeBtn.FlatAppearance.BorderSize = 1;
                removeBtn.Click += (s, ev) =>
                {
                    // Removed by reference, so the right rule goes even when rule Ids repeat.
                    m_editingCategory.Rules.Remove(rule);
                    SetCategoryDirty();
                    UpdateRightPanel();
                };

                // The property name column is skipped for rules that are not property rules, which
                // leaves that cell empty.
                gridLayout.Controls.Add(sourceTypeCombo, 0, rowIdx);
                if (rule.SourceType is "Property" or "iProperty") gridLayout.Controls.Add(propertyNameTextBox, 1, rowIdx);
                gridLayout.Controls.Add(operatorCombo, 2, rowIdx);
                gridLayout.Controls.Add(valueControl, 3, rowIdx);
                gridLayout.Controls.Add(removeBtn, 4, rowIdx);
            }

            m_rulesPanel.Controls.Add(gridLayout);

            // The group list and combo are rebuilt for the newly loaded category, and the Save and
            // Cancel state is set from the restored dirty flag.
            RefeshCategoryGroupBox();
            RefreshCategoryGroupCombo();
            UpdateCategoryEditorButtonState();

            // Tells listeners that the rule grid has been rebuilt with new controls.
            RulesRebuilt?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Set by the host. When it is null or has no active document, Test reports that there is
        /// nothing to test. The Test button's Enabled state is only recomputed when
        /// UpdateRightPanel runs.
        /// </summary>
        internal Inventor.Application InventorApp { get; set; }

        /// <summary>
        /// Stores the mode and resizes the layout rows at once.
        /// </summary>
        internal void SetDisplayMode(DisplayMode displayMode)
        {
            m_displayMode = displayMode;
            UpdateDisplayMode();
        }
    }
}
