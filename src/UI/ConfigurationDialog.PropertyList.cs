/*
 * Builds and drives the general-settings part of the configuration dialog: a modules box with one
 * checkbox per module, and a property list with an editor for the selected property.
 * LoadPropertyDefinitions fills m_propertyDefinitions, renumbers it and works out the next free
 * ID, then RefreshPropertyList shows it and ClearPropertyEditor empties the editor. Selecting or
 * adding a property goes through LoadPropertyIntoEditor or BeginNewPropertyEdit, and both raise
 * m_ignorePropertyEvents so that Save and Cancel are only recomputed once the fields are
 * consistent. HasPendingPropertyChanges compares the fields with the stored definition, and
 * BuildPropertyDefinitionsForSave writes list order back into SortOrder. Special properties, known
 * by a reserved ID or by a name in SpecialPropertyCatalog, are locked except for display name and
 * tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using PropertyTools.Modules;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// Creates the modules section with one enabled-checkbox per discovered sub-module.
        /// </summary>
        private void InitializeModulesSection(IReadOnlyList<ModuleMetadata> allModuleInfos)
        {
            // With a null or empty module list no group box is created, so the general tab shows
            // no modules section at all.
            if (allModuleInfos == null || allModuleInfos.Count == 0)
                return;

            // The box docks to the top and sizes to its content, so its height grows with the
            // number of module rows.
            m_modulesGroupBox = new GroupBox
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Text = "Modules",
                Padding = new Padding(8, 8, 8, 8),
                Margin = new Padding(0, 16, 0, 0)
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1
            };
            // A single column at 100% gives each checkbox a full-width row.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var rowIndex = 0;
            // rowIndex only advances when a checkbox is actually added, so the rows stay
            // contiguous even when a module is skipped.
            foreach (var info in allModuleInfos)
            {
                // Each module is added in its own try block, so one failing module is logged and
                // skipped while the remaining modules are still listed.
                try
                {
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                    // Modules start checked; only the non-licensed test below turns a box off.
                    var checkBox = new CheckBox
                    {
                        AutoSize = true,
                        Checked = true,
                        Text = info.DisplayName,
                        Margin = new Padding(0, 0, 0, 4),
                        AccessibleName = $"Enable {info.DisplayName} module",
                        AccessibleDescription = $"When checked, the {info.DisplayName} module is loaded. Requires Inventor restart to take effect."
                    };

                    var isNonLicensed = false;
                    // Module IDs are matched without regard to case, so "Export" and "export"
                    // count as the same module.
                    foreach (var id in m_nonLicensedModuleIds)
                    {
                        if (string.Equals(id, info.ModuleId, StringComparison.OrdinalIgnoreCase))
                        {
                            isNonLicensed = true;
                            break;
                        }
                    }

                    // A non-licensed module is shown unchecked and greyed out, with a suffix on
                    // its label, so the user cannot turn it on here.
                    if (isNonLicensed)
                    {
                        checkBox.Checked = false;
                        checkBox.Enabled = false;
                        checkBox.Text = $"{info.DisplayName}  (not licensed)";
                    }

                    layout.Controls.Add(checkBox, 0, rowIndex++);
                    // The checkbox is stored under its ModuleId so that other code can read the
                    // enabled state; a repeated ModuleId replaces the stored reference.
                    m_moduleEnabledCheckBoxes[info.ModuleId] = checkBox;
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write(nameof(ConfigurationDialog), $"Module '{info.ModuleId}' could not be added to modules section.", ex);
                }
            }

            m_modulesGroupBox.Controls.Add(layout);
            m_generalTabPage.Controls.Add(m_modulesGroupBox);
        }

        /// <summary>
        /// Performs the same case-insensitive membership test as the module section and returns
        /// false when m_nonLicensedModuleIds is empty.
        /// </summary>
        private bool IsNonLicensedModule(string moduleId)
        {
            foreach (var id in m_nonLicensedModuleIds)
            {
                if (string.Equals(id, moduleId, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Loads property definitions into the editor and normalizes presentation order.
        /// </summary>
        private void LoadPropertyDefinitions(IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions)
        {
            // The editor list is rebuilt from scratch, so loading again replaces all earlier
            // entries instead of merging with them.
            m_propertyDefinitions.Clear();
            var definitionsForEditor = SpecialPropertyCatalog.CreatePropertyListDefinitions(propertyDefinitions);
            // A null result from the catalog leaves the editor list empty, and null entries are
            // skipped.
            if (definitionsForEditor != null)
            {
                foreach (var definition in definitionsForEditor)
                {
                    if (definition == null)
                    {
                        continue;
                    }

                    m_propertyDefinitions.Add(definition.Clone());
                }
            }

            // Sorts by SortOrder and breaks ties by Id so the order is deterministic. For example,
            // (SortOrder 5, Id 7), (5, 3) and (2, 9) become Id 9, Id 3, Id 7.
            m_propertyDefinitions.Sort((left, right) =>
            {
                var sortOrderComparison = left.SortOrder.CompareTo(right.SortOrder);
                return sortOrderComparison != 0 ? sortOrderComparison : left.Id.CompareTo(right.Id);
            });

            // Renumbers to 0..n-1 so gaps and duplicates from the input disappear; in the example
            // above the orders become 0, 1, 2.
            for (var i = 0; i < m_propertyDefinitions.Count; i++)
            {
                m_propertyDefinitions[i].SortOrder = i;
            }

            // The next ID is one more than the largest existing ID, with a minimum of 1. IDs 3, 7
            // and 9 give 10, and an empty list gives 1.
            m_nextPropertyId = 1;
            foreach (var definition in m_propertyDefinitions)
            {
                m_nextPropertyId = Math.Max(m_nextPropertyId, definition.Id + 1);
            }

            // Reserved IDs belong to special properties, so the counter is stepped past them. If
            // 10 is reserved, the next ID becomes 11 instead.
            while (SpecialPropertyCatalog.IsReservedId(m_nextPropertyId))
            {
                m_nextPropertyId++;
            }

            // The list is shown first; the editor is then emptied and the list selection cleared,
            // so no property is selected after a load.
            RefreshPropertyList();
            ClearPropertyEditor(true);
        }

        /// <summary>
        /// Returns normalized property order values for persisting the editor state.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyDefinition> BuildPropertyDefinitionsForSave()
        {
            // SortOrder is taken from each definition's position in m_propertyDefinitions, not
            // from the alphabetical order the list box may show.
            var result = new List<PropertyPanelPropertyDefinition>(m_propertyDefinitions.Count);
            for (var i = 0; i < m_propertyDefinitions.Count; i++)
            {
                var definition = m_propertyDefinitions[i].Clone();
                definition.SortOrder = i;
                result.Add(definition);
            }

            return result;
        }

        /// <summary>
        /// Returns the label shown in the property list, adding the ID only for duplicate display names.
        /// </summary>
        private string GetPropertyDisplayText(PropertyPanelPropertyDefinition definition)
        {
            // A null definition gives an empty label instead of throwing during list formatting.
            if (definition == null)
            {
                return string.Empty;
            }

            // The display name is trimmed and preferred; when it is empty or whitespace, the
            // trimmed internal Name is used instead.
            var displayText = definition.DisplayName?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(displayText))
            {
                displayText = definition.Name?.Trim() ?? string.Empty;
            }

            // For example, two definitions with display name "Part No" and IDs 4 and 12 are
            // labelled "Part No (ID: 4)" and "Part No (ID: 12)".
            return HasDuplicatePropertyDisplayName(definition) ? $"{displayText} (ID: {definition.Id})" : displayText;
        }

        /// <summary>
        /// Checks whether another property definition uses the same displayed label.
        /// </summary>
        private bool HasDuplicatePropertyDisplayName(PropertyPanelPropertyDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }

            // Definitions without a display name never count as duplicates, so their labels never
            // get an ID suffix.
            var displayText = definition.DisplayName?.Trim();
            if (string.IsNullOrEmpty(displayText))
            {
                return false;
            }

            var sameDisplayCount = 0;
            // The count includes the definition itself, so a second match, compared trimmed and
            // without regard to case, means there is a duplicate; the loop stops as soon as it
            // finds one.
            foreach (var candidate in m_propertyDefinitions)
            {
                if (!string.Equals(candidate.DisplayName?.Trim(), displayText, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                sameDisplayCount++;
                if (sameDisplayCount > 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the display-ordered property list view and keeps the current selection when possible.
        /// </summary>
        private void RefreshPropertyList()
        {
            // The selection is remembered by ID, not by index, because clearing and refilling the
            // items would otherwise lose it; -1 is used when nothing is selected.
            var selectedId = m_selectedPropertyId ?? -1;
            var displayOrder = GetDisplayOrderedList();

            // BeginUpdate and EndUpdate suspend repainting while the items are replaced.
            m_propertyListBox.BeginUpdate();
            m_propertyListBox.Items.Clear();
            foreach (var definition in displayOrder)
            {
                m_propertyListBox.Items.Add(definition);
            }

            m_propertyListBox.EndUpdate();

            var selectedIndex = -1;
            // Looks for the remembered ID in the new display order; when it is not found,
            // SelectedIndex is set to -1 and the selection is cleared.
            for (var i = 0; i < displayOrder.Count; i++)
            {
                if (displayOrder[i].Id == selectedId)
                {
                    selectedIndex = i;
                    break;
                }
            }

            m_propertyListBox.SelectedIndex = selectedIndex;
            // The document-category control is given the full definition list after every refresh,
            // so it sees additions, renames and deletions.
            m_docCategoryControl.SetAvailableProperties(m_propertyDefinitions);
            UpdatePropertyListButtonState();
        }

        /// <summary>
        /// Returns property definitions sorted by display text when there are more than 10 items, otherwise the original order.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyDefinition> GetDisplayOrderedList()
        {
            // With more than 10 entries the list is shown as a new, alphabetically sorted copy.
            // With 10 or fewer, the underlying list itself is returned, so the list box index
            // equals the index in m_propertyDefinitions, which the move buttons rely on.
            return m_propertyDefinitions.Count > 10
                ? m_propertyDefinitions
                    .OrderBy(d => GetPropertyDisplayText(d), StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : m_propertyDefinitions;
        }

        /// <summary>
        /// Formats property list rows for the UI.
        /// </summary>
        private void PropertyListBox_Format(object sender, ListControlConvertEventArgs e)
        {
            // The list box holds the definition objects themselves, and this handler supplies
            // their visible text; items of any other type keep their default text.
            if (e.ListItem is PropertyPanelPropertyDefinition definition)
            {
                e.Value = GetPropertyDisplayText(definition);
            }
        }

        /// <summary>
        /// Enables the move and delete commands only for a valid property selection.
        /// </summary>
        private void UpdatePropertyListButtonState()
        {
            var selectedIndex = m_propertyListBox.SelectedIndex;
            // An index of -1 or one past the end of the definitions counts as no selection.
            var hasSelection = selectedIndex >= 0 && selectedIndex < m_propertyDefinitions.Count;
            // Reordering is only allowed when the list shows storage order, which matches
            // GetDisplayOrderedList's cut-off of 10 entries.
            var allowReordering = m_propertyDefinitions.Count <= 10;
            var hasSpecialSelection = hasSelection
                && IsSpecialPropertyDefinition(m_propertyListBox.SelectedItem as PropertyPanelPropertyDefinition);

            // For example, with 5 entries and index 4 selected, Up is enabled and Down is
            // disabled. Special properties can never be moved, deleted or duplicated.
            m_movePropertyUpButton.Enabled = hasSelection && selectedIndex > 0 && allowReordering && !hasSpecialSelection;
            m_movePropertyDownButton.Enabled = hasSelection && selectedIndex < m_propertyDefinitions.Count - 1 && allowReordering && !hasSpecialSelection;
            m_deletePropertyMenuItem.Enabled = hasSelection && !hasSpecialSelection;
            m_duplicatePropertyMenuItem.Enabled = hasSelection && !hasSpecialSelection;
        }

        /// <summary>
        /// Switches the editor into add mode and prepares defaults for a new property.
        /// </summary>
        private void BeginNewPropertyEdit()
        {
            // Suppresses the Save/Cancel recalculation while the fields are being reset one by
            // one; the flag is cleared before the single recalculation at the end.
            m_ignorePropertyEvents = true;
            // A null selected ID is what puts HasPendingPropertyChanges into new-property mode.
            m_selectedPropertyId = null;
            m_propertyListBox.ClearSelected();

            m_propertyIdTextBox.Text = string.Empty;
            m_propertyNameTextBox.Text = string.Empty;
            m_propertyDisplayNameTextBox.Text = string.Empty;
            m_isCustomPropertyCheckBox.Checked = false;
            m_isReadOnlyPropertyCheckBox.Checked = false;
            m_isMandatoryCheckBox.Checked = false;
            SetSelectedPropertyType(PropertyPanelPropertyType.Text);
            m_propertyListComboBox.SelectedIndex = 0;
            m_linkedListPropertyTextBox.Text = string.Empty;
            m_linkedListMappingsListView.Items.Clear();
            m_hideIfPropertyNameTextBox.Text = string.Empty;
            m_hideIfOperatorComboBox.SelectedIndex = 0;
            m_hideIfValueTextBox.Text = string.Empty;
            m_propertyTooltipTextBox.Text = string.Empty;

            // The type/read-only handler is called directly so that the dependent controls match
            // the reset fields.
            PropertyTypeOrReadOnly_Changed(this, EventArgs.Empty);
            UpdatePropertyListButtonState();
            // The flag must be cleared before UpdatePropertyEditorButtonState, because that method
            // returns immediately while the flag is set.
            m_ignorePropertyEvents = false;
            UpdatePropertyEditorButtonState();

            m_propertyNameTextBox.Focus();
        }

        /// <summary>
        /// Reacts to changes made in the property editor.
        /// </summary>
        private void PropertyEditor_Changed(object sender, EventArgs e)
        {
            // Any editor change first updates the type- and read-only-dependent controls and then
            // the Save/Cancel state, which stays unchanged while a load or reset is in progress.
            PropertyTypeOrReadOnly_Changed(this, EventArgs.Empty);
            UpdatePropertyEditorButtonState();
        }

        /// <summary>
        /// Reacts to text changes in the property list editor.
        /// </summary>
        private void ListEditor_Changed(object sender, EventArgs e)
        {
            UpdateListEditorButtonState();
        }

        /// <summary>
        /// Enables Save and Cancel only when the property editor contains changes.
        /// </summary>
        private void UpdatePropertyEditorButtonState()
        {
            // While fields are being filled in code, the buttons would flicker or reflect
            // half-loaded data, so the update is skipped.
            if (m_ignorePropertyEvents)
            {
                return;
            }

            var hasChanges = HasPendingPropertyChanges();
            m_savePropertyButton.Enabled = hasChanges;
            m_cancelPropertyButton.Enabled = hasChanges;
        }

        /// <summary>
        /// Checks whether the editor state differs from the selected property in the list.
        /// </summary>
        private bool HasPendingPropertyChanges()
        {
            var name = m_propertyNameTextBox.Text.Trim();
            var displayName = m_propertyDisplayNameTextBox.Text.Trim();
            var isCustom = m_isCustomPropertyCheckBox.Checked;
            var isReadOnly = m_isReadOnlyPropertyCheckBox.Checked;
            var isMandatory = m_isMandatoryCheckBox.Checked;
            var type = GetSelectedPropertyType();
            // Combo index 0 means no list and index 1 means linked lists, as
            // LoadPropertyIntoEditor sets them; only indices above 1 identify a concrete list ID.
            int? selectedListId = null;
            var useLinkedLists = IsLinkedListsSelected();
            if (!useLinkedLists && m_propertyListComboBox.SelectedIndex > 1 && m_propertyListComboBox.SelectedItem is PropertyPanelListDefinition selectedList)
            {
                selectedListId = selectedList.Id;
            }

            // For a new property, there are changes as soon as any of these fields differs from
            // its blank default: name, display name, flags, a type other than Text, a list choice,
            // a linked-list property or any mapping.
            if (!m_selectedPropertyId.HasValue)
            {
                return !(((string.IsNullOrEmpty(name) && string.IsNullOrEmpty(displayName)) && !isCustom && !isReadOnly && !isMandatory
                    && type == PropertyPanelPropertyType.Text && !selectedListId.HasValue && !useLinkedLists)
                    && string.IsNullOrWhiteSpace(m_linkedListPropertyTextBox.Text)
                    && m_linkedListMappingsListView.Items.Count == 0);
            }

            PropertyPanelPropertyDefinition selected = null;
            foreach (var candidate in m_propertyDefinitions)
            {
                if (candidate.Id == m_selectedPropertyId.Value)
                {
                    selected = candidate;
                    break;
                }
            }

            // A selected ID that no longer exists in the list is treated as changed, so Save and
            // Cancel stay available.
            if (selected == null)
            {
                return true;
            }

            // For special properties only the display name and tooltip are editable, so only those
            // two are compared.
            if (IsSpecialPropertyDefinition(selected))
            {
                var specialTooltip = m_propertyTooltipTextBox.Text.Trim();
                return !string.Equals(selected.DisplayName, displayName, StringComparison.Ordinal)
                    || !string.Equals(selected.Tooltip ?? string.Empty, specialTooltip, StringComparison.Ordinal);
            }

            // All fields must match for there to be no change. The two property names compared
            // here, LinkedListPropertyName and HideIfPropertyName, ignore case, while the display
            // name, hide value and tooltip are compared exactly; the operator combo maps index 1
            // to "Is not" and any other index to "Is".
            return !(string.Equals(selected.Name, name, StringComparison.Ordinal)
                && string.Equals(selected.DisplayName, displayName, StringComparison.Ordinal)
                && selected.IsCustom == isCustom
                && selected.IsReadOnly == isReadOnly
                && selected.IsMandatory == isMandatory
                && selected.Type == type
                && selected.ListId == selectedListId
                && selected.UseLinkedLists == useLinkedLists
                && string.Equals(selected.LinkedListPropertyName, m_linkedListPropertyTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                && LinkedListMappingsMatch(selected.LinkedListMappings)
                && string.Equals(selected.HideIfPropertyName, m_hideIfPropertyNameTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(selected.HideIfOperator, m_hideIfOperatorComboBox.SelectedIndex == 1 ? "Is not" : "Is", StringComparison.Ordinal)
                && string.Equals(selected.HideIfValue, m_hideIfValueTextBox.Text.Trim(), StringComparison.Ordinal)
                && string.Equals(selected.Tooltip ?? string.Empty, m_propertyTooltipTextBox.Text.Trim(), StringComparison.Ordinal));
        }

        /// <summary>
        /// Clears the property editor and optionally removes the current list selection.
        /// </summary>
        private void ClearPropertyEditor(bool clearListSelection)
        {
            // Same reset as BeginNewPropertyEdit; clearListSelection is false when the list
            // selection should be kept, as when LoadPropertyIntoEditor receives null.
            m_ignorePropertyEvents = true;
            m_selectedPropertyId = null;

            if (clearListSelection)
            {
                m_propertyListBox.ClearSelected();
            }

            m_propertyNameTextBox.Text = string.Empty;
            m_propertyIdTextBox.Text = string.Empty;
            m_propertyDisplayNameTextBox.Text = string.Empty;
            m_isCustomPropertyCheckBox.Checked = false;
            m_isReadOnlyPropertyCheckBox.Checked = false;
            m_isMandatoryCheckBox.Checked = false;
            SetSelectedPropertyType(PropertyPanelPropertyType.Text);
            m_propertyListComboBox.SelectedIndex = 0;
            m_linkedListPropertyTextBox.Text = string.Empty;
            m_linkedListMappingsListView.Items.Clear();
            m_hideIfPropertyNameTextBox.Text = string.Empty;
            m_hideIfOperatorComboBox.SelectedIndex = 0;
            m_hideIfValueTextBox.Text = string.Empty;
            m_propertyTooltipTextBox.Text = string.Empty;

            PropertyTypeOrReadOnly_Changed(this, EventArgs.Empty);
            UpdatePropertyListButtonState();
            m_ignorePropertyEvents = false;
            UpdatePropertyEditorButtonState();
        }

        /// <summary>
        /// Loads one property definition into the editable fields.
        /// </summary>
        private void LoadPropertyIntoEditor(PropertyPanelPropertyDefinition definition)
        {
            // Suppresses button updates while the fields are filled. The null branch does not need
            // to clear this flag, because ClearPropertyEditor does that itself.
            m_ignorePropertyEvents = true;

            if (definition == null)
            {
                ClearPropertyEditor(false);
            }
            else
            {
                m_selectedPropertyId = definition.Id;
                m_propertyIdTextBox.Text = definition.Id.ToString();
                m_propertyNameTextBox.Text = definition.Name;
                m_propertyDisplayNameTextBox.Text = definition.DisplayName;
                m_isCustomPropertyCheckBox.Checked = definition.IsCustom;
                m_isReadOnlyPropertyCheckBox.Checked = definition.IsReadOnly;
                m_isMandatoryCheckBox.Checked = definition.IsMandatory;
                SetSelectedPropertyType(definition.Type);
                // Load hide-if-source-type: 0=Document type, 1=Document sub-type / Special.
                var isSubTypeSource = definition.HideIfSourceType == "Document sub-type" || definition.HideIfSourceType == "Special";
                m_hideIfSourceTypeComboBox.SelectedIndex = isSubTypeSource ? 1 : 0;
                m_hideIfPropertyNameTextBox.Text = definition.HideIfPropertyName ?? string.Empty;
                m_hideIfOperatorComboBox.SelectedIndex = definition.HideIfOperator == "Is not" ? 1 : 0;
                if (isSubTypeSource)
                {
                    // With a sub-type source, the value is picked from the combo, defaulting to
                    // "Sheet metal" when none is stored; if no entry ends up selected, the first
                    // entry is used. The free-text value box is emptied.
                    m_hideIfSubTypeValueComboBox.SelectedItem = definition.HideIfValue ?? "Sheet metal";
                    if (m_hideIfSubTypeValueComboBox.SelectedIndex < 0) m_hideIfSubTypeValueComboBox.SelectedIndex = 0;
                    m_hideIfValueTextBox.Text = string.Empty;
                }
                else
                {
                    m_hideIfValueTextBox.Text = definition.HideIfValue ?? string.Empty;
                }
                UpdateHideRuleControls();
                m_propertyTooltipTextBox.Text = definition.Tooltip ?? string.Empty;
                // A concrete list ID takes priority over UseLinkedLists; index 1 is the
                // linked-lists entry and index 0 means no list.
                if (definition.ListId.HasValue)
                {
                    SelectPropertyListById(definition.ListId.Value);
                }
                else if (definition.UseLinkedLists)
                {
                    m_propertyListComboBox.SelectedIndex = 1;
                }
                else
                {
                    m_propertyListComboBox.SelectedIndex = 0;
                }

                m_linkedListPropertyTextBox.Text = definition.LinkedListPropertyName ?? string.Empty;
                LoadLinkedListMappings(definition.LinkedListMappings);

                PropertyTypeOrReadOnly_Changed(this, EventArgs.Empty);
                // Runs after the generic type/read-only handler, so the locked state for special
                // properties is the last one applied to the controls.
                ApplySpecialPropertyEditorState(definition);
                UpdatePropertyListButtonState();
                // The flag is cleared before the button update, because that update is skipped
                // while the flag is set.
                m_ignorePropertyEvents = false;
                UpdatePropertyEditorButtonState();
            }
        }

        /// <summary>
        /// Finds a property definition by ID.
        /// </summary>
        private bool TryGetPropertyDefinitionById(int propertyId, out PropertyPanelPropertyDefinition definition)
        {
            // Linear search that returns the first definition with a matching ID; on a miss the
            // out value is null.
            foreach (var candidate in m_propertyDefinitions)
            {
                if (candidate.Id == propertyId)
                {
                    definition = candidate;
                    return true;
                }
            }

            definition = null;
            return false;
        }

        /// <summary>
        /// Returns true when the definition represents a special property.
        /// </summary>
        private static bool IsSpecialPropertyDefinition(PropertyPanelPropertyDefinition definition)
        {
            // A definition counts as special when either its ID is reserved or its name is known
            // to the catalog; null is never special.
            return definition != null
                && (SpecialPropertyCatalog.IsReservedId(definition.Id)
                    || SpecialPropertyCatalog.Contains(definition.Name));
        }

        /// <summary>
        /// Applies special-property read-only rules for the editor fields.
        /// </summary>
        private void ApplySpecialPropertyEditorState(PropertyPanelPropertyDefinition definition)
        {
            if (!IsSpecialPropertyDefinition(definition))
            {
                return;
            }

            // The previous flag value is restored instead of simply being set to false, because
            // LoadPropertyIntoEditor calls this method while its own suppression is still active.
            var previousIgnoreEvents = m_ignorePropertyEvents;
            m_ignorePropertyEvents = true;
            try
            {
                // When the catalog has fixed metadata for the name, the name, type and read-only
                // flag are forced to the catalog values. If the definition is special only because
                // of a reserved ID, the loaded values stay, but the controls are still locked.
                if (SpecialPropertyCatalog.TryGet(definition.Name, out var fixedMetadata))
                {
                    m_propertyNameTextBox.Text = fixedMetadata.Name;
                    m_isCustomPropertyCheckBox.Checked = false;
                    m_isReadOnlyPropertyCheckBox.Checked = fixedMetadata.IsReadOnly;
                    m_isMandatoryCheckBox.Checked = false;
                    SetSelectedPropertyType(fixedMetadata.Type);
                }

                m_propertyNameTextBox.ReadOnly = true;
                m_propertyTypeComboBox.Enabled = false;
                m_isCustomPropertyCheckBox.Enabled = false;
                m_isReadOnlyPropertyCheckBox.Enabled = false;
                m_isMandatoryCheckBox.Enabled = false;
                m_propertyListComboBox.Enabled = false;
                // The tooltip stays editable, which matches HasPendingPropertyChanges comparing
                // only display name and tooltip for special properties.
                m_propertyTooltipTextBox.Enabled = true;
                m_hideIfSourceTypeComboBox.Enabled = false;
                m_hideIfPropertyNameTextBox.Enabled = false;
                m_hideIfOperatorComboBox.Enabled = false;
                m_hideIfValueTextBox.Enabled = false;
                m_hideIfSubTypeValueComboBox.Enabled = false;
                m_clearHideRuleButton.Enabled = false;
                m_testHideRuleButton.Enabled = false;
                m_linkedListPropertyTextBox.Enabled = false;
                m_linkedListMappingsListView.Enabled = false;
                m_addLinkedListMappingButton.Enabled = false;
                m_editLinkedListMappingButton.Enabled = false;
                m_deleteLinkedListMappingButton.Enabled = false;
            }
            finally
            {
                m_ignorePropertyEvents = previousIgnoreEvents;
            }
        }
    }
}
