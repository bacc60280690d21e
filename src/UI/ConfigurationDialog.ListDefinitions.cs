/*
 * Keeps a working copy of the dialog's list definitions and drives the list editor that adds,
 * edits, reorders and deletes them. LoadListDefinitions fills the working list, and
 * BuildListDefinitionsForSave hands it back as new clones. Between those calls the editor controls
 * hold a draft: m_selectedListId ties the draft to an existing list, or is null for a new one, and
 * m_ignoreListEvents holds back Save/Cancel updates while controls are filled in code. After a
 * load, a move or a delete, each definition's SortOrder is set to its position. Static helpers
 * compare list, property, group, category and string collections, and also release the dialog
 * icons on close and adjust the layout once the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// The fields are set to null after disposal, so the ?. guards skip them if this override
        /// runs again.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_dialogIcon?.Dispose();
            m_dialogIcon = null;
            m_dialogIconSourceImage?.Dispose();
            m_dialogIconSourceImage = null;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The splitter and height adjustments run after the base class raises Shown, so they act
        /// on a form that is already displayed.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EnsurePropertiesSplitterDistance();
            AdjustDialogHeightForWrappedTabs();
        }

        /// <summary>
        /// Stores Clone() results rather than the caller's instances, so dialog edits don't reach
        /// the caller's objects until a save. A null argument leaves the working list empty.
        /// </summary>
        private void LoadListDefinitions(IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
        {
            m_listDefinitions.Clear();
            if (listDefinitions != null)
            {
                foreach (var definition in listDefinitions)
                {
                    m_listDefinitions.Add(definition.Clone());
                }
            }

            // Sorts by SortOrder and breaks ties by Id. For example, SortOrder 5, 5, 9 with Ids 3,
            // 1, 2 gives the order Id 1, Id 3, Id 2.
            m_listDefinitions.Sort((left, right) =>
            {
                var sortCompare = left.SortOrder.CompareTo(right.SortOrder);
                return sortCompare != 0 ? sortCompare : left.Id.CompareTo(right.Id);
            });

            // Renumbers SortOrder to 0..n-1 so gaps or duplicates in the loaded values disappear.
            // The example above becomes 0, 1, 2.
            for (var i = 0; i < m_listDefinitions.Count; i++)
            {
                m_listDefinitions[i].SortOrder = i;
            }

            // New list Ids start after the highest loaded Id, with a minimum of 1; loaded Ids 2
            // and 7 give 8. Item Ids start at the largest NextItemId among the definitions, also
            // at least 1.
            m_nextListId = 1;
            m_nextListItemId = 1;
            foreach (var definition in m_listDefinitions)
            {
                m_nextListId = Math.Max(m_nextListId, definition.Id + 1);
                m_nextListItemId = Math.Max(m_nextListItemId, definition.NextItemId);
            }

            // RefreshListsList runs first to rebuild both controls, then the editor is reset with
            // the list selection cleared.
            RefreshListsList();
            ClearListEditor(true);
        }

        /// <summary>
        /// Returns clones rather than the working instances and writes each clone's SortOrder from
        /// its current position. The caller therefore gets the order shown in the list box, and
        /// later dialog edits can't change what was saved.
        /// </summary>
        private IReadOnlyList<PropertyPanelListDefinition> BuildListDefinitionsForSave()
        {
            var result = new List<PropertyPanelListDefinition>(m_listDefinitions.Count);
            for (var i = 0; i < m_listDefinitions.Count; i++)
            {
                var clone = m_listDefinitions[i].Clone();
                clone.SortOrder = i;
                result.Add(clone);
            }

            return result;
        }

        /// <summary>
        /// Returns the live dictionary for the current colour mode, so callers that write to it
        /// change the stored selections for that mode.
        /// </summary>
        private Dictionary<string, Color?> GetActiveSelectedColours()
        {
            return IsDarkColourModeSelected() ? m_selectedDarkColours : m_selectedColours;
        }

        /// <summary>
        /// A null option returns a new "Default properties" option, and an option with a null
        /// GroupId is returned unchanged. Otherwise the option is rebuilt with the group's current
        /// name, so a renamed group shows its new name. If group 4 was selected but no longer
        /// exists, the result falls back to the default option.
        /// </summary>
        private static TooltipGroupOption ResolveTooltipGroupOption(
            IReadOnlyList<PropertyPanelGroupDefinition> propertyGroups,
            TooltipGroupOption selectedOption)
        {
            if (selectedOption?.GroupId == null)
            {
                return selectedOption ?? new TooltipGroupOption(null, "Default properties", "Default properties");
            }

            foreach (var group in propertyGroups)
            {
                if (group.Id == selectedOption.GroupId.Value)
                {
                    return new TooltipGroupOption(group.Id, group.Name, group.Name);
                }
            }

            return new TooltipGroupOption(null, "Default properties", "Default properties");
        }

        /// <summary>
        /// Same reference, including both null, is equal. One null or a different count is not
        /// equal. Elements are compared by position, so the same definitions in another order count
        /// as different. Any null element makes the lists unequal. Strings are compared ordinally,
        /// so a change only in letter case counts as a difference.
        /// </summary>
        private static bool ArePropertyDefinitionsEqual(
            IReadOnlyList<PropertyPanelPropertyDefinition> left,
            IReadOnlyList<PropertyPanelPropertyDefinition> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (var i = 0; i < left.Count; i++)
            {
                var a = left[i];
                var b = right[i];
                if (a == null || b == null)
                {
                    return false;
                }

                // Every listed field must match. Linked-list mappings are compared with
                // AreLinkedListMappingsEqual rather than by reference.
                if (a.Id != b.Id ||
                    !string.Equals(a.Name, b.Name, StringComparison.Ordinal) ||
                    !string.Equals(a.DisplayName, b.DisplayName, StringComparison.Ordinal) ||
                    a.IsCustom != b.IsCustom ||
                    a.IsReadOnly != b.IsReadOnly ||
                    a.IsMandatory != b.IsMandatory ||
                    a.Type != b.Type ||
                    a.ListId != b.ListId ||
                    a.UseLinkedLists != b.UseLinkedLists ||
                    a.LinkedListPropertyId != b.LinkedListPropertyId ||
                    !string.Equals(a.LinkedListPropertyName, b.LinkedListPropertyName, StringComparison.Ordinal) ||
                    !AreLinkedListMappingsEqual(a.LinkedListMappings, b.LinkedListMappings) ||
                    a.SortOrder != b.SortOrder ||
                    a.HideIfPropertyId != b.HideIfPropertyId ||
                    !string.Equals(a.HideIfPropertyName, b.HideIfPropertyName, StringComparison.Ordinal) ||
                    !string.Equals(a.HideIfOperator, b.HideIfOperator, StringComparison.Ordinal) ||
                    !string.Equals(a.HideIfValue, b.HideIfValue, StringComparison.Ordinal) ||
                    !string.Equals(a.HideIfSourceType, b.HideIfSourceType, StringComparison.Ordinal) ||
                    !string.Equals(a.Tooltip, b.Tooltip, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mappings match only position by position, on an ordinal Value and on ListId. A null
        /// entry on either side makes them unequal.
        /// </summary>
        private static bool AreLinkedListMappingsEqual(
            IReadOnlyList<PropertyPanelLinkedListMapping> left,
            IReadOnlyList<PropertyPanelLinkedListMapping> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (var i = 0; i < left.Count; i++)
            {
                var a = left[i];
                var b = right[i];
                if (a == null || b == null || !string.Equals(a.Value, b.Value, StringComparison.Ordinal) || a.ListId != b.ListId)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Definitions are compared by position, first on their scalar fields and on the Values and
        /// Items counts. The element loops below then run only when those counts already agree.
        /// </summary>
        private static bool AreListDefinitionsEqual(
            IReadOnlyList<PropertyPanelListDefinition> left,
            IReadOnlyList<PropertyPanelListDefinition> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (var i = 0; i < left.Count; i++)
            {
                var a = left[i];
                var b = right[i];
                if (a == null || b == null ||
                    a.Id != b.Id ||
                    !string.Equals(a.Name, b.Name, StringComparison.Ordinal) ||
                    a.ListOnly != b.ListOnly ||
                    a.AllowBlank != b.AllowBlank ||
                    a.SortOrder != b.SortOrder ||
                    a.Values.Count != b.Values.Count ||
                    a.Items.Count != b.Items.Count)
                {
                    return false;
                }

                // Values are compared in order and case-sensitively.
                for (var j = 0; j < a.Values.Count; j++)
                {
                        if (!string.Equals(a.Values[j], b.Values[j], StringComparison.Ordinal))
                            return false;
                    }

                // Items must match on Id, Value, IsCategory and ParentCategoryId, so moving an
                // item under another category counts as a change.
                for (var j = 0; j < a.Items.Count; j++)
                {
                    var leftItem = a.Items[j];
                    var rightItem = b.Items[j];
                    if (leftItem == null || rightItem == null ||
                        leftItem.Id != rightItem.Id ||
                        !string.Equals(leftItem.Value, rightItem.Value, StringComparison.Ordinal) ||
                        leftItem.IsCategory != rightItem.IsCategory ||
                        leftItem.ParentCategoryId != rightItem.ParentCategoryId)
                    {
                        return false;
                    }
                }
                }

            return true;
        }

        /// <summary>
        /// Groups match by position on Id, Name, SortOrder, CollapsedByDefault, and on PropertyIds
        /// in the same order.
        /// </summary>
        private static bool ArePropertyGroupsEqual(
            IReadOnlyList<PropertyPanelGroupDefinition> left,
            IReadOnlyList<PropertyPanelGroupDefinition> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (var i = 0; i < left.Count; i++)
            {
                var a = left[i];
                var b = right[i];
                if (a == null || b == null ||
                    a.Id != b.Id ||
                    !string.Equals(a.Name, b.Name, StringComparison.Ordinal) ||
                    a.SortOrder != b.SortOrder ||
                    a.CollapsedByDefault != b.CollapsedByDefault ||
                    a.PropertyIds.Count != b.PropertyIds.Count)
                {
                    return false;
                }

                for (var j = 0; j < a.PropertyIds.Count; j++)
                {
                    if (a.PropertyIds[j] != b.PropertyIds[j])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool AreDocumentCategoriesEqual(
            IReadOnlyList<DocumentCategoryDefinition> left,
            IReadOnlyList<DocumentCategoryDefinition> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (var i = 0; i < left.Count; i++)
            {
                var a = left[i];
                var b = right[i];
                // Each accent colour is compared after falling back to AccentColor. A category
                // with a null LightAccentColor and AccentColor X equals one whose LightAccentColor
                // is X.
                if (a == null || b == null ||
                    a.Id != b.Id ||
                    !string.Equals(a.Name, b.Name, StringComparison.Ordinal) ||
                    a.SortOrder != b.SortOrder ||
                    (a.LightAccentColor ?? a.AccentColor) != (b.LightAccentColor ?? b.AccentColor) ||
                    (a.DarkAccentColor ?? a.AccentColor) != (b.DarkAccentColor ?? b.AccentColor) ||
                    a.GroupIds.Count != b.GroupIds.Count ||
                    a.Rules.Count != b.Rules.Count)
                {
                    return false;
                }

                for (var j = 0; j < a.GroupIds.Count; j++)
                {
                    if (a.GroupIds[j] != b.GroupIds[j])
                    {
                        return false;
                    }
                }

                // Rules are compared in order on Id, SourceType, PropertyName, Operator and Value,
                // all ordinally.
                for (var j = 0; j < a.Rules.Count; j++)
                {
                    var left2 = a.Rules[j];
                    var right2 = b.Rules[j];
                    if (left2 == null || right2 == null ||
                        left2.Id != right2.Id ||
                        !string.Equals(left2.SourceType, right2.SourceType, StringComparison.Ordinal) ||
                        !string.Equals(left2.PropertyName, right2.PropertyName, StringComparison.Ordinal) ||
                        !string.Equals(left2.Operator, right2.Operator, StringComparison.Ordinal) ||
                        !string.Equals(left2.Value, right2.Value, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Order is ignored here, and strings are compared ordinally. Once the counts match,
        /// duplicates aren't counted separately, so {a, a, b} and {a, b, b} compare equal.
        /// </summary>
        private static bool AreStringSetsEqual(IReadOnlyCollection<string> left, IReadOnlyCollection<string> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            var set = new HashSet<string>(left, StringComparer.Ordinal);
            return set.SetEquals(right);
        }

        /// <summary>
        /// Rebuilds the lists list box and the property-list combo box from m_listDefinitions. The
        /// combo box always starts with "No list" and "Linked lists", so definition i sits at combo
        /// index i + 2. The list box holds the definitions in the same order as m_listDefinitions,
        /// and the index-based methods here depend on that. The previous selection is restored by
        /// Id; -1 stands for no selection.
        /// </summary>
        private void RefreshListsList()
        {
            var selectedListId = m_selectedListId ?? -1;
            m_propertyListComboBox.BeginUpdate();
            m_propertyListComboBox.Items.Clear();
            m_propertyListComboBox.Items.Add("No list");
            m_propertyListComboBox.Items.Add("Linked lists");
            m_listsListBox.BeginUpdate();
            m_listsListBox.Items.Clear();
            foreach (var definition in m_listDefinitions)
            {
                m_listsListBox.Items.Add(definition);
                m_propertyListComboBox.Items.Add(definition);
            }

            m_listsListBox.DisplayMember = "Name";
            m_listsListBox.EndUpdate();
            m_propertyListComboBox.DisplayMember = "Name";
            m_propertyListComboBox.EndUpdate();
            var selectedIndex = -1;
            for (var i = 0; i < m_listDefinitions.Count; i++)
            {
                if (m_listDefinitions[i].Id == selectedListId)
                {
                    selectedIndex = i;
                    break;
                }
            }

            // Setting SelectedIndex can raise the list box's SelectedIndexChanged event, which can
            // reload the editor from the matched definition.
            m_listsListBox.SelectedIndex = selectedIndex;
            UpdateListsListButtonState();
        }

        /// <summary>
        /// Up is enabled only when the selection isn't first, and Down only when it isn't last.
        /// With 3 lists and index 2 selected, only Up and Delete are enabled.
        /// </summary>
        private void UpdateListsListButtonState()
        {
            var selectedIndex = m_listsListBox.SelectedIndex;
            bool hasSelection = selectedIndex >= 0 && selectedIndex < m_listDefinitions.Count;
            m_moveListUpButton.Enabled = hasSelection && selectedIndex > 0;
            m_moveListDownButton.Enabled = hasSelection && selectedIndex < m_listDefinitions.Count - 1;
            m_deleteListMenuItem.Enabled = hasSelection;
            // Requests a repaint of both move buttons after their Enabled state is set.
            m_moveListUpButton.Invalidate();
            m_moveListDownButton.Invalidate();
        }

        private void AddListButton_Click(object sender, EventArgs e)
        {
            BeginNewListEdit();
        }

        /// <summary>
        /// A null m_selectedListId marks the draft as a new list, and HasPendingListChanges and
        /// TryCommitListEdits treat it that way. The ignore flag keeps UpdateListEditorButtonState
        /// quiet while the controls are reset, and the method then runs once at the end.
        /// </summary>
        private void BeginNewListEdit()
        {
            m_ignoreListEvents = true;
            m_selectedListId = null;
            m_listsListBox.ClearSelected();
            m_listNameTextBox.Text = string.Empty;
            m_listOnlyCheckBox.Checked = false;
            m_allowBlankCheckBox.Checked = false;
            m_listValuesListBox.Items.Clear();
            RefreshListValueCategoryControls();
            UpdateListsListButtonState();
            UpdateListValuesButtonState();
            m_ignoreListEvents = false;
            UpdateListEditorButtonState();
            m_listNameTextBox.Focus();
        }

        /// <summary>
        /// Save and Cancel are enabled only while the editor differs from the stored list. For a
        /// new list, any entered content counts as a difference.
        /// </summary>
        private void UpdateListEditorButtonState()
        {
            if (m_ignoreListEvents)
                return;
            
            var hasEditorContent = HasPendingListChanges();
            m_saveListButton.Enabled = hasEditorContent;
            m_cancelListButton.Enabled = hasEditorContent;
        }

        /// <summary>
        /// The name is trimmed and compared case-sensitively. Stored "Colours" against a typed
        /// "Colours " is no change, while "colours" is a change. A selected Id with no matching
        /// definition counts as pending. A stored list with Values but no Items shows as pending
        /// right after loading, because LoadListIntoEditor builds editor items that the stored
        /// Items lack.
        /// </summary>
        private bool HasPendingListChanges()
        {
            var name = m_listNameTextBox.Text.Trim();
            var listOnly = m_listOnlyCheckBox.Checked;
            var allowBlank = m_allowBlankCheckBox.Checked;

            if (!m_selectedListId.HasValue)
            {
                return !string.IsNullOrEmpty(name) ||
                       listOnly ||
                       allowBlank ||
                       m_listValuesListBox.Items.Count > 0;
            }

            PropertyPanelListDefinition definition = null;
            foreach (var item in m_listDefinitions)
            {
                if (item.Id == m_selectedListId.Value)
                {
                    definition = item;
                    break;
                }
            }

            if (definition == null)
                return true;

            if (!string.Equals(definition.Name, name, StringComparison.Ordinal) ||
                definition.ListOnly != listOnly ||
                definition.AllowBlank != allowBlank ||
                definition.Items.Count != m_listValuesListBox.Items.Count)
            {
                return true;
            }

            for (var i = 0; i < definition.Items.Count; i++)
            {
                // Any list box entry that isn't a PropertyPanelListItemDefinition counts as a
                // change.
                var current = m_listValuesListBox.Items[i] as PropertyPanelListItemDefinition;
                if (current == null ||
                    definition.Items[i].Id != current.Id ||
                    !string.Equals(definition.Items[i].Value, current.Value, StringComparison.Ordinal) ||
                    definition.Items[i].IsCategory != current.IsCategory ||
                    definition.Items[i].ParentCategoryId != current.ParentCategoryId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pass false when the list box selection should be left as it is, as the null-definition
        /// and selection-changed paths do. Either way m_selectedListId is cleared, so the editor
        /// becomes a new-list draft.
        /// </summary>
        private void ClearListEditor(bool clearListSelection)
        {
            m_ignoreListEvents = true;
            m_selectedListId = null;
            if (clearListSelection)
            {
                m_listsListBox.ClearSelected();
            }

            m_listNameTextBox.Text = string.Empty;
            m_listOnlyCheckBox.Checked = false;
            m_allowBlankCheckBox.Checked = false;
            m_listValuesListBox.Items.Clear();
            RefreshListValueCategoryControls();
            UpdateListsListButtonState();
            UpdateListValuesButtonState();
            m_ignoreListEvents = false;
            UpdateListEditorButtonState();
        }

        /// <summary>
        /// The ignore flag is set before the null check. ClearListEditor sets it back to false on
        /// the null path.
        /// </summary>
        private void LoadListIntoEditor(PropertyPanelListDefinition definition)
        {
            m_ignoreListEvents = true;
            if (definition == null)
            {
                ClearListEditor(false);
                return;
            }

            m_selectedListId = definition.Id;
            m_listNameTextBox.Text = definition.Name;
            m_listOnlyCheckBox.Checked = definition.ListOnly;
            m_allowBlankCheckBox.Checked = definition.AllowBlank;
            m_listValuesListBox.BeginUpdate();
            m_listValuesListBox.Items.Clear();
            // Stored Items are used when present. Otherwise one item is made per Value, with fresh
            // Ids drawn from m_nextListItemId. Values "A" and "B" with the counter at 10 get Ids
            // 10 and 11, and the counter moves to 12. Nothing is written back here, so each such
            // load takes new Ids.
            IReadOnlyList<PropertyPanelListItemDefinition> itemsToLoad = definition.Items.Count > 0
                ? definition.Items
                : definition.Values
                    .Select(value => new PropertyPanelListItemDefinition
                    {
                        Id = m_nextListItemId++,
                        Value = value
                    })
                    .ToList();
            foreach (var item in itemsToLoad)
            {
                // The list box receives Clone() results, so editing the draft leaves the stored
                // definition unchanged until TryCommitListEdits copies the items back.
                m_listValuesListBox.Items.Add(item.Clone());
            }
            m_listValuesListBox.EndUpdate();
            RefreshListValueCategoryControls();
            RefreshListValuesListBoxDisplay();
            UpdateListsListButtonState();
            UpdateListValuesButtonState();
            m_ignoreListEvents = false;
            UpdateListEditorButtonState();
        }

        /// <summary>
        /// When the selection becomes empty, the editor is cleared only if it already holds a
        /// new-list draft. A loaded existing list stays in the editor.
        /// </summary>
        private void ListsListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateListsListButtonState();
            var selected = m_listsListBox.SelectedItem as PropertyPanelListDefinition;
            if (selected != null)
            {
                LoadListIntoEditor(selected);
            }
            else if (!m_selectedListId.HasValue)
            {
                ClearListEditor(false);
            }
        }

        private void ListsListBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            // IndexFromPoint returns -1 when the click isn't over an item, and the current
            // selection is then kept.
            var index = m_listsListBox.IndexFromPoint(e.Location);
            if (index >= 0)
            {
                // Select the list being right-clicked so menu actions have a clear target.
                m_listsListBox.SelectedIndex = index;
            }

            UpdateListsListButtonState();
        }

        private void ListValuesListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshListValueCategoryControls();
            UpdateListValuesButtonState();
        }

        /// <summary>
        /// The indentation depends on the whole editor item list, so each formatted entry looks up
        /// its ancestors in GetListEditorItems().
        /// </summary>
        private void ListValuesListBox_Format(object sender, ListControlConvertEventArgs e)
        {
            var item = e.ListItem as PropertyPanelListItemDefinition;
            if (item != null)
            {
                e.Value = GetListItemDisplayText(item, GetListEditorItems());
            }
        }

        /// <summary>
        /// Each nesting level adds two spaces before the value. For example, "Red" under a
        /// top-level category shows as "  Red", and the category itself shows as "[Category]
        /// Colours". A null value shows as empty text.
        /// </summary>
        private static string GetListItemDisplayText(PropertyPanelListItemDefinition item, IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            var level = GetListItemLevel(item, items);
            var prefix = item.IsCategory ? "[Category] " : string.Empty;
            return new string(' ', level * 2) + prefix + (item.Value ?? string.Empty);
        }

        /// <summary>
        /// Counts ancestors by following ParentCategoryId. The walk stops at a missing parent or at
        /// a parent that isn't a category. The visited set ends cycles: if category A has parent B
        /// and B has parent A, an item under A counts A and B and then stops at level 2. Each step
        /// scans the item list with FirstOrDefault.
        /// </summary>
        private static int GetListItemLevel(PropertyPanelListItemDefinition item, IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            var level = 0;
            var parentId = item.ParentCategoryId;
            var visited = new HashSet<int>();
            while (parentId.HasValue && visited.Add(parentId.Value))
            {
                var parent = items.FirstOrDefault(candidate => candidate.Id == parentId.Value && candidate.IsCategory);
                if (parent == null)
                {
                    break;
                }

                level++;
                parentId = parent.ParentCategoryId;
            }

            return level;
        }
        private void DeleteListMenuItem_Click(object sender, EventArgs e)
        {
            DeleteSelectedList();
        }

        /// <summary>
        /// The list box index is used directly on m_listDefinitions, which relies on
        /// RefreshListsList keeping both in the same order.
        /// </summary>
        private void DeleteSelectedList()
        {
            var selectedIndex = m_listsListBox.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= m_listDefinitions.Count)
            {
                return;
            }

            var deletedId = m_listDefinitions[selectedIndex].Id;
            // Clears every direct ListId and every linked-list mapping that points at the deleted
            // list, so no property definition refers to an Id that no longer exists.
            foreach (var propertyDefinition in m_propertyDefinitions)
            {
                if (propertyDefinition.ListId == deletedId)
                {
                    propertyDefinition.ListId = null;
                }

                foreach (var mapping in propertyDefinition.LinkedListMappings)
                {
                    if (mapping.ListId == deletedId)
                    {
                        mapping.ListId = null;
                    }
                }
            }

            m_listDefinitions.RemoveAt(selectedIndex);
            for (var i = 0; i < m_listDefinitions.Count; i++)
            {
                m_listDefinitions[i].SortOrder = i;
            }

            // RefreshListsList still sees the deleted Id in m_selectedListId, finds no match and
            // selects nothing; ClearListEditor then resets the draft.
            RefreshListsList();
            ClearListEditor(true);
            // Reloads the selected property into its editor so that editor reflects the removed
            // list and the cleared references.
            if (m_selectedPropertyId.HasValue)
            {
                foreach (var propertyDefinition in m_propertyDefinitions)
                {
                    if (propertyDefinition.Id == m_selectedPropertyId.Value)
                    {
                        LoadPropertyIntoEditor(propertyDefinition);
                        break;
                    }
                }
            }
        }

        private void MoveListUpButton_Click(object sender, EventArgs e)
        {
            MoveSelectedList(-1);
        }

        private void MoveListDownButton_Click(object sender, EventArgs e)
        {
            MoveSelectedList(1);
        }

        /// <summary>
        /// direction is -1 for up and +1 for down. A move past either end does nothing; with 3
        /// lists, moving index 2 down gives newIndex 3, which is out of range.
        /// </summary>
        private void MoveSelectedList(int direction)
        {
            var selectedIndex = m_listsListBox.SelectedIndex;
            if (selectedIndex < 0)
            {
                return;
            }

            var newIndex = selectedIndex + direction;
            if (newIndex < 0 || newIndex >= m_listDefinitions.Count)
            {
                return;
            }

            // Removing and then inserting at newIndex swaps neighbours: moving index 1 up places
            // the list at 0 and shifts the former first list to 1.
            var moved = m_listDefinitions[selectedIndex];
            m_listDefinitions.RemoveAt(selectedIndex);
            m_listDefinitions.Insert(newIndex, moved);
            for (var i = 0; i < m_listDefinitions.Count; i++)
            {
                m_listDefinitions[i].SortOrder = i;
            }

            RefreshListsList();
            // The moved list is reselected by Id, so it stays selected at its new position
            // whatever RefreshListsList restored from m_selectedListId.
            for (var i = 0; i < m_listsListBox.Items.Count; i++)
            {
                var selected = m_listsListBox.Items[i] as PropertyPanelListDefinition;
                if (selected != null && selected.Id == moved.Id)
                {
                    m_listsListBox.SelectedIndex = i;
                    break;
                }
            }
        }

        private void SaveListButton_Click(object sender, EventArgs e)
        {
            TryCommitListEdits(true);
        }

        /// <summary>
        /// Only the editor draft is discarded. Stored definitions are touched only when
        /// TryCommitListEdits runs.
        /// </summary>
        private void CancelListButton_Click(object sender, EventArgs e)
        {
            ClearListEditor(true);
        }

        /// <summary>
        /// Returns true when there is nothing to commit or the commit succeeds. It returns false,
        /// after a warning, when the name is blank or already taken.
        /// </summary>
        private bool TryCommitListEdits(bool showSavedMessage)
        {
            var name = m_listNameTextBox.Text?.Trim();
            // Nothing is pending only for a new-list draft with a blank name and no values. A
            // blank new list with two values still fails on the name check, and so does an
            // existing list whose name was cleared.
            var valuesPending = !(string.IsNullOrWhiteSpace(name) && !m_selectedListId.HasValue) ||
                                m_listValuesListBox.Items.Count > 0;
            if (!valuesPending)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this, "Please enter a list name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Names must be unique ignoring case, so "colours" is rejected when "Colours" exists.
            // The list being edited is skipped, so it can change only the case of its own name.
            foreach (var listDefinition in m_listDefinitions)
            {
                if (m_selectedListId.HasValue && listDefinition.Id == m_selectedListId.Value)
                    continue;

                if (string.Equals(listDefinition.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "A list with the same name already exists.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            PropertyPanelListDefinition target = null;
            if (m_selectedListId.HasValue)
            {
                for (var i = 0; i < m_listDefinitions.Count; i++)
                {
                    if (m_listDefinitions[i].Id == m_selectedListId.Value)
                    {
                        target = m_listDefinitions[i];
                        break;
                    }
                }
            }

            // A new draft, or a selected Id that no longer matches any definition, creates a new
            // list. It takes the next Id and is appended at the end with SortOrder equal to the
            // current count.
            if (target == null)
            {
                target = new PropertyPanelListDefinition
                {
                    Id = m_nextListId++,
                    SortOrder = m_listDefinitions.Count
                };
                m_listDefinitions.Add(target);
            }

            target.Name = name;
            target.ListOnly = m_listOnlyCheckBox.Checked;
            target.AllowBlank = m_allowBlankCheckBox.Checked;
            // Items and Values are rebuilt from the editor. Items keeps categories, while Values
            // holds only non-category values, with a null value stored as an empty string.
            target.Values.Clear();
            target.Items.Clear();
            foreach (var item in m_listValuesListBox.Items)
            {
                var definitionItem = item as PropertyPanelListItemDefinition;
                if (definitionItem == null)
                    continue;

                var clone = definitionItem.Clone();
                target.Items.Add(clone);
                if (!clone.IsCategory)
                {
                    target.Values.Add(clone.Value ?? string.Empty);
                }
            }

            // RefreshListsList can't reselect a new list because m_selectedListId is still null,
            // so the target is found and selected by Id here.
            RefreshListsList();
            for (var i = 0; i < m_listsListBox.Items.Count; i++)
            {
                var definition = m_listsListBox.Items[i] as PropertyPanelListDefinition;
                if (definition != null && definition.Id == target.Id)
                {
                    m_listsListBox.SelectedIndex = i;
                    break;
                }
            }

            // When called from the Save button, focus returns to the list name box.
            if (showSavedMessage)
            {
                m_listNameTextBox.Focus();
            }

            // Reloads the selected property into its editor so a new or renamed list shows there.
            if (m_selectedPropertyId.HasValue)
            {
                foreach (var propertyDefinition in m_propertyDefinitions)
                {
                    if (propertyDefinition.Id == m_selectedPropertyId.Value)
                    {
                        LoadPropertyIntoEditor(propertyDefinition);
                        break;
                    }
                }
            }

            // Runs last so Save/Cancel reflect the editor after any reload caused by the
            // reselection.
            UpdateListEditorButtonState();
            return true;
        }
    }
}
