/*
 * Keeps dependent ("linked") list rows in step with the values of the properties they depend on.
 * Each refresh builds a case-insensitive lookup of current values by name and display name, finds
 * each linked row's source property, picks the list mapped to that source value, and pushes the
 * new items into the row's tree drop-down or combo box. The same part of the class also handles
 * group expand and collapse layout, the indicator icons beside labels and the label padding they
 * need, and switching rows in and out of formula editing. It also runs a timer-based layout
 * refresh, computes the scroll range and custom-paints the separators and the target file label.
 * The members share m_configuredPropertyRows, the m_isRefreshingLinkedLists re-entrancy flag, and
 * cached bitmaps and fonts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using PropertyTools.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using PropertyTools.Utilities;
using System.Xml.Linq;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// changedEditor is the editor whose edit triggered the refresh; a combo equal to it gets
        /// its Property and Tag updated but its items and text are not rebuilt, so the user's own
        /// editor is not reset under them. Passing null rebuilds every linked combo.
        /// </summary>
        private void RefreshLinkedListRowsFromEditors(Control changedEditor)
        {
            // The flag check stops nested calls, caused by editor changes made inside this method,
            // from starting a second pass while one is running.
            if (m_isLoading || m_isRefreshingLinkedLists || m_configuredPropertyRows.Count == 0)
            {
                return;
            }

            m_isRefreshingLinkedLists = true;

            try
            {
                var currentValues = BuildCurrentDefinedPropertyValues();
                // Each value is stored under both its Name and its DisplayName, so a link can name
                // its source either way. When two properties share a key, the later one in
                // currentValues overwrites the earlier.
                var valueLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var value in currentValues)
                {
                    if (!string.IsNullOrWhiteSpace(value.Name))
                    {
                        valueLookup[value.Name] = value.TextValue ?? string.Empty;
                    }

                    if (!string.IsNullOrWhiteSpace(value.DisplayName))
                    {
                        valueLookup[value.DisplayName] = value.TextValue ?? string.Empty;
                    }
                }

                var anyChanges = false;

                // Rows are handled in list order, and forced first values are written back into
                // valueLookup. Rows placed after their source therefore see the new value in this
                // same pass, while rows placed before it keep the old one.
                foreach (var row in m_configuredPropertyRows)
                {
                    // Rows showing a formula are skipped so the raw expression text in the editor
                    // is not replaced by list items.
                    if (!row.Property.HasLinkedList || row.IsExpressionEditMode)
                    {
                        continue;
                    }

                    var linkedPropertyName = ResolveLinkedSourcePropertyName(currentValues, row.Property);
                    if (string.IsNullOrWhiteSpace(linkedPropertyName))
                    {
                        continue;
                    }

                    // A missing source becomes an empty string, which matches only a mapping whose
                    // Value is null or empty; otherwise the row gets an empty list.
                    if (!valueLookup.TryGetValue(linkedPropertyName, out var sourceValue))
                    {
                        sourceValue = string.Empty;
                    }

                    var oldItems = row.Property.ListItems;

                    // The tree drop-down branch always counts as a change, even when the same
                    // items are set again.
                    if (row.TreeDropDown != null)
                    {
                        var replacementItems = ResolveLinkedListItems(row.Property, sourceValue, out var listOnlyResult);
                        var itemsChanged = !AreSameItemsList(oldItems, replacementItems);
                        var replacementValues = GetLeafValues(replacementItems);
                        // The record copy replaces the list fields, and the new instance goes into
                        // both row.Property and the editor's Tag so code reading either sees the
                        // same list.
                        var refreshedProperty = row.Property with
                        {
                            ListOnly = listOnlyResult,
                            ListValues = replacementValues,
                            ListItems = replacementItems
                        };
                        row.Property = refreshedProperty;
                        row.TreeDropDown.Tag = refreshedProperty;
                        row.TreeDropDown.SetItems(replacementItems, refreshedProperty.ListOnly);

                        // Only when the list actually changed to a list-only one with leaves is
                        // the first leaf selected and written to the lookup. Example: the source
                        // moves from "A" to "B", B maps to leaves X and Y with list-only set, so X
                        // is selected and rows further down see X as this property's value.
                        if (itemsChanged && listOnlyResult && replacementValues.Count > 0)
                        {
                            row.TreeDropDown.SelectedValue = replacementValues[0];
                            UpdateValueLookup(valueLookup, refreshedProperty, replacementValues[0]);
                        }

                        anyChanges = true;
                        continue;
                    }

                    if (row.ComboBox == null)
                    {
                        continue;
                    }

                    var newItems = ResolveLinkedListItems(row.Property, sourceValue, out var isListOnly);
                    var itemsDiffer = !AreSameItemsList(oldItems, newItems);
                    var newValues = GetLeafValues(newItems);
                    // A changed list discards the current text (empty string). An unchanged list
                    // keeps whatever the combo already shows.
                    var desiredFirstValue = itemsDiffer
                        ? string.Empty
                        : (row.ComboBox.Text ?? string.Empty);
                    var refreshedProp = row.Property with
                    {
                        ListOnly = isListOnly,
                        ListValues = newValues,
                        ListItems = newItems
                    };
                    row.Property = refreshedProp;
                    row.ComboBox.Tag = refreshedProp;

                    // Keep combo category-items styling in sync so right-click/styling
                    // remains predictable on dependent combo rows.
                    if (row.ComboBox != null)
                    {
                        // Category styling follows the new items, whether or not the combo is
                        // rebuilt below.
                        row.ComboBox.HasCategoryItems = HasCategoryItems(newItems);
                    }

                    // Expanded category ids are captured before the items are reset so
                    // GetComboListItems can rebuild the list with the same categories open.
                    var wasExpanded = row.ComboBox?.ExpandedCategoryIds;

                    if (row.ComboBox != changedEditor)
                    {
                        // An open drop-down is not rebuilt. The whole refresh is posted again with
                        // a null editor and runs after this call has cleared the flag. On that
                        // later pass row.Property already holds the new items, so itemsDiffer is
                        // false and the current text is kept unless it is empty. If the list is
                        // still open then, the refresh is posted once more.
                        if (row.ComboBox.DroppedDown)
                        {
                            // Editor is open — defer until it closes.
                            BeginInvoke(new Action(() => RefreshLinkedListRowsFromEditors(null)));
                            continue;
                        }

                        var items = GetComboListItems(refreshedProp, wasExpanded);
                        ResetComboItems(row.ComboBox, items);
                        // The combo's style follows the new list's list-only flag, which can
                        // differ from the previous list's.
                        row.ComboBox.DropDownStyle = refreshedProp.ListOnly
                            ? ComboBoxStyle.DropDownList
                            : ComboBoxStyle.DropDown;

                        // For a list-only combo, the first leaf is chosen when the list changed or
                        // no text was kept. Example: unchanged items with text "X" keep "X";
                        // changed items replace it with the first leaf.
                        if (refreshedProp.ListOnly && row.ComboBox.Items.Count > 0
                            && (itemsDiffer || string.IsNullOrEmpty(desiredFirstValue)))
                        {
                            desiredFirstValue = GetFirstLeafComboValue(row.ComboBox);
                            UpdateValueLookup(valueLookup, refreshedProp, desiredFirstValue);
                        }

                        // For a list that is not list-only and whose items changed,
                        // desiredFirstValue is still empty here, so the combo text is cleared.
                        SetComboText(row.ComboBox, desiredFirstValue);
                        anyChanges = true;
                    }
                }

                // Apply state is recomputed once, after all rows are done, and only if some editor
                // was touched.
                if (anyChanges)
                {
                    UpdateApplyState();
                }
            }
            finally
            {
                // The flag is cleared even if a step throws, so later edits can refresh again.
                m_isRefreshingLinkedLists = false;
            }
        }

        /// <summary>
        /// The first mapping whose Value matches the source value (case-insensitive, null treated
        /// as empty) wins. No mappings, or no match, gives an empty array.
        /// </summary>
        private static IReadOnlyList<string> ResolveLinkedListValues(PropertyPanelPropertyValue property, string sourceValue)
        {
            if (property.LinkedListMappings == null)
            {
                return Array.Empty<string>();
            }

            foreach (var mapping in property.LinkedListMappings)
            {
                if (string.Equals(mapping.Value ?? string.Empty, sourceValue ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    return property.ListValuesById(mapping.ListId);
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>Returns the item list and listOnly flag for the linked list that matches the given source value.</summary>
        private static IReadOnlyList<PropertyPanelListItemDefinition> ResolveLinkedListItems(
            PropertyPanelPropertyValue property, string sourceValue, out bool listOnly)
        {
            // listOnly stays false whenever no list is found; matching follows the same
            // first-match, case-insensitive rule as ResolveLinkedListValues.
            listOnly = false;
            if (property.LinkedListMappings == null)
                return Array.Empty<PropertyPanelListItemDefinition>();

            foreach (var mapping in property.LinkedListMappings)
            {
                if (string.Equals(mapping.Value ?? string.Empty, sourceValue ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    listOnly = property.ListOnlyById(mapping.ListId);
                    return property.ListItemsById(mapping.ListId);
                }
            }

            return Array.Empty<PropertyPanelListItemDefinition>();
        }

        /// <summary>
        /// The configured id wins when a current value with that id has a non-blank name. Otherwise
        /// the stored name is used, and an empty result tells the caller the row has no usable
        /// link.
        /// </summary>
        private static string ResolveLinkedSourcePropertyName(IReadOnlyList<PropertyPanelPropertyValue> currentValues, PropertyPanelPropertyValue property)
        {
            if (property.LinkedListPropertyId.HasValue)
            {
                foreach (var value in currentValues)
                {
                    if (value.Id == property.LinkedListPropertyId.Value && !string.IsNullOrWhiteSpace(value.Name))
                    {
                        return value.Name;
                    }
                }
            }

            return property.LinkedListPropertyName ?? string.Empty;
        }

        /// <summary>Flattens a list of items to leaf-only value strings (skips category headers).</summary>
        private static IReadOnlyList<string> GetLeafValues(IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            // Category headers are dropped, null values become empty strings, and order is kept,
            // so index 0 is the first selectable leaf.
            if (items == null || items.Count == 0)
            {
                return Array.Empty<string>();
            }

            var result = new List<string>();
            foreach (var item in items)
            {
                if (!item.IsCategory)
                {
                    result.Add(item.Value ?? string.Empty);
                }
            }

            return result;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive. Two nulls count as equal through
        /// ReferenceEquals, and a single null never does.
        /// </summary>
        private static bool AreStringListsEqual(IReadOnlyList<string> left, IReadOnlyList<string> right)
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
                if (!string.Equals(left[i], right[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true when two item lists refer to the same composite lists (by id).
        /// More reliable than string comparison because a linked choices list may
        /// contain the same option strings as the base combo's choices list.
        /// </summary>
        private static bool AreSameItemsList(
            IReadOnlyList<PropertyPanelListItemDefinition> left,
            IReadOnlyList<PropertyPanelListItemDefinition> right)
        {
            // Items are compared by Id in order, so two lists with the same text but different ids
            // count as different.
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Count != right.Count) return false;
            for (var i = 0; i < left.Count; i++)
            {
                if (left[i].Id != right[i].Id) return false;
            }
            return true;
        }

        /// <summary>
        /// Mirrors how the lookup was first built, writing under both keys so later rows find the
        /// new value by either name.
        /// </summary>
        private static void UpdateValueLookup(
            Dictionary<string, string> valueLookup,
            PropertyPanelPropertyValue property,
            string newValue)
        {
            if (!string.IsNullOrWhiteSpace(property.Name))
            {
                valueLookup[property.Name] = newValue;
            }

            if (!string.IsNullOrWhiteSpace(property.DisplayName))
            {
                valueLookup[property.DisplayName] = newValue;
            }
        }

        /// <summary>
        /// When the group is expanded, the toggle button moves into the first property's label,
        /// because the header row shrinks to zero height. When collapsed, it returns to column 0 of
        /// the header row. Each move is skipped if the button is already in place, and an expanded
        /// group with no label leaves it where it is.
        /// </summary>
        private void ReparentGroupButton(Button button, System.Windows.Forms.Label firstPropertyLabel,
            int headerRowIndex, bool expanded)
        {
            if (expanded && firstPropertyLabel != null && button.Parent != firstPropertyLabel)
            {
                // Move into the first property's label cell, floating on top
                m_propertyTable.Controls.Remove(button);
                firstPropertyLabel.Controls.Add(button);
                button.BringToFront();
            }
            else if (!expanded && button.Parent != m_propertyTable)
            {
                // Move back to header row
                button.Parent?.Controls.Remove(button);
                m_propertyTable.Controls.Add(button, 0, headerRowIndex);
            }
        }

        private void SetGroupHeaderState(int rowIndex, bool expanded)
        {
            // Header row heights mirror group rows: 0 when expanded (the button sits in the label)
            // and 28 when collapsed (the header label is shown).
            m_propertyTable.RowStyles[rowIndex].Height = expanded ? 0f : 28f;
        }

        private void SetGroupRowVisible(int rowIndex, bool visible)
        {
            // Both the label cell and the editor cell are hidden together, so a collapsed row
            // leaves no stray control behind.
            var leftControl = m_propertyTable.GetControlFromPosition(0, rowIndex);
            var rightControl = m_propertyTable.GetControlFromPosition(1, rowIndex);

            if (leftControl != null)
            {
                leftControl.Visible = visible;
            }

            if (rightControl != null)
            {
                rightControl.Visible = visible;
            }

            // Explicitly zero the row height when the group is collapsed.
            m_propertyTable.RowStyles[rowIndex].Height = visible ? 28f : 0f;
        }

        private void UpdateLabelResizeHandleBounds()
        {
            // The label column width is used as the handle's x position. The handle is 8 px wide,
            // ending at that boundary, and at least 24 px tall. Example: width 120.4 rounds to
            // 120, so the handle spans x 112 to 120.
            var tableLeft = (int)Math.Round(m_propertyTable.ColumnStyles[0].Width);
            var top = m_propertyTable.Top + 2;
            var height = Math.Max(24, m_propertyTable.Height - 4);

            m_labelResizeHandle.SetBounds(tableLeft - 8, top, 8, height);
            m_labelResizeHandle.BringToFront();
        }

        private void PropertyTableHost_Resize(object sender, EventArgs e)
        {
            // Label width is settled first, then combo layout, and the rest of the layout work is
            // left to the timed refresh.
            ApplyBestLabelColumnWidth();
            ApplyComboLayoutProfile();
            ScheduleLayoutRefresh();
        }

        private void RefreshGroupButtonImage(Button button, bool expanded, bool hovered)
        {
            // Source arrows are loaded once and cached. A new tinted copy is made on each call,
            // and the old image is disposed only after the button holds the new one.
            var source = expanded ? (m_groupExpandedSourceImage ??= ThemeImageHelper.LoadResourceBitmap("Up.png"))
                                  : (m_groupCollapsedSourceImage ??= ThemeImageHelper.LoadResourceBitmap("Down.png"));
            var tint = hovered ? GetHoverIconColor() : GetGroupArrowRestColor();
            var oldImage = button.Image;
            button.Image = ThemeImageHelper.CreateThemedBitmap(
                source,
                16,
                tint,
                true);
            oldImage?.Dispose();
        }

        private void UpdateGroupHeaderButtons()
        {
            // Each toggle is themed according to its own group's expanded state.
            ApplyGroupToggleTheme(m_group1ToggleButton, m_group1Expanded);
            ApplyGroupToggleTheme(m_group2ToggleButton, m_group2Expanded);

            // Header labels are only visible when their group is collapsed.
            // Text color follows the active theme: dark for light themes, light for dark themes.
            var headerForeground = IsDarkThemePalette() ? Color.White : Color.Black;
            m_group1HeaderLabel.Visible = !m_group1Expanded;
            m_group2HeaderLabel.Visible = !m_group2Expanded;
            m_group1HeaderLabel.ForeColor = headerForeground;
            m_group2HeaderLabel.ForeColor = headerForeground;
        }

        /// <summary>
        /// Shows or hides the formula indicator for a row and adjusts label padding
        /// so the label text never runs under the indicator.
        /// The indicator icon itself is stable — no icon switching on edit mode.
        /// </summary>
        private void UpdateExpressionIndicator(ConfiguredPropertyRow row)
        {
            if (row?.ExpressionIndicator == null)
            {
                return;
            }

            // The type conflict indicator is refreshed first because its visibility counts toward
            // the label padding below.
            UpdateTypeConflictIndicator(row, null);
            var typeConflictVisible = row.TypeConflictIndicator?.Visible ?? false;
            var notInList = IsValueNotInList(row);
            // The not-in-list icon takes priority; the expression icon is shown only when the
            // value is in the list.
            var show = !notInList && HasExpressionIndicator(row);

            const int indicatorSize = 15;
            row.ExpressionIndicator.Size = new Size(indicatorSize, indicatorSize);
            row.ExpressionIndicator.Visible = show;

            // Each visible icon reserves 16 px (15 px icon plus 1 px gap) of right padding.
            // Example: expression icon and mandatory badge visible give 2 × 16 = 32 px.
            var visibleCount = (show ? 1 : 0) + (notInList ? 1 : 0) + (typeConflictVisible ? 1 : 0)
                + (row.MandatoryBadge?.Visible == true ? 1 : 0);
            var padding = visibleCount > 0
                ? visibleCount * (indicatorSize + 1)
                : 0;
            row.Label.Padding = padding > 0 ? new Padding(0, 0, padding, 0) : Padding.Empty;

            if (show)
            {
                ApplyExpressionIndicatorTheme(row.ExpressionIndicator, row.Property.IsReadOnly, row.ExpressionIndicatorHovered);
            }

            // Passing the computed flag as an override stops UpdateNotInListIndicator from
            // recomputing padding or hiding the expression icon again.
            UpdateNotInListIndicator(row, notInList);
        }

        private void RefreshExpressionIndicators()
        {
            // Recomputes indicators and padding for every configured row.
            foreach (var row in m_configuredPropertyRows)
            {
                UpdateExpressionIndicator(row);
            }
        }

        /// <summary>
        /// Ensures the "not in list" warning indicator is visible next to a property label when
        /// the combo's text doesn't match any of its defined list items.
        /// </summary>
        private void UpdateNotInListIndicator(ConfiguredPropertyRow row, bool? overrideNotInList = null)
        {
            if (row?.NotInListIndicator == null)
            {
                return;
            }

            // A caller-supplied value is used as-is; otherwise the state is worked out from the
            // row.
            var show = overrideNotInList ?? IsValueNotInList(row);

            const int notInListSize = 15;
            row.NotInListIndicator.Size = new Size(notInListSize, notInListSize);

            row.NotInListIndicator.Visible = show;

            // Re-sync label padding when no override was supplied.
            if (!overrideNotInList.HasValue)
            {
                var ecVisible = row.TypeConflictIndicator?.Visible ?? false;
                var count = (row.ExpressionIndicator?.Visible == true ? 1 : 0)
                    + (show ? 1 : 0) + (ecVisible ? 1 : 0)
                    + (row.MandatoryBadge?.Visible == true ? 1 : 0);
                var padding = count > 0 ? count * (notInListSize + 1) : 0;
                row.Label.Padding = padding > 0 ? new Padding(0, 0, padding, 0) : Padding.Empty;

                // The slot is taken by the not-in-list icon; ensure
                // the lower-priority expression indicator is also hidden.
                if (show && row.ExpressionIndicator != null)
                {
                    row.ExpressionIndicator.Visible = false;
                }
            }

            if (show)
            {
                // The image is created once per indicator as its own copy of the cached resource
                // bitmap. If loading returns null, the indicator stays without an image and the
                // load is tried again next time.
                if (row.NotInListIndicator.Image == null)
                {
                    var src = m_notInListSourceImage
                        ?? (m_notInListSourceImage = ThemeImageHelper.LoadResourceBitmap("Exclemation.png"));
                    if (src != null)
                        row.NotInListIndicator.Image = new Bitmap(src);
                }

                // Visually flag the combo itself so the user can see which editor
                // contains the unknown value (especially cascaded ones).
                ApplyNotInListStylingCombo(row.ComboBox, row.Property.TextValue);
            }
            else
            {
                RemoveNotInListStylingCombo(row.ComboBox, row.Property.ListOnly);
            }
        }

        /// <summary>True when a property row has any formula/expression content.</summary>
        private static bool HasExpressionIndicator(ConfiguredPropertyRow row)
        {
            // Yes/No properties never show the formula indicator.
            if (row == null || row.Property.Type == PropertyPanelPropertyType.YesNo)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(row.Property.ExpressionText))
            {
                return true;
            }

            // The first non-null editor's text is used, in this order, before the stored value.
            // Example: a text box holding " =A+1" trims to "=A+1", which starts with "=", so the
            // result is true.
            var editorText = row.TextBox?.Text
                             ?? row.TreeDropDown?.SelectedValue
                             ?? row.ComboBox?.Text
                             ?? row.MassValueLabel?.Text
                             ?? row.Property.TextValue ?? string.Empty;
            return !string.IsNullOrWhiteSpace(editorText) && editorText.TrimStart().StartsWith("=", StringComparison.Ordinal);
        }

        /// <summary>
        /// Restores the editor to show the saved value and clears the editing state.
        /// The indicator icon stays the same — only the row's display text changes.
        /// </summary>
        private void ExitExpressionEditMode(ConfiguredPropertyRow row)
        {
            // Rows not in formula editing are left alone, so calling this for every row is
            // harmless.
            if (row == null || !row.IsExpressionEditMode)
            {
                return;
            }

            // The picker dialog is closed before the row leaves edit mode.
            CloseExpressionPickerDialog();
            row.IsExpressionEditMode = false;
            var textValue = row.Property.TextValue ?? string.Empty;
            if (row.TextBox != null)
            {
                if (row.TextBox.Text != textValue)
                {
                    row.TextBox.Text = textValue;
                }

                // The caret returns to the start of the saved value.
                row.TextBox.SelectionStart = 0;
                row.TextBox.SelectionLength = 0;
            }
            else if (row.TreeDropDown != null)
            {
                row.TreeDropDown.SelectedValue = textValue;
            }
            else if (row.ComboBox != null)
            {
                // The style goes back to the property's list-only setting and the items are
                // reloaded before the saved value is set, so the value can be found among them.
                row.ComboBox.DropDownStyle = row.Property.ListOnly ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
                ResetComboItems(row.ComboBox, GetListOptions(row.Property));
                SetComboText(row.ComboBox, textValue);
            }

            // Indicators and padding are recomputed because the editor now shows the saved value
            // instead of a formula.
            UpdateExpressionIndicator(row);
        }

        /// <summary>
        /// Exits expression edit mode on all rows that are currently showing a formula.
        /// </summary>
        internal void ExitExpressionEditMode()
        {
            // Every row gets its tooltip refreshed, even rows that were not editing a formula, and
            // apply state is recomputed once at the end.
            foreach (var row in m_configuredPropertyRows)
            {
                ExitExpressionEditMode(row);
                UpdateConfiguredPropertyRowTooltip(row);
            }
            UpdateApplyState();
        }

        /// <summary>
        /// Shows the raw formula text in the control and focuses it.
        /// </summary>
        private void ShowExpressionInRowEditor(ConfiguredPropertyRow row)
        {
            // A null expression shows as empty text. The caret goes to the end of the formula in
            // text boxes and combos so typing continues it.
            var expressionText = row.Property.ExpressionText ?? string.Empty;
            if (row.TextBox != null)
            {
                if (row.TextBox.Text != expressionText)
                {
                    row.TextBox.Text = expressionText;
                }

                row.TextBox.SelectionStart = row.TextBox.TextLength;
                row.TextBox.SelectionLength = 0;
                row.TextBox.Focus();
            }
            else if (row.TreeDropDown != null)
            {
                row.TreeDropDown.SelectedValue = expressionText;
                row.TreeDropDown.Focus();
            }
            else if (row.ComboBox != null)
            {
                // The combo is forced to the editable style so formula text can be shown and typed
                // even for list-only properties.
                row.ComboBox.DropDownStyle = ComboBoxStyle.DropDown;
                ResetComboItems(row.ComboBox, GetListOptions(row.Property));
                SetComboText(row.ComboBox, expressionText);
                row.ComboBox.SelectionStart = row.ComboBox.Text.Length;
                row.ComboBox.SelectionLength = 0;
                row.ComboBox.Focus();
            }
        }

        /// <summary>
        /// Matches by reference against each row's editors and buttons (labels are handled by
        /// TryGetConfiguredPropertyRowByLabel); the first matching row wins.
        /// </summary>
        private bool TryGetConfiguredPropertyRow(Control control, out ConfiguredPropertyRow row)
        {
            foreach (var candidate in m_configuredPropertyRows)
            {
                if (control == candidate.ExpressionIndicator
                    || control == candidate.TextBox
                    || control == candidate.ComboBox
                    || control == candidate.TreeDropDown
                    || control == candidate.CheckBox
                    || control == candidate.MassValueLabel
                    || control == candidate.MassUpdateButton)
                {
                    row = candidate;
                    return true;
                }
            }

            row = null;
            return false;
        }

        /// <summary>
        /// A null label, or one belonging to no row, returns false with row set to null.
        /// </summary>
        private bool TryGetConfiguredPropertyRowByLabel(System.Windows.Forms.Label label, out ConfiguredPropertyRow row)
        {
            if (label != null)
            {
                foreach (var candidate in m_configuredPropertyRows)
                {
                    if (ReferenceEquals(label, candidate.Label))
                    {
                        row = candidate;
                        return true;
                    }
                }
            }

            row = null;
            return false;
        }

        private void PropertyPanelControl_Resize(object sender, EventArgs e)
        {
            // Resizing only schedules a refresh; the real work runs on the timer tick.
            ScheduleLayoutRefresh();
        }

        /// <summary>
        /// Without a timer nothing is scheduled. Stopping and restarting restarts the interval, so
        /// a burst of calls ends in a single tick.
        /// </summary>
        private void ScheduleLayoutRefresh()
        {
            if (m_layoutRefreshTimer == null)
            {
                return;
            }

            m_layoutRefreshPending = true;
            m_layoutRefreshTimer.Stop();
            m_layoutRefreshTimer.Start();
        }

        private void LayoutRefreshTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped so each schedule runs once. Before the handle exists, the
            // pending flag is kept but nothing runs until the next schedule.
            m_layoutRefreshTimer?.Stop();

            if (!m_layoutRefreshPending || !IsHandleCreated)
            {
                return;
            }

            m_layoutRefreshPending = false;

            // Visibility is settled first because the scroll range sums only visible sections;
            // repainting comes last.
            UpdatePreviewVisibility();
            UpdateDocumentCategoryVisibility();
            UpdateContentScrollRange();
            ApplyComboLayoutProfile();
            InvalidateGroupSeparators();
            m_propertyTable.Invalidate();
            m_propertyTableHost.Invalidate();
            m_contentPanel.Invalidate();
            DeferComboInvalidation();
        }

        /// <summary>
        /// The property table adds its expected height rather than its current Height. Example:
        /// table 300 and action panel 40 with the others hidden give 340 plus the panel's vertical
        /// padding.
        /// </summary>
        private void UpdateContentScrollRange()
        {
            var totalHeight = 0;

            if (m_propertyTableHost.Visible)
            {
                totalHeight += ComputeExpectedPropertyTableHeight();
            }

            if (m_actionPanel.Visible)
            {
                totalHeight += m_actionPanel.Height;
            }

            if (m_documentCategoryLabel.Visible)
            {
                totalHeight += m_documentCategoryLabel.Height;
            }

            if (m_previewContainer.Visible)
            {
                totalHeight += m_previewContainer.Height;
            }

            // The no-document fallback applies only when no other section contributed height.
            if (totalHeight <= 0 && m_noDocumentPanel.Visible)
            {
                // Fall back to the message panel height so the scroll range is valid
                totalHeight = m_noDocumentLabel.PreferredHeight + m_noDocumentLabel.Padding.Vertical;
            }

            // Width stays 0 so only vertical scrolling is driven by this size; zero total height
            // clears the minimum size.
            m_contentPanel.AutoScrollMinSize = totalHeight > 0
                ? new Size(0, totalHeight + m_contentPanel.Padding.Vertical)
                : Size.Empty;
        }

        private void UpdateContentPanelPaddingForScrollbarMode()
        {
            if (m_contentPanel == null)
            {
                return;
            }

            // Right padding is 8 px with the scrollbar hidden and 13 px otherwise. The padding is
            // assigned only when it differs.
            var targetPadding = m_hideScrollbar
                ? new Padding(8, GroupSeparatorRowHeight, 8, 8)
                : new Padding(8, GroupSeparatorRowHeight, 13, 8);
            if (m_contentPanel.Padding != targetPadding)
            {
                m_contentPanel.Padding = targetPadding;
            }
        }

        private void InvalidateGroupSeparators()
        {
            // Each group separator is repainted so its line follows the current label column width
            // and accent color.
            foreach (var sep in m_configuredGroupSeparators)
            {
                sep.Invalidate();
            }
        }

        /// <summary>
        /// Draws a 3 px accent line at y = 2, indented 20 px on both sides, sized from m_separator
        /// rather than sender. The right end never falls below the indent, so a very narrow control
        /// still gets a valid line.
        /// </summary>
        private void Separator_Paint(object sender, PaintEventArgs e)
        {
            using var pen = new Pen(m_currentColors.Accent, 3);
            var indent = 20;
            var y = 2;
            var right = Math.Max(indent, m_separator.ClientSize.Width - indent - 1);
            e.Graphics.DrawLine(pen, indent, y, right, y);
        }

        /// <summary>
        /// The line starts at the label column width and is centred vertically; nothing is drawn
        /// when that start reaches the right edge.
        /// </summary>
        private void GroupSeparator_Paint(object sender, PaintEventArgs e)
        {
            if (sender is not Panel separator)
                return;

            var start = (int)m_propertyTable.ColumnStyles[0].Width;
            var y = separator.ClientSize.Height / 2;
            var end = separator.ClientSize.Width - 1;

            if (start >= end)
                return;

            using var pen = new Pen(m_currentColors.Accent, 1);
            e.Graphics.DrawLine(pen, start, y, end, y);
        }

        /// <summary>
        /// With no suffix, the base name is drawn centred with an end ellipsis. Otherwise the long
        /// suffix is used only if it fits beside the full base name, and the base name is trimmed
        /// to the space the suffix leaves. Both parts are then drawn side by side and centred.
        /// Example: bounds 200, base 150, long suffix 80 gives 230 &gt; 200, so the short suffix
        /// (40) is used, the total is 190, and startX is 5.
        /// </summary>
        private void TargetFileLabel_Paint(object sender, PaintEventArgs e)
        {
            var bounds = m_targetFileLabel.ClientRectangle;
            var foreColor = m_targetFileLabel.ForeColor;
            var font = m_targetFileLabel.Font;

            if (string.IsNullOrEmpty(m_targetFileMsSuffix))
            {
                TextRenderer.DrawText(e.Graphics, m_targetFileBaseName, font, bounds,
                    foreColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                return;
            }

            // Pick the suffix font: italic or regular (multi-select informational)
            var suffixFont = m_isMultiSelectLabel ? GetOrCreateRegularSuffixFont(font) : GetOrCreateSuffixFont(font);

            // Measure base name alone
            var baseSize = TextRenderer.MeasureText(e.Graphics, m_targetFileBaseName, font,
                new Size(int.MaxValue, bounds.Height), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);

            // Choose short or long suffix based on available space
            var suffix = m_targetFileMsSuffix;
            if (!string.IsNullOrEmpty(m_targetFileMsSuffixLong))
            {
                var longSuffixSize = TextRenderer.MeasureText(e.Graphics, m_targetFileMsSuffixLong, suffixFont,
                    new Size(int.MaxValue, bounds.Height), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                if (baseSize.Width + longSuffixSize.Width <= bounds.Width)
                    suffix = m_targetFileMsSuffixLong;
            }

            var suffixSize = TextRenderer.MeasureText(e.Graphics, suffix, suffixFont,
                new Size(int.MaxValue, bounds.Height), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);

            // Truncate base name if the full combination overflows
            var totalWidth = baseSize.Width + suffixSize.Width;
            var availableWidth = bounds.Width;
            var displayBaseName = m_targetFileBaseName;

            if (totalWidth > availableWidth)
            {
                var maxBaseWidth = availableWidth - suffixSize.Width;
                displayBaseName = TruncateTextWithEllipsis(e.Graphics, m_targetFileBaseName, font, maxBaseWidth);
                baseSize = TextRenderer.MeasureText(e.Graphics, displayBaseName, font,
                    new Size(int.MaxValue, bounds.Height), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                totalWidth = baseSize.Width + suffixSize.Width;
            }

            // Centre the combined string within the available space
            var textHeight = Math.Max(baseSize.Height, suffixSize.Height);
            // The start is clamped at 0 so an overflowing combination starts at the left edge.
            var startX = Math.Max(0, (availableWidth - totalWidth) / 2);
            var startY = Math.Max(0, (bounds.Height - textHeight) / 2);

            TextRenderer.DrawText(e.Graphics, displayBaseName, font,
                new Point(startX, startY), foreColor, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(e.Graphics, suffix, suffixFont,
                new Point(startX + baseSize.Width, startY), foreColor, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        }

        /// <summary>
        /// The italic suffix font is cached and rebuilt only when the family name or size changes,
        /// disposing the old one. The style of the passed font is not carried over.
        /// </summary>
        private Font GetOrCreateSuffixFont(Font boldFont)
        {
            if (m_targetFileSuffixFont == null || m_targetFileSuffixFont.FontFamily.Name != boldFont.FontFamily.Name
                || m_targetFileSuffixFont.Size != boldFont.Size)
            {
                m_targetFileSuffixFont?.Dispose();
                m_targetFileSuffixFont = new Font(boldFont.FontFamily, boldFont.Size, FontStyle.Italic, boldFont.Unit);
            }

            return m_targetFileSuffixFont;
        }

        /// <summary>
        /// Kept in a separate cache from the italic font so switching between multi-select and
        /// single-select labels does not rebuild either font each paint.
        /// </summary>
        private Font GetOrCreateRegularSuffixFont(Font boldFont)
        {
            if (m_targetFileSuffixRegularFont == null || m_targetFileSuffixRegularFont.FontFamily.Name != boldFont.FontFamily.Name
                || m_targetFileSuffixRegularFont.Size != boldFont.Size)
            {
                m_targetFileSuffixRegularFont?.Dispose();
                m_targetFileSuffixRegularFont = new Font(boldFont.FontFamily, boldFont.Size, FontStyle.Regular, boldFont.Unit);
            }

            return m_targetFileSuffixRegularFont;
        }
    }
}
