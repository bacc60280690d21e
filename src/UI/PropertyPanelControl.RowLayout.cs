/*
 * Builds and lays out the rows of the panel's two-column property table, with labels in column 0
 * and editors or headers in column 1. Rows 0–7 are fixed built-in rows, and rows from the loaded
 * property definitions are appended from index 8 onward. When two or more groups are defined,
 * those rows get a toggle header and a separator between groups. UpdateGroupLayout switches
 * between the built-in group rows and the appended rows by zeroing row heights and hiding
 * controls. The label column width is auto-fitted from label text unless the user has set a width,
 * and is always clamped against the space left beside the preview.
 */
using PropertyTools.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PropertyTools.UI;

internal sealed partial class PropertyPanelControl : UserControl
{
    /// <summary>
    /// Builds a fixed-height, fill-docked label that right-aligns its text next to the editor and
    /// ellipsizes text that does not fit. Its right margin reuses GroupSeparatorRowHeight as the
    /// gap to the editor column. Every label made here is wired to the shared PropertyLabel_ mouse
    /// handlers.
    /// </summary>
    private Label CreatePropertyLabel(string text)
    {
        Label label = new Label
        {
            Text = text,
            AutoEllipsis = true,
            AutoSize = false,
            Dock = DockStyle.Fill,
            Height = 22,
            TextAlign = ContentAlignment.MiddleRight,
            Font = m_propertyLabelRegularFont,
            Margin = new Padding(0, 2, GroupSeparatorRowHeight, 2)
        };
        label.MouseEnter += PropertyLabel_MouseEnter;
        label.MouseMove += PropertyLabel_MouseMove;
        label.MouseLeave += PropertyLabel_MouseLeave;
        label.MouseUp += PropertyLabel_MouseUp;
        return label;
    }

    /// <summary>
    /// Nudges the label text vertically so it lines up with the editor's text: text-editor rows get
    /// 1 pixel of bottom padding, combo rows get 2 pixels of top padding, and any other mode clears
    /// the padding. A null label is ignored.
    /// </summary>
    private static void ApplyPropertyLabelAlignment(Label label, PropertyLabelAlignmentMode alignmentMode)
    {
        if (label is null)
        {
            return;
        }

        label.Padding = alignmentMode switch
        {
            PropertyLabelAlignmentMode.TextEditor => new Padding(0, 0, 0, 1),
            PropertyLabelAlignmentMode.ComboEditor => new Padding(0, 2, 0, 0),
            _ => Padding.Empty
        };
    }

    // Creates the compact button used to expand or collapse a property group.
    private static Button CreateGroupToggleButton()
    {
        // The fixed 20×20 size with no margin or padding fits inside a 28-pixel header row. The
        // accessible name and description carry its meaning, since no button text is set.
        Button button = new Button
        {
            AutoSize = false,
            Size = new Size(20, 20),
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            ImageAlign = ContentAlignment.MiddleCenter,
            AccessibleName = "Toggle property group",
            AccessibleDescription = "Expands or collapses the property group."
        };
        return button;
    }

    /// <summary>
    /// The header label is fill-docked into the editor column and left-aligned, so the group title
    /// starts where the editors start. Each call allocates a new Font.
    /// </summary>
    private static Label CreateGroupHeaderLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = false,
            Dock = DockStyle.Fill,
            Height = 24,
            Font = new Font("Segoe UI", 8.5f),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 2, 0, 2)
        };
    }

    /// <summary>
    /// AutoSize is off and the box is fill-docked, so its height comes from the host panel it is
    /// placed in, not from its font.
    /// </summary>
    private static ApplyShortcutTextBox CreateSingleLineTextBox()
    {
        return new ApplyShortcutTextBox
        {
            AutoSize = false,
            Multiline = false,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 8.5f),
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
    }

    /// <summary>
    /// The 23-pixel host with 2-pixel top and bottom margins fits a 28-pixel row. The editor is
    /// added as it is, so its own Dock setting decides how it fills the host.
    /// </summary>
    private static Panel CreateTextEditorHost(Control editor)
    {
        Panel host = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 23,
            Margin = new Padding(0, 2, 0, 2),
            Padding = Padding.Empty
        };
        host.Controls.Add(editor);
        return host;
    }

    /// <summary>
    /// The combo is not docked. It is placed at (1,1) and anchored left, right and top, so it keeps
    /// a 1-pixel inset on each side as the host resizes. For example, a host client width of 200
    /// gives an editor 198 wide. Math.Max keeps the width from going negative when the host has no
    /// size yet.
    /// </summary>
    private static Panel CreateComboEditorHost(Control editor)
    {
        Panel host = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 24,
            Margin = new Padding(0, 2, 0, 2),
            Padding = Padding.Empty
        };

        editor.Dock = DockStyle.None;
        editor.Location = new Point(1, 1);
        editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        editor.Width = Math.Max(0, host.ClientSize.Width - 2);
        host.Controls.Add(editor);
        return host;
    }

    /// <summary>
    /// OwnerDrawFixed means the control does not paint its items itself. The item height of 19
    /// matches the control height. IntegralHeight off stops the list height from snapping to whole
    /// items, and at most 12 items are shown before scrolling. DropDown is routed to
    /// ComboBox_DropDown.
    /// </summary>
    private ApplyShortcutComboBox CreateComboBox()
    {
        ApplyShortcutComboBox comboBox = new ApplyShortcutComboBox
        {
            DrawMode = DrawMode.OwnerDrawFixed,
            Font = new Font("Segoe UI", 8.5f),
            Dock = DockStyle.None,
            Height = 19,
            FlatStyle = FlatStyle.Flat,
            IntegralHeight = false,
            ItemHeight = 19,
            Margin = Padding.Empty,
            MaxDropDownItems = 12
        };
        comboBox.DropDown += ComboBox_DropDown;
        return comboBox;
    }

    /// <summary>
    /// Theme colors are copied from m_currentColors when the editor is created. The list items and
    /// the ListOnly flag come from the property. SelectedValue is assigned only for a non-empty
    /// text value, so an empty value leaves the editor's default selection.
    /// </summary>
    private CategorizedTreeDropDown CreateTreeDropDown(PropertyPanelPropertyValue property)
    {
        CategorizedTreeDropDown editor = new CategorizedTreeDropDown
        {
            Font = new Font("Segoe UI", 8.5f),
            Dock = DockStyle.None,
            Height = 19,
            Margin = Padding.Empty,
            TextBackColor = m_currentColors.ComboBoxBackground,
            TextForeColor = m_currentColors.ComboBoxForeground,
            ReadOnlyBackColor = m_currentColors.ReadOnlyTextBoxBackground,
            ReadOnlyForeColor = m_currentColors.ReadOnlyTextBoxForeground,
            SelectionBackColor = m_currentColors.ButtonHoverBackground,
            SelectionForeColor = m_currentColors.ButtonForeground
        };
        editor.SetItems(property.ListItems, property.ListOnly);
        if (!string.IsNullOrEmpty(property.TextValue))
        {
            editor.SelectedValue = property.TextValue;
        }

        return editor;
    }

    /// <summary>
    /// RowStyles.Add appends, so rowIndex must equal the number of styles already present for this
    /// 28-pixel style to apply to this row.
    /// </summary>
    private void AddPropertyRow(int rowIndex, Control label, Control editor)
    {
        m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        m_propertyTable.Controls.Add(label, 0, rowIndex);
        m_propertyTable.Controls.Add(editor, 1, rowIndex);
    }

    // Places a group toggle beside its title.
    private void AddGroupHeaderRow(int rowIndex, Button toggleButton, Label headerLabel)
    {
        // The toggle goes in the label column and the title in the editor column. The same rule
        // applies as in AddPropertyRow: rowIndex must match the current RowStyles count.
        m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        m_propertyTable.Controls.Add(toggleButton, 0, rowIndex);
        m_propertyTable.Controls.Add(headerLabel, 1, rowIndex);
    }

    private void ApplyBestLabelColumnWidth()
    {
        // A stored user width takes precedence over the measured width. Passing false keeps an
        // auto-fitted width from being saved as an override.
        SetLabelColumnWidth(m_userLabelColumnWidth ?? CalculateBestLabelColumnWidth(), false);
    }

    /// <summary>
    /// Measures each label's text on one line with no padding, adds 16 pixels, and keeps the widest
    /// result, starting from LabelColumnMinWidth. For example, a widest text of 110 pixels gives
    /// 126 before clamping.
    /// </summary>
    private int CalculateBestLabelColumnWidth()
    {
        int width = LabelColumnMinWidth;
        foreach (Label label in GetMeasuredPropertyLabels())
        {
            Size size = TextRenderer.MeasureText(label.Text, label.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            width = Math.Max(width, size.Width + 16);
        }

        return ClampLabelColumnWidth(width);
    }

    /// <summary>
    /// Yields the built-in labels, when that list exists, then each appended row's label. The live
    /// collections are enumerated lazily, so they must not change while the caller iterates.
    /// </summary>
    private IEnumerable<Label> GetMeasuredPropertyLabels()
    {
        if (m_propertyLabels is not null)
        {
            foreach (Label label in m_propertyLabels)
            {
                yield return label;
            }
        }

        foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
        {
            yield return row.Label;
        }
    }

    private int ClampLabelColumnWidth(int width)
    {
        // The available width is the larger of the table host's client width and the content
        // panel's client width minus its horizontal padding.
        int contentWidth = Math.Max(m_propertyTableHost.ClientSize.Width, m_contentPanel.ClientSize.Width - m_contentPanel.Padding.Horizontal);
        // A zero or negative width means layout has not happened yet, so only the minimum is
        // enforced.
        if (contentWidth <= 0)
        {
            return Math.Max(LabelColumnMinWidth, width);
        }

        // The cap leaves PreviewSizeMedium pixels for the editor side but never drops below the
        // minimum. With a content width of 400, the label column can be at most 400 −
        // PreviewSizeMedium.
        int maxWidth = Math.Max(LabelColumnMinWidth, contentWidth - PreviewSizeMedium);
        return Math.Clamp(width, LabelColumnMinWidth, maxWidth);
    }

    private void SetLabelColumnWidth(int width, bool persistOverride)
    {
        int clampedWidth = ClampLabelColumnWidth(width);
        // The clamped value, not the requested one, is stored, so later calls to
        // ApplyBestLabelColumnWidth reuse exactly what is shown.
        if (persistOverride)
        {
            m_userLabelColumnWidth = clampedWidth;
        }

        m_propertyTable.ColumnStyles[0].Width = clampedWidth;
        // The action panel's left padding is set to the label column width so its contents start
        // at the editor column.
        m_actionPanel.Padding = new Padding(clampedWidth, m_actionPanel.Padding.Top, m_actionPanel.Padding.Right, m_actionPanel.Padding.Bottom);
        UpdateLabelResizeHandleBounds();
    }

    private void UpdateGroupLayout()
    {
        // Begin/EndPanelUpdate bracket the whole change. The finally block makes sure
        // EndPanelUpdate also runs on the early return and on exceptions.
        BeginPanelUpdate();
        try
        {
            // In this mode the built-in rows are collapsed. Header rows 0 and 3 are zeroed
            // directly and rows 1, 2 and 4–7 go through SetGroupRowVisible, before the appended
            // rows are shown.
            if (!ShowDebugGroups)
            {
                m_propertyTable.RowStyles[0].Height = 0;
                m_propertyTable.RowStyles[3].Height = 0;
                SetGroupRowVisible(1, false);
                SetGroupRowVisible(2, false);
                SetGroupRowVisible(4, false);
                SetGroupRowVisible(5, false);
                SetGroupRowVisible(6, false);
                SetGroupRowVisible(7, false);
                m_group1HeaderLabel.Visible = false;
                m_group2HeaderLabel.Visible = false;
                m_actionPanel.Visible = false;
                SetConfiguredPropertyRowsVisible(true);
                // SetConfiguredPropertyRowsVisible(true) has just given every appended row its
                // full height, so group states are applied afterwards to re-collapse groups that
                // are closed. Group rows exist only when two or more groups were built.
                if (m_configuredGroupRows.Count >= 2)
                {
                    ApplyConfiguredGroupStates();
                }
                UpdatePreviewVisibility();
                UpdateContentScrollRange();
                UpdateLabelResizeHandleBounds();
                return;
            }

            // Here rows 0 and 3 are the headers of the two built-in groups. Rows 1–2 belong to the
            // first group and rows 4–7 to the second.
            ReparentGroupButton(m_group1ToggleButton, m_descriptionLabel, 0, m_group1Expanded);
            ReparentGroupButton(m_group2ToggleButton, m_testListLabel, 3, m_group2Expanded);

            SetGroupHeaderState(0, m_group1Expanded);
            SetGroupHeaderState(3, m_group2Expanded);
            SetGroupRowVisible(1, m_group1Expanded);
            SetGroupRowVisible(2, m_group1Expanded);
            SetGroupRowVisible(4, m_group2Expanded);
            SetGroupRowVisible(5, m_group2Expanded);
            SetGroupRowVisible(6, m_group2Expanded);
            // Row 7 also requires a part or assembly, and the action panel additionally needs an
            // open document.
            SetGroupRowVisible(7, m_group2Expanded && m_loadedValues.IsPartOrAssembly);
            m_actionPanel.Visible = m_group2Expanded && m_loadedValues.HasDocument && m_loadedValues.IsPartOrAssembly;
            // The appended rows are hidden in this mode, so the two layouts are never shown at the
            // same time.
            SetConfiguredPropertyRowsVisible(false);
            UpdateGroupHeaderButtons();
            UpdatePreviewVisibility();
            UpdateContentScrollRange();
            UpdateLabelResizeHandleBounds();
        }
        finally
        {
            EndPanelUpdate();
        }
    }

    private void SetConfiguredPropertyRowsVisible(bool visible)
    {
        // Hiding a row sets its height to 0 as well as making its controls invisible, so no empty
        // gap remains. The index check skips rows that have no style.
        foreach (ConfiguredGroupRow group in m_configuredGroupRows)
        {
            group.ToggleButton.Visible = visible;
            group.HeaderLabel.Visible = visible;
            if (group.TableRowIndex < m_propertyTable.RowStyles.Count)
            {
                m_propertyTable.RowStyles[group.TableRowIndex].Height = visible ? 28 : 0;
            }
        }
        foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
        {
            row.Label.Visible = visible;
            row.EditorHost.Visible = visible;
            if (row.RowIndex < m_propertyTable.RowStyles.Count)
            {
                // Visible property rows get back the height chosen for their property type rather
                // than a fixed 28.
                m_propertyTable.RowStyles[row.RowIndex].Height = visible ? GetConfiguredPropertyRowHeight(row.Property) : 0;
            }
        }

        foreach (Panel separator in m_configuredGroupSeparators)
        {
            separator.Visible = visible;
            // A separator's table row index is read from the Tag set when it was created in
            // RebuildConfiguredPropertyRows.
            if (separator.Tag is int separatorRowIndex && separatorRowIndex < m_propertyTable.RowStyles.Count)
            {
                m_propertyTable.RowStyles[separatorRowIndex].Height = visible ? GroupSeparatorRowHeight : 0;
            }
        }
    }

    // Reuses compatible rows when the property layout is unchanged.
    private void UpdateConfiguredPropertyRows()
    {
        // Null definitions are treated as an empty list. A group-row count is expected only for
        // two or more groups, which matches how RebuildConfiguredPropertyRows builds them.
        IReadOnlyList<PropertyPanelPropertyValue> properties = m_loadedValues.DefinedProperties ?? Array.Empty<PropertyPanelPropertyValue>();
        IReadOnlyList<PropertyGroupRenderInfo> groups = m_loadedValues.DefinedPropertyGroups;
        int groupRowCount = groups is not null && groups.Count >= 2 ? groups.Count : 0;
        // ForceRebuildConfiguredRows is a one-shot request: it is cleared here so the next update
        // may reuse rows again.
        bool forceRebuild = ForceRebuildConfiguredRows;
        if (forceRebuild)
        {
            ForceRebuildConfiguredRows = false;
        }

        bool canReuseRows = !forceRebuild
            && m_configuredPropertyRows.Count == properties.Count
            && m_configuredGroupRows.Count == groupRowCount;
        if (canReuseRows)
        {
            // Rows are reused only if each index still has the same Id, Type, HasList and
            // HasLinkedList. Any mismatch falls through to a full rebuild, because the editor kind
            // depends on these fields.
            for (int i = 0; i < properties.Count; i++)
            {
                if (m_configuredPropertyRows[i].Property.Id != properties[i].Id
                    || m_configuredPropertyRows[i].Property.Type != properties[i].Type
                    || m_configuredPropertyRows[i].Property.HasList != properties[i].HasList
                    || m_configuredPropertyRows[i].Property.HasLinkedList != properties[i].HasLinkedList)
                {
                    canReuseRows = false;
                    break;
                }
            }
        }

        if (canReuseRows)
        {
            // On reuse the existing controls keep their places, and only their values and theme
            // colors are refreshed.
            PopulateConfiguredPropertyValues(properties);
            ApplyConfiguredPropertyTheme();
            return;
        }

        RebuildConfiguredPropertyRows();
    }

    private void RebuildConfiguredPropertyRows()
    {
        // All earlier rows are removed first, so an empty or null definition list leaves just the
        // 8 fixed rows.
        ClearConfiguredPropertyRows();
        IReadOnlyList<PropertyPanelPropertyValue> properties = m_loadedValues.DefinedProperties;
        IReadOnlyList<PropertyGroupRenderInfo> groups = m_loadedValues.DefinedPropertyGroups;
        if (properties is null || properties.Count == 0)
        {
            return;
        }

        // Appended rows start right after fixed rows 0–7.
        int rowIndex = 8;
        if (groups is not null && groups.Count >= 2)
        {
            m_configuredGroupExpandedStates.Clear();
            int propertyIndex = 0;
            foreach (PropertyGroupRenderInfo group in groups)
            {
                // Each group's open state starts from CollapsedByDefault, with one entry per group
                // in group order.
                bool expanded = !group.CollapsedByDefault;
                m_configuredGroupExpandedStates.Add(expanded);
                Button toggleButton = CreateGroupToggleButton();
                Label headerLabel = CreateGroupHeaderLabel(group.Name);
                int groupIndex = m_configuredGroupRows.Count;
                // The button's Tag holds the group's position in m_configuredGroupRows, which
                // tells the shared click and hover handlers which group was used.
                toggleButton.Tag = groupIndex;
                toggleButton.Click += ConfiguredGroupToggleButton_Click;
                toggleButton.MouseEnter += ConfiguredGroupToggleButton_MouseEnter;
                toggleButton.MouseLeave += ConfiguredGroupToggleButton_MouseLeave;
                // Every group except the first is preceded by a separator row that spans both
                // columns. The separator's Tag records its row index for later height changes.
                if (groupIndex > 0)
                {
                    Panel separator = new Panel
                    {
                        Dock = DockStyle.Fill,
                        Margin = Padding.Empty,
                        BackColor = m_currentColors.Background,
                        Tag = rowIndex
                    };
                    separator.Paint += GroupSeparator_Paint;
                    // RowCount is raised before each add so the target cell exists in the table.
                    m_propertyTable.RowCount = rowIndex + 1;
                    m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, GroupSeparatorRowHeight));
                    m_propertyTable.Controls.Add(separator, 0, rowIndex);
                    m_propertyTable.SetColumnSpan(separator, 2);
                    m_configuredGroupSeparators.Add(separator);
                    rowIndex++;
                }
                m_propertyTable.RowCount = rowIndex + 1;
                m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
                m_propertyTable.Controls.Add(toggleButton, 0, rowIndex);
                m_propertyTable.Controls.Add(headerLabel, 1, rowIndex);
                int groupRowIndex = rowIndex;
                int firstRowIndex = m_configuredPropertyRows.Count;
                rowIndex++;
                // Each group takes the next PropertyCount properties in order and stops early when
                // properties run out. For example, counts of 2 and 3 with 4 properties give:
                // header at row 8, properties at rows 9–10, separator at row 11, header at row 12,
                // properties at rows 13–14.
                for (int i = 0; i < group.PropertyCount && propertyIndex < properties.Count; i++, propertyIndex++)
                {
                    PropertyPanelPropertyValue property = properties[propertyIndex];
                    ConfiguredPropertyRow row = CreateConfiguredPropertyRow(property, rowIndex);
                    m_configuredPropertyRows.Add(row);
                    m_propertyTable.RowCount = rowIndex + 1;
                    m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, GetConfiguredPropertyRowHeight(property)));
                    m_propertyTable.Controls.Add(row.Label, 0, rowIndex);
                    m_propertyTable.Controls.Add(row.EditorHost, 1, rowIndex);
                    rowIndex++;
                }
                // The recorded count is the number of rows actually added, which can be smaller
                // than group.PropertyCount.
                m_configuredGroupRows.Add(new ConfiguredGroupRow(groupIndex, groupRowIndex, toggleButton, headerLabel, firstRowIndex, m_configuredPropertyRows.Count - firstRowIndex));
            }
            ApplyConfiguredGroupStates();
        }
        else
        {
            // With fewer than two groups, properties are listed flat with no headers or
            // separators.
            foreach (PropertyPanelPropertyValue property in properties)
            {
                ConfiguredPropertyRow row = CreateConfiguredPropertyRow(property, rowIndex);
                m_configuredPropertyRows.Add(row);
                m_propertyTable.RowCount = rowIndex + 1;
                m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, GetConfiguredPropertyRowHeight(property)));
                m_propertyTable.Controls.Add(row.Label, 0, rowIndex);
                m_propertyTable.Controls.Add(row.EditorHost, 1, rowIndex);
                rowIndex++;
            }
        }
        PopulateConfiguredPropertyValues(properties);
        ApplyConfiguredPropertyTheme();
        PropagateScrollWheelSettingToEditors();
    }

    private void ClearConfiguredPropertyRows()
    {
        // The expression picker is closed first, before the rows it may belong to are disposed.
        CloseExpressionPickerDialog();
        foreach (ConfiguredGroupRow group in m_configuredGroupRows)
        {
            if (!group.ToggleButton.IsDisposed)
            {
                // The toggle button is removed from whatever parent it currently has, and skipped
                // if it is already disposed.
                group.ToggleButton.Parent?.Controls.Remove(group.ToggleButton);
                group.ToggleButton.Dispose();
            }
            m_propertyTable.Controls.Remove(group.HeaderLabel);
            group.HeaderLabel.Dispose();
        }
        m_configuredGroupRows.Clear();
        m_configuredGroupExpandedStates.Clear();
        foreach (Panel separator in m_configuredGroupSeparators)
        {
            m_propertyTable.Controls.Remove(separator);
            separator.Dispose();
        }
        m_configuredGroupSeparators.Clear();
        // RemoveAll drops the tooltips of the rows being removed, so the tooltips of the update
        // and menu buttons are set again right after.
        m_toolTip?.RemoveAll();
        if (m_toolTip is not null)
        {
            if (m_updateButton is not null)
                m_toolTip.SetToolTip(m_updateButton, "Refresh values in property edit panel");
            if (m_menuButton is not null)
                m_toolTip.SetToolTip(m_menuButton, "Configure user options");
        }
        foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
        {
            // Each label is dropped from the hover and read-only tracking maps, so no disposed
            // label stays referenced there.
            m_hoveredPropertyLabels.Remove(row.Label);
            m_propertyLabelReadOnlyStates.Remove(row.Label);
            m_propertyTable.Controls.Remove(row.Label);
            m_propertyTable.Controls.Remove(row.EditorHost);
            row.EditorHost.Dispose();
            row.Label.Dispose();
        }
        m_configuredPropertyRows.Clear();
        m_variesTextBoxes.Clear();
        m_variesComboBoxes.Clear();
        // Trims the row styles back to the 8 fixed rows, so that row indexes starting at 8 line up
        // with new styles on the next rebuild.
        while (m_propertyTable.RowStyles.Count > 8)
        {
            m_propertyTable.RowStyles.RemoveAt(m_propertyTable.RowStyles.Count - 1);
        }
        m_propertyTable.RowCount = 8;
    }
}

/// <summary>
/// How a property label lines up with the editor beside it.
/// </summary>
internal enum PropertyLabelAlignmentMode
{
    /// <summary>
    /// Gives the label 1 pixel of bottom padding in ApplyPropertyLabelAlignment.
    /// </summary>
    TextEditor,
    /// <summary>
    /// Gives the label 2 pixels of top padding in ApplyPropertyLabelAlignment.
    /// </summary>
    ComboEditor
}
