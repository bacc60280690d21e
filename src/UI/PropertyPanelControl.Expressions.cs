/*
 * Supports the property panel's inline expression editing, label-column resizing, hover styling
 * and apply/escape handling. Expression editing starts from a label's right-click menu or the
 * expression indicator. It commits the plain editor text of every other row, takes those rows out
 * of expression edit mode, shows the chosen row's expression and opens a non-modal picker dialog
 * whose inserts go into that row's editor. m_expressionPickerDialog holds the single open dialog
 * and is cleared before or on close. UpdateApplyState recomputes m_canApply from file editability
 * and pending edits, and UpdateApplyButtonAppearance restyles the button from that flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    /// <summary>
    /// Main property editor control. Displays property editors organized in
    /// collapsible groups.
    /// </summary>
    internal sealed partial class PropertyPanelControl : UserControl
    {
        private Color GetTypeConflictBaseBackColor(TextBox textBox)
        {
            // Picks the baseline background from the box's ReadOnly flag, so read-only and
            // editable boxes keep their own theme colour.
            return textBox.ReadOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.TextBoxBackground;
        }

        private Color GetTypeConflictBaseForeColor(TextBox textBox)
        {
            // Read-only foreground comes from GetReadOnlyEditorTextColor rather than a fixed
            // palette entry.
            return textBox.ReadOnly ? GetReadOnlyEditorTextColor(m_currentColors) : m_currentColors.TextBoxForeground;
        }

        internal static string? GetTypeConflictTooltip(PropertyPanelPropertyValue? property, string? overrideTextValue = null)
        {
            // A null property, any non-Number type, or blank text yields no tooltip, so callers
            // can treat null as "no conflict".
            if (property is null)
            {
                return null;
            }

            if (property.Type == PropertyPanelPropertyType.Number)
            {
                // overrideTextValue lets a caller test text not yet stored on the property;
                // otherwise the stored TextValue is checked.
                string candidate = overrideTextValue ?? property.TextValue ?? string.Empty;
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    return null;
                }

                // Accepts the text if either the current culture or the invariant culture parses
                // it. For example, "1,234.5" passes under invariant rules with AllowThousands even
                // where the current culture uses a comma as decimal separator; "abc" fails both.
                bool validNumber =
                    double.TryParse(candidate, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out _) ||
                    double.TryParse(candidate, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _);
                if (!validNumber)
                {
                    // The message names the expression when one is set, because then the bad text
                    // is the expression's result rather than something typed.
                    return string.IsNullOrWhiteSpace(property.ExpressionText)
                        ? $"Value '{candidate}' is not a valid number for this Number property."
                        : $"Expression '{property.ExpressionText}' evaluates to '{candidate}' which is not a valid number.";
                }
            }

            return null;
        }

        private static (int RowHeight, int ComboHeight, int ComboTopInset, int BoldDownShift) GetReleaseComboLayoutMetrics()
        {
            // Named tuple of row height, combo height, combo top inset and bold down shift. Every
            // profile in GetComboLayoutMetrics returns the same shape.
            return (32, 26, 2, 17);
        }

        private void PropagateScrollWheelSettingToEditors()
        {
            // Smart fields
            SetComboScrollWheel(m_testListComboBox);
            // Both smart-field combos may be null; SetComboScrollWheel skips null ones.
            SetComboScrollWheel(m_testComboComboBox);

            // Configured property rows
            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                // A row fills only the editor slots its kind uses, so each slot goes through the
                // null-tolerant helper.
                SetComboScrollWheel(row.ComboBox);
                SetComboScrollWheel(row.MaterialLibraryComboBox);
                SetComboScrollWheel(row.MaterialComboBox);

                if (row.TreeDropDown is not null)
                {
                    // The tree drop-down has its own AllowScrollWheel property, so it is set
                    // directly after its own null check.
                    row.TreeDropDown.AllowScrollWheel = m_allowScrollWheelInLists;
                }
            }
        }

        private void SetComboScrollWheel(ApplyShortcutComboBox? combo)
        {
            if (combo is not null)
            {
                // Copies the panel-wide setting. A combo created later needs this method run again
                // to pick it up.
                combo.AllowScrollWheel = m_allowScrollWheelInLists;
            }
        }

        private (int RowHeight, int ComboHeight, int ComboTopInset, int BoldDownShift) GetComboLayoutMetrics()
        {
            // The discard arm covers Release and any unlisted value and returns the release
            // metrics. For example, ShorterCombo gives a 32-pixel row with a 27-pixel combo, and
            // Release gives 32 and 26.
            return m_comboLayoutDebugProfile switch
            {
                ComboLayoutDebugProfile.ShorterCombo => (32, 27, 2, 16),
                ComboLayoutDebugProfile.ExtraBottomGap => (34, 28, 3, 18),
                ComboLayoutDebugProfile.ExtraBottomGapShorterCombo => (36, 28, 4, 16),
                ComboLayoutDebugProfile.TallRowsLargeGap => (40, 30, 6, 18),
                ComboLayoutDebugProfile.TallRowsLargeGapShorterCombo => (42, 30, 7, 14),
                _ => GetReleaseComboLayoutMetrics()
            };
        }

        private void LabelResizeHandle_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // Records the screen X and current column width at press time. MouseMove sizes from
            // these fixed start values, not from incremental moves.
            m_isResizingLabelColumn = true;
            m_labelResizeStartScreenX = Cursor.Position.X;
            // Column 0's width is a float in the column style, so it is rounded to whole pixels
            // before being used as the drag base.
            m_labelResizeStartWidth = (int)Math.Round(m_propertyTable.ColumnStyles[0].Width);
            // Capturing the mouse keeps MouseMove and MouseUp coming to the handle after the
            // pointer leaves its bounds during a drag.
            m_labelResizeHandle.Capture = true;
        }

        private void LabelResizeHandle_MouseMove(object? sender, MouseEventArgs e)
        {
            if (!m_isResizingLabelColumn)
            {
                return;
            }

            // Uses screen coordinates because they do not depend on where the handle currently
            // sits. For example, start X 500 and width 120 with the cursor at 530 gives 150.
            int currentScreenX = Cursor.Position.X;
            int deltaX = currentScreenX - m_labelResizeStartScreenX;
            // persistOverride marks the dragged width as the user's choice. A double-click clears
            // that choice again.
            SetLabelColumnWidth(m_labelResizeStartWidth + deltaX, persistOverride: true);
        }

        private void LabelResizeHandle_MouseDoubleClick(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // The first click of a double-click also raised MouseDown, so the drag state and
            // capture it set are cleared here.
            m_isResizingLabelColumn = false;
            m_labelResizeHandle.Capture = false;
            // Dropping the user override lets ApplyBestLabelColumnWidth compute the width again
            // from the labels.
            m_userLabelColumnWidth = null;
            ApplyBestLabelColumnWidth();
            LabelColumnWidthChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LabelResizeHandle_MouseUp(object? sender, MouseEventArgs e)
        {
            if (!m_isResizingLabelColumn)
            {
                return;
            }

            m_isResizingLabelColumn = false;
            m_labelResizeHandle.Capture = false;
            // The width-changed event fires once per drag, on release, not on each mouse move.
            LabelColumnWidthChanged?.Invoke(this, EventArgs.Empty);
        }

        private void GroupToggleButton_MouseEnter(object? sender, EventArgs e)
        {
            // Only the two fixed group buttons are handled. Each is restyled with its own expanded
            // flag so the hovered image matches its state.
            if (sender == m_group1ToggleButton)
            {
                RefreshGroupButtonImage(m_group1ToggleButton, m_group1Expanded, hovered: true);
            }
            else if (sender == m_group2ToggleButton)
            {
                RefreshGroupButtonImage(m_group2ToggleButton, m_group2Expanded, hovered: true);
            }
        }

        private void GroupToggleButton_MouseLeave(object? sender, EventArgs e)
        {
            if (sender == m_group1ToggleButton)
            {
                RefreshGroupButtonImage(m_group1ToggleButton, m_group1Expanded, hovered: false);
            }
            else if (sender == m_group2ToggleButton)
            {
                RefreshGroupButtonImage(m_group2ToggleButton, m_group2Expanded, hovered: false);
            }
        }

        private void PropertyLabel_MouseEnter(object? sender, EventArgs e)
        {
            if (sender is not Label label)
            {
                return;
            }

            // m_hoveredPropertyLabels records which labels are drawn hovered, so MouseMove can
            // tell whether an enter was missed.
            m_hoveredPropertyLabels.Add(label);
            // A label with no recorded read-only state is treated as editable.
            bool isReadOnly = m_propertyLabelReadOnlyStates.TryGetValue(label, out bool ro) && ro;
            ApplyLabelTheme(label, m_currentColors, isReadOnly, hovered: true);
            // Refresh repaints at once instead of waiting for a later invalidation.
            label.Refresh();
        }

        private void PropertyLabel_MouseMove(object? sender, MouseEventArgs e)
        {
            if (sender is not Label label)
            {
                return;
            }

            // Sticky hover: Windows Forms unreliably fires MouseEnter when the mouse quickly
            // moves into a Label with relatively big font size; this hover is brittle and
            // flaky. The MouseMove event is the reliable fallback.
            if (!m_hoveredPropertyLabels.Contains(label))
            {
                // Replays the enter logic once. Later moves find the label in the set and do
                // nothing.
                PropertyLabel_MouseEnter(sender, EventArgs.Empty);
            }
        }

        private void PropertyLabel_MouseLeave(object? sender, EventArgs e)
        {
            if (sender is not Label label)
            {
                return;
            }

            // Removing the label lets a later MouseMove re-apply hover if the pointer comes back
            // without a MouseEnter.
            m_hoveredPropertyLabels.Remove(label);
            bool isReadOnly = m_propertyLabelReadOnlyStates.TryGetValue(label, out bool ro) && ro;
            ApplyLabelTheme(label, m_currentColors, isReadOnly, hovered: false);
            label.Refresh();
        }

        private void PropertyLabel_MouseUp(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            if (sender is not Label label)
            {
                return;
            }

            // Labels that do not belong to a configured property row get no context menu.
            if (!TryGetConfiguredPropertyRowByLabel(label, out ConfiguredPropertyRow row))
            {
                return;
            }

            // Rows that cannot hold an expression get no menu at all, rather than a menu with a
            // disabled item.
            if (!CanEditRowAsExpression(row))
            {
                return;
            }

            ShowExpressionEditContextMenu(label, row, e.Location);
        }

        private bool CanEditRowAsExpression(ConfiguredPropertyRow row)
        {
            if (row is null || row.Property is null)
            {
                return false;
            }

            if (row.Property.IsReadOnly)
            {
                return false;
            }

            // Yes/No properties, rows showing a mass value label, and material selector rows are
            // excluded from expressions.
            bool supportsExpression =
                row.Property.Type != PropertyPanelPropertyType.YesNo &&
                row.MassValueLabel is null &&
                row.MaterialLibraryComboBox is null;
            if (!supportsExpression)
            {
                return false;
            }

            // Same editability rule as UpdateApplyState: the file must allow editing, and a
            // read-only file counts only when m_allowEditingReadOnlyFiles is set.
            bool fileIsEditable = m_loadedValues.CanEdit &&
                (!m_loadedValues.IsReadOnly || m_allowEditingReadOnlyFiles);
            return fileIsEditable;
        }

        private void ShowExpressionEditContextMenu(Label label, ConfiguredPropertyRow row, Point location)
        {
            // A new menu is built on every right-click and holds a single item.
            var contextMenu = new ContextMenuStrip();

            var editItem = new ToolStripMenuItem("Edit expression");
            editItem.Click += (_, _) =>
            {
                // The edit handler checks eligibility again, because state may change between
                // opening the menu and clicking.
                BeginExpressionEditFromContextMenu(row);
            };
            contextMenu.Items.Add(editItem);

            contextMenu.Closed += (_, _) =>
            {
            };

            // Open at the right-click position (not forced to anchor label),
            // so the menu stays visually close to the cursor and doesn't
            // appear to live on the far right edge of the row.
            contextMenu.Show(label, location);
        }

        private void BeginExpressionEditFromContextMenu(ConfiguredPropertyRow row)
        {
            // Runs the row check again because file or property state can change while the menu is
            // open.
            if (row is null || !CanEditRowAsExpression(row))
            {
                return;
            }

            // If this property has no expression yet, seed from the current editor text
            // (or the property's saved text value as a fallback). Seeding the editor
            // from the current displayed value ensures "=<expr>" shows what the user
            // currently sees, not a stale textvalue that may not match the displayed
            // mixed/indeterminate state. An empty editor becomes just "=".
            if (string.IsNullOrWhiteSpace(row.Property.ExpressionText))
            {
                string currentText = row.TextBox?.Text
                    ?? row.Property.TextValue
                    ?? string.Empty;
                // For example, an editor showing "42" seeds "=42", and one already showing "==x"
                // seeds "=x".
                string seeded = NormalizeExpressionLeadingEquals("=" + currentText);
                row.Property = row.Property with { ExpressionText = seeded };
            }
            else
            {
                // Existing expression must not be clobbered by whatever edit-mode text
                // is currently sitting in the editor widget (which, if a prior edit-mode
                // round-trip updated the editor, could have been normalized to an empty
                // '=' while the actual property still keeps the real formula).
                CommitEditorTextToProperty(row);
                row.Property = row.Property with
                {
                    ExpressionText = NormalizeExpressionLeadingEquals(row.Property.ExpressionText)
                };
            }

            // Exit edit mode on all other rows so only one row shows the expression.
            // Commit their editor text to property first, so we don't lose their
            // unsaved typed content when switching the shown expression row.
            foreach (ConfiguredPropertyRow otherRow in m_configuredPropertyRows)
            {
                if (otherRow == row)
                {
                    continue;
                }

                // Commits before leaving edit mode; a row still in edit mode is skipped by the
                // commit, so only plain editor text is saved.
                CommitEditorTextToProperty(otherRow);
                ExitExpressionEditMode(otherRow);
                UpdateConfiguredPropertyRowTooltip(otherRow);
            }

            // The flag is set before the editor and indicator refresh so they render this row in
            // expression mode.
            row.IsExpressionEditMode = true;
            ShowExpressionInRowEditor(row);
            UpdateExpressionIndicator(row);
            UpdateConfiguredPropertyRowTooltip(row);
            UpdateApplyState();
            // Opening the picker first closes any dialog left from another row.
            OpenExpressionPickerDialog(row);
        }

        private static void CommitEditorTextToProperty(ConfiguredPropertyRow row)
        {
            // A row in expression edit mode shows its expression in the editor, so the editor text
            // is not copied into TextValue.
            if (row is null || row.Property is null || row.IsExpressionEditMode)
            {
                return;
            }

            // Only the first editor present is read, in the order text box, combo, tree drop-down.
            // Material selector combos are never committed here.
            if (row.TextBox is not null)
            {
                string editorText = row.TextBox.Text ?? string.Empty;
                if (!string.Equals(editorText, row.Property.TextValue, StringComparison.Ordinal))
                {
                    // The property is replaced through a with-expression only when the text
                    // differs. An unchanged row keeps its instance.
                    row.Property = row.Property with { TextValue = editorText };
                }
            }
            else if (row.ComboBox is not null)
            {
                // A combo with no selected value commits an empty string.
                string? comboValue = GetComboSelectedValue(row.ComboBox) ?? string.Empty;
                if (!string.Equals(comboValue, row.Property.TextValue, StringComparison.Ordinal))
                {
                    row.Property = row.Property with { TextValue = comboValue };
                }
            }
            else if (row.TreeDropDown is not null)
            {
                string treeValue = row.TreeDropDown.SelectedValue ?? string.Empty;
                if (!string.Equals(treeValue, row.Property.TextValue, StringComparison.Ordinal))
                {
                    row.Property = row.Property with { TextValue = treeValue };
                }
            }
        }

        private static string NormalizeExpressionLeadingEquals(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null or empty input becomes a bare "=", the seed for an empty expression.
                return "=";
            }

            int existingEqualsCount = 0;
            // Counts the run of leading '=' so all of them collapse to one. For example, "===a+b"
            // gives "=a+b" and "a+b" gives "=a+b". Leading whitespace is kept as part of the text.
            while (existingEqualsCount < text.Length && text[existingEqualsCount] == '=')
            {
                existingEqualsCount++;
            }

            return "=" + text.Substring(existingEqualsCount);
        }

        private void OpenExpressionPickerDialog(ConfiguredPropertyRow row)
        {
            // Only one picker exists at a time, and it is always tied to the row it was opened
            // for.
            CloseExpressionPickerDialog();

            IReadOnlyList<ExpressionPickerDialog.PropertyEntry> templateEntries = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
            IReadOnlyList<ExpressionPickerDialog.PropertyEntry> customEntries = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
            try
            {
                // The source fills both lists through out parameters. If it is unset or throws,
                // the dialog opens with empty lists and the error is logged.
                ExpressionPickerSource?.Invoke(out templateEntries, out customEntries);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelControl", "Expression picker source probe failed.", ex);
            }

            // Null lists from the source are replaced with empty arrays before they reach the
            // dialog.
            var dialog = new ExpressionPickerDialog(
                propertyDisplayName: row.Property?.DisplayName ?? string.Empty,
                standardProperties: templateEntries ?? Array.Empty<ExpressionPickerDialog.PropertyEntry>(),
                customProperties: customEntries ?? Array.Empty<ExpressionPickerDialog.PropertyEntry>(),
                insertCallback: propertyName => InsertExpressionTokenIntoRow(row, propertyName),
                autoSizeProbe: AutoSizeProbe,
                colors: m_currentColors,
                refreshCallback: () =>
                {
                    try
                    {
                        // After auto-size runs, indicators and both property lists are re-read so
                        // the open dialog reflects the new values.
                        RunAutoSizeCallback?.Invoke();
                        RefreshExpressionIndicators();
                        IReadOnlyList<ExpressionPickerDialog.PropertyEntry> tplAfterAutoSize = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
                        IReadOnlyList<ExpressionPickerDialog.PropertyEntry> cstAfterAutoSize = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
                        ExpressionPickerSource?.Invoke(out tplAfterAutoSize, out cstAfterAutoSize);
                        // Goes through the field, not the captured dialog, so nothing is refreshed
                        // once the dialog has been closed and the field cleared.
                        m_expressionPickerDialog?.RefreshContent(tplAfterAutoSize, cstAfterAutoSize);
                    }
                    catch (Exception ex)
                    {
                        PropertyToolsLog.Write("PropertyPanelControl", "AutoSize refresh in expression picker failed.", ex);
                    }
                },
                deactivateCallback: () =>
                {
                    try
                    {
                        DeactivateAutoSizeCallback?.Invoke();
                        RefreshExpressionIndicators();
                        IReadOnlyList<ExpressionPickerDialog.PropertyEntry> tplAfterDeactivate = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
                        IReadOnlyList<ExpressionPickerDialog.PropertyEntry> cstAfterDeactivate = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
                        ExpressionPickerSource?.Invoke(out tplAfterDeactivate, out cstAfterDeactivate);
                        // Same re-query and refresh as the auto-size callback, after the
                        // deactivate call.
                        m_expressionPickerDialog?.RefreshContent(tplAfterDeactivate, cstAfterDeactivate);
                    }
                    catch (Exception ex)
                    {
                        PropertyToolsLog.Write("PropertyPanelControl", "AutoSize deactivate in expression picker failed.", ex);
                    }
                });

            dialog.FormClosed += (_, _) =>
            {
                // The field is cleared only if it still refers to this dialog, so a newer dialog
                // opened meanwhile is not forgotten.
                if (ReferenceEquals(m_expressionPickerDialog, dialog))
                {
                    m_expressionPickerDialog = null;
                }
            };

            m_expressionPickerDialog = dialog;

            var panelScreenRect = RectangleToScreen(ClientRectangle);
            // Placed from the panel's screen rectangle so the dialog appears beside the panel.
            dialog.PositionRelativeToPanel(panelScreenRect);

            IWin32Window? owner = null;
            try
            {
                // The probe may be unset, return null or throw. Any of these falls through to the
                // hosting-form fallback.
                owner = InventorMainWindowProbe?.Invoke();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelControl", "InventorMainWindowProbe failed.", ex);
            }
            if (owner is not null)
            {
                // Non-modal owned window: the pane stays fully usable and editable while
                // the dialog is up. Parenting to the Inventor main window (Win32 owner) lets
                // WM_NCACTIVATE propagate, so Inventor still sees its main window as active.
                dialog.Show(owner);
            }
            else
            {
                // Fallback: no Inventor main window. Parent to the hosting form if there is
                // one, otherwise show without an owner; the dialog never blocks the pane.
                Form? parentForm = FindForm();
                if (parentForm is not null)
                {
                    dialog.Show(parentForm);
                }
                else
                {
                    dialog.Show();
                }
            }
        }

        /// <summary>
        /// Closes any currently open expression picker dialog so it does not keep
        /// showing stale document properties.
        /// </summary>
        internal void CloseExpressionPickerDialog()
        {
            // Reads and clears the field before closing, so the dialog's FormClosed handler finds
            // no match and any re-entrant call sees no dialog.
            var dialog = m_expressionPickerDialog;
            m_expressionPickerDialog = null;
            if (dialog is not null && !dialog.IsDisposed)
            {
                try
                {
                    // A close failure is logged, and the field stays cleared regardless.
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("PropertyPanelControl", "Closing expression picker dialog failed.", ex);
                }
            }
        }

        /// <summary>
        /// Inserts an expression property token into the correct editor for the row.
        /// Tokens are inserted as bare <c>&lt;PROPERTYNAME&gt;</c> references at the caret,
        /// replacing any selected text.
        /// </summary>
        private void InsertExpressionTokenIntoRow(ConfiguredPropertyRow row, string propertyName)
        {
            // Blank names are ignored; they would insert an empty "<>" token.
            if (row is null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            string token = "<" + propertyName + ">";

            if (row.TextBox is not null && !row.TextBox.IsDisposed)
            {
                // Focuses the editor first so the selection read next is the editor's own caret
                // and selection.
                row.TextBox.Focus();

                int start = row.TextBox.SelectionStart;
                int length = row.TextBox.SelectionLength;

                string text = row.TextBox.Text ?? string.Empty;
                // Replaces the selection with the token and puts the caret after it. For example,
                // text "=a+" with the caret at 3 and no selection becomes "=a+<WIDTH>" with the
                // caret at 10.
                string newText = text.Remove(start, length).Insert(start, token);
                row.TextBox.Text = newText;
                row.TextBox.SelectionStart = start + token.Length;
                row.TextBox.SelectionLength = 0;
            }
            else if (row.ComboBox is not null && !row.ComboBox.IsDisposed)
            {
                row.ComboBox.Focus();

                int start = row.ComboBox.SelectionStart;
                int length = row.ComboBox.SelectionLength;

                string text = row.ComboBox.Text ?? string.Empty;
                // A combo can report a selection start outside its text; it is moved to the end,
                // which turns the insert into an append.
                if (start < 0 || start > text.Length)
                {
                    start = text.Length;
                    length = 0;
                }

                // Caps the removal at the characters left after start. For example, text length 5,
                // start 3 and length 4 gives a safe length of 2.
                int safeLength = Math.Min(length, Math.Max(0, text.Length - start));
                string newText = text.Remove(start, safeLength).Insert(start, token);
                row.ComboBox.Text = newText;
                row.ComboBox.SelectionStart = start + token.Length;
                row.ComboBox.SelectionLength = 0;
            }
        }

        private void ExpressionIndicator_MouseEnter(object? sender, EventArgs e)
        {
            // Only controls that map to a configured row react. The theme call relies on such rows
            // having an indicator and a property.
            if (TryGetConfiguredPropertyRow(sender as Control, out ConfiguredPropertyRow row))
            {
                // The hover flag is kept on the row so later restyling can keep the hovered look.
                row.ExpressionIndicatorHovered = true;
                ApplyExpressionIndicatorTheme(row.ExpressionIndicator!, row.Property!.IsReadOnly, hovered: true);
            }
        }

        private void ExpressionIndicator_MouseLeave(object? sender, EventArgs e)
        {
            if (TryGetConfiguredPropertyRow(sender as Control, out ConfiguredPropertyRow row))
            {
                row.ExpressionIndicatorHovered = false;
                ApplyExpressionIndicatorTheme(row.ExpressionIndicator!, row.Property!.IsReadOnly, hovered: false);
            }
        }

        private void ExpressionIndicator_Click(object? sender, EventArgs e)
        {
            if (!TryGetConfiguredPropertyRow(sender as Control, out ConfiguredPropertyRow row))
            {
                return;
            }

            // If property has no expression, toggle does nothing (cannot enter edit mode).
            if (string.IsNullOrWhiteSpace(row.Property!.ExpressionText))
            {
                return;
            }

            if (row.IsExpressionEditMode)
            {
                // Exit edit mode
                ExitExpressionEditMode(row);
                UpdateConfiguredPropertyRowTooltip(row);
                UpdateApplyState();
            }
            else
            {
                // Enter edit mode: commit current editor value first so user's unsaved
                // text becomes the seed for edit mode, not a stale expression.
                CommitEditorTextToProperty(row);

                // Exit any other configured-property rows that are currently in edit mode.
                // Commit their editor content so unsaved typed text is not lost when we
                // switch the visible expression row to this one.
                row.IsExpressionEditMode = true;

                foreach (ConfiguredPropertyRow otherRow in m_configuredPropertyRows)
                {
                    if (otherRow == row)
                    {
                        continue;
                    }

                    CommitEditorTextToProperty(otherRow);
                    ExitExpressionEditMode(otherRow);
                    UpdateConfiguredPropertyRowTooltip(otherRow);
                }

                // Unlike the context-menu path, the expression text is shown without being
                // normalized to a single leading '='.
                ShowExpressionInRowEditor(row);
                UpdateConfiguredPropertyRowTooltip(row);
                UpdateApplyState();
                OpenExpressionPickerDialog(row);
            }
        }

        private void UpdateApplyButtonAppearance()
        {
            // Does nothing until a pending-state font exists, so early calls during setup leave
            // the button untouched.
            if (m_applyButtonPendingFont is null)
            {
                return;
            }

            // An active mandatory accent also styles the button as active, even with nothing to
            // apply, so it stays usable to re-check the highlighted fields.
            bool enabled = m_canApply || m_mandatoryAccentActive;
            m_applyButton.Font = enabled ? m_applyButtonPendingFont : Font;
            m_applyButton.ForeColor = enabled ? m_currentColors.ButtonForeground : m_currentColors.ReadOnlyTextBoxForeground;
            m_applyButton.FlatAppearance.MouseOverBackColor = enabled ? m_currentColors.ButtonHoverBackground : m_currentColors.ButtonBackground;
            // The button leaves the tab order while styled inactive.
            m_applyButton.TabStop = enabled;

            UpdateButtonImages();
            // Font and text changes can change the button's size, so images and positions are
            // refreshed afterwards.
            UpdateButtonPositions();
        }

        private void UpdateApplyButtonText()
        {
            bool readOnly = m_loadedValues.IsReadOnly;
            // Mandatory-field wording takes priority over the read-only wording; plain "Apply" is
            // used only when neither applies.
            if (m_mandatoryAccentActive)
            {
                m_applyButton.Text = "Apply (check highlighted fields)";
                m_applyButton.AccessibleDescription = "Mandatory fields are empty. Fill highlighted fields and apply again.";
                m_toolTip?.SetToolTip(m_applyButton, "One or more mandatory fields must be filled before applying.");
                UpdateButtonPositions();
            }
            else if (readOnly)
            {
                // Keep button text constant for readonly files so the button size doesn't change.
                // The LED indicator already communicates the readonly state.
                m_applyButton.Text = "Apply (Readonly)";
                m_applyButton.AccessibleDescription = "File is read-only. Check out to edit.";
                m_toolTip?.SetToolTip(m_applyButton, "File is read-only. Check out to edit.");
                UpdateButtonPositions();
            }
            else
            {
                m_applyButton.Text = "Apply";
                m_applyButton.AccessibleDescription = "Writes the edited properties to the current Inventor target when pending changes exist.";
                // An empty tooltip removes the tooltip that earlier states set.
                m_toolTip?.SetToolTip(m_applyButton, string.Empty);
                UpdateButtonPositions();
            }
        }

        private void UpdateButton_Click(object? sender, EventArgs e)
        {
            // The parameterless overload ends expression edit mode before the update is requested,
            // so no row is left showing an expression.
            ExitExpressionEditMode();
            UpdateRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyButton_Click(object? sender, EventArgs e)
        {
            ApplyPendingChanges();
        }

        private void UpdateMassButton_Click(object? sender, EventArgs e)
        {
            UpdateMassRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ILogicButton_Click(object? sender, EventArgs e)
        {
            RunILogicRequested?.Invoke(this, EventArgs.Empty);
        }

        private void EditorApplyShortcutRequested(object? sender, EventArgs e)
        {
            // The result is discarded: a failed compliance check simply leaves the changes
            // pending.
            _ = TryApplyFromShortcut();
        }

        private void EditorEscapeRequested(object? sender, EventArgs e)
        {
            // The sender is matched by reference against all five editor slots of every row; the
            // first matching row is used.
            Control? control = sender as Control;
            ConfiguredPropertyRow? row = null;

            foreach (ConfiguredPropertyRow candidate in m_configuredPropertyRows)
            {
                if (ReferenceEquals(control, candidate.TextBox) ||
                    ReferenceEquals(control, candidate.ComboBox) ||
                    ReferenceEquals(control, candidate.TreeDropDown) ||
                    ReferenceEquals(control, candidate.MaterialLibraryComboBox) ||
                    ReferenceEquals(control, candidate.MaterialComboBox))
                {
                    row = candidate;
                    break;
                }
            }

            if (row is null)
            {
                return;
            }

            // Priority: if row is in expression edit mode, exit edit mode and restore
            // indicator display instead of reverting the user's draft text.
            if (row.IsExpressionEditMode)
            {
                ExitExpressionEditMode(row);
                UpdateConfiguredPropertyRowTooltip(row);
                // Keep focus and text as-is (now showing the plain expression text).
            }
            else if (row.MaterialLibraryComboBox is not null && row.MaterialComboBox is not null)
            {
                (string library, string material) = SplitMaterialSelectorValue(row.Property!.TextValue);
                // The loading flag stays raised while the stored values are pushed back into the
                // editors; finally lowers it even if a setter throws.
                m_isLoading = true;
                try
                {
                    SetComboText(row.MaterialLibraryComboBox, library);
                    // The material list is rebuilt for the restored library before the material is
                    // set, so the material is chosen from that library's names.
                    ResetComboItems(row.MaterialComboBox, GetMaterialNamesForLibrary(library));
                    SetComboText(row.MaterialComboBox, material);
                }
                finally
                {
                    m_isLoading = false;
                }

                // Dropping the id from the touched set makes the row count as unedited again.
                m_touchedConfiguredPropertyIds.Remove(row.Property.Id);
            }
            else
            {
                string originalValue = row.Property?.TextValue ?? string.Empty;
                m_isLoading = true;
                try
                {
                    // A text box whose text already equals the stored value is not written back.
                    if (row.TextBox is not null && row.TextBox.Text != originalValue)
                    {
                        row.TextBox.Text = originalValue;
                    }
                    else if (row.ComboBox is not null)
                    {
                        SetComboText(row.ComboBox, originalValue);
                    }
                    else if (row.TreeDropDown is not null)
                    {
                        row.TreeDropDown.SelectedValue = originalValue;
                    }
                }
                finally
                {
                    m_isLoading = false;
                }

                m_touchedConfiguredPropertyIds.Remove(row.Property!.Id);
            }

            // Runs after every path, so the apply button reflects the restored or still-pending
            // state.
            UpdateApplyState();
        }

        private bool TryApplyFromShortcut()
        {
            // The compliance check can refuse; false is then returned and nothing is applied.
            if (!TryApplyWithComplianceCheck())
            {
                return false;
            }

            ApplyPendingChanges();
            return true;
        }

        /// <summary>
        /// Attempts to escape/undo active editor state before panel-level dirty-check navigation.
        /// Priority: close open combo dropdown > close open tree dropdown > restore the row
        /// (leaving expression edit mode or reverting the editor text).
        /// </summary>
        internal bool TryEscapeActiveEditor()
        {
            // True means the key was consumed at some level. False means no configured editor has
            // focus, so the caller goes on to its own handling.
            ConfiguredPropertyRow? row = null;
            Control? control = null;

            // Find the row with a focused editor.
            foreach (ConfiguredPropertyRow candidate in m_configuredPropertyRows)
            {
                // Each row's slots are tested in a fixed order, and the first focused editor found
                // decides the row.
                if (candidate.TextBox?.Focused == true) { control = candidate.TextBox; row = candidate; break; }
                if (candidate.ComboBox?.Focused == true) { control = candidate.ComboBox; row = candidate; break; }
                if (candidate.TreeDropDown?.Focused == true) { control = candidate.TreeDropDown; row = candidate; break; }
                if (candidate.MaterialLibraryComboBox?.Focused == true) { control = candidate.MaterialLibraryComboBox; row = candidate; break; }
                if (candidate.MaterialComboBox?.Focused == true) { control = candidate.MaterialComboBox; row = candidate; break; }
            }

            if (row is null)
            {
                DebugLog("TryEscapeActiveEditor: no focused editor row found");
                return false;
            }

            // If a dropdown list is open, close it first.
            if (control is ApplyShortcutComboBox combo && combo.DroppedDown)
            {
                DebugLog($"TryEscapeActiveEditor: closing open combo dropdown for property id={row.Property?.Id}");
                combo.DroppedDown = false;
                return true;
            }

            // CloseDropDownIfOpen returns true only when it actually closed something.
            if (row.TreeDropDown?.CloseDropDownIfOpen() == true)
            {
                DebugLog($"TryEscapeActiveEditor: closing open tree dropdown for property id={row.Property?.Id}");
                return true;
            }

            DebugLog($"TryEscapeActiveEditor: restoring row for property id={row.Property?.Id}, exprMode={row.IsExpressionEditMode}");
            // Reuses the editor Escape handler with the focused control as sender, so the row is
            // found the same way.
            EditorEscapeRequested(control, EventArgs.Empty);
            return true;
        }

        private void ApplyPendingChanges()
        {
            PropertyToolsLog.Write("PropertyPanelControl", $"ApplyPendingChanges: m_canApply={m_canApply}, mandatoryAccent={m_mandatoryAccentActive}");
            // Applying is requested only after the compliance check passes.
            if (!TryApplyWithComplianceCheck())
            {
                return;
            }

            ApplyRequested?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateApplyState()
        {
            // Same editability rule as CanEditRowAsExpression.
            bool fileIsEditable = m_loadedValues.CanEdit &&
                (!m_loadedValues.IsReadOnly || m_allowEditingReadOnlyFiles);

            bool hasEdits;
            if (ShowDebugGroups)
            {
                // Legacy path: Text, TestList, TestCombo, TestBool per-field baseline comparison
                hasEdits = (m_hasUserEditedValues &&
                    (!string.Equals(m_loadedValues.Description ?? string.Empty, m_descriptionTextBox?.Text ?? string.Empty, StringComparison.Ordinal) ||
                    !string.Equals(m_loadedValues.TestList ?? string.Empty, m_testListComboBox?.Text ?? string.Empty, StringComparison.Ordinal) ||
                    !string.Equals(m_loadedValues.TestCombo ?? string.Empty, m_testComboComboBox?.Text ?? string.Empty, StringComparison.Ordinal))) ||
                    (m_testBoolTouched && (m_loadedValues.TestBool != (m_testBoolCheckBox?.Checked ?? m_loadedValues.TestBool)));
            }
            else
            {
                // Track only configured properties.
                // Smart fields (description, test_list, test_combo) are not tracked in this mode.
                hasEdits = HasConfiguredPropertyChanges();
            }

            // Both editability and pending edits are needed. For example, edits on a read-only
            // file without the override leave m_canApply false.
            m_canApply = fileIsEditable && hasEdits;
            UpdateApplyButtonAppearance();
        }

        private void CheckBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // Marks Enter as handled and suppresses the key press, so the checkbox does no default
            // Enter handling before the apply shortcut runs.
            e.Handled = true;
            e.SuppressKeyPress = true;
            _ = TryApplyFromShortcut();
        }

        private void UpdateButton_MouseEnter(object? sender, EventArgs e)
        {
            // Hover is kept in a field so UpdateButtonImages can pick the hovered image on any
            // later redraw.
            m_isUpdateButtonHovered = true;
            UpdateButtonImages();
        }

        private void UpdateButton_MouseLeave(object? sender, EventArgs e)
        {
            m_isUpdateButtonHovered = false;
            UpdateButtonImages();
        }

        private void MenuButton_MouseEnter(object? sender, EventArgs e)
        {
            m_isMenuButtonHovered = true;
            UpdateButtonImages();
        }

        private void MenuButton_MouseLeave(object? sender, EventArgs e)
        {
            m_isMenuButtonHovered = false;
            UpdateButtonImages();
        }

        private void Group1ToggleButton_Click(object? sender, EventArgs e)
        {
            // Flipping the flag alone changes nothing on screen; UpdateGroupLayout applies it.
            m_group1Expanded = !m_group1Expanded;
            UpdateGroupLayout();
        }

        private void Group2ToggleButton_Click(object? sender, EventArgs e)
        {
            m_group2Expanded = !m_group2Expanded;
            UpdateGroupLayout();
        }

        private void ConfiguredGroupToggleButton_Click(object? sender, EventArgs e)
        {
            // The button's Tag carries its group index, and an index beyond the stored states is
            // ignored.
            if (sender is Button button &&
                button.Tag is int groupIndex &&
                groupIndex < m_configuredGroupExpandedStates.Count)
            {
                // Begin and End bracket the change, and finally makes sure End runs even if
                // applying the group states throws.
                BeginPanelUpdate();
                try
                {
                    m_configuredGroupExpandedStates[groupIndex] = !m_configuredGroupExpandedStates[groupIndex];
                    ApplyConfiguredGroupStates();
                    // Hiding or showing rows moves the label column, so the resize handle bounds
                    // are recomputed.
                    UpdateLabelResizeHandleBounds();
                }
                finally
                {
                    EndPanelUpdate();
                }
            }
        }
    }

    /// <summary>
    /// Row and combo metrics tried from the panel's debug menu; Release is the shipped layout.
    /// </summary>
    internal enum ComboLayoutDebugProfile
    {
        /// <summary>
        /// No arm of GetComboLayoutMetrics names this member; the discard arm returns
        /// GetReleaseComboLayoutMetrics for it. Each other member has its own tuple there.
        /// </summary>
        Release,
        ShorterCombo,
        ExtraBottomGap,
        ExtraBottomGapShorterCombo,
        TallRowsLargeGap,
        TallRowsLargeGapShorterCombo
    }
}
