/*
 * Drives the list-values editor of the configuration dialog and the mass, tooltip-group and
 * module-tab settings that share this partial class. The editor keeps its items as
 * PropertyPanelListItemDefinition objects in a multi-select list box; a category item gets
 * children when other items set ParentCategoryId to its Id, and new items take their Id from
 * m_nextListItemId. Add and edit go through ShowMultiLineTextDialog, one value per line.
 * RefreshListValueCategoryControls sets m_ignoreListEvents while it fills the category controls,
 * so the checkbox and combo handlers ignore those changes. Module tabs are built from each
 * module's settings pages, and one failing module is logged and skipped.
 */
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.Utilities;

namespace PropertyTools.UI;

#pragma warning disable CA1416

internal sealed partial class ConfigurationDialog : Form
{
    /// <summary>
    /// Each non-blank trimmed line becomes a new item appended at the end. Afterwards exactly the
    /// new rows are selected. Example: with 3 existing items, input "A", "", " B " adds "A" at
    /// index 3 and "B" at index 4 and selects both.
    /// </summary>
    private void AddListValueButton_Click(object sender, EventArgs e)
    {
        var input = ShowMultiLineTextDialog(
            "Add List Values",
            "Enter one value per line. You can paste from Notepad or Excel.",
            string.Empty);
        // Null means the dialog was cancelled or closed, so the list stays as it was.
        if (input == null)
        {
            return;
        }

        // Empty entries are kept here and dropped by the blank check below, so a stray empty piece
        // from mixed line endings never adds an item.
        var lines = input.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        var firstNewIndex = -1;
        foreach (var raw in lines)
        {
            var value = raw.Trim();
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            if (firstNewIndex < 0)
            {
                // The current count before the first Add is the index that the first new item
                // gets.
                firstNewIndex = m_listValuesListBox.Items.Count;
            }

            m_listValuesListBox.Items.Add(new PropertyPanelListItemDefinition
            {
                Id = m_nextListItemId++,
                Value = value
            });
        }

        // If every line was blank, nothing was added and the user's selection is left unchanged.
        if (firstNewIndex >= 0)
        {
            m_listValuesListBox.ClearSelected();
            for (var index = firstNewIndex; index < m_listValuesListBox.Items.Count; index++)
            {
                m_listValuesListBox.SetSelected(index, true);
            }
        }

        UpdateListEditorButtonState();
    }

    /// <summary>
    /// Builds a new modal, resizable, themed text dialog on each call and disposes it on return.
    /// Returns the text on OK and null on Cancel, Escape or close.
    /// </summary>
    private string? ShowMultiLineTextDialog(string title, string instructions, string initialText)
    {
        using var dialog = new Form
        {
            Width = 460,
            Height = 340,
            MinimumSize = new Size(320, 240),
            FormBorderStyle = FormBorderStyle.Sizable,
            Text = title,
            StartPosition = FormStartPosition.CenterScreen,
            ShowIcon = false,
            ShowInTaskbar = false
        };

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(10)
        };
        // Rows: the label sizes to its text, the text box fills the remaining height, and the
        // buttons get a fixed 44-pixel strip.
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));

        // A maximum height of 0 leaves the height open, so long instructions wrap at 440 pixels
        // instead of widening the dialog.
        var instructionsLabel = new Label
        {
            Text = instructions,
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 0, 0, 6)
        };

        // AcceptsReturn lets Enter start a new line in the text box instead of pressing the OK
        // AcceptButton. Multi-line entry depends on this.
        var textBox = new TextBox
        {
            Multiline = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
            Text = initialText,
            Margin = new Padding(0, 0, 0, 0)
        };

        var buttonsPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            WrapContents = false,
            Padding = new Padding(0, 6, 0, 0)
        };

        var cancelButton = new Button
        {
            Text = "Cancel",
            Width = 80,
            Height = 28,
            DialogResult = DialogResult.Cancel
        };

        var okButton = new Button
        {
            Text = "OK",
            Width = 80,
            Height = 28,
            DialogResult = DialogResult.OK
        };

        // With right-to-left flow, the first control added (Cancel) sits at the far right and OK
        // sits to its left.
        buttonsPanel.Controls.Add(cancelButton);
        buttonsPanel.Controls.Add(okButton);

        // Theme the dialog chrome.
        dialog.BackColor = m_currentColors.Background;
        dialog.ForeColor = m_currentColors.ForegroundText;
        panel.BackColor = m_currentColors.Background;
        instructionsLabel.ForeColor = m_currentColors.LabelText;
        textBox.BackColor = m_currentColors.TextBoxBackground;
        textBox.ForeColor = m_currentColors.TextBoxForeground;
        buttonsPanel.BackColor = m_currentColors.Background;
        ApplyThemeToButton(okButton);
        ApplyThemeToButton(cancelButton);

        panel.Controls.Add(instructionsLabel, 0, 0);
        panel.Controls.Add(textBox, 0, 1);
        panel.Controls.Add(buttonsPanel, 0, 2);
        dialog.Controls.Add(panel);
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;

        // Focus is set once the form is shown. The caret goes to the end of any initial text, so
        // the user can keep typing after the existing values.
        dialog.Shown += (_, _) =>
        {
            textBox.Focus();
            textBox.SelectionStart = textBox.Text.Length;
            textBox.SelectionLength = 0;
        };

        // The text is read after ShowDialog returns but before the using statement disposes the
        // dialog at the end of the method.
        return dialog.ShowDialog(this) == DialogResult.OK ? textBox.Text : null;
    }

    /// <summary>
    /// Indices are sorted descending so that each RemoveAt only shifts rows that have already been
    /// handled. Example: with rows 1 and 3 selected, row 3 is removed first, so row 1 is still at
    /// index 1.
    /// </summary>
    private void DeleteListValueButton_Click(object sender, EventArgs e)
    {
        var indices = m_listValuesListBox.SelectedIndices
            .Cast<int>()
            .OrderByDescending(i => i)
            .ToList();

        if (indices.Count == 0)
        {
            return;
        }

        // Deleting a category moves its direct children up one level so they
        // aren't left pointing at a category that no longer exists.
        foreach (var index in indices)
        {
            // Children are reparented in a separate pass before any removal.
            // MoveListValueChildrenOneLevelUp looks up the category in the list to find its
            // parent, so the category must still be there.
            if (m_listValuesListBox.Items[index] is PropertyPanelListItemDefinition item && item.IsCategory)
            {
                MoveListValueChildrenOneLevelUp(item.Id);
            }
        }

        foreach (var index in indices)
        {
            m_listValuesListBox.Items.RemoveAt(index);
        }

        // The category combo lists the remaining categories, so it is rebuilt after the deletion.
        RefreshListValueCategoryControls();
        UpdateListValuesButtonState();
    }

    private void MoveListValueUpButton_Click(object sender, EventArgs e)
    {
        MoveSelectedListValues(-1);
    }

    private void MoveListValueDownButton_Click(object sender, EventArgs e)
    {
        MoveSelectedListValues(1);
    }

    /// <summary>
    /// The selected values are put into the dialog in ascending row order, one per line. The
    /// returned lines are written back by position.
    /// </summary>
    private void EditListValueButton_Click(object sender, EventArgs e)
    {
        var indices = m_listValuesListBox.SelectedIndices
            .Cast<int>()
            .OrderBy(i => i)
            .ToList();

        if (indices.Count == 0)
        {
            return;
        }

        // A row that is not a list-item definition contributes an empty line, which keeps the line
        // positions aligned with the selection.
        var existing = string.Join(
            Environment.NewLine,
            indices.Select(i => (m_listValuesListBox.Items[i] as PropertyPanelListItemDefinition)?.Value ?? string.Empty));

        var instructions = indices.Count == 1
            ? "Edit the value:"
            : $"Edit {indices.Count} values (one per line). Lines are matched back to the original selection in order.";

        var input = ShowMultiLineTextDialog(
            "Edit List Values",
            instructions,
            existing);

        if (input == null)
        {
            return;
        }

        // Blank lines are dropped before matching, so deleting a line's text shifts the later
        // values up rather than clearing a row. Example: rows 2 and 5 hold "X" and "Y"; entering
        // "X2", "Y2", "Z" sets row 2 to X2 and row 5 to Y2, and inserts Z at index 6.
        var newValues = input
            .Split(["\r\n", "\n", "\r"], StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrEmpty(l))
            .ToArray();

        // Match rows in selection order. Each new line becomes the new value for one
        // selected row; lines beyond the number of selected rows are inserted right after
        // the last selected row (a common "expand single value into many" workflow).
        var matchCount = Math.Min(indices.Count, newValues.Length);
        // If there are fewer lines than selected rows, the extra rows keep their old values. No
        // row is deleted here.
        for (var i = 0; i < matchCount; i++)
        {
            if (m_listValuesListBox.Items[indices[i]] is PropertyPanelListItemDefinition item)
            {
                item.Value = newValues[i];
            }
        }

        // The indices are sorted ascending, so indices[^1] is the lowest selected row on screen.
        // The extra lines are inserted below it, in order.
        var insertAt = indices[^1] + 1;
        for (var i = matchCount; i < newValues.Length; i++)
        {
            m_listValuesListBox.Items.Insert(
                insertAt++,
                new PropertyPanelListItemDefinition
                {
                    Id = m_nextListItemId++,
                    Value = newValues[i]
                });
        }

        // Values were changed in place on the same objects, so the rows are re-assigned to make
        // the list box show the new text.
        RefreshListValuesListBoxDisplay();
        UpdateListEditorButtonState();
    }

    /// <summary>
    /// Up and Down with no modifier replace a multi-row selection with a single row. SelectedIndex
    /// returns the lowest selected row, or -1 when none is selected, in which case Down selects row
    /// 0. Up or Down with Shift or Control falls through to the list box's own extended selection.
    /// </summary>
    private void ListValuesListBox_KeyDown(object sender, KeyEventArgs e)
    {
        if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) && !e.Shift && !e.Control)
        {
            // Plain arrow keys collapse the selection to the adjacent single row.
            var current = m_listValuesListBox.SelectedIndex;
            // A target outside the list leaves the selection as it is, but the key is still
            // consumed below.
            var target = e.KeyCode == Keys.Up ? current - 1 : current + 1;
            if (target >= 0 && target < m_listValuesListBox.Items.Count)
            {
                // In multi-select mode, setting SelectedIndex adds to the selection, so the
                // selection is cleared first.
                m_listValuesListBox.ClearSelected();
                m_listValuesListBox.SelectedIndex = target;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        // Enter and F2 open the edit dialog for the selection. The key is consumed even when no
        // row is selected.
        if (e.KeyCode is Keys.Enter or Keys.F2)
        {
            if (m_listValuesListBox.SelectedIndices.Count > 0)
            {
                EditListValueButton_Click(sender, EventArgs.Empty);
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    private void ListValuesContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
        var hasSelection = m_listValuesListBox.SelectedIndices.Count > 0;
        m_editListValueMenuItem.Enabled = hasSelection;
        m_deleteListValueMenuItem.Enabled = hasSelection;
    }

    /// <summary>
    /// Sets or clears the category flag on every selected item. The m_ignoreListEvents guard skips
    /// this when RefreshListValueCategoryControls changes Checked in code.
    /// </summary>
    private void ListValueCategoryCheckBox_CheckedChanged(object sender, EventArgs e)
    {
        if (m_ignoreListEvents)
        {
            return;
        }

        var isCategory = m_listValueCategoryCheckBox.Checked;
        foreach (var selectedItem in m_listValuesListBox.SelectedItems)
        {
            if (selectedItem is not PropertyPanelListItemDefinition definition)
            {
                continue;
            }

            definition.IsCategory = isCategory;

            // Children of a demoted category move up one level, since the item
            // no longer acts as a category heading.
            if (!definition.IsCategory)
            {
                // Only items that are no longer categories pass their direct children to their own
                // parent.
                MoveListValueChildrenOneLevelUp(definition.Id);
            }
        }

        // The set of categories changed, so the parent combo is rebuilt and the rows are redrawn.
        RefreshListValueCategoryControls();
        RefreshListValuesListBoxDisplay();
        UpdateListEditorButtonState();
    }

    private void ListValueSubItemToComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (m_ignoreListEvents)
        {
            return;
        }

        if (m_listValuesListBox.SelectedItems.Count == 0)
        {
            return;
        }

        // The "No category" entry is a plain string, so the cast gives null and clears
        // ParentCategoryId on every selected item.
        var selectedCategoryId = (m_listValueSubItemToComboBox.SelectedItem as CategoryComboItem)?.Id;
        foreach (var selectedItem in m_listValuesListBox.SelectedItems)
        {
            if (selectedItem is PropertyPanelListItemDefinition definition)
            {
                definition.ParentCategoryId = selectedCategoryId;
            }
        }

        RefreshListValuesListBoxDisplay();
        UpdateListEditorButtonState();
    }

    /// <summary>
    /// Brings the category checkbox and the parent combo in line with the current selection. The
    /// flag is reset in finally, so the handlers run again even if this method throws.
    /// </summary>
    private void RefreshListValueCategoryControls()
    {
        m_ignoreListEvents = true;
        try
        {
            var selectedItem = m_listValuesListBox.SelectedItem as PropertyPanelListItemDefinition;
            var hasSelection = m_listValuesListBox.SelectedItems.Count > 0;
            m_listValueCategoryCheckBox.Enabled = hasSelection;
            // With several rows selected, the checkbox shows the state of SelectedItem, which is
            // the lowest selected row.
            m_listValueCategoryCheckBox.Checked = selectedItem?.IsCategory ?? false;
            m_listValueSubItemToLabel.Enabled = hasSelection;
            m_listValueSubItemToComboBox.Enabled = hasSelection;

            m_listValueSubItemToComboBox.BeginUpdate();
            m_listValueSubItemToComboBox.Items.Clear();
            m_listValueSubItemToComboBox.Items.Add("No category");

            var allItems = GetListEditorItems();
            foreach (var candidate in allItems)
            {
                // Non-categories are left out, and so is any category that would form a cycle for
                // any selected item, including a selected category itself. A selected item that is
                // not a category never rules out a candidate.
                if (!candidate.IsCategory ||
                    m_listValuesListBox.SelectedItems.OfType<PropertyPanelListItemDefinition>().Any(item => WouldCreateCategoryCycle(item, candidate.Id)))
                {
                    continue;
                }

                var displayName = GetListItemDisplayText(candidate, allItems).TrimStart();
                m_listValueSubItemToComboBox.Items.Add(new CategoryComboItem(candidate.Id, displayName));
            }

            // Index 0 ("No category") remains selected when the item has no parent, or when its
            // parent is not among the categories offered in the combo.
            var selectedIndex = 0;
            if (selectedItem?.ParentCategoryId is int parentId)
            {
                for (var index = 1; index < m_listValueSubItemToComboBox.Items.Count; index++)
                {
                    if (m_listValueSubItemToComboBox.Items[index] is CategoryComboItem candidate &&
                        candidate.Id == parentId)
                    {
                        selectedIndex = index;
                        break;
                    }
                }
            }

            m_listValueSubItemToComboBox.SelectedIndex = selectedIndex;
            m_listValueSubItemToComboBox.EndUpdate();
        }
        finally
        {
            m_ignoreListEvents = false;
        }
    }

    /// <summary>
    /// Returns a new list in display order that holds only the definition objects, so callers can
    /// change the list box while they iterate over it.
    /// </summary>
    private List<PropertyPanelListItemDefinition> GetListEditorItems()
    {
        var items = new List<PropertyPanelListItemDefinition>(m_listValuesListBox.Items.Count);
        foreach (var item in m_listValuesListBox.Items)
        {
            if (item is PropertyPanelListItemDefinition definition)
            {
                items.Add(definition);
            }
        }

        return items;
    }

    /// <summary>
    /// Moves only the direct children. Example: root category A holds category B, which holds C;
    /// demoting B makes C a child of A, while C's own children stay under C. If categoryId is not
    /// found, its children become root items.
    /// </summary>
    private void MoveListValueChildrenOneLevelUp(int categoryId)
    {
        // Capture the demoted category's own parent so children still know where to hang
        // after the demotion. A demoted category placed at root level makes its children root-level too.
        int? grandparentId = null;
        foreach (var item in GetListEditorItems())
        {
            if (item.Id == categoryId)
            {
                grandparentId = item.ParentCategoryId;
                break;
            }
        }

        foreach (var item in GetListEditorItems())
        {
            if (item.ParentCategoryId == categoryId)
            {
                item.ParentCategoryId = grandparentId;
            }
        }
    }

    /// <summary>
    /// Walks up the ancestor chain from the proposed parent and returns true if it reaches the
    /// selected item. Example: B is a child of A; proposing B as A's parent gives B, then B's
    /// parent A, which is the selected item, so the result is true. The walk stops at a null parent
    /// or at an Id that is not a category in the list. The visited set stops it if the data already
    /// contains a loop.
    /// </summary>
    private bool WouldCreateCategoryCycle(PropertyPanelListItemDefinition? selectedItem, int proposedParentCategoryId)
    {
        if (selectedItem == null || !selectedItem.IsCategory)
        {
            return false;
        }

        var selectedId = selectedItem.Id;
        int? parentId = proposedParentCategoryId;
        var visited = new HashSet<int>();
        var items = GetListEditorItems();
        while (parentId.HasValue && visited.Add(parentId.Value))
        {
            if (parentId.Value == selectedId)
            {
                return true;
            }

            var parent = items.FirstOrDefault(item => item.Id == parentId.Value && item.IsCategory);
            parentId = parent?.ParentCategoryId;
        }

        return false;
    }

    /// <summary>
    /// Assigning each item back to its own slot makes the list box re-read the item's display text.
    /// BeginUpdate and EndUpdate hold the repaint until every row is done.
    /// </summary>
    private void RefreshListValuesListBoxDisplay()
    {
        m_listValuesListBox.BeginUpdate();
        for (var index = 0; index < m_listValuesListBox.Items.Count; index++)
        {
            var item = m_listValuesListBox.Items[index];
            m_listValuesListBox.Items[index] = item;
        }

        m_listValuesListBox.EndUpdate();
    }

    /// <summary>
    /// Moves the selected rows one step up or down as a single block that keeps their order, so a
    /// scattered selection ends up in adjacent rows. Example: in [a,b,c,d,e] with b and d selected,
    /// moving down removes them to give [a,c,e], then inserts at 2, giving [a,c,b,d,e] with rows 2
    /// and 3 selected.
    /// </summary>
    private void MoveSelectedListValues(int direction)
    {
        var selectedIndices = m_listValuesListBox.SelectedIndices
            .Cast<int>()
            .OrderBy(i => i)
            .ToList();

        if (selectedIndices.Count == 0)
        {
            return;
        }

        // When the block already touches the top or bottom edge, nothing moves. This matches the
        // conditions that enable the move buttons.
        if (direction < 0 && selectedIndices[0] == 0)
        {
            return;
        }

        if (direction > 0 && selectedIndices[^1] == m_listValuesListBox.Items.Count - 1)
        {
            return;
        }

        // The items are captured in ascending order before removal, so they are reinserted in the
        // same relative order.
        var items = selectedIndices.Select(i => m_listValuesListBox.Items[i]).ToList();
        foreach (var index in selectedIndices.OrderByDescending(i => i))
        {
            m_listValuesListBox.Items.RemoveAt(index);
        }

        // For an upward move the block starts one row above the first selected row. For a downward
        // move it starts at the first selected index plus one, counted in the list after the
        // removal.
        var insertIndex = selectedIndices[0] + direction;
        if (direction > 0)
        {
            insertIndex = selectedIndices[0] + 1;
        }

        for (var index = 0; index < items.Count; index++)
        {
            m_listValuesListBox.Items.Insert(insertIndex + index, items[index]);
        }

        m_listValuesListBox.ClearSelected();
        for (var index = 0; index < items.Count; index++)
        {
            m_listValuesListBox.SetSelected(insertIndex + index, true);
        }

        UpdateListValuesButtonState();
    }

    /// <summary>
    /// Up is enabled only when the highest selected row is not row 0, and Down only when the lowest
    /// selected row is not the last row, the same edge checks that MoveSelectedListValues uses.
    /// </summary>
    private void UpdateListValuesButtonState()
    {
        var selectedIndices = m_listValuesListBox.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
        var selectedCount = selectedIndices.Count;
        var hasSelection = selectedCount > 0;

        m_moveListValueUpButton.Enabled = hasSelection && selectedIndices[0] > 0;
        m_moveListValueDownButton.Enabled = hasSelection && selectedIndices[selectedCount - 1] < m_listValuesListBox.Items.Count - 1;
        m_editListValueButton.Enabled = hasSelection;
        m_deleteListValueButton.Enabled = hasSelection;

        m_moveListValueUpButton.Invalidate();
        m_moveListValueDownButton.Invalidate();

        UpdateListEditorButtonState();
    }

    /// <summary>
    /// The combos hold display strings, not enum values. The select methods below find entries
    /// through the same ToDisplayString mapping, and index 0 is the document-settings entry.
    /// </summary>
    private void PopulateMassDisplayOptions()
    {
        m_massUnitComboBox.Items.Clear();
        m_massPrecisionComboBox.Items.Clear();

        m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.DocumentSettings));
        m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.Lbmass));
        m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.Slug));
        m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.Gram));
        m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.Kilogram));

        m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.DocumentSettings));
        m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.Zero));
        m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.One));
        m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.Two));
        m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.Three));
        m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.Four));

        m_massUnitComboBox.SelectedIndex = 0;
        m_massPrecisionComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// The option is selected by string equality. If no entry matches and the combo has entries, it
    /// falls back to the first entry.
    /// </summary>
    private void SelectMassUnitOption(MassDisplayUnitOption option)
    {
        var display = MassDisplayOptions.ToDisplayString(option);
        m_massUnitComboBox.SelectedItem = display;
        if (m_massUnitComboBox.SelectedIndex < 0 && m_massUnitComboBox.Items.Count > 0)
        {
            m_massUnitComboBox.SelectedIndex = 0;
        }
    }

    private void SelectMassPrecisionOption(MassDisplayPrecisionOption option)
    {
        var display = MassDisplayOptions.ToDisplayString(option);
        m_massPrecisionComboBox.SelectedItem = display;
        if (m_massPrecisionComboBox.SelectedIndex < 0 && m_massPrecisionComboBox.Items.Count > 0)
        {
            m_massPrecisionComboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The same option objects are added to both combos. The first entry, with a null group Id,
    /// stands for the default properties.
    /// </summary>
    private void PopulateTooltipGroupOptions(IReadOnlyList<PropertyPanelGroupDefinition> propertyGroups)
    {
        m_hoverPropertyGroupComboBox.Items.Clear();
        m_thicknessTooltipGroupComboBox.Items.Clear();

        var defaultOption = new TooltipGroupOption(null, "Default properties", "Default properties");
        m_hoverPropertyGroupComboBox.Items.Add(defaultOption);
        m_thicknessTooltipGroupComboBox.Items.Add(defaultOption);

        foreach (var group in propertyGroups)
        {
            var option = new TooltipGroupOption(group.Id, group.Name, group.Name);
            m_hoverPropertyGroupComboBox.Items.Add(option);
            m_thicknessTooltipGroupComboBox.Items.Add(option);
        }
    }

    /// <summary>
    /// With a group Id, only an entry with that Id matches, so the default entry can never match.
    /// Without an Id, the name is compared ignoring case, and a null name matches the default
    /// entry. Example: Id null and name null select "Default properties". If nothing matches, the
    /// first entry is selected.
    /// </summary>
    private static void SelectTooltipGroupOption(ComboBox comboBox, int? selectedGroupId, string? selectedGroupName)
    {
        foreach (var candidate in comboBox.Items)
        {
            if (candidate is not TooltipGroupOption option)
            {
                continue;
            }

            var match = selectedGroupId.HasValue
                ? option.GroupId == selectedGroupId.Value
                : string.Equals(option.GroupName, selectedGroupName ?? "Default properties", StringComparison.OrdinalIgnoreCase);

            if (match)
            {
                comboBox.SelectedItem = option;
                return;
            }
        }

        if (comboBox.Items.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Builds one tab per module that returns a settings page, plus any extra tabs it offers. Each
    /// module sits in its own try, so an exception is logged and the loop moves on to the next
    /// module. InitializeModulesSection then runs with all module infos, even when modules is null.
    /// </summary>
    private void InitializeModuleTabs(
     IReadOnlyList<IPropertyToolsModule>? modules,
        IReadOnlyList<ModuleMetadata> allModuleInfos,
 Action<string>? progressCallback = null)
    {
        if (modules is not null)
        {
            foreach (var module in modules)
   {
                try
   {
   progressCallback?.Invoke("Loading " + module.DisplayName + " tab…");
 var page = module.CreateSettingsPage();

       // A null page also skips the module's extra tabs, because continue ends this iteration.
       if (page is null)
        {
  continue;
      }

      // The licence check is done once and applied to the main tab and to every extra tab of the
      // module.
      var licenceDisabled = m_disableNonLicensedModuleSettings && IsNonLicensedModule(module.ModuleId);
           RegisterModuleTab(module.ModuleId, module.DisplayName, page, licenceDisabled);

                    // Optional additional tabs provided by the module beyond its settings tab.
                    if (module is IModuleWithExtraSettingsTabs extended)
           {
    IReadOnlyList<ExtraSettingsTab> extras;
try
             {
         // A null result counts as no extras. This inner try means that a failing query still
         // leaves the main tab registered.
         extras = extended.CreateExtraSettingsTabs() ?? [];
         }
             catch (Exception ex)
 {
            PropertyToolsLog.Write(nameof(ConfigurationDialog), $"Module '{module.ModuleId}' extra tabs query failed.", ex);
    extras = [];
         }

        for (var index = 0; index < extras.Count; index++)
               {
    var extra = extras[index];
        // Skipped entries still use up an index, so each key reflects the entry's position in the
        // returned list.
        if (extra?.SettingsPage is null || string.IsNullOrWhiteSpace(extra.DisplayLabel))
      {
              continue;
     }

// Example: module Id M gives the keys M::extra::0, M::extra::1 and so on, which cannot clash with
// the main tab key M.
var tabKey = $"{module.ModuleId}::extra::{index}";
    RegisterModuleTab(tabKey, extra.DisplayLabel, extra.SettingsPage, licenceDisabled);
    }
    }
         }
       catch (Exception ex)
         {
  PropertyToolsLog.Write(nameof(ConfigurationDialog), $"Module '{module.ModuleId}' settings page failed to load.", ex);
   }
      }
        }

   InitializeModulesSection(allModuleInfos);
    }

    /// <summary>
    /// Adds a header button and a hidden, padded content panel that holds the page, and records all
    /// four in m_moduleTabs. When licenceDisabled is set, the page is disabled, which also disables
    /// the controls inside it.
    /// </summary>
    private void RegisterModuleTab(string tabKey, string tabLabel, Control settingsPage, bool licenceDisabled)
    {
     var tabButton = new Button();
        ConfigureTabButton(tabButton, tabKey);
     // Text is set after ConfigureTabButton, so this label wins over any text that call assigns.
     tabButton.Text = tabLabel;
     m_tabHeaderPanel.Controls.Add(tabButton);

        var tabContentPanel = new Panel
   {
            Dock = DockStyle.Fill,
       Padding = new Padding(12),
            Margin = Padding.Empty,
     Visible = false
        };

       settingsPage.Dock = DockStyle.Fill;
if (licenceDisabled)
        {
          settingsPage.Enabled = false;
     }

        tabContentPanel.Controls.Add(settingsPage);
      m_tabContentPanel.Controls.Add(tabContentPanel);

        m_moduleTabs.Add((tabKey, tabButton, tabContentPanel, settingsPage));
    }
}
#pragma warning restore CA1416
