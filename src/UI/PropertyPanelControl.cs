/*
 * Hosts the property editor panel, a user control that raises events for the host to act on
 * (apply, update, copy, paste, setting changes) and asks the host for state through delegate
 * probes. Setting properties store their flag, keep the matching menu item's check mark in step,
 * and run whatever layout or apply-state refresh that flag affects. Configured list properties are
 * edited through combo boxes whose items can form a category tree. Expanding a category rebuilds
 * the items from the combo's ExpandedCategoryIds, and typing filters the items by prefix. A value
 * outside a list-only property's choices gets a distinct not-in-list style, which a committed
 * selection clears. The nested combo class intercepts window messages so Enter and Esc raise its
 * shortcut events, the mouse wheel is swallowed unless allowed, and a read-only combo neither
 * opens on click nor shows a text selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    /// <summary>
    /// The main property editor panel.  Contains a scrollable property sheet
    /// with document name/path, description, and configured custom properties.
    /// </summary>
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Notifications for the host; the panel signals the request or the changed setting and
        /// leaves the work to the subscribers.
        /// </summary>
        public event EventHandler ApplyRequested;
        public event EventHandler LabelColumnWidthChanged;
        public event EventHandler ScopeChanged;
        public event EventHandler UpdateMassRequested;
        public event EventHandler UpdateRequested;
        public event EventHandler RunILogicRequested;
        public event EventHandler ShowPreviewChanged;
        public event EventHandler ShowDocumentCategoryChanged;
        public event EventHandler HideScrollbarChanged;
        public event EventHandler ApplyPropertiesAutomaticallyChanged;
        public event EventHandler EnableMultiSelectEditingChanged;
        public event EventHandler AllowScrollWheelInListsChanged;
        public event EventHandler ConfigurePropertiesRequested;
        public event EventHandler PropertiesCopyRequested;
        public event EventHandler PropertiesPasteRequested;
        /// <summary>
        /// Host-supplied checks the panel can query; each is a plain property, so it stays null
        /// until the host assigns it.
        /// </summary>
        public Func<bool> CanCopyPropertiesProbe { get; set; }
        public Func<bool> HasPropertiesCacheProbe { get; set; }

        /// <summary>
        /// Host callback that fills two out lists, standard entries and custom entries, for the
        /// expression picker.
        /// </summary>
        internal ExpressionPickerSourceProbeDelegate ExpressionPickerSource { get; set; }

        // Drive the Auto Size state shown on expression-backed rows.
        internal Func<ExpressionPickerDialog.AutoSizeInfo?> AutoSizeProbe { get; set; }
        /// <summary>
        /// Host actions for starting and stopping auto size; null until the host assigns them.
        /// </summary>
        internal Action RunAutoSizeCallback { get; set; }
        internal Action DeactivateAutoSizeCallback { get; set; }
        internal Func<System.Windows.Forms.IWin32Window> InventorMainWindowProbe { get; set; }

        /// <summary>
        /// Reports false in three cases: no probe is assigned, the probe returns null, or the probe
        /// throws. A failure is logged and swallowed so that refreshing the expression indicators
        /// cannot fail because of the host.
        /// </summary>
        private bool IsAutoSizeActiveForCurrentDocument()
        {
            if (AutoSizeProbe == null)
                return false;
            try
            {
                var info = AutoSizeProbe();
                return info.HasValue && info.Value.Active;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(
                    nameof(PropertyPanelControl),
                    "AutoSize probe failed while updating expression indicators.",
                    ex);
                return false;
            }
        }
        /// <summary>
        /// A null user width means none was chosen, which is reported as 0.
        /// </summary>
        public int PersistedLabelColumnWidth => m_userLabelColumnWidth ?? 0;
        /// <summary>
        /// Maps the on/off flag onto the preview size: true sets PreviewSizeLarge and false sets 0.
        /// The getter reads true for any positive size, not just the large one.
        /// </summary>
        public bool ShowPreview
        {
            get => m_previewSize > 0;
            set => SetPreviewSize(value ? PreviewSizeLarge : 0);
        }
        public bool ApplyPropertiesAutomatically
        {
            get => m_applyPropertiesAutomatically;
            set
            {
                // The equality guard skips redundant menu updates when the value is reassigned
                // unchanged.
                if (m_applyPropertiesAutomatically == value)
                    return;

                m_applyPropertiesAutomatically = value;
                // The menu item can be null before the components are built, so the check mark is
                // only synced once it exists.
                if (m_applyPropertiesAutomaticallyMenuItem != null)
                    m_applyPropertiesAutomaticallyMenuItem.Checked = value;
            }
        }
        public bool EnableMultiSelectEditing
        {
            get => m_enableMultiSelectEditing;
            set
            {
                if (m_enableMultiSelectEditing == value)
                    return;

                m_enableMultiSelectEditing = value;
                if (m_enableMultiSelectEditingMenuItem != null)
                    m_enableMultiSelectEditingMenuItem.Checked = value;
            }
        }
        public bool AllowScrollWheelInLists
        {
            get => m_allowScrollWheelInLists;
            set
            {
                if (m_allowScrollWheelInLists == value)
                    return;

                m_allowScrollWheelInLists = value;
                if (m_allowScrollWheelInListsMenuItem != null)
                    m_allowScrollWheelInListsMenuItem.Checked = value;
                // Pushes the new flag to editors that already exist; each combo's message handler
                // reads its own AllowScrollWheel when a wheel message arrives.
                PropagateScrollWheelSettingToEditors();
            }
        }
        /// <summary>
        /// Assigning null is ignored and keeps the current size; any number goes through
        /// SetPreviewSize.
        /// </summary>
        internal int? PreviewSize
        {
            get => m_previewSize;
            set
            {
                if (value.HasValue)
                    SetPreviewSize(value.Value);
            }
        }
        public bool ShowDocumentCategory
        {
            get => m_showDocumentCategory;
            set
            {
                if (m_showDocumentCategory == value)
                    return;

                m_showDocumentCategory = value;
                if (m_showDocumentCategoryMenuItem != null)
                    m_showDocumentCategoryMenuItem.Checked = value;
                // Visibility changes first, so the scroll range is computed from the new content
                // height; layout and repaint then follow.
                UpdateDocumentCategoryVisibility();
                UpdateContentScrollRange();
                m_contentPanel?.PerformLayout();
                m_contentPanel?.Invalidate();
            }
        }
        public bool HideScrollbar
        {
            get => m_hideScrollbar;
            set
            {
                if (m_hideScrollbar == value)
                    return;

                m_hideScrollbar = value;
                if (m_hideScrollbarMenuItem != null)
                    m_hideScrollbarMenuItem.Checked = value;
                // Only a ScrollbarVisibilityPanel supports hiding the bar; any other content panel
                // just gets the padding and layout refresh.
                if (m_contentPanel is ScrollbarVisibilityPanel panel)
                    panel.HideScrollbar = value;
                UpdateContentPanelPaddingForScrollbarMode();
                UpdateContentScrollRange();
                m_contentPanel?.PerformLayout();
                m_contentPanel?.Invalidate();
            }
        }
        public bool AllowEditingReadOnlyFiles
        {
            get => m_allowEditingReadOnlyFiles;
            set
            {
                if (m_allowEditingReadOnlyFiles == value)
                    return;

                m_allowEditingReadOnlyFiles = value;
                // Whether read-only files may be edited changes whether pending edits can be
                // applied, so the apply state is recomputed.
                UpdateApplyState();
            }
        }

        private bool m_allowEditingReadOnlyFiles = true;
        private bool m_hideScrollbar = true;

        // Group fold state — true means expanded (default)
        private bool m_group1Expanded = true; private bool m_group2Expanded = true;

        /// <summary>
        /// Type-ahead buffer for keyboard filtering. The test list handler and every configured
        /// combo's key handler pass this same buffer and timestamp.
        /// </summary>
        private string m_testListFilter = string.Empty;

        private PanelColors m_currentColors = PanelColors.Light;

        private List<ConfiguredPropertyRow> m_configuredPropertyRows = new List<ConfiguredPropertyRow>();
        /// <summary>
        /// Ids of properties the user has changed, kept separately for defined yes/no properties
        /// and for configured properties.
        /// </summary>
        private HashSet<int> m_touchedDefinedYesNoPropertyIds = new HashSet<int>();
        private HashSet<int> m_touchedConfiguredPropertyIds = new HashSet<int>();
        private readonly HashSet<Label> m_hoveredPropertyLabels = new HashSet<Label>();
        private readonly Dictionary<Label, bool> m_propertyLabelReadOnlyStates = new Dictionary<Label, bool>();
        private List<ConfiguredGroupRow> m_configuredGroupRows = new List<ConfiguredGroupRow>();
        private List<bool> m_configuredGroupExpandedStates = new List<bool>();
        private List<Panel> m_configuredGroupSeparators = new List<Panel>();
        private int m_previewSize = PreviewSizeLarge;
        private bool m_showDocumentCategory = false;
        private readonly ToolStripMenuItem m_comboLayoutDebugMenuItem = new ToolStripMenuItem();
        private readonly List<ToolStripMenuItem> m_comboLayoutDebugProfileMenuItems = new List<ToolStripMenuItem>();
        public bool ShowDebugGroups { get; set; } = false;
        internal bool ForceRebuildConfiguredRows { get; set; } = false;
        /// <summary>
        /// Placeholder shown before any document is loaded: active-document scope, no document, not
        /// editable, and an empty property list.
        /// </summary>
        private PropertyPanelValues m_loadedValues = new PropertyPanelValues(
                PropertyEditScope.ActiveDocument,
                "(Not available)",
                string.Empty,
                string.Empty,
                false,
                false,
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                false,
                string.Empty,
                string.Empty,
                false,
                false,
                ModelStateInfo.None,
                null,
                Array.Empty<PropertyPanelPropertyValue>());
        public PropertyPanelValues LoadedValues => m_loadedValues;
        /// <summary>
        /// Combines the loaded snapshot with the live editor contents. Each editor that is still
        /// null falls back to the loaded value, while document facts such as the path, category,
        /// mass and thumbnail always come from the loaded snapshot.
        /// </summary>
        public PropertyPanelValues CurrentValues => new PropertyPanelValues(
            m_loadedValues.Scope,
            m_loadedValues.TargetFileName,
            m_loadedValues.TargetFilePath,
            m_loadedValues.DocumentCategory,
            m_loadedValues.HasDocument,
            m_loadedValues.CanEdit,
            m_loadedValues.IsReadOnly,
            m_descriptionTextBox?.Text ?? m_loadedValues.Description,
            m_testListComboBox?.Text ?? m_loadedValues.TestList,
            m_testComboComboBox?.Text ?? m_loadedValues.TestCombo,
            m_testBoolCheckBox?.Checked ?? m_loadedValues.TestBool,
            m_loadedValues.Author,
            m_loadedValues.MassDisplay,
            m_loadedValues.IsPartOrAssembly,
            m_loadedValues.PhysicalPropertiesUpToDate,
            m_loadedValues.ModelState,
            m_loadedValues.Thumbnail,
            BuildCurrentDefinedPropertyValues());
        /// <summary>
        /// Rebuilt on every read, so each access reflects the current editor contents.
        /// </summary>
        public IReadOnlyList<PropertyPanelPropertyValue> CurrentDefinedPropertyValues => BuildCurrentDefinedPropertyValues();
        internal bool CanApplyPendingChanges => m_canApply;
        internal bool HasUserEditedValues => m_hasUserEditedValues;
        public bool TestBoolTouched => m_testBoolTouched;

        private string m_targetFileBaseName = string.Empty;
        private string m_targetFileMsSuffix = string.Empty;
        private string m_targetFileMsSuffixLong = string.Empty;

        /// <summary>
        /// Regular and bold variants of the same face, used to draw property labels normally and
        /// while hovered.
        /// </summary>
        private readonly Font m_propertyLabelRegularFont = new Font("Segoe UI", 8.5f, FontStyle.Regular);
        private readonly Font m_propertyLabelHoverFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        /// <summary>
        /// Combos currently drawn with not-in-list styling; removal only resets a combo that is in
        /// this set.
        /// </summary>
        private readonly HashSet<ComboBox> m_notInListCombos = new HashSet<ComboBox>();
        private Color m_propertyAreaBackground = PanelColors.Light.Background;

        private readonly HashSet<TextBox> m_variesTextBoxes = new HashSet<TextBox>();
        private readonly HashSet<ComboBox> m_variesComboBoxes = new HashSet<ComboBox>();

        public PropertyPanelControl()
        {
            InitializeComponents();
        }

        /// <summary>
        /// Returns true if the item is visible given the current expanded state of categories.
        /// An item is hidden if any of its parent categories are collapsed.
        /// </summary>
        private static bool IsListItemVisible(
            PropertyPanelListItemDefinition item,
            IReadOnlyList<PropertyPanelListItemDefinition> items,
            ISet<int> expandedCategoryIds)
        {
            // A top-level item has no parent to check and is always visible.
            if (item.ParentCategoryId == null)
                return true;

            int? currentParentId = item.ParentCategoryId;
            var visited = new HashSet<int>();

            // Walks up the chain of ancestors, and every ancestor must be in the expanded set. For
            // example, with item under B and B under A, the set {A, B} shows the item, while {B}
            // passes B, then fails on A. The visited set ends the walk if parent ids form a cycle,
            // and a null expanded set hides any nested item.
            while (currentParentId != null && visited.Add(currentParentId.Value))
            {
                if (expandedCategoryIds == null || !expandedCategoryIds.Contains(currentParentId.Value))
                    return false;

                // Finds the parent by a linear scan, so one check costs roughly the depth times
                // the item count.
                PropertyPanelListItemDefinition parent = null;
                foreach (var candidate in items)
                {
                    if (candidate.Id == currentParentId.Value && candidate.IsCategory)
                    {
                        parent = candidate;
                        break;
                    }
                }

                // A missing parent, or one that is not a category, yields null and ends the walk,
                // so the item counts as visible.
                currentParentId = parent?.ParentCategoryId;
            }

            return true;
        }

        private static bool HasCategoryItems(IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            if (items == null)
                return false;

            foreach (var item in items)
                if (item.IsCategory)
                    return true;

            return false;
        }

        /// <summary>
        /// Returns true if any linked list attached to this property exposes a category item.
        /// </summary>
        private static bool HasCategoryItemsInAnyLinkedList(PropertyPanelPropertyValue property)
        {
            // Both the mappings and the items lookup are needed; if either is missing, the
            // property is treated as having no categories.
            if (property.LinkedListMappings == null || property.LinkedListItemsById == null)
                return false;

            foreach (var mapping in property.LinkedListMappings)
            {
                // Mappings without a list id, or whose id has no item list, are skipped.
                if (mapping.ListId.HasValue
                    && property.LinkedListItemsById.TryGetValue(mapping.ListId.Value, out var items)
                    && HasCategoryItems(items))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when any leaf value in the item list has an empty string value.
        /// Used to detect lists with an explicit blank leaf so that an Empty TextValue
        /// selects the matching row rather than falling through to the "not in list" path.
        /// </summary>
        private static bool HasEmptyLeafValue(IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            if (items == null)
                return false;
            // Categories are ignored, and only an exact empty string counts; a null value does
            // not.
            foreach (var item in items)
                if (!item.IsCategory && item.Value == string.Empty)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the nesting depth of the item: 0 for top-level, 1 for items directly
        /// under a category, 2 for items under a nested category, etc.
        /// </summary>
        private static int GetListItemLevel(
            PropertyPanelListItemDefinition item,
            IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            // Counts the category ancestors found, for example 2 for an item under B where B is
            // under top-level A. The walk stops at the first missing parent without counting it,
            // and the visited set bounds it when parent ids are cyclic.
            int level = 0;
            int? currentParentId = item.ParentCategoryId;
            var visited = new HashSet<int>();

            while (currentParentId != null && visited.Add(currentParentId.Value))
            {
                PropertyPanelListItemDefinition parent = null;
                foreach (var candidate in items)
                {
                    if (candidate.Id == currentParentId.Value && candidate.IsCategory)
                    {
                        parent = candidate;
                        break;
                    }
                }

                if (parent == null)
                    break;

                level++;
                currentParentId = parent.ParentCategoryId;
            }

            return level;
        }

        private void ConfiguredCombo_TextUpdate(object sender, EventArgs e)
        {
            // Only combos whose Tag carries their property are filtered, and they are filtered
            // against that property's full option list.
            if (sender is not ApplyShortcutComboBox combo
                || combo.Tag is not PropertyPanelPropertyValue property)
                return;

            string[] items = GetListOptions(property);
            FilterComboItems(combo, items);
        }

        private void ConfiguredCombo_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (sender is ComboBox combo && combo.Tag is PropertyPanelPropertyValue property)
            {
                string[] items = GetListOptions(property);
                // Shares the test list's filter buffer and timestamp, so a recent keystroke in one
                // combo carries into the type-ahead of the next.
                HandleComboKeyPress(combo, items, ref e, ref m_testListFilter, ref m_testListFilterUpdatedUtc);
            }
        }

        private void TestComboComboBox_TextUpdate(object sender, EventArgs e)
        {
            FilterComboItems(m_testComboComboBox, s_testComboOptions);
        }

        private void TestListComboBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            HandleComboKeyPress(m_testListComboBox, s_testListOptions, ref e, ref m_testListFilter, ref m_testListFilterUpdatedUtc);
        }

        /// <summary>
        /// Control characters other than Backspace and Esc, such as Enter and Tab, pass through
        /// untouched. Every other key is marked handled, so the combo's built-in typing is replaced
        /// by this buffer.
        /// </summary>
        private void HandleComboKeyPress(ComboBox comboBox, string[] items, ref KeyPressEventArgs e, ref string filterBuffer, ref DateTime updatedUtc)
        {
            if (char.IsControl(e.KeyChar) && e.KeyChar != '\b' && e.KeyChar != (char)27)
                return;

            e.Handled = true;
            var now = DateTime.UtcNow;
            // Starts a fresh prefix after 1.5 s without a key. Typing 'a' then 'b' quickly gives
            // "ab", while a 2 s pause before 'c' gives "c".
            if (now - updatedUtc > TimeSpan.FromSeconds(1.5))
                filterBuffer = string.Empty;
            updatedUtc = now;

            if (e.KeyChar == '\b')
            {
                if (filterBuffer.Length > 0)
                    filterBuffer = filterBuffer.Substring(0, filterBuffer.Length - 1);
            }
            else if (e.KeyChar == (char)27)
            {
                filterBuffer = string.Empty;
            }
            else if (!char.IsControl(e.KeyChar))
            {
                filterBuffer += e.KeyChar;
            }

            // Esc empties the buffer, so the refilter shows all items again.
            ApplyTestListFilter(comboBox, items, filterBuffer);
        }

        private void ApplyTestListFilter(ComboBox comboBox, string[] items, string filterText)
        {
            var selectedValue = comboBox.SelectedItem?.ToString() ?? string.Empty;
            var filtered = new List<string>();
            foreach (var item in items)
            {
                // Matches by prefix, ignoring case; a blank filter keeps every item.
                if (string.IsNullOrWhiteSpace(filterText) || item.StartsWith(filterText, StringComparison.OrdinalIgnoreCase))
                    filtered.Add(item);
            }

            // When nothing matches, the beep leaves the current items in place. The buffer still
            // holds the rejected character, so later keys keep failing until a Backspace or the
            // idle reset.
            if (filtered.Count == 0)
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }

            comboBox.BeginUpdate();
            comboBox.Items.Clear();
            comboBox.Items.AddRange(filtered.ToArray());
            comboBox.EndUpdate();
            // Reselects the previous choice if it survived the filter, otherwise the first item,
            // then opens the list to show the matches.
            var idx = comboBox.FindStringExact(selectedValue);
            comboBox.SelectedIndex = idx >= 0 ? idx : 0;
            UpdateComboDropDownWidth(comboBox);
            comboBox.DroppedDown = true;
        }

        private void FilterComboItems(ApplyShortcutComboBox comboBox, string[] sourceItems)
        {
            // Changing Items or Text inside this method raises TextUpdate again. The flag stops
            // that re-entry, and the loading flag skips filtering while values are being loaded.
            if (m_isFiltering || m_isLoading) return;

            var text = comboBox.Text;
            var selStart = comboBox.SelectionStart;
            var selLen = comboBox.SelectionLength;
            // When auto-complete has selected a suggested tail, only the text before the selection
            // is the user's filter. For example, "Steel" with selection start 2 and length 3
            // filters on "St".
            var filterText = (selLen > 0 && selStart <= text.Length)
                ? text.Substring(0, selStart)
                : text;

            var filtered = new List<string>();
            foreach (var item in sourceItems)
            {
                if (string.IsNullOrWhiteSpace(filterText) || item.StartsWith(filterText, StringComparison.OrdinalIgnoreCase))
                    filtered.Add(item);
            }

            m_isFiltering = true;
            try
            {
                var wasOpen = comboBox.DroppedDown;
                comboBox.BeginUpdate();
                comboBox.Items.Clear();
                comboBox.Items.AddRange(filtered.ToArray());
                comboBox.EndUpdate();

                UpdateComboDropDownWidth(comboBox);

                // Opens the list only if it was closed and nothing is selected, so an open list or
                // an exact selection is not disturbed.
                if (!wasOpen && comboBox.SelectedIndex < 0)
                    comboBox.DroppedDown = true;

                // Clearing the items resets the text and caret, so the typed text and selection
                // captured above are restored.
                comboBox.Text = text;
                comboBox.SelectionStart = selStart;
                comboBox.SelectionLength = selLen;

                Cursor.Current = Cursors.Default;
            }
            finally
            {
                m_isFiltering = false;
            }
        }

        private void ConfiguredComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // Choosing a category expands or collapses it instead of committing a value. The
            // toggle is deferred so the items are rebuilt after the combo finishes its own
            // selection handling.
            if (sender is ApplyShortcutComboBox comboBox && comboBox.SelectedItem is ComboListItem { IsCategory: true } categoryItem)
            {
                BeginInvoke(new Action(() => ToggleComboCategory(comboBox, categoryItem)));
                return;
            }

            m_hasUserEditedValues = true;
            RefreshLinkedListRowsFromEditors(sender as Control);

            // If the value of this NotInList combo was confirmed by a committed selection,
            // clear the not-in-list indicator.  Defer via BeginInvoke so the selection
            // change handling fully unwinds first.
            if (sender is ApplyShortcutComboBox asc && asc.NotInList)
            {
                PropertyTools.Utilities.PropertyToolsLog.WriteAlways(nameof(ConfiguredComboBox_SelectionChangeCommitted),
                    $"Clearing NotInList for value='{asc.NotInListDisplayText}'  selIdx={asc.SelectedIndex}");
                BeginInvoke(new Action(() =>
                {
                    // Remove from m_notInListCombos FIRST, before clearing NotInList, so that
                    // any WM_PAINT triggered by color/styling changes uses the normal style.
                    m_notInListCombos.Remove(asc);
                    // Clearing the flag after removing the combo from the set means any paint
                    // triggered by the later property changes sees a normal combo.
                    asc.NotInList = false;
                    asc.NotInListDisplayText = null;
                    asc.BackColor = m_currentColors.ComboBoxBackground;
                    asc.ForeColor = m_currentColors.ComboBoxForeground;
                    // Assigns a new regular font, replacing the shared not-in-list font.
                    asc.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                    asc.Invalidate();

                    // Restore the owning row to its compliant state.
                    foreach (var row in m_configuredPropertyRows)
                    {
                        if (row.ComboBox == asc)
                        {
                            TryTransitionCompliantRow(row);
                            break;
                        }
                    }

                    PropertyTools.Utilities.PropertyToolsLog.WriteAlways(nameof(ConfiguredComboBox_SelectionChangeCommitted), "NotInList cleared via BeginInvoke");
                }));
            }
        }

        private void ConfiguredComboBox_MouseUp(object sender, MouseEventArgs e)
        {
            // A click on a category while the list is open toggles that category.
            if (sender is ApplyShortcutComboBox comboBox
                && comboBox.DroppedDown
                && comboBox.SelectedItem is ComboListItem { IsCategory: true } categoryItem)
            {
                BeginInvoke(new Action(() => ToggleComboCategory(comboBox, categoryItem)));
            }
        }

        private void ConfiguredComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Space)
                return;

            // Enter or Space on a category inside an open list toggles it. The key is suppressed
            // so it neither types a character nor commits the category as a value.
            if (sender is ApplyShortcutComboBox comboBox
                && comboBox.DroppedDown
                && comboBox.SelectedItem is ComboListItem { IsCategory: true } categoryItem)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                BeginInvoke(new Action(() => ToggleComboCategory(comboBox, categoryItem)));
            }
        }

        private void ToggleComboCategory(ApplyShortcutComboBox comboBox, ComboListItem categoryItem)
        {
            if (categoryItem.CategoryId == null)
                return;

            // HashSet.Add returns false when the id is already present, so this toggles. For
            // example, with {3}, toggling 3 gives {} and toggling 5 gives {3, 5}.
            if (!comboBox.ExpandedCategoryIds.Add(categoryItem.CategoryId.Value))
                comboBox.ExpandedCategoryIds.Remove(categoryItem.CategoryId.Value);

            // Captured before the rebuild, because replacing the items drops the selection.
            var selectedValue = GetComboSelectedValue(comboBox);

            if (comboBox.Tag is PropertyPanelPropertyValue property)
            {
                // Rebuilds the visible items from the new expansion state and restores the text.
                // Clearing the index keeps the category itself from showing as the value, and the
                // list stays open for further browsing.
                ResetComboItems(comboBox, GetComboListItems(property, comboBox.ExpandedCategoryIds));
                SetComboText(comboBox, selectedValue);
                comboBox.SelectedIndex = -1;
                comboBox.DroppedDown = true;
            }
            else
            {
                comboBox.SelectedIndex = -1;
            }

            UpdateApplyState();
        }

        private void ConfiguredEditor_Leave(object sender, EventArgs e)
        {
            RefreshLinkedListRowsFromEditors(sender as Control);
        }

        private void ComboBox_DropDown(object sender, EventArgs e)
        {
            if (sender is ComboBox comboBox)
                UpdateComboDropDownWidth(comboBox);
        }

        /// <summary>
        /// Starts from the combo width and widens to fit the widest item and the current text, each
        /// measured plus 24 px. Scrollbar width is added when the item count exceeds
        /// MaxDropDownItems.
        /// </summary>
        private void UpdateComboDropDownWidth(ComboBox comboBox)
        {
            if (comboBox == null)
                return;

            int requiredWidth = comboBox.Width;

            foreach (var item in comboBox.Items)
            {
                var itemText = GetComboItemDisplayText(item);
                requiredWidth = Math.Max(
                    requiredWidth,
                    TextRenderer.MeasureText(itemText, comboBox.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 24);
            }

            var currentText = comboBox.Text ?? string.Empty;
            if (!string.IsNullOrEmpty(currentText))
                requiredWidth = Math.Max(
                    requiredWidth,
                    TextRenderer.MeasureText(currentText, comboBox.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 24);

            if (comboBox.Items.Count > comboBox.MaxDropDownItems)
                requiredWidth += SystemInformation.VerticalScrollBarWidth;

            // Clamps to the room between the combo's left edge and the right side of the screen's
            // working area, less 8 px, but never below the combo width. For example, a 150 px
            // combo at screen x 1700 on a 1920 px area is limited to 212 px. The screen position
            // needs a handle, so the clamp is skipped before one exists.
            if (comboBox.IsHandleCreated)
            {
                var screen = Screen.FromControl(comboBox).WorkingArea;
                var screenPoint = comboBox.PointToScreen(Point.Empty);
                requiredWidth = Math.Min(
                    requiredWidth,
                    Math.Max(comboBox.Width, screen.Right - screenPoint.X - 8));
            }

            comboBox.DropDownWidth = Math.Max(comboBox.Width, requiredWidth);
        }

        /// <summary>
        /// Returns true when the row's editor contains text that does not match any configured
        /// item value.  Only restricted (ListOnly) properties outside expression editing are checked.
        /// An empty/blank value is only considered "not in list" when AllowBlank is false.
        /// </summary>
        private static bool IsValueNotInList(ConfiguredPropertyRow row)
        {
            if (row?.Property is not { ListOnly: true } || row.IsExpressionEditMode)
                return false;
            // Material Selector has its own inline Select / Expression / Reset buttons
            // and never surfaces a dropdown tree, so the NotInList amber highlight only
            // misfires when a hydrated path happens to be longer than the static picker
            // list (common for catalog or text input paths).  Suppress it on the
            // selector row so the editor stays neutral-coloured.
            if (IsMaterialSelectorProperty(row.Property))
                return false;

            // Reads the live combo text first, then the text box, and falls back to the stored
            // value when there is no editor.
            string currentText;
            if (row.ComboBox != null)
                currentText = row.ComboBox.Text ?? string.Empty;
            else if (row.TextBox != null)
                currentText = row.TextBox.Text ?? string.Empty;
            else
                currentText = row.Property.TextValue ?? string.Empty;

            if (string.IsNullOrEmpty(currentText))
                return !row.Property.AllowBlank;

            // Check linked list items when present, otherwise the flat list
            if (row.Property.HasLinkedList)
            {
                if (row.Property.LinkedListValuesById != null)
                    foreach (var valueList in row.Property.LinkedListValuesById.Values)
                        foreach (var value in valueList)
                            if (string.Equals(value, currentText, StringComparison.Ordinal))
                                return false;
            }
            else if (row.Property.ListValues != null)
            {
                foreach (var value in row.Property.ListValues)
                    if (string.Equals(value, currentText, StringComparison.Ordinal))
                        return false;
            }

            // Non-blank text reaches this point when no list matched. That includes a linked-list
            // property whose values map is null, and a flat property with no list values.
            return true;
        }

        private void ApplyNotInListStylingCombo(ComboBox comboBox, string textValue)
        {
            if (comboBox == null) return;
            // Record the current background so painting can restore it
            // in the normal editing state (not dropped down).
            if (comboBox is ApplyShortcutComboBox asc)
            {
                // Saves the current background before it is overwritten, so the message handler
                // can paint the normal color while the list is dropped down.
                asc.NormalBackColor = comboBox.BackColor;
                asc.NotInList = true;
                // Keep the exact value for painting and filter-text recovery.
                asc.NotInListDisplayText = textValue ?? string.Empty;
                PropertyTools.Utilities.PropertyToolsLog.WriteAlways(nameof(ApplyNotInListStylingCombo),
                    $"text='{textValue}'  dotnetText='{comboBox.Text}'  selIdx={comboBox.SelectedIndex}  itemCount={comboBox.Items.Count}");
            }
            comboBox.BackColor = s_notInListBackColor;
            comboBox.ForeColor = s_notInListForeColor;
            comboBox.Font = s_notInListFont;
            // Records the styling so RemoveNotInListStylingCombo knows there is something to undo.
            m_notInListCombos.Add(comboBox);
            comboBox.Invalidate();
        }

        private void RemoveNotInListStylingCombo(ComboBox comboBox, bool listOnly)
        {
            if (comboBox == null) return;
            // Returns early for a combo that was never styled, so its drop-down style and colors
            // are left alone.
            if (!m_notInListCombos.Remove(comboBox)) return;
            if (comboBox is ApplyShortcutComboBox asc)
            {
                asc.NotInList = false;
                asc.NotInListDisplayText = null;
            }
            // Restore the drop-down style that matches the property's list mode.
            comboBox.DropDownStyle = listOnly ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
            comboBox.BackColor = m_currentColors.ComboBoxBackground;
            comboBox.ForeColor = m_currentColors.ComboBoxForeground;
            comboBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
        }

        /// <summary>
        /// Keyboard, wheel and paint handling of the list editor: Enter applies, Esc escapes, the wheel
        /// changes the value only when the panel option allows it, and a read-only combo neither opens nor
        /// shows a text selection.
        /// </summary>
        private sealed partial class ApplyShortcutComboBox
        {
            /// <summary>
            /// Native brush handle, and the color it was made for, returned when the edit child
            /// asks for its colors.
            /// </summary>
            private nint m_editBgBrush;
            private System.Drawing.Color m_editBgBrushColor;
            /// <summary>
            /// Keeps at most one deferred refresh queued at a time.
            /// </summary>
            private bool m_visualRefreshScheduled;

            /// <summary>
            /// Ids of the categories currently expanded in this combo's item tree;
            /// ToggleComboCategory flips entries.
            /// </summary>
            public HashSet<int> ExpandedCategoryIds { get; } = new HashSet<int>();

            public Color NormalBackColor { get; set; }

            /// <summary>
            /// A new native handle starts without the custom visual state, so it is reapplied here.
            /// </summary>
            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                RefreshVisualState();
            }

            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    // Keys are intercepted only while the list is closed. Swallowed keys never
                    // reach the native combo, while an open list keeps its own navigation.
                    case WM_KEYDOWN when !DroppedDown && HandleKey((int)m.WParam):
                        return;
                    // The wheel is blocked only while closed, so an open list still scrolls.
                    case WM_MOUSEWHEEL when !AllowScrollWheel && !DroppedDown:
                        return;
                    // A read-only combo takes focus on click but never opens its list.
                    case WM_LBUTTONDOWN or WM_LBUTTONDBLCLK when IsReadOnly:
                        Focus();
                        return;
                    // The base handler runs first, then its text color, background color and brush
                    // are overridden. While dropped down, a not-in-list combo paints its edit area
                    // in the saved normal background instead of the highlight.
                    case WM_CTLCOLOREDIT:
                        base.WndProc(ref m);
                        Color back = NotInList && DroppedDown && !NormalBackColor.IsEmpty ? NormalBackColor : BackColor;
                        _ = SetTextColor(m.WParam, ToWin32Color(ForeColor));
                        _ = SetBkColor(m.WParam, ToWin32Color(back));
                        m.Result = GetOrCreateEditBrush(back);
                        return;
                }

                base.WndProc(ref m);
                // Each paint can redraw a selection, so it is cleared again afterwards when
                // suppression applies.
                if (m.Msg == WM_PAINT && ShouldSuppressEditChildSelection)
                {
                    SuppressEditSelectionHighlight();
                }
            }

            private bool HandleKey(int virtualKey)
            {
                switch (virtualKey)
                {
                    case VK_RETURN:
                        ApplyShortcutRequested?.Invoke(this, EventArgs.Empty);
                        return true;
                    case VK_ESCAPE:
                        EscapeRequested?.Invoke(this, EventArgs.Empty);
                        return true;
                    // Tab is not swallowed, so focus navigation between editors keeps working.
                    case VK_TAB:
                        return false;
                    default:
                        // For a read-only combo every other key is swallowed, so typing cannot
                        // change its value.
                        return IsReadOnly;
                }
            }

            private void ApplyImmediateVisualState()
            {
                // Only the editable style has an edit child, so only that style needs the subclass
                // and the selection suppression.
                if (DropDownStyle == ComboBoxStyle.DropDown)
                {
                    ReattachEditChildSubclassIfChanged();
                    if (ShouldSuppressEditChildSelection)
                    {
                        SuppressEditSelectionHighlight();
                    }
                }

                Invalidate();
            }

            private void ScheduleDeferredVisualRefresh()
            {
                // Skipped while a refresh is already queued or before a handle exists, because
                // BeginInvoke needs a handle.
                if (m_visualRefreshScheduled || !IsHandleCreated)
                {
                    return;
                }

                m_visualRefreshScheduled = true;
                BeginInvoke(new Action(() =>
                {
                    // The flag is cleared before the pending check, so the chained call below can
                    // queue the next pass.
                    m_visualRefreshScheduled = false;
                    if (IsDisposed || m_visualRefreshPassesPending <= 0)
                    {
                        return;
                    }

                    // Runs one pass per posted callback until the counter is spent. For example, 2
                    // pending passes give two refreshes on successive callbacks, then a final
                    // callback that finds 0 and stops.
                    m_visualRefreshPassesPending--;
                    RefreshVisualStateImmediate();
                    ScheduleDeferredVisualRefresh();
                }));
            }

            private void ReattachEditChildSubclassIfChanged()
            {
                // The combo's first child window is its edit control; without a handle there is
                // none.
                nint editHandle = IsHandleCreated ? GetWindow(Handle, GW_CHILD) : IntPtr.Zero;
                if (m_editSubclass?.Handle == editHandle)
                {
                    return;
                }

                // When the edit handle has changed, the old subclass is released and the new
                // handle is hooked; a zero handle leaves no subclass.
                m_editSubclass?.ReleaseHandle();
                m_editSubclass = editHandle == IntPtr.Zero ? null : new EditChildSubclass(this, editHandle);
            }

            private void SuppressEditSelectionHighlight()
            {
                if (!IsHandleCreated || DropDownStyle != ComboBoxStyle.DropDown)
                {
                    return;
                }

                // Selecting from 0 to 0 collapses any highlighted text to a caret at the start,
                // both through the combo and directly on the edit child. Scrolling the caret into
                // view brings the start of the text back into sight.
                _ = SendMessage(Handle, CB_SETEDITSEL, IntPtr.Zero, IntPtr.Zero);
                if (m_editSubclass != null)
                {
                    _ = SendMessage(m_editSubclass.Handle, EM_SETSEL, IntPtr.Zero, IntPtr.Zero);
                    _ = SendMessage(m_editSubclass.Handle, EM_SCROLLCARET, IntPtr.Zero, IntPtr.Zero);
                }
            }

            /// <summary>
            /// Listens to the combo's own edit child, which receives the keys while the user types.
            /// </summary>
            private sealed class EditChildSubclass : NativeWindow
            {
                private readonly ApplyShortcutComboBox m_owner;

                internal EditChildSubclass(ApplyShortcutComboBox owner, nint editHandle)
                {
                    m_owner = owner;
                    // Hooks the edit child's messages into WndProc below until the handle is
                    // released.
                    AssignHandle(editHandle);
                }

                protected override void WndProc(ref Message m)
                {
                    // Unlike the combo's own handler, only Enter and Esc are routed to HandleKey
                    // here, so every other key reaches the edit control while the list is closed.
                    if (m.Msg == WM_KEYDOWN && !m_owner.DroppedDown && (int)m.WParam is VK_RETURN or VK_ESCAPE && m_owner.HandleKey((int)m.WParam))
                    {
                        return;
                    }

                    // The same wheel rule as the combo applies here, because wheel messages can
                    // arrive at the edit child directly.
                    if (m.Msg == WM_MOUSEWHEEL && !m_owner.AllowScrollWheel && !m_owner.DroppedDown)
                    {
                        return;
                    }

                    base.WndProc(ref m);
                }
            }
        }
    }

    /// <summary>
    /// The callee assigns both out lists, one for standard entries and one for custom entries.
    /// </summary>
    internal delegate void ExpressionPickerSourceProbeDelegate(
        out IReadOnlyList<ExpressionPickerDialog.PropertyEntry> standardEntries,
        out IReadOnlyList<ExpressionPickerDialog.PropertyEntry> customEntries);
}
