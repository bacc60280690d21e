/*
 * Runs the panel's event handlers, the two-stage compliance check that gates Apply, the
 * target-file menu actions, the tool and bottom panel layout, and the reading of editor values
 * back into property records. Editor edits go through EditorValueChanged, which records touched
 * ids, updates the row's accent state through TryTransitionCompliantRow and then refreshes the
 * apply state. On the first blocked apply, TryApplyWithComplianceCheck turns accents on through
 * ShowMandatoryValidationAccent; on a later blocked apply it shows BuildComplianceBlockedMessage.
 * m_mandatoryAccentActive is the panel-level flag that links this sequence to each row's
 * MandatoryAccentActive and MandatoryAccentPending flags. m_isLoading mutes the handlers while
 * values are filled in programmatically.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    /// <summary>
    /// Main panel control for PropertyTools — property editing, apply, and UI helpers.
    /// </summary>
    internal sealed partial class PropertyPanelControl : UserControl
    {
        // ---- Event handlers ----
        private void ConfiguredGroupToggleButton_MouseEnter(object? sender, EventArgs e)
        {
            // The button's Tag holds its group index, and the index must be below the count of
            // stored expanded states. For example, Tag 3 with three stored states is ignored.
            // Passing true asks for the hover image that matches the group's current expanded
            // state.
            if (sender is Button button
                && button.Tag is int groupIndex
                && groupIndex < m_configuredGroupExpandedStates.Count)
            {
                RefreshGroupButtonImage(button, m_configuredGroupExpandedStates[groupIndex], true);
            }
        }

        private void ConfiguredGroupToggleButton_MouseLeave(object? sender, EventArgs e)
        {
            // Uses the same guard as MouseEnter; passing false restores the non-hover image for
            // the current expanded state.
            if (sender is Button button
                && button.Tag is int groupIndex
                && groupIndex < m_configuredGroupExpandedStates.Count)
            {
                RefreshGroupButtonImage(button, m_configuredGroupExpandedStates[groupIndex], false);
            }
        }

        private void ScopeRadioButton_CheckedChanged(object? sender, EventArgs e)
        {
            // Checked changes made while m_isLoading is true do not raise ScopeChanged, so setting
            // the radio buttons during population is not reported as a scope switch.
            if (m_isLoading)
            {
                return;
            }

            ScopeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void EditorValueChanged(object? sender, EventArgs e)
        {
            // Skipped during loading, so programmatic value fills are never counted as user edits
            // or touched ids.
            if (m_isLoading)
            {
                return;
            }

            // This panel-wide flag gates every non-YesNo comparison in
            // HasUserEditedConfiguredProperty; until it is set, those properties never count as
            // edited.
            m_hasUserEditedValues = true;
            // The test checkbox has its own flag. Any other checkbox whose Tag is an int is
            // treated as a yes/no property, and that int is the property id recorded as touched.
            if (sender == m_testBoolCheckBox)
            {
                m_testBoolTouched = true;
            }
            else if (sender is CheckBox checkBox && checkBox.Tag is int yesNoPropertyId)
            {
                m_touchedDefinedYesNoPropertyIds.Add(yesNoPropertyId);
            }
            else
            {
                // Any other sender is matched by reference against each row's five possible
                // editors. Only the first matching row is updated, then the loop breaks. A sender
                // that matches no row changes no row state.
                var editorControl = sender as Control;
                foreach (var row in m_configuredPropertyRows)
                {
                    if (!ReferenceEquals(editorControl, row.TextBox)
                        && !ReferenceEquals(editorControl, row.ComboBox)
                        && !ReferenceEquals(editorControl, row.TreeDropDown)
                        && !ReferenceEquals(editorControl, row.MaterialLibraryComboBox)
                        && !ReferenceEquals(editorControl, row.MaterialComboBox))
                    {
                        continue;
                    }

                    m_touchedConfiguredPropertyIds.Add(row.Property.Id);
                    // Only a TextBox sender passes its text; the other editor kinds pass null to
                    // UpdateTypeConflictIndicator.
                    UpdateTypeConflictIndicator(row, (editorControl as TextBox)?.Text);
                    // A change in a tree drop-down clears the not-in-list styling on the same
                    // row's combo box, passing the property's ListOnly setting along.
                    if (editorControl is CategorizedTreeDropDown)
                    {
                        RemoveNotInListStylingCombo(row.ComboBox, row.Property.ListOnly);
                    }

                    // Re-evaluates this row's accent now that its value changed; see
                    // TryTransitionCompliantRow for the active and pending transitions.
                    TryTransitionCompliantRow(row);
                    break;
                }
            }

            // The panel-level accent stays on while any row still has MandatoryAccentActive. Rows
            // that are only pending do not keep it on. When the last active row clears, the flag
            // drops and the apply button appearance is refreshed.
            if (m_mandatoryAccentActive)
            {
                bool anyActive = false;
                foreach (var row in m_configuredPropertyRows)
                {
                    if (row.MandatoryAccentActive)
                    {
                        anyActive = true;
                        break;
                    }
                }

                if (!anyActive)
                {
                    m_mandatoryAccentActive = false;
                    UpdateApplyButtonAppearance();
                }
            }

            // These refreshes run for every sender, including checkboxes, after the touched-state
            // bookkeeping above.
            RefreshLinkedListRowsFromEditors(sender as Control);
            UpdateConfiguredPropertyTooltipForEditor(sender as Control);
            UpdateApplyState();
        }

        private void CopyFileNameMenuItem_Click(object? sender, EventArgs e)
        {
            // Blank or whitespace names leave the clipboard untouched; Clipboard.SetText rejects
            // null or empty text.
            if (string.IsNullOrWhiteSpace(m_loadedValues.TargetFileName))
            {
                return;
            }

            Clipboard.SetText(m_loadedValues.TargetFileName);
        }

        private void CopyFilePathMenuItem_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(m_loadedValues.TargetFilePath))
            {
                return;
            }

            Clipboard.SetText(m_loadedValues.TargetFilePath);
        }

        private void OpenInExplorerMenuItem_Click(object? sender, EventArgs e)
        {
            // Explorer is launched only when the path exists on disk. The "/select," argument
            // opens the containing folder with the file highlighted, and the quotes keep paths
            // with spaces intact.
            if (string.IsNullOrWhiteSpace(m_loadedValues.TargetFilePath)
                || !System.IO.File.Exists(m_loadedValues.TargetFilePath))
            {
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + m_loadedValues.TargetFilePath + "\"",
                UseShellExecute = true
            });
        }

        private void MenuButton_Click(object? sender, EventArgs e)
        {
            if (m_menuButton is null)
            {
                return;
            }

            // The menu opens at offset (Width, Height) relative to the button, which is the
            // button's bottom-right corner.
            m_menuContextMenu.Show(m_menuButton, m_menuButton.Width, m_menuButton.Height);
        }

        private void TargetFileLabel_MouseHover(object? sender, EventArgs e)
        {
            // Shows only the text already assigned to the label. With no tooltip component or no
            // text, the lookup gives an empty string and the handler returns.
            var tooltipText = m_toolTip?.GetToolTip(m_targetFileLabel) ?? string.Empty;
            if (string.IsNullOrEmpty(tooltipText) || m_targetFileLabel is null)
            {
                return;
            }

            // Converting to screen and back to client gives (0, Height + 2), so the tip appears 2
            // pixels below the label's bottom-left corner and stays for 5000 ms.
            var screenPoint = m_targetFileLabel.PointToScreen(new Point(0, m_targetFileLabel.Height + 2));
            m_toolTip?.Show(tooltipText, m_targetFileLabel, m_targetFileLabel.PointToClient(screenPoint), 5000);
        }

        private void TargetFileLabel_MouseLeave(object? sender, EventArgs e)
        {
            m_toolTip?.Hide(m_targetFileLabel);
        }

        private void UpdateTargetFileMenuState()
        {
            // Each copy item is enabled only when its value has non-whitespace content; the
            // Explorer item is not updated here.
            var hasFileName = !string.IsNullOrWhiteSpace(m_loadedValues.TargetFileName);
            var hasFilePath = !string.IsNullOrWhiteSpace(m_loadedValues.TargetFilePath);

            if (m_copyFileNameMenuItem is not null)
            {
                m_copyFileNameMenuItem.Enabled = hasFileName;
            }

            if (m_copyFilePathMenuItem is not null)
            {
                m_copyFilePathMenuItem.Enabled = hasFilePath;
            }
        }

        private void PropertiesCopyMenuItem_Click(object? sender, EventArgs e)
        {
            // Copy and paste are handed to event subscribers; with no subscriber the click does
            // nothing.
            PropertiesCopyRequested?.Invoke(this, EventArgs.Empty);
        }

        private void PropertiesPasteMenuItem_Click(object? sender, EventArgs e)
        {
            PropertiesPasteRequested?.Invoke(this, EventArgs.Empty);
        }

        private void TargetFileContextMenu_Opening(object? sender, CancelEventArgs e)
        {
            // Both probes are optional delegates, and a missing probe counts as false, which
            // disables Copy and hides Paste.
            bool canCopy = CanCopyPropertiesProbe?.Invoke() ?? false;
            bool hasCache = HasPropertiesCacheProbe?.Invoke() ?? false;

            if (m_propertiesCopyMenuItem is not null)
            {
                m_propertiesCopyMenuItem.Enabled = canCopy;
            }

            if (m_propertiesPasteMenuItem is not null)
            {
                // Without a cache, Paste is hidden, not just greyed out.
                m_propertiesPasteMenuItem.Visible = hasCache;
                m_propertiesPasteMenuItem.Enabled = hasCache;
            }
        }

        /// <summary>
        /// Returns true at the first row that is mandatory, not YesNo, and has an empty editor, and
        /// logs that property's name. Rows with a null property or of YesNo type are skipped.
        /// </summary>
        private bool HasEmptyMandatoryProperties()
        {
            foreach (var row in m_configuredPropertyRows)
            {
                var property = row.Property;
                if (property is null || !property.IsMandatory || property.Type == PropertyPanelPropertyType.YesNo)
                {
                    continue;
                }

                if (IsEditorEmptyForRow(row))
                {
                    PropertyToolsLog.Write("PropertyPanelControl", $"HasEmptyMandatory: '{row.Property.Name}' editor is empty (IsMandatory={row.Property.IsMandatory})");
                    return true;
                }
            }

            return false;
        }

        private bool HasNonCompliantProperties()
        {
            // Runs the same mandatory-empty test as HasEmptyMandatoryProperties plus the
            // not-in-list test, returning true at the first row that fails either, with no
            // logging. The not-in-list test runs for every row, mandatory or not.
            foreach (var row in m_configuredPropertyRows)
            {
                var property = row.Property;
                if (property is not null && property.IsMandatory
                    && property.Type != PropertyPanelPropertyType.YesNo
                    && IsEditorEmptyForRow(row))
                {
                    return true;
                }

                if (IsValueNotInList(row))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks editors in a fixed order, and the first non-null editor decides. A row with both
        /// a TextBox and a ComboBox is judged only by the TextBox. A material pair is judged by its
        /// library combo alone, and a tree drop-down by SelectedValue rather than its display text.
        /// A row with no editor falls back to the stored TextValue.
        /// </summary>
        private static bool IsEditorEmptyForRow(ConfiguredPropertyRow row)
        {
            if (row.TextBox is not null)
                return string.IsNullOrWhiteSpace(row.TextBox.Text);
            if (row.ComboBox is not null)
                return string.IsNullOrWhiteSpace(row.ComboBox.Text);
            if (row.TreeDropDown is not null)
                return string.IsNullOrWhiteSpace(row.TreeDropDown.SelectedValue);
            if (row.MaterialLibraryComboBox is not null)
                return string.IsNullOrWhiteSpace(row.MaterialLibraryComboBox.Text);
            if (row.MaterialComboBox is not null)
                return string.IsNullOrWhiteSpace(row.MaterialComboBox.Text);

            return string.IsNullOrWhiteSpace(row.Property.TextValue);
        }

        /// <summary>
        /// An active row whose editor now has a value goes one of two ways. If the panel accent is
        /// still on, another row is still failing, so this row becomes pending: red text, regular
        /// font, and an explanatory tooltip. If the panel accent is off, its accent and tooltip are
        /// cleared. A pending row that becomes empty again returns to full active accent.
        /// </summary>
        private void TryTransitionCompliantRow(ConfiguredPropertyRow row)
        {
            if (row.MandatoryAccentActive && !IsEditorEmptyForRow(row))
            {
                if (m_mandatoryAccentActive)
                {
                    // Another property is non-compliant — value is valid but check not applied.
                    // Keep red text but use tooltip instead of MessageBox.
                    row.MandatoryAccentActive = false;
                    row.MandatoryAccentPending = true;
                    // Pending must be set before this call, because ApplyMandatoryAccentToRow
                    // reads MandatoryAccentPending to decide whether red text remains.
                    ApplyMandatoryAccentToRow(row, active: false);
                    SetToolTip(row.Label, "Value is valid but not applied — another property is non-compliant.");
                }
                else
                {
                    // Fully compliant — remove accent.
                    ApplyMandatoryAccentToRow(row, active: false);
                    SetToolTip(row.Label, string.Empty);
                }
            }
            else if (row.MandatoryAccentPending && IsEditorEmptyForRow(row))
            {
                // Row fell back to empty after being pending — upgrade to full compliance fail.
                row.MandatoryAccentPending = false;
                row.MandatoryAccentActive = true;
                // Pending is cleared just before this, so the row shows the full active style: red
                // bold text on the pale background.
                ApplyMandatoryAccentToRow(row, active: true);
            }
        }

        /// <summary>
        /// Sets the panel flag first; TryTransitionCompliantRow later reads it to decide between
        /// pending and cleared. Each row that is mandatory-empty or not-in-list gets the active
        /// accent.
        /// </summary>
        private void ShowMandatoryValidationAccent()
        {
            m_mandatoryAccentActive = true;
            foreach (var row in m_configuredPropertyRows)
            {
                var hasNonCompliantState = false;

                // Mandatory empty accent
                var property = row.Property;
                if (property is not null && property.IsMandatory
                    && property.Type != PropertyPanelPropertyType.YesNo
                    && IsEditorEmptyForRow(row))
                {
                    ApplyMandatoryAccentToRow(row, active: true);
                    hasNonCompliantState = true;
                }

                // Not-in-list accent
                if (IsValueNotInList(row))
                {
                    ApplyMandatoryAccentToRow(row, active: true);
                    hasNonCompliantState = true;
                }

                // Pending valid accent (compliant but another property is non-compliant)
                if (!hasNonCompliantState
                    && m_touchedConfiguredPropertyIds.Contains(row.Property.Id)
                    && HasRowChangedFromLoaded(row))
                {
                    row.MandatoryAccentPending = true;
                    ApplyMandatoryAccentToRow(row, active: false);
                    SetToolTip(row.Label, "Value is valid but not applied — another property is non-compliant.");
                }
            }

            UpdateApplyButtonAppearance();
        }

        /// <summary>
        /// Compares the current editor text with the loaded TextValue of the same Id, ordinally,
        /// treating null as empty. Here ComboBox is read before TextBox, and rows with only tree or
        /// material editors compare an empty string. For example, loaded "A" against "A " counts as
        /// changed. If no properties were loaded, the result is false.
        /// </summary>
        private bool HasRowChangedFromLoaded(ConfiguredPropertyRow row)
        {
            var definedProperties = m_loadedValues.DefinedProperties;
            if (definedProperties is null)
            {
                return false;
            }

            // Determine current value from whichever editor control holds it.
            string? currentText = null;
            if (row.ComboBox is not null)
                currentText = row.ComboBox.Text;
            else if (row.TextBox is not null)
                currentText = row.TextBox.Text;

            foreach (var loaded in definedProperties)
            {
                if (loaded.Id == row.Property.Id)
                {
                    // Only the first loaded entry with a matching Id is compared.
                    return !string.Equals(currentText ?? string.Empty, loaded.TextValue ?? string.Empty, StringComparison.Ordinal);
                }
            }

            // Property not found in loaded — row was empty, now has a value = changed.
            return !string.IsNullOrEmpty(currentText);
        }

        /// <summary>
        /// Clears the pending flag on every row and gives the active accent to mandatory empty
        /// rows. It does not set m_mandatoryAccentActive and does not restyle rows that are already
        /// filled.
        /// </summary>
        private void ApplyMandatoryAccentToEmptyRows()
        {
            foreach (var row in m_configuredPropertyRows)
            {
                row.MandatoryAccentPending = false;
                var property = row.Property;
                if (property is not null && property.IsMandatory
                    && property.Type != PropertyPanelPropertyType.YesNo
                    && IsEditorEmptyForRow(row))
                {
                    ApplyMandatoryAccentToRow(row, active: true);
                }
            }
        }

        /// <summary>
        /// Clears the panel flag and every row's pending flag. Only rows whose
        /// MandatoryAccentActive is true are restyled here.
        /// </summary>
        private void ClearMandatoryAccents()
        {
            m_mandatoryAccentActive = false;
            foreach (var row in m_configuredPropertyRows)
            {
                row.MandatoryAccentPending = false;
                if (row.MandatoryAccentActive)
                {
                    ApplyMandatoryAccentToRow(row, active: false);
                }
            }
        }

        /// <summary>
        /// The styling depends on the two flags. Active gives red text built from PreviewSizeLarge
        /// with green and blue 40, a bold font, and a pale yellow background. Pending alone gives
        /// the same red text with a regular font and a normal background. Neither restores the
        /// theme colours. Tree drop-downs get no styling.
        /// </summary>
        private void ApplyMandatoryAccentToRow(ConfiguredPropertyRow row, bool active)
        {
            // The active flag is stored here, but pending is only read, so callers must set
            // MandatoryAccentPending before calling.
            row.MandatoryAccentActive = active;

            // Accent applies in both states: validation indicator (active) or
            // post-resolution reminder (MandatoryAccentPending) until apply.
            var accent = active || row.MandatoryAccentPending ? Color.FromArgb(PreviewSizeLarge, 40, 40) : default;
            var accentBackground = active ? Color.FromArgb(255, 243, 205) : default;
            var fontStyle = active ? FontStyle.Bold : FontStyle.Regular;

            if (row.TextBox is not null)
            {
                if (active || row.MandatoryAccentPending)
                {
                    row.TextBox.ForeColor = accent;
                    row.TextBox.Font = new Font("Segoe UI", 8.5f, fontStyle);
                    // Unlike the combo boxes, a text box keeps its read-only background when it is
                    // not active.
                    row.TextBox.BackColor = active ? Color.FromArgb(255, 243, 205) : (row.TextBox.ReadOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.TextBoxBackground);
                }
                else
                {
                    row.TextBox.BackColor = row.TextBox.ReadOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.TextBoxBackground;
                    // Read-only text boxes take their text colour from GetReadOnlyEditorTextColor
                    // rather than the theme's plain foreground.
                    row.TextBox.ForeColor = row.TextBox.ReadOnly ? GetReadOnlyEditorTextColor(m_currentColors) : m_currentColors.TextBoxForeground;
                    row.TextBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                }
            }

            if (row.ComboBox is not null)
            {
                if (active || row.MandatoryAccentPending)
                {
                    row.ComboBox.ForeColor = accent;
                    row.ComboBox.Font = new Font("Segoe UI", 8.5f, fontStyle);
                    row.ComboBox.BackColor = active ? Color.FromArgb(255, 243, 205) : m_currentColors.TextBoxBackground;
                }
                else
                {
                    row.ComboBox.BackColor = m_currentColors.TextBoxBackground;
                    row.ComboBox.ForeColor = m_currentColors.TextBoxForeground;
                    row.ComboBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                }
            }

            if (row.MaterialLibraryComboBox is not null)
            {
                if (active || row.MandatoryAccentPending)
                {
                    row.MaterialLibraryComboBox.ForeColor = accent;
                    row.MaterialLibraryComboBox.Font = new Font("Segoe UI", 8.5f, fontStyle);
                    row.MaterialLibraryComboBox.BackColor = active ? Color.FromArgb(255, 243, 205) : m_currentColors.TextBoxBackground;
                }
                else
                {
                    row.MaterialLibraryComboBox.BackColor = m_currentColors.TextBoxBackground;
                    row.MaterialLibraryComboBox.ForeColor = m_currentColors.TextBoxForeground;
                    row.MaterialLibraryComboBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                }
            }

            if (row.MaterialComboBox is not null)
            {
                if (active || row.MandatoryAccentPending)
                {
                    row.MaterialComboBox.ForeColor = accent;
                    row.MaterialComboBox.Font = new Font("Segoe UI", 8.5f, fontStyle);
                    row.MaterialComboBox.BackColor = active ? Color.FromArgb(255, 243, 205) : m_currentColors.TextBoxBackground;
                }
                else
                {
                    row.MaterialComboBox.BackColor = m_currentColors.TextBoxBackground;
                    row.MaterialComboBox.ForeColor = m_currentColors.TextBoxForeground;
                    row.MaterialComboBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                }
            }
        }

        /// <summary>
        /// The message has a header, then one bullet per failing row stating its reason: both
        /// failures, an empty mandatory field, or a value not in the list. Pending rows are listed
        /// under a subheading that is written only once, when the first pending row is found during
        /// the single in-order pass.
        /// </summary>
        private string BuildComplianceBlockedMessage()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Apply blocked — the following fields are non-compliant:");
            sb.AppendLine();

            var hasNonCompliant = false;
            var pendingCount = 0;
            foreach (var row in m_configuredPropertyRows)
            {
                var property = row.Property;
                var isEmptyMandatory = property is not null && property.IsMandatory
                    && property.Type != PropertyPanelPropertyType.YesNo
                    && IsEditorEmptyForRow(row);
                var isNotInList = IsValueNotInList(row);

                if (isEmptyMandatory || isNotInList)
                {
                    hasNonCompliant = true;
                    sb.Append("  \u2022 \"");
                    // The name falls back to Name only when DisplayName is null, not when it is
                    // empty.
                    sb.Append(row.Property.DisplayName ?? row.Property.Name);
                    sb.Append("\" — ");
                    if (isEmptyMandatory && isNotInList)
                        sb.AppendLine("mandatory and value is not in list");
                    else if (isEmptyMandatory)
                        sb.AppendLine("mandatory field is empty");
                    else
                        sb.AppendLine("value is not in the allowed list");
                }
                else if (row.MandatoryAccentPending)
                {
                    pendingCount++;
                    // pendingCount goes from 0 to 1 only on the first pending row, so later
                    // pending rows add bullets without repeating the subheading.
                    if (pendingCount == 1)
                    {
                        sb.AppendLine();
                        sb.AppendLine("Fixed but not yet applied (shown with red text):");
                    }
                    sb.Append("  \u2022 \"");
                    sb.Append(row.Property.DisplayName ?? row.Property.Name);
                    sb.AppendLine("\"");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns true only when no row is non-compliant and m_canApply is set. When blocked, the
        /// first attempt, with the panel flag off, only shows the accents. Each later attempt while
        /// the flag stays on shows the dialog. Both blocked paths return false.
        /// </summary>
        private bool TryApplyWithComplianceCheck()
        {
            if (HasNonCompliantProperties())
            {
                if (!m_mandatoryAccentActive)
                {
                    // Stage 1: First Apply click — accent the problem fields in red/bold.
                    PropertyToolsLog.Write("PropertyPanelControl", "Stage 1: showing compliance accent");
                    ShowMandatoryValidationAccent();
                }
                else
                {
                    // Stage 2: Second Apply click — red fields still present → show explanation.
                    PropertyToolsLog.Write("PropertyPanelControl", "Stage 2: showing compliance dialog");
                    var message = BuildComplianceBlockedMessage();
                    MessageBox.Show(message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return false;
            }

            // m_canApply is checked after compliance, so a blocked panel still gets its accents or
            // dialog even when apply would otherwise be disabled.
            if (!m_canApply)
            {
                return false;
            }

            // All mandatory fields filled — clear any leftover accent from a previous compliance check.
            m_mandatoryAccentActive = false;
            // Only the panel flag and the button appearance are reset on success; row accents are
            // left as they are here.
            UpdateApplyButtonAppearance();
            return true;
        }

        private void ToolPanel_Resize(object? sender, EventArgs e)
        {
            UpdateToolPanelLayout();
        }

        private void BottomPanel_Resize(object? sender, EventArgs e)
        {
            UpdateButtonPositions();
        }

        /// <summary>
        /// Places the update button at (2, 6) and right-aligns the menu button within the client
        /// width minus 8, never left of x = 2. The file label sits at (8, 40) and spans the width
        /// minus 16, at least 120. The two radio buttons are centred between the buttons.
        /// </summary>
        private void UpdateToolPanelLayout()
        {
            if (m_toolPanel is null)
            {
                return;
            }

            const int margin = 6;
            const int innerMargin = 2;
            // The width is clamped to at least 8, so a collapsed panel still produces non-negative
            // positions.
            var clientWidth = Math.Max(8, m_toolPanel.ClientSize.Width - 8);

            if (m_updateButton is not null)
            {
                m_updateButton.Location = new Point(innerMargin, margin);
            }

            if (m_menuButton is not null)
            {
                m_menuButton.Location = new Point(Math.Max(innerMargin, clientWidth - m_menuButton.Width), margin);
            }

            if (m_targetFileLabel is not null)
            {
                m_targetFileLabel.Location = new Point(8, 40);
                m_targetFileLabel.Width = Math.Max(120, m_toolPanel.ClientSize.Width - 16);
            }

            if (m_selectedComponentRadioButton is not null && m_activeDocumentRadioButton is not null)
            {
                var selectedWidth = m_selectedComponentRadioButton.PreferredSize.Width;
                var activeWidth = m_activeDocumentRadioButton.PreferredSize.Width;
                var gapWidth = GroupSeparatorRowHeight;
                var totalWidth = activeWidth + gapWidth + selectedWidth;
                var centeredLeft = Math.Max(8, (m_toolPanel.ClientSize.Width - totalWidth) / 2);
                var minLeft = m_updateButton is not null ? m_updateButton.Right + gapWidth : 8;
                var maxRight = m_menuButton is not null ? m_menuButton.Left - gapWidth : clientWidth;
                // Centres the pair, then clamps it between minLeft and maxRight minus its width,
                // and minLeft wins when space runs out. For example, with total 150, panel width
                // 300, minLeft 90 and maxRight 250, the centred 75 is raised to 90, and the cap
                // max(90, 100) = 100 leaves 90.
                var left = Math.Min(Math.Max(centeredLeft, minLeft), Math.Max(minLeft, maxRight - totalWidth));

                m_activeDocumentRadioButton.Location = new Point(left, 12);
                m_selectedComponentRadioButton.Location = new Point(left + activeWidth + gapWidth, 12);
            }
        }

        /// <summary>
        /// Stretches the apply button across the padded width and centres it vertically, using its
        /// preferred height (at least 24) capped at the available height. For example, with 40
        /// pixels available and a preferred height of 28, top is Padding.Top + 6. A zero-sized area
        /// collapses the button to 0×0 at the padding origin.
        /// </summary>
        private void UpdateButtonPositions()
        {
            if (m_bottomPanel is null || m_applyButton is null)
            {
                return;
            }

            var availableWidth = Math.Max(0, m_bottomPanel.ClientSize.Width - m_bottomPanel.Padding.Horizontal);
            var availableHeight = Math.Max(0, m_bottomPanel.ClientSize.Height - m_bottomPanel.Padding.Vertical);

            if (availableWidth <= 0 || availableHeight <= 0)
            {
                m_applyButton.SetBounds(m_bottomPanel.Padding.Left, m_bottomPanel.Padding.Top, 0, 0);
                return;
            }

            var buttonHeight = Math.Max(24, m_applyButton.GetPreferredSize(new Size(availableWidth, availableHeight)).Height);
            var resolvedHeight = Math.Min(buttonHeight, availableHeight);
            var top = m_bottomPanel.Padding.Top + Math.Max(0, (availableHeight - resolvedHeight) / 2);

            m_applyButton.SetBounds(
                m_bottomPanel.Padding.Left,
                top,
                availableWidth,
                resolvedHeight);
        }

        // ---- Value building and comparison ----
        private IReadOnlyList<PropertyPanelPropertyValue> BuildCurrentDefinedPropertyValues()
        {
            // With no rows built, the loaded values are returned unchanged, or an empty array if
            // none were loaded.
            if (m_configuredPropertyRows.Count == 0)
            {
                return m_loadedValues.DefinedProperties ?? Array.Empty<PropertyPanelPropertyValue>();
            }

            // Each row yields a copy of its property made with "with", where the editor overrides
            // TextValue, BoolValue and ExpressionText. Editors are read in the order TextBox,
            // TreeDropDown, ComboBox, then the material pair. In expression edit mode the editor
            // text goes to ExpressionText and the stored TextValue is kept.
            var values = new List<PropertyPanelPropertyValue>(m_configuredPropertyRows.Count);
            foreach (var row in m_configuredPropertyRows)
            {
                var textValue = row.Property.TextValue;
                var expressionText = row.Property.ExpressionText ?? string.Empty;

                if (row.TextBox is not null)
                {
                    if (row.IsExpressionEditMode)
                    {
                        expressionText = row.TextBox.Text ?? string.Empty;
                    }
                    else
                    {
                        textValue = row.TextBox.Text;
                    }
                }
                else if (row.TreeDropDown is not null)
                {
                    textValue = row.TreeDropDown.SelectedValue;
                }
                else if (row.ComboBox is not null)
                {
                    if (row.IsExpressionEditMode)
                    {
                        expressionText = row.ComboBox.Text ?? string.Empty;
                    }
                    else
                    {
                        textValue = GetComboSelectedValue(row.ComboBox);
                    }
                }
                else if (row.MaterialLibraryComboBox is not null && row.MaterialComboBox is not null)
                {
                    // Both selections are joined with a pipe. For example, library "Lib" with
                    // material "Mat" gives "Lib|Mat". A row with only one material combo keeps its
                    // stored TextValue.
                    textValue = GetComboSelectedValue(row.MaterialLibraryComboBox) + "|" + GetComboSelectedValue(row.MaterialComboBox);
                }

                // A row without a checkbox keeps its stored BoolValue. A null text becomes an
                // empty string in the record built next.
                var boolValue = row.CheckBox?.Checked ?? row.Property.BoolValue;
                values.Add(row.Property with
                {
                    TextValue = textValue ?? string.Empty,
                    BoolValue = boolValue,
                    ExpressionText = expressionText
                });
            }

            return values;
        }

        private static bool IsBomStructureProperty(PropertyPanelPropertyValue? property)
        {
            // Looks up the catalog rule by the property's Name and compares the rule's Name
            // case-insensitively; a null property or an unknown name gives false.
            return property is not null
                && SpecialPropertyCatalog.TryGet(property.Name, out var rule)
                && string.Equals(rule.Name, "¤ BOM Structure", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMaterialSelectorProperty(PropertyPanelPropertyValue? property)
        {
            return property is not null
                && SpecialPropertyCatalog.TryGet(property.Name, out var rule)
                && string.Equals(rule.Name, "¤ Material Selector", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank library names return an empty list without querying the host application.
        /// </summary>
        private static IReadOnlyList<string> GetMaterialNamesForLibrary(string libraryName)
        {
            if (string.IsNullOrWhiteSpace(libraryName))
            {
                return Array.Empty<string>();
            }

            // Host collections are 1-based. The first library whose display name matches
            // case-insensitively returns its non-blank material names, sorted case-insensitively.
            // A missing application, no match, or any exception gives an empty list.
            try
            {
                var inventorApplication = AddInServer.InventorApp;
                var assetLibraries = inventorApplication?.AssetLibraries;
                if (assetLibraries is null)
                {
                    return Array.Empty<string>();
                }

                for (var libraryIndex = 1; libraryIndex <= assetLibraries.Count; libraryIndex++)
                {
                    var library = assetLibraries[libraryIndex];
                    if (!string.Equals(library?.DisplayName, libraryName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var materialNames = new List<string>();
                    var materialAssets = library.MaterialAssets;
                    for (var assetIndex = 1; assetIndex <= materialAssets.Count; assetIndex++)
                    {
                        var materialName = materialAssets[assetIndex]?.DisplayName;
                        if (!string.IsNullOrWhiteSpace(materialName))
                        {
                            materialNames.Add(materialName!);
                        }
                    }

                    materialNames.Sort(StringComparer.OrdinalIgnoreCase);
                    return materialNames;
                }
            }
            catch
            {
            }

            return Array.Empty<string>();
        }

        private bool HasUserEditedConfiguredProperty(
            PropertyPanelPropertyValue loadedValue,
            PropertyPanelPropertyValue currentValue)
        {
            // A YesNo property counts as edited only when its checkbox was touched and either the
            // property did not exist before or its bool differs. So toggling and restoring an
            // existing value is not an edit, but touching a missing one is.
            if (loadedValue.Type == PropertyPanelPropertyType.YesNo)
            {
                return m_touchedDefinedYesNoPropertyIds.Contains(loadedValue.Id)
                       && (!loadedValue.Exists || loadedValue.BoolValue != currentValue.BoolValue);
            }

            if (!m_hasUserEditedValues)
            {
                return false;
            }

            // Other types compare ExpressionText first, then TextValue, both ordinally with null
            // treated as empty.
            return !string.Equals(
                       loadedValue.ExpressionText ?? string.Empty,
                       currentValue.ExpressionText ?? string.Empty,
                       StringComparison.Ordinal)
                   || !string.Equals(
                       loadedValue.TextValue ?? string.Empty,
                       currentValue.TextValue ?? string.Empty,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Indexes the current values by Id, where a later duplicate overwrites an earlier one. It
        /// then walks the loaded values, skipping ids absent from the current set, and returns true
        /// at the first user edit. Current ids with no loaded counterpart are never examined.
        /// </summary>
        private bool HasConfiguredPropertyChanges()
        {
            var current = CurrentDefinedPropertyValues;
            var currentById = new Dictionary<int, PropertyPanelPropertyValue>(current.Count);
            foreach (var value in current)
            {
                currentById[value.Id] = value;
            }

            foreach (var loaded in m_loadedValues.DefinedProperties)
            {
                if (!currentById.TryGetValue(loaded.Id, out var currentValue))
                {
                    continue;
                }

                if (HasUserEditedConfiguredProperty(loaded, currentValue))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
