/*
 * Builds the per-property editor rows of the property panel and keeps them in step with freshly
 * loaded values. CreateConfiguredPropertyRow picks one editor kind per property: a mass readout
 * with an update button, a check box, a fixed structure list, a stacked library and material
 * selector, a tree drop-down or combo box for listed values, or a single-line text box. It also
 * docks four hidden indicator pictures inside the label. PopulateConfiguredPropertyValues later
 * matches rows to new values by Id and pushes text, list items, read-only state and styling into
 * whichever editor the row holds. The varies helpers grey out the "*varies*" placeholder and clear
 * it on entry. The indicator updates reserve right padding on the label for each visible badge.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
namespace PropertyTools.UI;
internal sealed partial class PropertyPanelControl : UserControl
{

    /// <summary>
    /// Exactly one editor branch runs. Each branch sets editorControl, the control the row treats
    /// as its editor, and editorCell, the host placed in the layout. The typed fields left null
    /// tell later code which editor kind the row holds, which is how
    /// PopulateConfiguredPropertyValues chooses its branch.
    /// </summary>
    private ConfiguredPropertyRow CreateConfiguredPropertyRow(PropertyPanelPropertyValue property, int rowIndex)
    {
        // Every indicator is docked right inside the label and starts hidden. The update methods
        // below show or hide them and pad the label so its text does not run under them.
        var label = CreatePropertyLabel(property.DisplayName);
        var expressionIndicator = CreateExpressionIndicator();
        label.Controls.Add(expressionIndicator);
        // Only the expression indicator gets a click handler; the other three are display-only.
        expressionIndicator.Click += ExpressionIndicator_Click;
        var notInListIndicator = CreateNotInListIndicator();
        label.Controls.Add(notInListIndicator);
        var typeConflictIndicator = CreateTypeConflictIndicator();
        label.Controls.Add(typeConflictIndicator);
        var mandatoryBadge = CreateMandatoryIndicator();
        label.Controls.Add(mandatoryBadge);

        Control editorControl;
        Panel editorCell;
        ApplyShortcutTextBox? textBox = null;
        CheckBox? checkBox = null;
        ApplyShortcutComboBox? comboBox = null;
        Label? massValueLabel = null;
        Button? massUpdateButton = null;
        ApplyShortcutComboBox? materialLibraryComboBox = null;
        ApplyShortcutComboBox? materialComboBox = null;
        CategorizedTreeDropDown? treeDropDown = null;
        // The mass check runs first, so a property that maps to this catalog entry gets the
        // readout whatever its type or list. The case-insensitive comparison is against the
        // catalog definition's name, not property.Name.
        if (SpecialPropertyCatalog.TryGet(property.Name, out var specialDefinition) &&
            string.Equals(specialDefinition.Name, "¤ Physical Mass", StringComparison.OrdinalIgnoreCase))
        {
            // This is a read-only display with no editor events. PopulateConfiguredPropertyValues
            // fills it with the value normalized to a single line.
            massValueLabel = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                Text = string.Empty
            };
            // This button never edits the value itself. Populate enables it only when the property
            // exists and the loaded physical properties are not up to date.
            massUpdateButton = new Button
            {
                Text = "⟳",
                Size = new Size(24, 22),
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                Margin = new Padding(2, 0, 0, 0),
                AccessibleName = "Update mass calculation",
                AccessibleDescription = "Forces Inventor to recalculate the physical mass."
            };
            massUpdateButton.Click += UpdateMassButton_Click;
            m_toolTip.SetToolTip(massUpdateButton, "Update physical properties");
            // The whole panel becomes editorControl, so this row has no text, combo or check box
            // editor, and populate reaches it through MassValueLabel.
            editorCell = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 23,
                Margin = new Padding(0, 2, 0, 2),
                Padding = Padding.Empty
            };
            editorCell.Controls.Add(massValueLabel);
            editorCell.Controls.Add(massUpdateButton);
            editorControl = editorCell;
        }
        else if (property.Type == PropertyPanelPropertyType.YesNo)
        {
            // The check box's Tag holds the property Id, whereas the combo editors below store the
            // whole property object in Tag.
            checkBox = new ThemedCheckBox
            {
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 3, 0, 3),
                Text = string.Empty,
                Tag = property.Id
            };
            checkBox.CheckedChanged += EditorValueChanged;
            checkBox.KeyDown += CheckBox_KeyDown;
            checkBox.Leave += ConfiguredEditor_Leave;
            editorControl = checkBox;
            editorCell = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 22,
                Margin = new Padding(0, 2, 0, 2),
                Padding = Padding.Empty
            };
            editorCell.Controls.Add(checkBox);
        }
        else if (IsBomStructureProperty(property))
        {
            // The values come from a fixed catalog list and the style is DropDownList, so only
            // those values can be picked. For that reason there is no TextChanged or TextUpdate
            // hook here, unlike the free-text combo.
            ApplyPropertyLabelAlignment(label, PropertyLabelAlignmentMode.ComboEditor);
            comboBox = CreateComboBox();
            comboBox.HasCategoryItems = false;
            ResetComboItems(comboBox, SpecialPropertyCatalog.BomStructureValues);
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.DrawItem += ComboBox_DrawItem;
            comboBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
            comboBox.SelectedIndexChanged += EditorValueChanged;
            comboBox.SelectionChangeCommitted += ConfiguredComboBox_SelectionChangeCommitted;
            comboBox.MouseUp += ConfiguredComboBox_MouseUp;
            comboBox.KeyDown += ConfiguredComboBox_KeyDown;
            comboBox.Leave += ConfiguredEditor_Leave;
            comboBox.KeyPress += ConfiguredCombo_KeyPress;
            comboBox.Tag = property;
            editorControl = comboBox;
            editorCell = CreateComboEditorHost(comboBox);
        }
        else if (IsMaterialSelectorProperty(property))
        {
            ApplyPropertyLabelAlignment(label, PropertyLabelAlignmentMode.ComboEditor);
            // The library combo is filled from property.ListValues and raises
            // MaterialLibraryComboBox_SelectedIndexChanged instead of EditorValueChanged, so
            // picking a library does not itself count as an edit.
            materialLibraryComboBox = CreateComboBox();
            materialLibraryComboBox.HasCategoryItems = false;
            ResetComboItems(materialLibraryComboBox, property.ListValues ?? Array.Empty<string>());
            materialLibraryComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            materialLibraryComboBox.DrawItem += ComboBox_DrawItem;
            materialLibraryComboBox.SelectedIndexChanged += MaterialLibraryComboBox_SelectedIndexChanged;
            materialLibraryComboBox.SelectionChangeCommitted += ConfiguredComboBox_SelectionChangeCommitted;
            materialLibraryComboBox.KeyDown += ConfiguredComboBox_KeyDown;
            materialLibraryComboBox.Leave += ConfiguredEditor_Leave;
            materialLibraryComboBox.KeyPress += ConfiguredCombo_KeyPress;
            materialLibraryComboBox.Tag = property;

            // The material combo starts empty. Populate fills it from GetMaterialNamesForLibrary
            // for the selected library, and only this combo reports value changes through
            // EditorValueChanged.
            materialComboBox = CreateComboBox();
            materialComboBox.HasCategoryItems = false;
            materialComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            materialComboBox.DrawItem += ComboBox_DrawItem;
            materialComboBox.SelectedIndexChanged += EditorValueChanged;
            materialComboBox.SelectionChangeCommitted += ConfiguredComboBox_SelectionChangeCommitted;
            materialComboBox.KeyDown += ConfiguredComboBox_KeyDown;
            materialComboBox.Leave += ConfiguredEditor_Leave;
            materialComboBox.KeyPress += ConfiguredCombo_KeyPress;
            materialComboBox.Tag = property;

            var selectorLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            // The two fixed 24-pixel rows, with the 2-pixel inner margins between the combos, fit
            // the 60-pixel material row height.
            selectorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            selectorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            materialLibraryComboBox.Dock = DockStyle.Fill;
            materialLibraryComboBox.Margin = new Padding(0, 0, 0, 2);
            materialComboBox.Dock = DockStyle.Fill;
            materialComboBox.Margin = new Padding(0, 2, 0, 0);
            selectorLayout.Controls.Add(materialLibraryComboBox, 0, 0);
            selectorLayout.Controls.Add(materialComboBox, 0, 1);

            editorControl = selectorLayout;
            // The cell height follows the row height: 60 - 4 = 56. That leaves room for the
            // 2-pixel top and bottom margins.
            editorCell = new Panel
            {
                Dock = DockStyle.Fill,
                Height = GetConfiguredPropertyRowHeight(property) - 4,
                Margin = new Padding(0, 2, 0, 2),
                Padding = new Padding(1)
            };
            editorCell.Controls.Add(selectorLayout);
        }
        else if (property.HasList)
        {
            ApplyPropertyLabelAlignment(label, PropertyLabelAlignmentMode.ComboEditor);
            // A tree drop-down is used only for list-only properties whose own items, or any
            // linked list, contain category items. Flat lists or lists that allow free text fall
            // through to a plain combo.
            var useTreeDropDown = property.ListOnly && (HasCategoryItems(property.ListItems) || (property.HasLinkedList && HasCategoryItemsInAnyLinkedList(property)));
            if (useTreeDropDown)
            {
                treeDropDown = CreateTreeDropDown(property);
                treeDropDown.ApplyShortcutRequested += EditorApplyShortcutRequested;
                treeDropDown.EscapeRequested += EditorEscapeRequested;
                treeDropDown.ValueSelected += EditorValueChanged;
                treeDropDown.Leave += ConfiguredEditor_Leave;
                treeDropDown.Tag = property;
                editorControl = treeDropDown;
                editorCell = CreateComboEditorHost(treeDropDown);
                // This branch returns early and attaches the same three indicators as the common
                // path at the end of the method.
                var row = new ConfiguredPropertyRow(property, rowIndex, label, expressionIndicator, editorCell, editorControl, textBox, checkBox, comboBox, massValueLabel, massUpdateButton, materialLibraryComboBox, materialComboBox, treeDropDown);
                row.NotInListIndicator = notInListIndicator;
                row.TypeConflictIndicator = typeConflictIndicator;
                row.MandatoryBadge = mandatoryBadge;
                return row;
            }
            comboBox = CreateComboBox();
            comboBox.HasCategoryItems = false;
            if (property.ListValues != null)
            {
                ResetComboItems(comboBox, GetComboListItems(property));
            }
            // ListOnly decides whether typing is possible: DropDownList allows only listed values,
            // while DropDown accepts free text.
            comboBox.DropDownStyle = property.ListOnly ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
            comboBox.DrawItem += ComboBox_DrawItem;
            comboBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
            comboBox.EscapeRequested += EditorEscapeRequested;
            // Both TextChanged and SelectedIndexChanged raise EditorValueChanged, so typed text
            // and picked items are both reported.
            comboBox.TextChanged += EditorValueChanged;
            comboBox.SelectedIndexChanged += EditorValueChanged;
            comboBox.SelectionChangeCommitted += ConfiguredComboBox_SelectionChangeCommitted;
            comboBox.MouseUp += ConfiguredComboBox_MouseUp;
            comboBox.KeyDown += ConfiguredComboBox_KeyDown;
            comboBox.Leave += ConfiguredEditor_Leave;
            // Key handling follows the style: list-only combos get KeyPress handling, and
            // free-text combos get TextUpdate handling.
            if (property.ListOnly)
            {
                comboBox.KeyPress += ConfiguredCombo_KeyPress;
            }
            else
            {
                comboBox.TextUpdate += ConfiguredCombo_TextUpdate;
            }
            comboBox.Tag = property;
            editorControl = comboBox;
            editorCell = CreateComboEditorHost(comboBox);
        }
        else
        {
            // Any property not caught above, including one whose type is not YesNo and which has
            // no list, gets a single-line text box.
            ApplyPropertyLabelAlignment(label, PropertyLabelAlignmentMode.TextEditor);
            textBox = CreateSingleLineTextBox();
            textBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
            textBox.EscapeRequested += EditorEscapeRequested;
            textBox.TextChanged += EditorValueChanged;
            textBox.Leave += ConfiguredEditor_Leave;
            editorControl = textBox;
            editorCell = CreateTextEditorHost(textBox);
        }

        var configuredRow = new ConfiguredPropertyRow(
            property,
            rowIndex,
            label,
            expressionIndicator,
            editorCell,
            editorControl,
            textBox,
            checkBox,
            comboBox,
            massValueLabel,
            massUpdateButton,
            materialLibraryComboBox,
            materialComboBox,
            treeDropDown);
        configuredRow.NotInListIndicator = notInListIndicator;
        configuredRow.TypeConflictIndicator = typeConflictIndicator;
        configuredRow.MandatoryBadge = mandatoryBadge;
        return configuredRow;
    }

    /// <summary>
    /// Material selector rows are 60 pixels tall to hold two stacked combos; every other row is 28.
    /// </summary>
    private static int GetConfiguredPropertyRowHeight(PropertyPanelPropertyValue property)
    {
        return IsMaterialSelectorProperty(property) ? 60 : 28;
    }

    /// <summary>
    /// Refreshes existing rows only; no rows are created or removed here. A row whose property Id
    /// is missing from definedProperties is skipped and keeps its previous values. Duplicate Ids in
    /// the input resolve to the last occurrence, because the indexer overwrites.
    /// </summary>
    private void PopulateConfiguredPropertyValues(IReadOnlyList<PropertyPanelPropertyValue> definedProperties)
    {
        // For example, with CanEdit true, IsReadOnly true and m_allowEditingReadOnlyFiles false,
        // the result is false, so every row becomes read-only.
        var editingRows = m_loadedValues.CanEdit && (!m_loadedValues.IsReadOnly || m_allowEditingReadOnlyFiles);
        var propertiesById = new Dictionary<int, PropertyPanelPropertyValue>(definedProperties.Count);
        foreach (var property in definedProperties)
        {
            propertiesById[property.Id] = property;
        }
        foreach (var row in m_configuredPropertyRows)
        {
            if (!propertiesById.TryGetValue(row.Property.Id, out var property))
            {
                continue;
            }
            // The row switches to the new property object, so handlers that later read
            // row.Property see current values.
            row.Property = property;
            row.Label.Text = property.DisplayName;
            UpdateExpressionIndicator(row);
            UpdateMandatoryBadgeForRow(row, property);
            var rowEditable = editingRows && !property.IsReadOnly;
            // This is an exact ordinal match on the mixed-values placeholder. Styling for it is
            // applied only when the row is editable.
            var isVaries = string.Equals(property.TextValue, "*varies*", StringComparison.Ordinal);
            if (row.TextBox != null)
            {
                row.TextBox.ReadOnly = !rowEditable;
                // In expression edit mode the editor shows the expression text instead of the
                // evaluated value.
                var displayText = row.IsExpressionEditMode ? (property.ExpressionText ?? string.Empty) : (property.TextValue ?? string.Empty);
                // Assigning only on a difference avoids raising TextChanged, and so
                // EditorValueChanged, for identical text.
                if (row.TextBox.Text != displayText)
                {
                    row.TextBox.Text = displayText;
                }
                ApplyVariesStyling(row.TextBox, isVaries && rowEditable);
            }
            else if (row.TreeDropDown != null)
            {
                row.TreeDropDown.IsReadOnly = !rowEditable;
                row.TreeDropDown.SetItems(property.ListItems, property.ListOnly);
                // While an expression is being edited, the selection is left alone so the typed
                // expression is not replaced.
                if (!row.IsExpressionEditMode)
                {
                    row.TreeDropDown.SelectedValue = property.TextValue ?? string.Empty;
                }
            }
            else if (row.ComboBox != null)
            {
                // Expression edit mode forces DropDown, so an expression can be typed even into a
                // list-only combo.
                row.ComboBox.DropDownStyle = row.IsExpressionEditMode ? ComboBoxStyle.DropDown : (property.ListOnly ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown);
                var applyableCombo = row.ComboBox;
                if (applyableCombo != null)
                {
                    applyableCombo.HasCategoryItems = HasCategoryItems(property.ListItems);
                    if (applyableCombo.IsReadOnly != !rowEditable)
                    {
                        applyableCombo.IsReadOnly = !rowEditable;
                    }
                }
                else if (row.ComboBox.Enabled != rowEditable)
                {
                    row.ComboBox.Enabled = rowEditable;
                }
                var displayText = row.IsExpressionEditMode ? (property.ExpressionText ?? string.Empty) : (property.TextValue ?? string.Empty);
                // Expanded category ids are read before the items are reset and passed to
                // GetComboListItems, so the rebuilt list can keep them.
                var savedCategories = row.ComboBox is ApplyShortcutComboBox appCat ? appCat.ExpandedCategoryIds : null;
                ResetComboItems(row.ComboBox, GetComboListItems(property, savedCategories));
                // For a list-only linked list with no current value and a non-empty list, the
                // first leaf item is shown instead of blank text.
                if (!row.IsExpressionEditMode && property.HasLinkedList && property.ListOnly &&
                    string.IsNullOrEmpty(displayText) && row.ComboBox.Items.Count > 0)
                {
                    displayText = GetFirstLeafComboValue(row.ComboBox);
                }
                // The items are reset before the text is set, so the text is applied against the
                // new list. The not-in-list indicator is updated last, from the final text.
                SetComboText(row.ComboBox, displayText);
                UpdateComboDropDownWidth(row.ComboBox);
                // No varies styling is applied in expression mode, where the box shows an
                // expression rather than a value.
                ApplyVariesStylingCombo(row.ComboBox, isVaries && rowEditable && !row.IsExpressionEditMode);
                UpdateNotInListIndicator(row);
            }
            else if (row.MaterialLibraryComboBox != null && row.MaterialComboBox != null)
            {
                if (row.MaterialLibraryComboBox is ApplyShortcutComboBox applyableLibraryCombo)
                {
                    applyableLibraryCombo.IsReadOnly = !rowEditable;
                }
                if (row.MaterialComboBox is ApplyShortcutComboBox applyableMaterialCombo)
                {
                    applyableMaterialCombo.IsReadOnly = !rowEditable;
                }
                // The library list is refreshed first, then the stored value is split. The
                // material list is rebuilt for that library before the material text is set, so
                // the material is looked up among the right items.
                ResetComboItems(row.MaterialLibraryComboBox, property.ListValues ?? Array.Empty<string>());
                var (libraryName, materialName) = SplitMaterialSelectorValue(property.TextValue);
                SetComboText(row.MaterialLibraryComboBox, libraryName);
                ResetComboItems(row.MaterialComboBox, GetMaterialNamesForLibrary(libraryName));
                SetComboText(row.MaterialComboBox, materialName);
                UpdateComboDropDownWidth(row.MaterialLibraryComboBox);
                UpdateComboDropDownWidth(row.MaterialComboBox);
            }
            else if (row.MassValueLabel != null)
            {
                var normalizedMassValue = NormalizeSingleLineValue(property.TextValue);
                if (row.MassValueLabel.Text != normalizedMassValue)
                {
                    row.MassValueLabel.Text = normalizedMassValue;
                }
                if (row.MassUpdateButton != null)
                {
                    // The button is enabled only while a recalculation could change something: the
                    // property exists and physical properties are marked out of date.
                    row.MassUpdateButton.Enabled = property.Exists && !m_loadedValues.PhysicalPropertiesUpToDate;
                }
            }
            // The check box is handled outside the else-if chain because it is its own field. Both
            // assignments happen only on a change, so CheckedChanged does not fire on an unchanged
            // refresh.
            if (row.CheckBox != null)
            {
                if (row.CheckBox.Enabled != rowEditable)
                {
                    row.CheckBox.Enabled = rowEditable;
                }
                if (row.CheckBox.Checked != property.BoolValue)
                {
                    row.CheckBox.Checked = property.BoolValue;
                }
            }
            UpdateConfiguredPropertyRowTooltip(row);
        }
    }

    /// <summary>
    /// Toggles the grey placeholder colour and the Enter handler. The HashSet's Add and Remove
    /// results make sure the handler is attached once and detached only if it was attached, so
    /// repeated refreshes never stack handlers.
    /// </summary>
    private void ApplyVariesStyling(TextBox? textBox, bool isVaries)
    {
        if (textBox == null)
        {
            return;
        }
        if (isVaries)
        {
            textBox.ForeColor = s_variesForeColor;
            if (m_variesTextBoxes.Add(textBox))
            {
                textBox.Enter += VariesTextBox_Enter;
            }
        }
        else
        {
            textBox.ForeColor = SystemColors.WindowText;
            if (m_variesTextBoxes.Remove(textBox))
            {
                textBox.Enter -= VariesTextBox_Enter;
            }
        }
    }

    /// <summary>
    /// When the user enters the box and it still holds exactly "*varies*", it is emptied and given
    /// the normal colour so typing starts fresh. Text the user already changed is left as it is.
    /// </summary>
    private static void VariesTextBox_Enter(object? sender, EventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }
        if (string.Equals(textBox.Text, "*varies*", StringComparison.Ordinal))
        {
            textBox.Text = string.Empty;
            textBox.ForeColor = SystemColors.WindowText;
        }
    }

    /// <summary>
    /// Works like the text-box version, but also forces DropDown so the placeholder can show in a
    /// list-only combo. The non-varies path does not restore the style; populate sets DropDownStyle
    /// for each refresh before calling this.
    /// </summary>
    private void ApplyVariesStylingCombo(ComboBox? comboBox, bool isVaries)
    {
        if (comboBox == null)
        {
            return;
        }
        if (isVaries)
        {
            comboBox.DropDownStyle = ComboBoxStyle.DropDown;
            comboBox.ForeColor = s_variesForeColor;
            if (m_variesComboBoxes.Add(comboBox))
            {
                comboBox.Enter += VariesCombo_Enter;
            }
        }
        else
        {
            comboBox.ForeColor = SystemColors.WindowText;
            if (m_variesComboBoxes.Remove(comboBox))
            {
                comboBox.Enter -= VariesCombo_Enter;
            }
        }
    }

    /// <summary>
    /// Clears the combo's "*varies*" placeholder and restores the normal colour on entry; any other
    /// text is kept.
    /// </summary>
    private static void VariesCombo_Enter(object? sender, EventArgs e)
    {
        if (sender is not ComboBox comboBox)
        {
            return;
        }
        if (string.Equals(comboBox.Text, "*varies*", StringComparison.Ordinal))
        {
            comboBox.Text = string.Empty;
            comboBox.ForeColor = SystemColors.WindowText;
        }
    }

    /// <summary>
    /// Splits at the first '|' only. For example, "Lib|Steel|A" gives ("Lib", "Steel|A"), "Steel"
    /// gives ("Steel", ""), and null or "" gives ("", ""). Split always returns at least one part.
    /// </summary>
    private static (string LibraryName, string MaterialName) SplitMaterialSelectorValue(string? value)
    {
        var parts = (value ?? string.Empty).Split(new[] { '|' }, 2, StringSplitOptions.None);
        return (
            parts.Length > 0 ? parts[0] : string.Empty,
            parts.Length > 1 ? parts[1] : string.Empty);
    }

    /// <summary>
    /// The resting arrow colour is chosen from the current palette: lighter for dark themes, darker
    /// grey otherwise.
    /// </summary>
    private Color GetGroupArrowRestColor() => IsDarkThemePalette() ? Color.FromArgb(155, 162, 175) : Color.FromArgb(110, 110, 110);

    /// <summary>
    /// This is the only indicator with a hand cursor and hover handlers, matching its click handler
    /// in CreateConfiguredPropertyRow.
    /// </summary>
    private PictureBox CreateExpressionIndicator()
    {
        var indicator = new PictureBox
        {
            Visible = false,
            Size = new Size(15, 15),
            Dock = DockStyle.Right,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.Transparent,
            SizeMode = PictureBoxSizeMode.CenterImage,
            Cursor = Cursors.Hand,
            TabStop = false,
        };
        SetToolTip(indicator, "Property controlled with expression.\nClick to edit or finish edit");
        indicator.MouseEnter += ExpressionIndicator_MouseEnter;
        indicator.MouseLeave += ExpressionIndicator_MouseLeave;
        return indicator;
    }

    private PictureBox CreateNotInListIndicator()
    {
        var indicator = new PictureBox
        {
            Visible = false,
            Size = new Size(15, 15),
            Dock = DockStyle.Right,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.Transparent,
            SizeMode = PictureBoxSizeMode.CenterImage,
            Cursor = Cursors.Default,
            TabStop = false,
        };
        SetToolTip(indicator, "Value is not an allowed value for this property");
        return indicator;
    }

    /// <summary>
    /// No tooltip is set here, because UpdateTypeConflictIndicator sets the tooltip text each time
    /// it recomputes the conflict.
    /// </summary>
    private PictureBox CreateTypeConflictIndicator()
    {
        var indicator = new PictureBox
        {
            Visible = false,
            Size = new Size(15, 15),
            Dock = DockStyle.Right,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.Transparent,
            SizeMode = PictureBoxSizeMode.CenterImage,
            Cursor = Cursors.Default,
            TabStop = false,
        };
        return indicator;
    }

    private PictureBox CreateMandatoryIndicator()
    {
        var indicator = new PictureBox
        {
            Visible = false,
            Size = new Size(15, 15),
            Dock = DockStyle.Right,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.Transparent,
            SizeMode = PictureBoxSizeMode.CenterImage,
            Cursor = Cursors.Default,
            TabStop = false,
        };
        SetToolTip(indicator, "Mandatory — a value is required before applying.");
        return indicator;
    }

    /// <summary>
    /// The badge never shows for YesNo properties. Its image is loaded once into
    /// m_mandatorySourceImage, and each row gets its own Bitmap copy. Only a change in visibility
    /// toggles label ellipsis and re-runs UpdateTypeConflictIndicator, which recomputes the label
    /// padding.
    /// </summary>
    private void UpdateMandatoryBadgeForRow(ConfiguredPropertyRow row, PropertyPanelPropertyValue property)
    {
        var shouldShow = property.IsMandatory && property.Type != PropertyPanelPropertyType.YesNo;
        if (row.MandatoryBadge != null)
        {
            var wasVisible = row.MandatoryBadge.Visible;
            row.MandatoryBadge.Visible = shouldShow;
            if (shouldShow && row.MandatoryBadge.Image == null)
            {
                // If loading returns null the badge stays visible without an image, and loading is
                // tried again on the next call.
                var sourceBadge = m_mandatorySourceImage ?? (m_mandatorySourceImage = ThemeImageHelper.LoadResourceBitmap("Mandatory.png"));
                if (sourceBadge != null)
                {
                    row.MandatoryBadge.Image = new Bitmap(sourceBadge);
                }
            }
            if (wasVisible != shouldShow)
            {
                row.Label.AutoEllipsis = !shouldShow;
                UpdateTypeConflictIndicator(row);
            }
        }
    }

    /// <summary>
    /// A non-null tooltip from GetTypeConflictTooltip means a conflict and shows the warning.
    /// overrideTextValue lets a caller test text not yet stored in row.Property. This method also
    /// sets the label padding for every visible indicator, so it must run after the other
    /// indicators' visibility is settled.
    /// </summary>
    private void UpdateTypeConflictIndicator(ConfiguredPropertyRow? row, string? overrideTextValue = null)
    {
        if (row == null || row.TypeConflictIndicator == null)
        {
            return;
        }

        var textValue = overrideTextValue ?? row.Property?.TextValue;
        var tooltip = GetTypeConflictTooltip(row.Property, textValue);
        var visible = tooltip != null;

        row.TypeConflictIndicator.Visible = visible;
        // The tooltip is reset to empty when there is no conflict, so a stale message does not
        // linger on the hidden indicator.
        SetToolTip(row.TypeConflictIndicator, tooltip ?? string.Empty);
        if (visible && row.TypeConflictIndicator.Image == null)
        {
            var sourceWarning = m_typeConflictSourceImage ?? (m_typeConflictSourceImage = ThemeImageHelper.LoadResourceBitmap("Exclemation.png"));
            if (sourceWarning != null)
            {
                row.TypeConflictIndicator.Image = new Bitmap(sourceWarning);
            }
        }

        // Only text-box rows get the highlighted background and bold font. Without a conflict, the
        // base colours come from the helper methods and the font returns to regular.
        if (row.TextBox != null)
        {
            if (visible)
            {
                row.TextBox.BackColor = Color.FromArgb(255, 243, 205);
                row.TextBox.ForeColor = Color.FromArgb(PreviewSizeLarge, 40, 40);
                row.TextBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            }
            else
            {
                row.TextBox.BackColor = GetTypeConflictBaseBackColor(row.TextBox);
                row.TextBox.ForeColor = GetTypeConflictBaseForeColor(row.TextBox);
                row.TextBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            }
        }

        // Each visible indicator takes 15 pixels plus a 1-pixel gap. For example, with the
        // expression and mandatory indicators visible, 2 × 16 = 32 pixels of right padding keep
        // the label text clear of them.
        var visibleIndicatorCount = (row.ExpressionIndicator?.Visible == true ? 1 : 0)
            + (row.NotInListIndicator?.Visible == true ? 1 : 0)
            + (row.MandatoryBadge?.Visible == true ? 1 : 0)
            + (visible ? 1 : 0);
        var indicatorSize = 15;
        var indicatorSpacing = visibleIndicatorCount > 0 ? visibleIndicatorCount * (indicatorSize + 1) : 0;
        row.Label.Padding = indicatorSpacing > 0
            ? new Padding(0, 0, indicatorSpacing, 0)
            : Padding.Empty;
    }
}
