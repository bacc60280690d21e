/*
 * Checks and saves the property editor form into the dialog's in-memory property definitions, and
 * runs the linked-list mapping editor next to it. TryCommitPropertyEdits reads the text boxes,
 * check boxes and combo boxes. It shows a warning and stops on bad input; otherwise it updates the
 * selected definition or appends a new one, then rebuilds and reselects the property list. In the
 * list combo box, indexes 0 and 1 are fixed options (1 means linked lists) and list definitions
 * follow them. Type and read-only changes enable or disable that combo and, through it, the
 * linked-list controls. Mappings are held as clones in ListViewItem.Tag, kept sorted by value, and
 * edited through a modal form built in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
	internal sealed partial class ConfigurationDialog: Form
	{
		/// <summary>
		/// Returns true when there is nothing to save or the save worked, and false after a
		/// warning. On false no definition has changed, because every check that can fail runs
		/// before a definition is touched.
		/// </summary>
		private bool TryCommitPropertyEdits(bool showSavedMessage)
		{
			string propertyName = m_propertyNameTextBox.Text?.Trim();
			string displayName = m_propertyDisplayNameTextBox.Text?.Trim();
			// The form counts as filled when either name box has text or a definition is selected,
			// so an untouched blank editor is skipped instead of rejected.
			bool hasPropertyFormContent = !(string.IsNullOrWhiteSpace(propertyName) && string.IsNullOrWhiteSpace(displayName))
				|| m_selectedPropertyId.HasValue;

			if (!hasPropertyFormContent)
				return true;

			// Name and display name are checked first, so even special definitions need both boxes
			// filled.
			if (string.IsNullOrWhiteSpace(propertyName))
			{
				MessageBox.Show(this, "Please enter a property name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}

			if (string.IsNullOrWhiteSpace(displayName))
			{
				MessageBox.Show(this, "Please enter a property display name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}

			bool isCustom = m_isCustomPropertyCheckBox.Checked;
			PropertyPanelPropertyDefinition selectedProperty = null;
			// A special definition found by the selected id only takes the display name and
			// tooltip. Its name, type, list and hide-rule fields on the form are ignored, and the
			// catalog checks below are not run for it.
			bool isSpecialProperty = m_selectedPropertyId.HasValue
				&& TryGetPropertyDefinitionById(m_selectedPropertyId.Value, out selectedProperty)
				&& IsSpecialPropertyDefinition(selectedProperty);
			if (isSpecialProperty)
			{
				selectedProperty.DisplayName = displayName;
				selectedProperty.Tooltip = m_propertyTooltipTextBox.Text.Trim();
				RefreshPropertyList();
				SelectPropertyById(selectedProperty.Id);
				return true;
			}

			// A custom name must be in neither catalog; for example, a name found in
			// InventorStandardPropertyCatalog is refused when marked custom. A non-custom name
			// must be in the standard catalog and not in the special one.
			if (isCustom)
			{
				if (InventorStandardPropertyCatalog.Contains(propertyName) || SpecialPropertyCatalog.Contains(propertyName))
				{
					MessageBox.Show(
						this,
						"Custom property names must not match predefined standard or special property names.",
						"Flow",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					return false;
				}
			}
			else
			{
				if (SpecialPropertyCatalog.Contains(propertyName))
				{
					MessageBox.Show(
						this,
						"Special properties are added from Document Categories > Group Definition, not from the Properties list.",
						"Flow",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					return false;
				}

				if (!InventorStandardPropertyCatalog.Contains(propertyName))
				{
					MessageBox.Show(
						this,
						"Standard properties must match a predefined Inventor standard property name.",
						"Flow",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					return false;
				}
			}

			// Linked lists only apply when the list combo is enabled (Text type, not read-only)
			// and index 1 is selected. The mappings are read from the list view in every case but
			// are stored only in that case.
			bool useLinkedLists = m_propertyListComboBox.Enabled && IsLinkedListsSelected();
			string linkedListPropertyName = m_linkedListPropertyTextBox.Text.Trim();
			List<PropertyPanelLinkedListMapping> linkedListMappings = GetLinkedListMappingsFromListView();
			if (useLinkedLists)
			{
				if (string.IsNullOrWhiteSpace(linkedListPropertyName))
				{
					MessageBox.Show(this, "Please enter a value for \"Linked list based on iProperty\".", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					m_linkedListPropertyTextBox.Focus();
					return false;
				}

				if (linkedListMappings.Count == 0)
				{
					MessageBox.Show(this, "Please add at least one Property Value / List mapping for the linked list.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					m_addLinkedListMappingButton.Focus();
					return false;
				}

				// Every mapping needs a list; choosing the blank first entry in the mapping dialog
				// gives a null ListId, which this check rejects.
				if (linkedListMappings.Any(m => m.ListId.HasValue == false))
				{
					MessageBox.Show(this, "One or more linked list mappings have no list assigned. Please assign a list to every mapping.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					m_addLinkedListMappingButton.Focus();
					return false;
				}
			}

			PropertyPanelPropertyDefinition target = null;
			// Linear search by id. If the selected id matches no definition, the code falls
			// through and creates a new one.
			if (m_selectedPropertyId.HasValue)
			{
				for (int i = 0; i < m_propertyDefinitions.Count; i++)
				{
					if (m_propertyDefinitions[i].Id == m_selectedPropertyId.Value)
					{
						target = m_propertyDefinitions[i];
						break;
					}
				}
			}

			if (target == null)
			{
				// A new definition takes the current counter as its id and goes to the end of the
				// sort order. The counter then skips ids that SpecialPropertyCatalog reserves,
				// e.g. id 7 is used, the counter moves to 8, and if 8 is reserved it moves on to
				// 9.
				target = new PropertyPanelPropertyDefinition
				{
					Id = m_nextPropertyId++,
					SortOrder = m_propertyDefinitions.Count
				};
				while (SpecialPropertyCatalog.IsReservedId(m_nextPropertyId))
				{
					m_nextPropertyId++;
				}
				m_propertyDefinitions.Add(target);
			}

			target.Name = propertyName;
			target.DisplayName = displayName;
			target.IsCustom = isCustom;
			target.IsReadOnly = m_isReadOnlyPropertyCheckBox.Checked;
			target.IsMandatory = m_isMandatoryCheckBox.Checked;
			target.Type = GetSelectedPropertyType();
			// All list link fields are reset first, so moving from a fixed list to linked lists,
			// or to neither, leaves no old value. At most one of the branches below then fills in
			// the chosen kind.
			target.ListId = null;
			target.UseLinkedLists = false;
			target.LinkedListPropertyName = string.Empty;
			target.LinkedListMappings.Clear();
			// Hide-rule source index 1 stores "Special": the property name is cleared and the
			// value comes from the subtype combo, or "Sheet metal" when nothing is selected there.
			// Any other index stores "Property" with name and value from the text boxes. Operator
			// index 1 stores "Is not", any other index "Is".
			bool hideSpecial = m_hideIfSourceTypeComboBox.SelectedIndex == 1;
			target.HideIfSourceType = hideSpecial ? "Special" : "Property";
			target.HideIfPropertyName = hideSpecial ? string.Empty : m_hideIfPropertyNameTextBox.Text.Trim();
			target.HideIfOperator = m_hideIfOperatorComboBox.SelectedIndex == 1 ? "Is not" : "Is";
			target.HideIfValue = hideSpecial
				? (m_hideIfSubTypeValueComboBox.SelectedItem?.ToString() ?? "Sheet metal")
				: m_hideIfValueTextBox.Text.Trim();
			target.Tooltip = m_propertyTooltipTextBox.Text.Trim();
			if (useLinkedLists)
			{
				target.UseLinkedLists = true;
				target.LinkedListPropertyName = linkedListPropertyName;
				target.LinkedListMappings = linkedListMappings;
			}
			else if (m_propertyListComboBox.Enabled
				&& m_propertyListComboBox.SelectedIndex > 1
				&& m_propertyListComboBox.SelectedItem is PropertyPanelListDefinition selectedList)
			{
				target.ListId = selectedList.Id;
			}

			// The list is rebuilt before reselecting because a new or renamed entry can change its
			// place in the display order.
			RefreshPropertyList();
			SelectPropertyById(target.Id);
			// No message is shown here; the flag only sends focus back to the display name box.
			if (showSavedMessage)
			{
				m_propertyDisplayNameTextBox.Focus();
			}
			return true;
		}

		private void SelectPropertyListById(int listId)
		{
			// The loop starts at 1 because index 0 is a fixed option; the type test skips the
			// linked-lists entry. An id with no matching list falls back to index 0.
			for (int i = 1; i < m_propertyListComboBox.Items.Count; i++)
			{
				if (m_propertyListComboBox.Items[i] is PropertyPanelListDefinition list && list.Id == listId)
				{
					m_propertyListComboBox.SelectedIndex = i;
					return;
				}
			}

			m_propertyListComboBox.SelectedIndex = 0;
		}

		private void SelectPropertyById(int propertyId)
		{
			// Positions in m_propertyListBox are taken to follow GetDisplayOrderedList, so the
			// index found there is used as is. An unknown id leaves the selection unchanged.
			var ordered = GetDisplayOrderedList();
			for (int i = 0; i < ordered.Count; i++)
			{
				if (ordered[i].Id == propertyId)
				{
					m_propertyListBox.SelectedIndex = i;
					return;
				}
			}
		}

		private PropertyPanelPropertyType GetSelectedPropertyType()
		{
			// Index 1 gives Number, 2 gives YesNo, and any other index, including -1 for no
			// selection, gives Text. SetSelectedPropertyType below maps the other way.
			switch (m_propertyTypeComboBox.SelectedIndex)
			{
				case 1:
					return PropertyPanelPropertyType.Number;
				case 2:
					return PropertyPanelPropertyType.YesNo;
				default:
					return PropertyPanelPropertyType.Text;
			}
		}

		private void SetSelectedPropertyType(PropertyPanelPropertyType propertyType)
		{
			switch (propertyType)
			{
				case PropertyPanelPropertyType.Number:
					m_propertyTypeComboBox.SelectedIndex = 1;
					break;
				case PropertyPanelPropertyType.YesNo:
					m_propertyTypeComboBox.SelectedIndex = 2;
					break;
				default:
					m_propertyTypeComboBox.SelectedIndex = 0;
					break;
			}
		}

		private void PropertyTypeOrReadOnly_Changed(object sender, EventArgs e)
		{
			// Only Text properties that are not read-only can use a list. Disabling the combo also
			// resets it to index 0. Mandatory is unchecked and disabled for YesNo or read-only.
			// The linked-list controls then follow the combo's new state.
			bool isText = m_propertyTypeComboBox.SelectedIndex == 0;
			bool isReadOnly = m_isReadOnlyPropertyCheckBox.Checked;
			bool isMandatoryChecked = m_isMandatoryCheckBox.Checked;
			bool isYesNo = m_propertyTypeComboBox.SelectedIndex == 2;
			m_propertyListComboBox.Enabled = isText && !isReadOnly;
			if (!m_propertyListComboBox.Enabled)
			{
				m_propertyListComboBox.SelectedIndex = 0;
			}
			m_isMandatoryCheckBox.Enabled = !isYesNo && !isReadOnly;
			if (isYesNo || isReadOnly)
			{
				m_isMandatoryCheckBox.Checked = false;
			}
			UpdateLinkedListControlsState();
		}

		private bool IsLinkedListsSelected()
		{
			return m_propertyListComboBox.SelectedIndex == 1;
		}

		private void UpdateLinkedListControlsState()
		{
			// The linked-list inputs are enabled only while the combo is enabled and on index 1.
			bool enabled = m_propertyListComboBox.Enabled && IsLinkedListsSelected();
			m_linkedListPropertyLabel.Enabled = enabled;
			m_linkedListPropertyTextBox.Enabled = enabled;
			m_linkedListMappingsListView.Enabled = enabled;
			m_addLinkedListMappingButton.Enabled = enabled;
			UpdateLinkedListMappingButtonState();
		}

		private void PropertyListComboBox_DrawItem(object sender, DrawItemEventArgs e)
		{
			// Owner-draw handler. The background is drawn before the index check so that an index
			// of -1 still gets a cleared area.
			e.DrawBackground();
			if (e.Index < 0)
			{
				return;
			}

			object item = m_propertyListComboBox.Items[e.Index];
			string text = item is PropertyPanelListDefinition list ? list.Name : (item?.ToString() ?? string.Empty);
			// The two fixed options are drawn bold; list definitions show their Name and other
			// items their ToString text. The bold font is made on each draw and disposed in
			// finally, while e.Font is left alone because it was not created here.
			bool isSpecialOption = e.Index == 0 || e.Index == 1;
			Font drawFont = isSpecialOption ? new Font(e.Font, FontStyle.Bold) : e.Font;
			try
			{
				TextRenderer.DrawText(e.Graphics, text, drawFont, e.Bounds, e.ForeColor, TextFormatFlags.Left);
			}
			finally
			{
				if (isSpecialOption)
				{
					drawFont.Dispose();
				}
			}

			e.DrawFocusRectangle();
		}

		/// <summary>
		/// Compares the given mappings with the list view contents pairwise, by exact value and
		/// ListId; null counts as empty. The list view side comes back sorted ignoring case, so the
		/// given list only matches when sorted the same way. For example, "a"→1 against "a"→1 is
		/// true, but "A"→1 against "a"→1 is false.
		/// </summary>
		private bool LinkedListMappingsMatch(IReadOnlyList<PropertyPanelLinkedListMapping> mappings)
		{
			List<PropertyPanelLinkedListMapping> currentMappings = GetLinkedListMappingsFromListView();
			if ((mappings?.Count ?? 0) != currentMappings.Count)
			{
				return false;
			}

			for (int i = 0; i < currentMappings.Count; i++)
			{
				PropertyPanelLinkedListMapping left = mappings[i];
				PropertyPanelLinkedListMapping right = currentMappings[i];
				if (!string.Equals(left.Value, right.Value, StringComparison.Ordinal)
					|| left.ListId != right.ListId)
				{
					return false;
				}
			}

			return true;
		}

		private void LoadLinkedListMappings(IReadOnlyList<PropertyPanelLinkedListMapping> mappings)
		{
			// The flag is raised around the bulk reload and lowered before the button state is
			// refreshed.
			m_ignoreLinkedListMappingEvents = true;
			m_linkedListMappingsListView.BeginUpdate();
			m_linkedListMappingsListView.Items.Clear();

			if (mappings != null)
			{
				// Clones are stored, sorted by value ignoring case, so later edits to row tags do
				// not change the caller's objects.
				foreach (PropertyPanelLinkedListMapping mapping in mappings.OrderBy(mapping => mapping.Value, StringComparer.OrdinalIgnoreCase))
				{
					AddLinkedListMappingItem(mapping.Clone());
				}
			}

			m_linkedListMappingsListView.EndUpdate();
			m_ignoreLinkedListMappingEvents = false;
			UpdateLinkedListMappingButtonState();
		}

		private void AddLinkedListMappingItem(PropertyPanelLinkedListMapping mapping)
		{
			// Column 0 shows the value and column 1 the list name. Reads go through the mapping in
			// Tag, not the shown text.
			var item = new ListViewItem(mapping.Value ?? string.Empty);
			item.SubItems.Add(GetListName(mapping.ListId));
			item.Tag = mapping;
			m_linkedListMappingsListView.Items.Add(item);
		}

		/// <summary>
		/// A null id, or an id matching no list definition, shows as empty text.
		/// </summary>
		private string GetListName(int? listId)
		{
			if (!listId.HasValue)
			{
				return string.Empty;
			}

			foreach (PropertyPanelListDefinition definition in m_listDefinitions)
			{
				if (definition.Id == listId.Value)
				{
					return definition.Name;
				}
			}

			return string.Empty;
		}

		private List<PropertyPanelLinkedListMapping> GetLinkedListMappingsFromListView()
		{
			// Returns clones sorted by value ignoring case, and skips rows whose Tag is not a
			// mapping, so callers may change the result freely.
			var result = new List<PropertyPanelLinkedListMapping>(m_linkedListMappingsListView.Items.Count);
			foreach (ListViewItem item in m_linkedListMappingsListView.Items)
			{
				if (item.Tag is PropertyPanelLinkedListMapping mapping)
				{
					result.Add(mapping.Clone());
				}
			}

			result.Sort((left, right) => string.Compare(left.Value, right.Value, StringComparison.OrdinalIgnoreCase));
			return result;
		}

		private void LinkedListMappingsListView_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateLinkedListMappingButtonState();
		}

		private void UpdateLinkedListMappingButtonState()
		{
			// Edit and delete need linked lists to be active and a row to be selected.
			bool hasSelection = m_propertyListComboBox.Enabled && IsLinkedListsSelected() && m_linkedListMappingsListView.SelectedItems.Count > 0;
			m_editLinkedListMappingButton.Enabled = hasSelection;
			m_deleteLinkedListMappingButton.Enabled = hasSelection;
		}

		private void PropertyNameTextBox_Leave(object sender, EventArgs e)
		{
			// When focus leaves the name box, its text is copied into an empty display name box.
			// An existing display name is kept.
			if (string.IsNullOrWhiteSpace(m_propertyDisplayNameTextBox.Text) && !string.IsNullOrWhiteSpace(m_propertyNameTextBox.Text))
			{
				m_propertyDisplayNameTextBox.Text = m_propertyNameTextBox.Text;
			}
		}

		private void AddLinkedListMappingButton_Click(object sender, EventArgs e)
		{
			if (TryEditLinkedListMapping(null, out PropertyPanelLinkedListMapping mapping))
			{
				AddOrReplaceLinkedListMapping(mapping, null);
			}
		}

		private void EditLinkedListMappingButton_Click(object sender, EventArgs e)
		{
			// Only the first selected row is edited.
			if (m_linkedListMappingsListView.SelectedItems.Count == 0 || !(m_linkedListMappingsListView.SelectedItems[0].Tag is PropertyPanelLinkedListMapping existingMapping))
			{
				return;
			}

			if (TryEditLinkedListMapping(existingMapping, out PropertyPanelLinkedListMapping mapping))
			{
				AddOrReplaceLinkedListMapping(mapping, m_linkedListMappingsListView.SelectedItems[0]);
			}
		}

		private void DeleteLinkedListMappingButton_Click(object sender, EventArgs e)
		{
			if (m_linkedListMappingsListView.SelectedItems.Count == 0)
			{
				return;
			}

			// Removing a row keeps the rest in sorted order, so no re-sort is needed here.
			m_linkedListMappingsListView.Items.Remove(m_linkedListMappingsListView.SelectedItems[0]);
			UpdatePropertyEditorButtonState();
			UpdateLinkedListMappingButtonState();
		}

		private void AddOrReplaceLinkedListMapping(PropertyPanelLinkedListMapping mapping, ListViewItem existingItem)
		{
			// A replaced row gets its text, list column and Tag updated in place. The whole view
			// is then rebuilt sorted, because a changed value can move the row.
			if (existingItem != null)
			{
				existingItem.Text = mapping.Value ?? string.Empty;
				existingItem.SubItems[1].Text = GetListName(mapping.ListId);
				existingItem.Tag = mapping;
			}
			else
			{
				AddLinkedListMappingItem(mapping);
			}

			SortLinkedListMappingItems();
			UpdatePropertyEditorButtonState();
		}

		private void SortLinkedListMappingItems()
		{
			// Reads sorted clones and reloads them, which clones them again. The rows are
			// recreated, so no row stays selected.
			List<PropertyPanelLinkedListMapping> sorted = GetLinkedListMappingsFromListView();
			LoadLinkedListMappings(sorted);
		}

		private bool TryEditLinkedListMapping(PropertyPanelLinkedListMapping existingMapping, out PropertyPanelLinkedListMapping mapping)
		{
			// Builds a modal form in code. Cancel returns false with mapping null. Save returns a
			// new mapping with the trimmed value and the chosen list, and an empty value is
			// accepted.
			mapping = null;

			using (var dialog = new Form())
			{
				dialog.Width = 420;
				dialog.Height = 175;
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.Text = existingMapping == null ? "Add Linked List Mapping" : "Edit Linked List Mapping";
				dialog.StartPosition = FormStartPosition.CenterParent;
				dialog.ShowIcon = false;
				dialog.ShowInTaskbar = false;

				var valueLabel = new Label { Left = 20, Top = 22, Width = 110, Text = "Property Value:" };
				var valueTextBox = new TextBox { Left = 140, Top = 18, Width = 230, Text = existingMapping?.Value ?? string.Empty };
				var listLabel = new Label { Left = 20, Top = 56, Width = 110, Text = "List:" };
				var listComboBox = new ComboBox { Left = 140, Top = 52, Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
				listComboBox.Items.Add(string.Empty);
				// Lists are sorted by name ignoring case, after a blank entry at index 0. An
				// existing ListId that matches no definition leaves the blank entry selected.
				foreach (PropertyPanelListDefinition definition in m_listDefinitions.OrderBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase))
				{
					listComboBox.Items.Add(definition);
				}
				listComboBox.DisplayMember = nameof(PropertyPanelListDefinition.Name);
				listComboBox.SelectedIndex = 0;
				if (existingMapping?.ListId != null)
				{
					for (int i = 1; i < listComboBox.Items.Count; i++)
					{
						if (listComboBox.Items[i] is PropertyPanelListDefinition definition && definition.Id == existingMapping.ListId.Value)
						{
							listComboBox.SelectedIndex = i;
							break;
						}
					}
				}

				// The buttons' DialogResult closes the form with that result; AcceptButton and
				// CancelButton bind Enter and Escape to them.
				var saveButton = new Button { Text = "Save", Left = 190, Width = 80, Top = 92, DialogResult = DialogResult.OK };
				var cancelButton = new Button { Text = "Cancel", Left = 290, Width = 80, Top = 92, DialogResult = DialogResult.Cancel };

				// The theme is applied to the dialog as a whole, then the colors of single
				// controls are set from m_currentColors.
				ApplyThemeToControl(dialog);
				dialog.BackColor = m_currentColors.Background;
				dialog.ForeColor = m_currentColors.ForegroundText;
				valueLabel.ForeColor = m_currentColors.LabelText;
				listLabel.ForeColor = m_currentColors.LabelText;
				valueTextBox.BackColor = m_currentColors.TextBoxBackground;
				valueTextBox.ForeColor = m_currentColors.TextBoxForeground;
				listComboBox.BackColor = m_currentColors.TextBoxBackground;
				listComboBox.ForeColor = m_currentColors.TextBoxForeground;
				ApplyThemeToButton(saveButton);
				ApplyThemeToButton(cancelButton);

				dialog.Controls.Add(valueLabel);
				dialog.Controls.Add(valueTextBox);
				dialog.Controls.Add(listLabel);
				dialog.Controls.Add(listComboBox);
				dialog.Controls.Add(saveButton);
				dialog.Controls.Add(cancelButton);
				dialog.AcceptButton = saveButton;
				dialog.CancelButton = cancelButton;

				// The using block disposes the form on every path, after the chosen values have
				// been read.
				if (dialog.ShowDialog(this) != DialogResult.OK)
				{
					return false;
				}

				mapping = new PropertyPanelLinkedListMapping
				{
					Value = valueTextBox.Text.Trim(),
					ListId = (listComboBox.SelectedItem as PropertyPanelListDefinition)?.Id
				};
				return true;
			}
		}

		private void AddPropertyButton_Click(object sender, EventArgs e)
		{
			BeginNewPropertyEdit();
		}

		private void CancelPropertyButton_Click(object sender, EventArgs e)
		{
			ClearPropertyEditor(true);
		}

		private void SavePropertyButton_Click(object sender, EventArgs e)
		{
			// The result is not used; on failure the warning has already been shown and the form
			// keeps its input.
			TryCommitPropertyEdits(showSavedMessage: true);
		}

		private void UpdateHideRuleControls()
		{
			// Source index 1 swaps the name and value text boxes for the subtype combo. The name
			// label is only touched when it is set.
			bool subType = m_hideIfSourceTypeComboBox.SelectedIndex == 1;
			if (m_hideRuleNameLabel != null)
				m_hideRuleNameLabel.Visible = !subType;
			m_hideIfPropertyNameTextBox.Visible = !subType;
			m_hideIfSubTypeValueComboBox.Visible = subType;
			m_hideIfValueTextBox.Visible = !subType;
		}

		private void ClearHideRuleButton_Click(object sender, EventArgs e)
		{
			// Resets the hide rule to the default source, operator "Is" and empty values while
			// m_ignorePropertyEvents is set, then refreshes the editor button state once.
			m_ignorePropertyEvents = true;
			m_hideIfSourceTypeComboBox.SelectedIndex = 0;
			m_hideIfPropertyNameTextBox.Text = string.Empty;
			m_hideIfOperatorComboBox.SelectedIndex = 0;
			m_hideIfValueTextBox.Text = string.Empty;
			m_hideIfSubTypeValueComboBox.SelectedIndex = 0;
			UpdateHideRuleControls();
			m_ignorePropertyEvents = false;
			UpdatePropertyEditorButtonState();
		}
	}
}
