/*
 * Applies the panel's colour palette and keeps the property area's layout state in step with it.
 * ApplyTheme stores the palette in m_currentColors and derives m_propertyAreaBackground from it.
 * It then paints the fixed controls and hands the configured property rows to
 * ApplyConfiguredPropertyTheme. Most helpers read those two fields and IsDarkThemePalette, so the
 * palette must be stored before any of them run. The same partial class also collapses and expands
 * property groups by zeroing row heights, resizes the preview area, and fits text to a pixel width
 * with a trailing ellipsis.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI;

internal sealed partial class PropertyPanelControl : UserControl
{
	/// <summary>
	/// Returns text unchanged when it fits maxWidth, otherwise the longest prefix that fits with
	/// "..." appended; all measurements use the same single-line, no-padding flags so their widths
	/// can be compared.
	/// </summary>
	private static string TruncateTextWithEllipsis(Graphics g, string text, Font font, int maxWidth)
	{
		// A non-positive width leaves no room for text at all, so only the ellipsis is returned.
		if (maxWidth <= 0)
			return "...";

		if (TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= maxWidth)
			return text;

		int ellipsisWidth = TextRenderer.MeasureText(g, "...", font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
		// The prefix must fit in the space left after the ellipsis's own measured width.
		int availableWidth = maxWidth - ellipsisWidth;

		if (availableWidth <= 0)
			return "...";

		// Binary search for the longest prefix that fits in available width
		int lo = 0, hi = text.Length;
		// Invariant: a prefix of length lo always fits and any prefix longer than hi does not; the
		// loop ends when they meet.
		while (lo < hi)
		{
			// Rounding mid upwards is what guarantees progress: with lo=3 and hi=4, mid is 4,
			// whereas rounding down would give 3 and leave lo stuck at 3 forever.
			int mid = (lo + hi + 1) / 2;
			if (TextRenderer.MeasureText(g, text[..mid], font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= availableWidth)
				lo = mid;
			else
				hi = mid - 1;
		}

		return text[..lo] + "...";
	}

	private void Separator_Resize(object? sender, EventArgs e)
	{
		// Forces a full repaint so the separator's drawing is redone at its new size rather than
		// only in the newly exposed area.
		m_separator.Invalidate();
	}

	/// <summary>
	/// Walks the group rows in order and applies the stored expanded flag of each, using the
	/// group's position in m_configuredGroupRows as the index into m_configuredGroupExpandedStates.
	/// </summary>
	private void ApplyConfiguredGroupStates()
	{
		Color labelColor = IsDarkThemePalette() ? Color.White : Color.Black;

		for (int i = 0; i < m_configuredGroupRows.Count; i++)
		{
			var groupRow = m_configuredGroupRows[i];
			// A group with no stored state (index past the end of the list) is treated as
			// collapsed.
			bool expanded = i < m_configuredGroupExpandedStates.Count && m_configuredGroupExpandedStates[i];

			// Re-parent button to first property row's Label when expanding
			Label? propertyLabel = groupRow.FirstPropertyRowGlobalIndex < m_configuredPropertyRows.Count
				? m_configuredPropertyRows[groupRow.FirstPropertyRowGlobalIndex].Label
				: null;
			// The property label is null when the group's first property index is out of range,
			// and ReparentGroupButton receives that null.
			ReparentGroupButton(groupRow.ToggleButton, propertyLabel, groupRow.TableRowIndex, expanded);

			// Update the dedicated header row's triangle image
			SetGroupHeaderState(groupRow.TableRowIndex, expanded);

			// Hide the group separator header label (triangle button shows in its place)
			groupRow.HeaderLabel.Visible = !expanded;
			groupRow.HeaderLabel.ForeColor = labelColor;

			// Show/hide all property rows belonging to this group
			int firstPropIdx = groupRow.FirstPropertyRowGlobalIndex;
			// lastPropIdx is exclusive: with first index 4 and a count of 3, rows 4, 5 and 6 are
			// updated, and the loop also stops at the end of m_configuredPropertyRows.
			int lastPropIdx = firstPropIdx + groupRow.PropertyRowCount;
			for (int p = firstPropIdx; p < lastPropIdx && p < m_configuredPropertyRows.Count; p++)
			{
				var propRow = m_configuredPropertyRows[p];
				propRow.Label.Visible = expanded;
				propRow.EditorHost.Visible = expanded;
				// Collapsing sets the table row's height to 0 as well as hiding its controls, so
				// ComputeExpectedPropertyTableHeight then counts nothing for that row.
				m_propertyTable.RowStyles[propRow.RowIndex].Height = expanded ? GetConfiguredPropertyRowHeight(propRow.Property) : 0;
			}
			ApplyGroupToggleTheme(groupRow.ToggleButton, expanded);
		}
	}

	private void UpdateCategoryLabel(PropertyPanelValues values)
	{
		ArgumentNullException.ThrowIfNull(values);

		if (m_documentCategoryLabel == null)
			return;

		// A null category clears the label, and the tooltip is set to exactly the displayed text.
		m_documentCategoryLabel.Text = values.DocumentCategory ?? string.Empty;
		SetToolTip(m_documentCategoryLabel, m_documentCategoryLabel.Text);
	}

	private void SetPreviewSize(int size)
	{
		// Setting the same size again returns early, so no relayout happens and ShowPreviewChanged
		// is not raised.
		if (m_previewSize == size)
			return;

		m_previewSize = size;
		if (m_previewSize > 0)
		{
			// A size of 0 leaves the container's height as it was; UpdatePreviewVisibility hides
			// the container instead.
			m_previewContainer.Height = m_previewSize;
		}
		UpdatePreviewMenuChecks();
		UpdatePreviewVisibility();
		UpdateDocumentCategoryVisibility();
		// The scroll range is recalculated before the layout and repaint, and listeners are
		// notified only after the panel has been updated.
		UpdateContentScrollRange();
		m_contentPanel?.PerformLayout();
		m_contentPanel?.Invalidate();
		ShowPreviewChanged?.Invoke(this, EventArgs.Empty);
	}

	private void UpdateDocumentCategoryVisibility()
	{
		if (m_documentCategoryLabel == null)
			return;

		// The label is shown only when the setting is on and the loaded values report a document;
		// a null m_loadedValues compares unequal to true, so the label is hidden.
		m_documentCategoryLabel.Visible = m_showDocumentCategory && m_loadedValues?.HasDocument == true;
	}

	private void UpdatePreviewMenuChecks()
	{
		// Returns early when the large-size menu item has not been created; the other size items
		// are set without their own null checks.
		if (m_previewLargeMenuItem == null)
			return;

		m_previewLargeMenuItem.Checked = m_previewSize == PreviewSizeLarge;
		m_previewMediumMenuItem.Checked = m_previewSize == PreviewSizeMedium;
		m_previewSmallMenuItem.Checked = m_previewSize == PreviewSizeSmall;
		// A preview size of 0 marks the "none" item, and at most one item is checked because the
		// sizes are compared by equality.
		m_previewNoneMenuItem.Checked = m_previewSize == 0;
	}

	private void UpdatePreviewVisibility()
	{
		// Hide entire container when none selected or no valid preview image
		m_previewContainer.Visible = m_previewSize > 0
			&& m_previewPictureBox.Image != null;
	}

	/// <summary>
	/// Sums the Height of every row style plus the table's vertical padding, whatever each style's
	/// SizeType is, so collapsed rows (height 0) add nothing; each height is truncated to an int
	/// before it is added.
	/// </summary>
	private int ComputeExpectedPropertyTableHeight()
	{
		int height = m_propertyTable.Padding.Vertical;
		for (int i = 0; i < m_propertyTable.RowStyles.Count; i++)
		{
			height += (int) m_propertyTable.RowStyles[i].Height;
		}
		return height;
	}

	private void UpdatePreviewSpacer()
	{
	}

	private static void DebugLog(string message)
	{
		PropertyToolsLog.Write(nameof(PropertyPanelControl), message);
	}

	/// <summary>
	/// A null palette is ignored and the current look is kept; otherwise the palette is stored
	/// first because GetPropertyAreaBackground and every theming helper below read m_currentColors
	/// and m_propertyAreaBackground.
	/// </summary>
	public void ApplyTheme(PanelColors colors)
	{
		if (colors == null)
			return;

		m_currentColors = colors;
		m_propertyAreaBackground = GetPropertyAreaBackground();

		BackColor = colors.Background;
		m_headerPanel.BackColor = colors.HeaderBackground;
		m_headerAccentPanel.BackColor = colors.Accent;
		m_toolPanel.BackColor = colors.ToolbarBackground;
		m_bottomPanel.BackColor = colors.ToolbarBackground;
		m_separator.BackColor = m_propertyAreaBackground;
		m_contentPanel.BackColor = m_propertyAreaBackground;
		m_previewContainer.BackColor = m_propertyAreaBackground;
		m_propertyTable.BackColor = m_propertyAreaBackground;
		m_propertyTableHost.BackColor = m_propertyAreaBackground;
		m_noDocumentPanel.BackColor = m_propertyAreaBackground;
		m_noDocumentLabel.BackColor = m_propertyAreaBackground;
		m_noDocumentLabel.ForeColor = colors.ReadOnlyTextBoxForeground;
			m_targetFileLabel.BackColor = colors.ToolbarBackground;
		m_targetFileLabel.ForeColor = colors.ForegroundText;
		m_targetFileLabel.BorderStyle = BorderStyle.None;
		m_labelResizeHandle.BackColor = m_propertyAreaBackground;
		if (m_documentCategoryLabel != null)
		{
			m_documentCategoryLabel.BackColor = m_propertyAreaBackground;
			m_documentCategoryLabel.ForeColor = colors.ForegroundText;
		}

		// The author label is themed as read-only, which greys its text and records that state for
		// the label.
		ApplyLabelTheme(m_authorLabel, colors, true);
		ApplyLabelTheme(m_descriptionLabel, colors);
		ApplyLabelTheme(m_testBoolLabel, colors);
		ApplyLabelTheme(m_testComboLabel, colors);
		ApplyLabelTheme(m_testListLabel, colors);
		ApplyLabelTheme(m_massLabel, colors);
		ApplyUpdateButtonTheme(m_updateButton, colors);
		ApplyMenuButtonTheme(m_menuButton, colors);
		ApplyButtonTheme(m_applyButton, colors);
		// Runs after the apply button's base theme so that this method's appearance changes are
		// applied last.
		UpdateApplyButtonAppearance();
		m_activeDocumentRadioButton.BackColor = colors.ToolbarBackground;
		m_activeDocumentRadioButton.ForeColor = colors.ForegroundText;
		m_selectedComponentRadioButton.BackColor = colors.ToolbarBackground;
		m_selectedComponentRadioButton.ForeColor = colors.ForegroundText;

		m_testBoolCheckBox.BackColor = m_propertyAreaBackground;
		m_testBoolCheckBox.ForeColor = colors.ForegroundText;
		m_testBoolCheckBox.FlatAppearance.BorderColor = colors.EditorBorder;
		m_testBoolCheckBox.FlatAppearance.CheckedBackColor = Color.White;
		m_testBoolCheckBox.FlatAppearance.MouseOverBackColor = colors.ButtonHoverBackground;
		m_massValueLabel.BackColor = m_propertyAreaBackground;
		m_massValueLabel.ForeColor = colors.ReadOnlyTextBoxForeground;
		m_massEditorPanel.BackColor = m_propertyAreaBackground;
		ApplyButtonTheme(m_updateMassButton, colors);
		m_actionPanel.BackColor = m_propertyAreaBackground;
		ApplyButtonTheme(m_iLogicButton, colors);

		ApplyTextBoxTheme(m_descriptionTextBox, colors, false);
		ApplyTextBoxTheme(m_authorTextBox, colors, true);
		// The editor panels wrap their inner control with 1 px of padding, so the panel's back
		// colour shows as a one-pixel border around it.
		m_descriptionEditorPanel.BackColor = GetEditorBorderColor(false);
		m_descriptionEditorPanel.Padding = new Padding(1);
		m_authorEditorPanel.BackColor = GetEditorBorderColor(true);
		m_authorEditorPanel.Padding = new Padding(1);
		m_testListEditorPanel.BackColor = GetEditorBorderColor(false);
		m_testListEditorPanel.Padding = new Padding(1);
		m_testComboEditorPanel.BackColor = GetEditorBorderColor(false);
		m_testComboEditorPanel.Padding = new Padding(1);
		ApplyComboTheme(m_testListComboBox, colors);
		ApplyComboTheme(m_testComboComboBox, colors);
		// Configured rows are themed after the fixed controls, using the freshly stored palette
		// and area background.
		ApplyConfiguredPropertyTheme();
		m_testListComboBox.Invalidate();
		m_testComboComboBox.Invalidate();
		m_separator.Invalidate();
	}

	/// <summary>
	/// Dark palettes and read-only documents use the plain Background colour; only an editable
	/// document in a light palette gets SurfaceBackground.
	/// </summary>
	private Color GetPropertyAreaBackground()
	{
		return IsDarkThemePalette() || m_loadedValues.IsReadOnly
			? m_currentColors.Background
			: m_currentColors.SurfaceBackground;
	}

	/// <summary>
	/// Recomputes the area background from the current palette and read-only state and repaints
	/// only the controls that use it; several controls are null-checked here, which ApplyTheme does
	/// not do.
	/// </summary>
	private void ApplyPropertyAreaBackgrounds()
	{
		m_propertyAreaBackground = GetPropertyAreaBackground();
		m_separator.BackColor = m_propertyAreaBackground;
		m_contentPanel.BackColor = m_propertyAreaBackground;
		m_previewContainer.BackColor = m_propertyAreaBackground;
		m_propertyTable.BackColor = m_propertyAreaBackground;
		m_propertyTableHost.BackColor = m_propertyAreaBackground;
		m_noDocumentPanel.BackColor = m_propertyAreaBackground;
		m_noDocumentLabel.BackColor = m_propertyAreaBackground;
		m_labelResizeHandle.BackColor = m_propertyAreaBackground;
		if (m_documentCategoryLabel != null)
		{
			m_documentCategoryLabel.BackColor = m_propertyAreaBackground;
		}

		if (m_massValueLabel != null)
		{
			m_massValueLabel.BackColor = m_propertyAreaBackground;
		}

		if (m_massEditorPanel != null)
		{
			m_massEditorPanel.BackColor = m_propertyAreaBackground;
		}

		if (m_actionPanel != null)
		{
			m_actionPanel.BackColor = m_propertyAreaBackground;
		}

		if (m_testBoolCheckBox != null)
		{
			m_testBoolCheckBox.BackColor = m_propertyAreaBackground;
		}
	}

	/// <summary>
	/// Each row is themed by the first editor kind it has, checked in order: text box, tree
	/// drop-down, combo box, material pair, mass label, then check box.
	/// </summary>
	private void ApplyConfiguredPropertyTheme()
	{
		foreach (var row in m_configuredPropertyRows)
		{
			ApplyLabelTheme(row.Label, m_currentColors, row.Property.IsReadOnly, m_hoveredPropertyLabels.Contains(row.Label));
			ApplyExpressionIndicatorTheme(row.ExpressionIndicator, row.Property.IsReadOnly, row.ExpressionIndicatorHovered);

			if (row.TextBox != null)
			{
				ApplyTextBoxTheme(row.TextBox, m_currentColors, row.TextBox.ReadOnly);
				row.EditorHost.BackColor = GetEditorBorderColor(row.TextBox.ReadOnly);
				// The extra bottom pixel of padding makes the host's border colour one pixel
				// thicker beneath the editor than on its other three sides.
				row.EditorHost.Padding = new Padding(1, 1, 1, 2);
				// Refreshes the type-conflict indicator after the text box colours have changed.
				UpdateTypeConflictIndicator(row, null);
			}
			else if (row.TreeDropDown != null)
			{
				bool readOnly = row.TreeDropDown.IsReadOnly;
				row.TreeDropDown.TextBackColor = m_currentColors.ComboBoxBackground;
				row.TreeDropDown.TextForeColor = m_currentColors.ComboBoxForeground;
				row.TreeDropDown.ReadOnlyBackColor = m_currentColors.ReadOnlyTextBoxBackground;
				row.TreeDropDown.ReadOnlyForeColor = GetReadOnlyEditorTextColor(m_currentColors);
				row.TreeDropDown.SelectionBackColor = m_currentColors.ButtonHoverBackground;
				row.TreeDropDown.SelectionForeColor = m_currentColors.ButtonForeground;
				row.TreeDropDown.Invalidate();
				row.EditorHost.BackColor = GetEditorBorderColor(readOnly);
				row.EditorHost.Padding = new Padding(1, 1, 1, 2);
			}
			else if (row.ComboBox != null)
			{
				bool readOnly = row.ComboBox?.IsReadOnly == true;
				if (row.ComboBox is PropertyPanelControl.ApplyShortcutComboBox acb)
					acb.HasCategoryItems = HasCategoryItems(row.Property.ListItems);
				Color targetBack = readOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.ComboBoxBackground;
				Color targetFore = readOnly ? GetReadOnlyEditorTextColor(m_currentColors) : m_currentColors.ComboBoxForeground;

				// Only reapply combo styling when theme colors have actually changed.
				if (row.ComboBox.BackColor != targetBack || row.ComboBox.ForeColor != targetFore)
				{
					ApplyComboTheme(row.ComboBox, m_currentColors);
				}
				row.EditorHost.BackColor = GetEditorBorderColor(readOnly);
				row.EditorHost.Padding = new Padding(1, 1, 1, 2);
			}
			else if (row.MaterialLibraryComboBox != null && row.MaterialComboBox != null)
			{
				bool readOnly = row.MaterialLibraryComboBox.IsReadOnly;
				ApplyComboTheme(row.MaterialLibraryComboBox, m_currentColors);
				ApplyComboTheme(row.MaterialComboBox, m_currentColors);
				row.EditorHost.BackColor = GetEditorBorderColor(readOnly);
				row.EditorHost.Padding = new Padding(1);
			}
			else if (row.MassValueLabel != null)
			{
				row.EditorHost.BackColor = m_propertyAreaBackground;
				row.MassValueLabel.BackColor = m_propertyAreaBackground;
				row.MassValueLabel.ForeColor = m_currentColors.ReadOnlyTextBoxForeground;
				if (row.MassUpdateButton != null)
				{
					ApplyButtonTheme(row.MassUpdateButton, m_currentColors);
				}
			}
			else if (row.CheckBox != null)
			{
				row.EditorHost.BackColor = m_propertyAreaBackground;
				row.CheckBox.BackColor = m_propertyAreaBackground;
				row.CheckBox.ForeColor = m_currentColors.ForegroundText;
				row.CheckBox.FlatAppearance.BorderColor = m_currentColors.EditorBorder;
				row.CheckBox.FlatAppearance.CheckedBackColor = Color.White;
				row.CheckBox.FlatAppearance.MouseOverBackColor = m_currentColors.ButtonHoverBackground;
			}
		}

		Color labelColor = IsDarkThemePalette() ? Color.White : Color.Black;
		foreach (var groupRow in m_configuredGroupRows)
		{
			// Here the expanded flag is looked up by groupRow.GroupIndex, and an out-of-range
			// index is again treated as collapsed.
			bool expanded = groupRow.GroupIndex < m_configuredGroupExpandedStates.Count && m_configuredGroupExpandedStates[groupRow.GroupIndex];
			ApplyGroupToggleTheme(groupRow.ToggleButton, expanded);
			groupRow.HeaderLabel.BackColor = m_propertyAreaBackground;
			groupRow.HeaderLabel.ForeColor = labelColor;
		}

		foreach (var sep in m_configuredGroupSeparators)
		{
			sep.BackColor = m_propertyAreaBackground;
			sep.Invalidate();
		}
	}

	/// <summary>
	/// Records each label's read-only state in m_propertyLabelReadOnlyStates. Hover colour takes
	/// precedence over the read-only grey.
	/// </summary>
	private void ApplyLabelTheme(Label label, PanelColors colors, bool readOnly = false, bool hovered = false)
	{
		m_propertyLabelReadOnlyStates[label] = readOnly;
		label.BackColor = m_propertyAreaBackground;
		label.ForeColor = hovered
			? GetHoveredPropertyLabelColor(readOnly)
			: readOnly
				? BlendColor(Color.Gray, colors.LabelText, 0.25f)
				: colors.LabelText;
		// Only a label currently showing the hover font is switched back to the regular font, so
		// labels with any other font keep it.
		if (hovered) label.Font = m_propertyLabelHoverFont;
		else if (label.Font == m_propertyLabelHoverFont) label.Font = m_propertyLabelRegularFont;
	}

	/// <summary>
	/// Every flat-appearance colour equals the panel background, so hovering or pressing the button
	/// gives no visual feedback; only its image shows expanded or collapsed.
	/// </summary>
	private void ApplyGroupToggleTheme(Button button, bool expanded)
	{
		button.BackColor = m_currentColors.Background;
		button.FlatStyle = FlatStyle.Flat;
		button.FlatAppearance.BorderSize = 0;
		button.FlatAppearance.BorderColor = m_currentColors.Background;
		button.FlatAppearance.MouseOverBackColor = m_currentColors.Background;
		button.FlatAppearance.MouseDownBackColor = m_currentColors.Background;
		button.Text = string.Empty;
		button.ImageAlign = ContentAlignment.MiddleCenter;
		button.Padding = Padding.Empty;
		button.Left = 0;
		// Expanded buttons sit 5 px from the top and collapsed ones 2 px.
		button.Top = expanded ? 5 : 2;
		RefreshGroupButtonImage(button, expanded, false);
	}

	/// <summary>
	/// Example at 30%: blending a read-only foreground of 100 towards a text foreground of 200
	/// gives 100 + 100 × 0.30 = 130 in each channel.
	/// </summary>
	private Color GetReadOnlyEditorTextColor(PanelColors colors)
	{
		// In dark mode blend the readonly text toward the normal text color.
		return IsDarkThemePalette()
			? BlendColor(colors.ReadOnlyTextBoxForeground, colors.TextBoxForeground, 0.30f)
			: colors.ReadOnlyTextBoxForeground;
	}

	/// <summary>
	/// In a light palette the border colour equals the area background, which makes the 1 px editor
	/// border invisible.
	/// </summary>
	private Color GetEditorBorderColor(bool readOnly)
	{
		return IsDarkThemePalette()
			? (readOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.TextBoxBackground)
			: m_propertyAreaBackground;
	}

	/// <summary>
	/// Hover colour overrides the auto-size active colour. The source icon is loaded once and
	/// cached in m_expressionIndicatorSourceImage.
	/// </summary>
	private void ApplyExpressionIndicatorTheme(PictureBox? indicator, bool readOnly, bool hovered = false)
	{
		if (indicator == null)
			return;

		indicator.BackColor = Color.Transparent;
		bool isActive = !hovered && IsAutoSizeActiveForCurrentDocument();
		Color iconColor = hovered
			? GetHoverIconColor()
			: isActive ? s_autoSizeActiveIndicatorColor : GetPropertyLabelBaseColor(readOnly);
		// The previous themed bitmap is disposed before a new one is created, because a fresh
		// bitmap is generated on every call.
		indicator.Image?.Dispose();
		indicator.Image = ThemeImageHelper.CreateThemedBitmapAtNativeSize(
			m_expressionIndicatorSourceImage
			??= ThemeImageHelper.LoadResourceBitmap("Fx1515.png")!,
			iconColor,
			true);
	}

	private Color GetPropertyLabelBaseColor(bool readOnly)
	{
		// In a light palette, read-only labels use the read-only text box foreground. In a dark
		// palette they use grey blended 25% towards the label text.
		return readOnly
			? (IsDarkThemePalette() ? BlendColor(Color.Gray, m_currentColors.LabelText, 0.25f) : m_currentColors.ReadOnlyTextBoxForeground)
			: m_currentColors.LabelText;
	}

	private Color GetHoveredPropertyLabelColor(bool readOnly)
	{
		// Moves the base label colour 70% of the way towards ForegroundText, so hovering shows
		// clearly but still differs for read-only labels.
		return BlendColor(GetPropertyLabelBaseColor(readOnly), m_currentColors.ForegroundText, 0.70f);
	}

	private void ApplyTextBoxTheme(TextBox textBox, PanelColors colors, bool readOnly)
	{
		textBox.BackColor = readOnly ? colors.ReadOnlyTextBoxBackground : colors.TextBoxBackground;
		textBox.ForeColor = readOnly ? GetReadOnlyEditorTextColor(colors) : colors.TextBoxForeground;
	}

	/// <summary>
	/// Static, so it depends only on the palette passed in and not on the stored theme state.
	/// </summary>
	private static void ApplyButtonTheme(Button button, PanelColors colors)
	{
		button.BackColor = colors.ButtonBackground;
		button.ForeColor = colors.ButtonForeground;
		button.FlatStyle = FlatStyle.Flat;
		button.FlatAppearance.BorderColor = colors.ButtonBorder;
		button.FlatAppearance.MouseOverBackColor = colors.ButtonHoverBackground;
		button.FlatAppearance.MouseDownBackColor = colors.ButtonPressedBackground;
	}

	/// <summary>
	/// All state colours equal the toolbar background, so the button shows no hover or press
	/// colour; hover feedback comes from UpdateButtonImages recolouring the icon instead.
	/// </summary>
	private void ApplyUpdateButtonTheme(Button button, PanelColors colors)
	{
		button.BackColor = colors.ToolbarBackground;
		button.FlatStyle = FlatStyle.Flat;
		button.FlatAppearance.BorderSize = 0;
		button.FlatAppearance.BorderColor = colors.ToolbarBackground;
		button.FlatAppearance.CheckedBackColor = colors.ToolbarBackground;
		button.FlatAppearance.MouseOverBackColor = colors.ToolbarBackground;
		button.FlatAppearance.MouseDownBackColor = colors.ToolbarBackground;
		button.Text = string.Empty;
		button.ImageAlign = ContentAlignment.MiddleCenter;
		button.Padding = Padding.Empty;
	}

	private void ApplyMenuButtonTheme(Button button, PanelColors colors)
	{
		// A null button is skipped, unlike the other button theming helpers.
		if (button == null)
			return;

		button.BackColor = colors.ToolbarBackground;
		button.ForeColor = colors.LabelText;
		button.FlatStyle = FlatStyle.Flat;
		button.FlatAppearance.BorderSize = 0;
		button.FlatAppearance.BorderColor = colors.ToolbarBackground;
		button.FlatAppearance.CheckedBackColor = colors.ToolbarBackground;
		button.FlatAppearance.MouseOverBackColor = colors.ToolbarBackground;
		button.FlatAppearance.MouseDownBackColor = colors.ToolbarBackground;
		button.Text = string.Empty;
		button.ImageAlign = ContentAlignment.MiddleCenter;
		button.Padding = Padding.Empty;
	}

	/// <summary>
	/// Icons take the hover colour (white on dark, black on light) while hovered and the label text
	/// colour otherwise.
	/// </summary>
	private void UpdateButtonImages()
	{
		Color updateIconColor = m_isUpdateButtonHovered
			? GetHoverIconColor()
			: m_currentColors.LabelText;
		Color menuIconColor = m_isMenuButtonHovered
			? GetHoverIconColor()
			: m_currentColors.LabelText;

		AssignButtonImage(m_updateButton, ref m_updateButtonSourceImage, "Update.png", 22, updateIconColor, false, m_isUpdateButtonHovered);
		AssignButtonImage(m_menuButton, ref m_menuButtonSourceImage, "Settingswheel.png", 22, menuIconColor, true, m_isMenuButtonHovered);

		if (m_canApply)
		{
			AssignButtonImage(
				m_applyButton,
				ref m_applyButtonSourceImage,
				"Apply.png",
				Math.Max(14, m_applyButton.Height - GroupSeparatorRowHeight),
				m_currentColors.ButtonForeground,
				true);
		}
		else
		{
			// When applying is not possible the icon is removed first and disposed afterwards, so
			// the button never holds a disposed image.
			Image? existing = m_applyButton.Image;
			m_applyButton.Image = null;
			existing?.Dispose();
		}
	}

	private void AssignButtonImage(Button button, ref Bitmap? sourceImage, string fileName, int targetHeight, Color iconColor, bool preserveText, bool forceOpaque = false)
	{
		// The ref field caches the loaded resource, so the file is read once and later calls only
		// retint it.
		sourceImage ??= ThemeImageHelper.LoadResourceBitmap(fileName);
		if (sourceImage == null)
		{
			if (!preserveText)
			{
				// With no source image and preserveText false, the button falls back to the text
				// "Update", whichever button is passed.
				button.Text = "Update";
			}
			button.Image?.Dispose();
			button.Image = null;
			return;
		}

		Image? previous = button.Image;
		// The new image is assigned before the previous one is disposed, so the button never
		// paints with a disposed image.
		button.Image = ThemeImageHelper.CreateThemedBitmap(sourceImage, targetHeight, iconColor, forceOpaque);
		previous?.Dispose();

		if (!preserveText)
		{
			button.Text = string.Empty;
		}
	}

	private Color GetHoverIconColor()
	{
		return IsDarkThemePalette() ? Color.White : Color.Black;
	}

	private bool IsDarkThemePalette()
	{
		// GetBrightness returns HSL lightness from 0 to 1; for example a background of (30,30,30)
		// gives about 0.12 and counts as dark.
		return m_currentColors.Background.GetBrightness() < 0.5f;
	}

	/// <summary>
	/// Linear per-channel blend: amount 0 returns baseColor's RGB and 1 returns overlayColor's RGB.
	/// Alpha is always 255.
	/// </summary>
	private static Color BlendColor(Color baseColor, Color overlayColor, float amount)
	{
		float clamped = Math.Clamp(amount, 0f, 1f);
		// Example: gray 128 blended 25% towards 255 gives 128 + 127 × 0.25 = 159.75, which rounds
		// to 160. Clamping the amount keeps every channel between its two inputs, so it stays
		// within 0 to 255.
		int red = (int) Math.Round(baseColor.R + ((overlayColor.R - baseColor.R) * clamped));
		int green = (int) Math.Round(baseColor.G + ((overlayColor.G - baseColor.G) * clamped));
		int blue = (int) Math.Round(baseColor.B + ((overlayColor.B - baseColor.B) * clamped));
		return Color.FromArgb(red, green, blue);
	}

}
