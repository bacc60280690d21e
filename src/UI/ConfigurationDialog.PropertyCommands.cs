/*
 * Handles several commands in the configuration dialog: testing a hide rule against the active
 * document, reordering, duplicating and deleting entries in the property list, painting the up and
 * down arrow buttons, and filling the dialog from the stored configuration. Each list edit changes
 * m_propertyDefinitions first, renumbers every SortOrder to match list position, then calls
 * RefreshPropertyList and reselects or clears the editor. Deletion first collects the links, hide
 * rules and category groups that point at the property, asks for confirmation when any exist, and
 * then clears those references. The hide-rule test only reads the document and reports the result
 * in a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    // ─── ConfigurationDialog partial ────────────────────────────────────────
    // Property list editing (move / duplicate / delete), hide-rule testing,
    // editor arrow button painting and loading the stored configuration.
    internal sealed partial class ConfigurationDialog
    {

        // ─── Hide rule test ──────────────────────────────────────────────
        // Evaluates the hide rule currently shown in the editor against the
        // active document and reports whether the property would be hidden.
        private void TestHideRuleButton_Click(object sender, EventArgs e)
        {
            // A missing panel manager, application or active document all end in the same
            // information message, because the null-conditional chain yields null for each of
            // them.
            var app = m_propertyPanelManager?.InventorApp;
            if (app?.ActiveDocument == null)
            {
                MessageBox.Show(this, "No active document open to test against.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var propertyName = m_hideIfPropertyNameTextBox.Text.Trim();

            // Source index 1 tests the document type instead of an iProperty. Any other index,
            // including -1 with nothing selected, falls through to the iProperty path below.
            if (m_hideIfSourceTypeComboBox.SelectedIndex == 1)
            {
                var subType = m_hideIfSubTypeValueComboBox.SelectedItem?.ToString() ?? string.Empty;
                // Only operator index 1 means "Is not"; every other index, including no selection,
                // is treated as "Is".
                var specialOperator = m_hideIfOperatorComboBox.SelectedIndex == 1 ? "Is not" : "Is";
                var matches = false;
                // Any exception while inspecting the document is swallowed, leaving matches false,
                // so the rule is reported as if the type did not match.
                try
                {
                    switch (subType)
                    {
                        case "Sheet metal":
                            matches = app.ActiveDocument is Inventor.PartDocument sheetMetalPart
                                && sheetMetalPart.ComponentDefinition is Inventor.SheetMetalComponentDefinition;
                            break;
                        case "Weldment assembly":
                            matches = app.ActiveDocument is Inventor.AssemblyDocument weldmentAssembly
                                && weldmentAssembly.ComponentDefinition is Inventor.WeldmentComponentDefinition;
                            break;
                        case "Content Center part":
                            matches = app.ActiveDocument is Inventor.PartDocument contentPart
                                && contentPart.ComponentDefinition != null
                                && contentPart.ComponentDefinition.IsContentMember;
                            break;
                        default:
                            matches = false;
                            break;
                    }
                }
                catch
                {
                }

                // "Is" hides when the type matches and "Is not" hides when it does not. For
                // example, with "Is not" and a sheet metal part tested against "Sheet metal",
                // matches is true and the property is reported VISIBLE.
                var specialHidden = specialOperator == "Is" ? matches : !matches;
                MessageBox.Show(this,
                    $"Property would be {(specialHidden ? "HIDDEN" : "VISIBLE")}.\n\nSpecial type '{subType}' match: {matches}\nRule: Special {specialOperator} '{subType}'",
                    "Test Hide Rule", MessageBoxButtons.OK,
                    specialHidden ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                return;
            }

            // The property name is only required on the iProperty path; the special-type path
            // above ignores it.
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                MessageBox.Show(this, "Enter an iProperty name in the hide rule first.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var ruleOperator = m_hideIfOperatorComboBox.SelectedIndex == 1 ? "Is not" : "Is";
            var ruleValue = m_hideIfValueTextBox.Text.Trim();
            string documentValue = null;
            try
            {
                // Every property set is searched and the first property whose name matches,
                // ignoring case, wins. A found property never leaves documentValue null, because a
                // null value becomes an empty string, so the check after the inner loop can stop
                // the outer loop.
                foreach (Inventor.PropertySet propertySet in app.ActiveDocument.PropertySets)
                {
                    foreach (Inventor.Property property in propertySet)
                    {
                        if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            object value = property.Value;
                            // Booleans become "True" or "False", and the comparison below ignores
                            // case, so a rule value of "true" matches a true property.
                            documentValue = value is bool flag
                                ? flag.ToString()
                                : (value?.ToString() ?? string.Empty);
                            break;
                        }
                    }

                    if (documentValue != null)
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error reading property: " + ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A property that was not found compares as an empty string, so a rule "Is ''" hides
            // it, while the message shows "(not found)" instead of the empty value.
            var valueMatches = string.Equals(documentValue ?? string.Empty, ruleValue, StringComparison.OrdinalIgnoreCase);
            var hidden = ruleOperator == "Is" ? valueMatches : !valueMatches;
            var state = hidden ? "HIDDEN" : "VISIBLE";
            var shownValue = documentValue ?? "(not found)";
            MessageBox.Show(this,
                $"Property would be {state}.\n\nDocument value of '{propertyName}': '{shownValue}'\nRule: {propertyName} {ruleOperator} '{ruleValue}'",
                "Test Hide Rule", MessageBoxButtons.OK,
                hidden ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        // ─── Property list ───────────────────────────────────────────────

        private void PropertyListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Button state is refreshed before the editor is loaded, so the buttons reflect the
            // new selection even when the editor is not cleared.
            UpdatePropertyListButtonState();
            if (m_propertyListBox.SelectedItem is PropertyPanelPropertyDefinition definition)
                LoadPropertyIntoEditor(definition);
            else if (!m_selectedPropertyId.HasValue)
                ClearPropertyEditor(false);
        }

        private void MovePropertyUpButton_Click(object sender, EventArgs e)
        {
            MoveSelectedProperty(-1);
        }

        private void MovePropertyDownButton_Click(object sender, EventArgs e)
        {
            MoveSelectedProperty(1);
        }

        /// <summary>
        /// Moves the selected definition by one place. direction is -1 for up and 1 for down.
        /// </summary>
        private void MoveSelectedProperty(int direction)
        {
            var index = m_propertyListBox.SelectedIndex;
            if (index < 0)
                return;

            var newIndex = index + direction;
            // Moves past either end are ignored. For example, index 0 with direction -1 gives
            // newIndex -1 and nothing changes.
            if (newIndex < 0 || newIndex >= m_propertyDefinitions.Count)
                return;

            var definition = m_propertyDefinitions[index];
            m_propertyDefinitions.RemoveAt(index);
            m_propertyDefinitions.Insert(newIndex, definition);
            // SortOrder is rewritten from list position so it matches the new order. Moving the
            // item at index 2 up swaps it with index 1, and the three items end with SortOrder 0,
            // 1 and 2.
            for (var i = 0; i < m_propertyDefinitions.Count; i++)
                m_propertyDefinitions[i].SortOrder = i;

            RefreshPropertyList();
            // The list is rebuilt by RefreshPropertyList, so the moved item is found again by Id
            // rather than by its old index.
            SelectPropertyById(definition.Id);
        }

        private void PropertyListBox_MouseDown(object sender, MouseEventArgs e)
        {
            // A right click first selects the item under the pointer, so the context menu commands
            // act on that item and not on the earlier selection.
            if (e.Button == MouseButtons.Right)
                SelectPropertyListBoxItemAtMouse();
        }

        private void PropertyListContextMenu_Opening(object sender, CancelEventArgs e)
        {
            // Selection is repeated when the menu opens, which also covers menus opened without a
            // right mouse press.
            SelectPropertyListBoxItemAtMouse();
        }

        private void SelectPropertyListBoxItemAtMouse()
        {
            // IndexFromPoint returns a negative value when the pointer is not over an item; the
            // current selection is then left unchanged.
            var index = m_propertyListBox.IndexFromPoint(m_propertyListBox.PointToClient(Cursor.Position));
            if (index >= 0)
            {
                m_propertyListBox.SelectedIndex = index;
                PropertyToolsLog.WriteAlways("DeleteProperty",
                    $"SelectPropertyListBoxItemAtMouse: SelectedItem='{(m_propertyListBox.SelectedItem as PropertyPanelPropertyDefinition)?.Name}' (index={index})",
                    null);
            }

            UpdatePropertyListButtonState();
        }

        private void DuplicatePropertyMenuItem_Click(object sender, EventArgs e)
        {
            DuplicateSelectedProperty();
        }

        private void DuplicateSelectedProperty()
        {
            // With no definition selected, nothing is duplicated.
            if (!(m_propertyListBox.SelectedItem is PropertyPanelPropertyDefinition source))
                return;

            var copy = source.Clone();
            // The copy takes the current counter value, then the counter skips any ids that
            // SpecialPropertyCatalog reserves. For example, if the copy gets 10 and 11 is
            // reserved, the next new property gets 12.
            copy.Id = m_nextPropertyId++;
            while (SpecialPropertyCatalog.IsReservedId(m_nextPropertyId))
                m_nextPropertyId++;
            // Only DisplayName gets the " (copy)" suffix; Name is kept as cloned, so name-based
            // links and hide rules can match either definition.
            copy.DisplayName = source.DisplayName + " (copy)";

            var sourceIndex = m_propertyDefinitions.IndexOf(source);
            // The copy is placed directly after its source, and SortOrder is then renumbered for
            // the whole list.
            m_propertyDefinitions.Insert(sourceIndex + 1, copy);
            for (var i = 0; i < m_propertyDefinitions.Count; i++)
                m_propertyDefinitions[i].SortOrder = i;

            RefreshPropertyList();
            SelectPropertyById(copy.Id);
        }

        private void DeletePropertyMenuItem_Click(object sender, EventArgs e)
        {
            PropertyToolsLog.WriteAlways("DeleteProperty", "DeletePropertyMenuItem_Click reached", null);
            DeleteSelectedProperty();
        }

        private void DeleteSelectedProperty()
        {
            var definition = m_propertyListBox.SelectedItem as PropertyPanelPropertyDefinition;
            PropertyToolsLog.WriteAlways("DeleteProperty",
                $"DeleteSelectedProperty: SelectedItem='{definition?.Name}', definitionsCount={m_propertyDefinitions.Count}",
                null);
            if (definition == null)
                return;

            // Definitions that IsSpecialPropertyDefinition reports as special are never deleted;
            // the attempt is only logged.
            if (IsSpecialPropertyDefinition(definition))
            {
                PropertyToolsLog.WriteAlways("DeleteProperty",
                    $"Delete blocked: property '{definition.Name}' (id={definition.Id}) is special", null);
                return;
            }

            var definitionIndex = -1;
            // The position is looked up by Id rather than by object reference, so the entry in
            // m_propertyDefinitions is found even if the list box holds a different instance.
            for (var i = 0; i < m_propertyDefinitions.Count; i++)
            {
                if (m_propertyDefinitions[i].Id == definition.Id)
                {
                    definitionIndex = i;
                    break;
                }
            }

            if (definitionIndex < 0)
            {
                PropertyToolsLog.WriteAlways("DeleteProperty",
                    "Delete failed: property '" + definition.Name + "' not found in definitions list", null);
                return;
            }

            PropertyToolsLog.WriteAlways("DeleteProperty",
                $"Proceeding with delete: '{definition.Name}' (id={definition.Id}, definitionsIndex={definitionIndex})",
                null);

            var deletedId = definition.Id;
            var deletedName = definition.Name;
            // A null warning means nothing references the property, so it is deleted without a
            // prompt; otherwise anything but OK cancels the delete.
            var warning = BuildDeletePropertyWarning(deletedId, deletedName);
            if (warning != null)
            {
                var result = MessageBox.Show(warning, "Flow — Delete property?", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (result != DialogResult.OK)
                    return;
            }

            // The definition is removed before the cleanup, so CleanUpOrphanReferences checks name
            // reuse only among the remaining definitions.
            m_propertyDefinitions.RemoveAt(definitionIndex);
            for (var i = 0; i < m_propertyDefinitions.Count; i++)
                m_propertyDefinitions[i].SortOrder = i;

            CleanUpOrphanReferences(deletedId, deletedName);
            RefreshPropertyList();
            // The editor is cleared with true after a delete, whereas a selection change with no
            // item selected clears it with false.
            ClearPropertyEditor(true);
        }

        // Clears links and hide rules that point at a deleted property and
        // drops it from every document category group.
        private void CleanUpOrphanReferences(int deletedPropertyId, string deletedPropertyName)
        {
            // Links by Id are always cleared. Links by name are kept when another remaining
            // definition has the same name, ignoring case, because that name still matches an
            // existing property.
            var nameStillUsed = m_propertyDefinitions.Any(remaining => string.Equals(remaining.Name, deletedPropertyName, StringComparison.OrdinalIgnoreCase));

            foreach (var definition in m_propertyDefinitions)
            {
                if (definition.LinkedListPropertyId == deletedPropertyId)
                    definition.LinkedListPropertyId = null;
                if (!nameStillUsed && string.Equals(definition.LinkedListPropertyName, deletedPropertyName, StringComparison.OrdinalIgnoreCase))
                    definition.LinkedListPropertyName = string.Empty;

                if (definition.HideIfPropertyId == deletedPropertyId)
                    definition.HideIfPropertyId = null;
                if (!nameStillUsed && string.Equals(definition.HideIfPropertyName, deletedPropertyName, StringComparison.OrdinalIgnoreCase))
                    definition.HideIfPropertyName = string.Empty;
            }

            // Group membership is removed by Id only.
            m_docCategoryControl.RemovePropertyFromAllGroups(deletedPropertyId);
        }

        // Returns null when nothing references the property.
        private string BuildDeletePropertyWarning(int deletedPropertyId, string deletedPropertyName)
        {
            var references = new List<string>();
            foreach (var definition in m_propertyDefinitions)
            {
                // The else branches keep a definition that links by Id from also being listed as
                // linking by name. Each definition therefore adds at most two entries: one for its
                // list link and one for its hide rule.
                if (definition.LinkedListPropertyId == deletedPropertyId)
                    references.Add("List property \"" + definition.DisplayName + "\" (linked list source)");
                else if (string.Equals(definition.LinkedListPropertyName, deletedPropertyName, StringComparison.OrdinalIgnoreCase))
                    references.Add("List property \"" + definition.DisplayName + "\" (linked list source by name)");

                if (definition.HideIfPropertyId == deletedPropertyId)
                    references.Add("Property \"" + definition.DisplayName + "\" (hide rule source)");
                else if (string.Equals(definition.HideIfPropertyName, deletedPropertyName, StringComparison.OrdinalIgnoreCase))
                    references.Add("Property \"" + definition.DisplayName + "\" (hide rule source by name)");
            }

            IReadOnlyList<string> groups = m_docCategoryControl.GetGroupsContainingProperty(deletedPropertyId);
            // The count covers both definition references and groups. For example, two hide rules
            // and one group produce "referenced in 3 place(s)".
            var count = references.Count + groups.Count;
            if (count == 0)
                return null;

            var builder = new StringBuilder();
            builder.AppendLine($"The property \"{deletedPropertyName}\" is referenced in {count} place(s):");
            builder.AppendLine();
            foreach (var reference in references)
                builder.AppendLine($"  • {reference}");
            foreach (var group in groups)
                builder.AppendLine($"  • Document category group \"{group}\"");
            builder.AppendLine();
            builder.Append("Deleting this property will remove these references. Continue?");
            return builder.ToString();
        }

        // ─── Editor arrow buttons ────────────────────────────────────────

        private void EditorArrowButton_Paint(object sender, PaintEventArgs e)
        {
            if (!(sender is Button button))
                return;

            // Up buttons are recognised by identity against these seven buttons; any other button
            // using this handler is drawn with the down arrow.
            var isUpButton = button == m_movePropertyUpButton
                || button == m_moveListUpButton
                || button == m_moveListValueUpButton
                || button == m_docCategoryControl.MoveCategoryUpButton
                || button == m_docCategoryControl.MoveGroupUpButton
                || button == m_docCategoryControl.MoveGroupPropertyUpButton
                || button == m_docCategoryControl.MoveCategoryGroupUpButton;

            Bitmap source;
            if (isUpButton)
            {
                // Source bitmaps are loaded once into fields and reused on every later paint.
                source = m_arrowUpSourceImage;
                if (source == null)
                    source = m_arrowUpSourceImage = ThemeImageHelper.LoadResourceBitmap("Up.png");
            }
            else
            {
                source = m_arrowDownSourceImage;
                if (source == null)
                    source = m_arrowDownSourceImage = ThemeImageHelper.LoadResourceBitmap("Down.png");
            }

            // A background brightness below 0.5 selects the dark palette. A disabled button gets
            // the muted tint, and an enabled button under the pointer gets full white or black.
            var isDark = m_currentColors.Background.GetBrightness() < 0.5f;
            var bounds = button.ClientRectangle;
            var tint = isDark ? Color.FromArgb(155, 162, 175) : Color.FromArgb(110, 110, 110);
            if (!button.Enabled)
                tint = isDark ? Color.FromArgb(80, 80, 80) : Color.FromArgb(180, 180, 180);
            else if (button.ClientRectangle.Contains(button.PointToClient(Cursor.Position)))
                tint = isDark ? Color.White : Color.Black;

            // A tinted bitmap is created on each paint and disposed once drawn; if creation
            // returns null, nothing is drawn.
            using (var themed = ThemeImageHelper.CreateThemedBitmap(source, 16, tint, true))
            {
                if (themed != null)
                {
                    // The image is centred with integer division. For example, a 24 by 22 button
                    // with a 16 by 16 image gives x = 4 and y = 3.
                    var x = (bounds.Width - themed.Width) / 2;
                    var y = (bounds.Height - themed.Height) / 2;
                    e.Graphics.DrawImage(themed, x, y);
                }
            }
        }

        // ─── Load / save ─────────────────────────────────────────────────

        private void LoadConfiguration()
        {
            // The loaded configuration is kept in m_loadedConfiguration. SetAvailableProperties is
            // given m_propertyDefinitions only after LoadPropertyDefinitions has run, and group
            // and property data are loaded before LoadCategories.
            var config = PropertyToolsConfigurationStore.Load();
            m_loadedConfiguration = config;
            Text = config.RibbonTabName + " Configuration";
            m_configurationFolderTextBox.Text = config.ConfigurationFolderPath;
            m_tabNameTextBox.Text = config.RibbonTabName;
            m_propertyPanelTitleTextBox.Text = config.PropertyPanelTitle;
            m_aboutDialogLogoTextBox.Text = config.AboutDialogLogoPath;
            m_enableLoggingCheckBox.Checked = config.LoggingEnabled;
            m_allowEditingReadOnlyCheckBox.Checked = config.AllowEditingReadOnlyFiles;
            m_legacyAssemblyColor = config.AssemblyColor;
            m_legacyPartColor = config.PartColor;
            m_legacyDrawingColor = config.DrawingColor;
            m_legacyOtherColor = config.OtherColor;
            LoadListDefinitions(config.ListDefinitions);
            LoadPropertyDefinitions(config.PropertyDefinitions);
            m_docCategoryControl.LoadGroups(config.PropertyPanelGroups);
            m_docCategoryControl.SetAvailableProperties(m_propertyDefinitions);
            m_docCategoryControl.LoadCategories(config.DocumentCategories);
            RebuildColourRows(config.DocumentCategories);

            if (config.DocumentCategories != null)
            {
                foreach (var tab in m_moduleTabs)
                {
                    var page = tab.Item4;
                    // Module pages are matched by full type name and passed the categories through
                    // reflection; if the page has no SetCategories method, the null-conditional
                    // call skips it.
                    if (page.GetType().FullName == "DrawingModule.UI.DrawingSettingsPage")
                        page.GetType().GetMethod("SetCategories")?.Invoke(page, new object[] { config.DocumentCategories });
                }
            }

            m_hoverShowThumbnailCheckBox.Checked = config.HoverShowThumbnail;
            SelectMassUnitOption(config.MassUnit);
            SelectMassPrecisionOption(config.MassPrecision);
            m_hoverTooltipOpacityTextBox.Text = config.HoverTooltipOpacityPercent.ToString();
            m_thicknessShowRayCheckBox.Checked = config.ThicknessShowRay;
            m_thicknessRayLengthTextBox.Text = config.ThicknessRayLengthMm.ToString();
            m_thicknessShowThumbnailCheckBox.Checked = config.ThicknessShowThumbnail;
            m_thicknessTooltipOpacityTextBox.Text = config.ThicknessTooltipOpacityPercent.ToString();
            // Colour mode follows the application's current theme rather than any stored value.
            m_colourModeComboBox.SelectedIndex = ThemeHelper.IsDarkTheme(m_propertyPanelManager.InventorApp) ? 1 : 0;
            // A null group list becomes an empty array, so the tooltip combo boxes are still
            // populated.
            PopulateTooltipGroupOptions(config.PropertyPanelGroups ?? Array.Empty<PropertyPanelGroupDefinition>());
            SelectTooltipGroupOption(m_hoverPropertyGroupComboBox, config.HoverPropertyGroupId, config.HoverPropertyGroup);
            SelectTooltipGroupOption(m_thicknessTooltipGroupComboBox, config.ThicknessPropertyGroupId, config.ThicknessPropertyGroup);

            // A module checkbox is cleared when its key appears among the disabled ids, compared
            // case-sensitively. Checkboxes for non-licensed modules are left as they are.
            IReadOnlyCollection<string> disabledModuleIds = config.DisabledModuleIds;
            foreach (var entry in m_moduleEnabledCheckBoxes)
            {
                var enabled = true;
                foreach (var moduleId in disabledModuleIds)
                {
                    if (string.Equals(moduleId, entry.Key, StringComparison.Ordinal))
                    {
                        enabled = false;
                        break;
                    }
                }

                if (!IsNonLicensedModule(entry.Key))
                    entry.Value.Checked = enabled;
            }

            // The preview, log-folder and theme labels are refreshed last, after every field they
            // read has been set.
            UpdateColourPreviews();
            UpdateLogFolderLinkLabel();
            UpdateThemeModeInfoLabel();
        }

        private void ApplyButton_Click(object sender, EventArgs e)
        {
            // Apply and OK differ only in the flag passed to SaveConfiguration.
            SaveConfiguration(false);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            SaveConfiguration(true);
        }
    }
}
