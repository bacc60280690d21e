/*
 * Reads and writes Inventor document properties, stores the panel's display options under the
 * current user's registry key, lists model state names through late-bound reflection, and applies
 * edited configured values to several selected documents. Each option change handler writes one
 * panel setting as a DWORD, and ApplyPersistedPanelOptions reads those values back onto
 * m_panelControl, so it has effect only once that control exists. Custom property writes go
 * through GetOrCreateCustomProperty, and the IfNeeded helpers skip writes when nothing changed.
 * The multi-select apply first narrows the values to those the user touched, then re-reads and
 * writes each document in turn, gathering failures into one warning.
 */
using Inventor;
using Microsoft.Win32;
using PropertyTools.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Returns the names of model states that report themselves as editing, and falls back to
        /// every state's name when none match or the whole walk fails. For example, with count 3,
        /// state A with Editing false, state B with Editing true and state C whose lookup throws,
        /// the result is ["B"]; if B were also false, the result would be every readable name.
        /// </summary>
        private static string[] CollectEditingModelStateNames(object modelStatesObj, int count)
        {
            try
            {
                var names = new System.Collections.Generic.List<string>(count);

                // The collection is read through a 1-based Item property, so indexes run from 1 to
                // count; a count of 0 leaves the list empty and leads to the fallback, which also
                // returns an empty array.
                for (int i = 1; i <= count; i++)
                {
                    // Each item has its own try so that one unreadable state is skipped without
                    // losing the names already gathered.
                    try
                    {
                        var modelState = modelStatesObj.GetType().InvokeMember(
                            "Item",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            modelStatesObj,
                            new object[] { i });
                        if (modelState == null) continue;

                        // A state whose editing flag cannot be read counts as editing, because
                        // IsModelStateEditing returns true in that case.
                        if (!IsModelStateEditing(modelState))
                            continue;

                        object nameObj = modelState.GetType().InvokeMember(
                            "Name",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            modelState,
                            null);
                        string name = nameObj?.ToString();
                        if (!string.IsNullOrEmpty(name))
                            names.Add(name);
                    }
                    catch { }
                }

                // An empty result means nothing was marked editing, so the full name list is
                // returned instead of an empty array.
                return names.Count > 0 ? names.ToArray() : CollectAllModelStateNames(modelStatesObj, count);
            }
            catch
            {
                return CollectAllModelStateNames(modelStatesObj, count);
            }
        }

        /// <summary>
        /// Tries the Editing property, then IsEditing, and returns the first one that can be read
        /// and converted. A property that does not exist, or a value Convert.ToBoolean cannot
        /// convert, throws and moves on to the next name; a null value converts to false. If
        /// neither name works, the state is treated as editing.
        /// </summary>
        private static bool IsModelStateEditing(object modelState)
        {
            string[] candidates = { "Editing", "IsEditing" };
            foreach (string candidate in candidates)
            {
                try
                {
                    object value = modelState.GetType().InvokeMember(
                        candidate,
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        modelState,
                        null);
                    return Convert.ToBoolean(value);
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Same 1-based walk as CollectEditingModelStateNames but with no editing filter; it
        /// returns an empty array rather than null when nothing can be read.
        /// </summary>
        private static string[] CollectAllModelStateNames(object modelStatesObj, int count)
        {
            try
            {
                var names = new System.Collections.Generic.List<string>(count);
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        var modelState = modelStatesObj.GetType().InvokeMember(
                            "Item",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            modelStatesObj,
                            new object[] { i });
                        if (modelState == null) continue;
                        object nameObj = modelState.GetType().InvokeMember(
                            "Name",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            modelState,
                            null);
                        string name = nameObj?.ToString();
                        if (!string.IsNullOrEmpty(name))
                            names.Add(name);
                    }
                    catch { }
                }

                return names.ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        private void OnLabelColumnWidthChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A null preview size is stored as 0, so after a reload PreviewSize becomes 0 rather than
        /// null.
        /// </summary>
        private void OnShowPreviewChanged(object sender, EventArgs e)
        {
            if (m_panelControl != null)
            {
                SavePanelOption("PreviewSize", m_panelControl.PreviewSize ?? 0);
            }
        }

        /// <summary>
        /// These handlers each do nothing without a panel control and store one boolean option as
        /// DWORD 1 or 0 through SavePanelOption.
        /// </summary>
        private void OnShowDocumentCategoryChanged(object sender, EventArgs e)
        {
            if (m_panelControl != null)
            {
                SavePanelOption("ShowDocumentCategory", m_panelControl.ShowDocumentCategory);
            }
        }

        private void OnHideScrollbarChanged(object sender, EventArgs e)
        {
            if (m_panelControl != null)
            {
                SavePanelOption("HideScrollbar", m_panelControl.HideScrollbar);
            }
        }

        private void OnApplyPropertiesAutomaticallyChanged(object sender, EventArgs e)
        {
            if (m_panelControl != null)
            {
                SavePanelOption("ApplyPropertiesAutomatically", m_panelControl.ApplyPropertiesAutomatically);
            }
        }

        private void OnEnableMultiSelectEditingChanged(object sender, EventArgs e)
        {
            if (m_panelControl != null)
            {
                SavePanelOption("EnableMultiSelectEditing", m_panelControl.EnableMultiSelectEditing);
            }
        }

        private void OnAllowScrollWheelInListsChanged(object sender, EventArgs e)
        {
            if (m_panelControl != null)
            {
                SavePanelOption("AllowScrollWheelInLists", m_panelControl.AllowScrollWheelInLists);
            }
        }

        /// <summary>
        /// Copies stored options onto the panel control one at a time; a value that is missing or
        /// cannot be parsed leaves that control setting as it is. With no control or no registry
        /// key nothing changes.
        /// </summary>
        private void ApplyPersistedPanelOptions()
        {
            if (m_panelControl == null)
            {
                return;
            }

            // OpenSubKey opens read-only and gives null when no option has ever been saved, which
            // is handled just below.
            using (var key = Registry.CurrentUser.OpenSubKey(PanelOptionsRegistryPath))
            {
                if (key == null)
                {
                    return;
                }

                if (TryReadRegistryInt(key, "PreviewSize", out int previewSize))
                {
                    m_panelControl.PreviewSize = previewSize;
                }

                if (TryReadRegistryBool(key, "ShowDocumentCategory", out bool showDocumentCategory))
                {
                    m_panelControl.ShowDocumentCategory = showDocumentCategory;
                }

                if (TryReadRegistryBool(key, "HideScrollbar", out bool hideScrollbar))
                {
                    m_panelControl.HideScrollbar = hideScrollbar;
                }

                if (TryReadRegistryBool(key, "ApplyPropertiesAutomatically", out bool applyAutomatically))
                {
                    m_panelControl.ApplyPropertiesAutomatically = applyAutomatically;
                }

                if (TryReadRegistryBool(key, "EnableMultiSelectEditing", out bool enableMulti))
                {
                    m_panelControl.EnableMultiSelectEditing = enableMulti;
                }

                if (TryReadRegistryBool(key, "AllowScrollWheelInLists", out bool allowScrollWheel))
                {
                    m_panelControl.AllowScrollWheelInLists = allowScrollWheel;
                }
            }
        }

        /// <summary>
        /// Accepts a DWORD, where any nonzero value is true (2 gives true), or a string that
        /// bool.TryParse accepts, such as "True" or "false". A string like "1", a missing value or
        /// any other registry kind returns false with value left false.
        /// </summary>
        private static bool TryReadRegistryBool(RegistryKey key, string name, out bool value)
        {
            value = false;
            object raw = key.GetValue(name);
            if (raw is int i)
            {
                value = i != 0;
                return true;
            }

            return raw is string s && bool.TryParse(s, out value);
        }

        /// <summary>
        /// Accepts a DWORD as is, or a string parsed with the invariant culture;
        /// NumberStyles.Integer allows surrounding white space and a sign, so " -5 " gives -5 while
        /// "4,2" fails and leaves 0.
        /// </summary>
        private static bool TryReadRegistryInt(RegistryKey key, string name, out int value)
        {
            value = 0;
            object raw = key.GetValue(name);
            if (raw is int i)
            {
                value = i;
                return true;
            }

            return raw is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Booleans are stored as 1 or 0 so that TryReadRegistryBool's DWORD path reads them back.
        /// </summary>
        private static void SavePanelOption(string name, bool value) => SavePanelOption(name, value ? 1 : 0);

        /// <summary>
        /// CreateSubKey opens the key or creates it on first save. Only access and IO errors are
        /// caught and logged; any other exception reaches the calling change handler.
        /// </summary>
        private static void SavePanelOption(string name, int value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(PanelOptionsRegistryPath))
                {
                    key?.SetValue(name, value, RegistryValueKind.DWord);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                PropertyTools.Utilities.PropertyToolsLog.Write("PropertyPanelManager", $"Failed to save panel option '{name}'.", ex);
            }
            catch (IOException ex)
            {
                PropertyTools.Utilities.PropertyToolsLog.Write("PropertyPanelManager", $"Failed to save panel option '{name}'.", ex);
            }
        }
        /// <summary>
        /// Any failure, such as a missing set or property, is logged and gives an empty string; the
        /// null coalescing covers a value that converts to null.
        /// </summary>
        private static string ReadAuthor(Document document)
        {
            if (document == null)
            {
                return string.Empty;
            }

            try
            {
                PropertySet propertySet = document.PropertySets[SummaryPropertySetName];
                Property property = propertySet[AuthorPropertyName];
                return Convert.ToString(property.Value) ?? string.Empty;
            }
            catch (Exception ex)
            {
                PropertyTools.Utilities.PropertyToolsLog.Write("PropertyPanelManager", $"Read Author failed.", ex);
                return string.Empty;
            }
        }

        private static string ReadDescription(Document document)
        {
            if (document == null)
            {
                return string.Empty;
            }

            try
            {
                PropertySet propertySet = document.PropertySets[DescriptionPropertySetName];
                Property property = propertySet[DescriptionPropertyName];
                return Convert.ToString(property.Value) ?? string.Empty;
            }
            catch (Exception ex)
            {
                PropertyTools.Utilities.PropertyToolsLog.Write("PropertyPanelManager", $"Read Description failed.", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike the readers, this has no null check or catch, so a null document or missing
        /// property throws to the caller; a null value is written as an empty string.
        /// </summary>
        private static void WriteDescription(Document document, string value)
        {
            PropertySet propertySet = document.PropertySets[DescriptionPropertySetName];
            Property property = propertySet[DescriptionPropertyName];
            property.Value = value ?? string.Empty;
        }

        /// <summary>
        /// A missing custom property is an ordinary case here, so failures return an empty string
        /// without logging.
        /// </summary>
        private static string ReadCustomProperty(Document document, string propertyName)
        {
            if (document == null)
            {
                return string.Empty;
            }

            try
            {
                PropertySet userDefinedProperties = document.PropertySets[CustomPropertySetName];
                Property property = userDefinedProperties[propertyName];
                return Convert.ToString(property.Value) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool ReadCustomBoolProperty(Document document, string propertyName)
        {
            if (document == null)
            {
                return false;
            }

            try
            {
                PropertySet userDefinedProperties = document.PropertySets[CustomPropertySetName];
                Property property = userDefinedProperties[propertyName];
                object value = property.Value;
                // Only bool, a parseable string, short and int are recognised: "True" gives true,
                // short 0 gives false, and any other type such as a double falls to false.
                return value switch
                {
                    bool b => b,
                    string s when bool.TryParse(s, out bool parsed) => parsed,
                    short i => i != 0,
                    int i => i != 0,
                    _ => false
                };
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When the property is missing it is created with the new value; the assignment after that
        /// sets the value on an existing property. A null document does nothing, but a missing
        /// custom property set throws.
        /// </summary>
        private static void WriteCustomProperty(Document document, string propertyName, string value)
        {
            if (document == null)
            {
                return;
            }

            PropertySet userDefinedProperties = document.PropertySets[CustomPropertySetName];
            Property property = GetOrCreateCustomProperty(userDefinedProperties, propertyName, value ?? string.Empty);
            property.Value = value ?? string.Empty;
        }

        private static void WriteCustomProperty(Document document, string propertyName, bool value)
        {
            if (document == null)
            {
                return;
            }

            PropertySet userDefinedProperties = document.PropertySets[CustomPropertySetName];
            Property property = GetOrCreateCustomProperty(userDefinedProperties, propertyName, value);
            property.Value = value;
        }

        /// <summary>
        /// Any exception from the indexer is taken to mean the property is absent, and Add creates
        /// it with defaultValue under propertyName.
        /// </summary>
        private static Property GetOrCreateCustomProperty(PropertySet propertySet, string propertyName, object defaultValue)
        {
            try
            {
                return propertySet[propertyName];
            }
            catch
            {
                return propertySet.Add(defaultValue, propertyName);
            }
        }

        /// <summary>
        /// Probes by name through the indexer; the result is discarded because only whether the
        /// lookup throws matters.
        /// </summary>
        private static bool CustomPropertyExists(Document document, string propertyName)
        {
            if (document == null)
            {
                return false;
            }

            try
            {
                PropertySet userDefinedProperties = document.PropertySets[CustomPropertySetName];
                _ = userDefinedProperties[propertyName];
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills two lists for the expression picker: one entry per standard catalog property and
        /// one per named custom property of the current target document.
        /// </summary>
        internal void EnumerateCurrentTargetPropertyEntries(
            out System.Collections.Generic.IReadOnlyList<ExpressionPickerDialog.PropertyEntry> standardEntries,
            out System.Collections.Generic.IReadOnlyList<ExpressionPickerDialog.PropertyEntry> customEntries)
        {
            var standard = new System.Collections.Generic.List<ExpressionPickerDialog.PropertyEntry>();
            var custom = new System.Collections.Generic.List<ExpressionPickerDialog.PropertyEntry>();
            // The out lists are assigned before any early return, so callers get empty lists,
            // never null, when target resolution fails or there is no document.
            standardEntries = standard;
            customEntries = custom;


            Document document;
            try
            {
                PropertyTargetContext target = ResolveCurrentTargetSafe();
                document = target?.Document;
            }
            catch (Exception ex)
            {
                PropertyTools.Utilities.PropertyToolsLog.Write("PropertyPanelManager", "EnumerateCurrentTargetPropertyEntries: target resolution failed.", ex);
                return;
            }

            if (document == null)
            {
                return;
            }

            foreach (string propertyName in PropertyTools.Configuration.InventorStandardPropertyCatalog.PropertyNames)
            {
                // Names the catalog cannot resolve are skipped; every resolved name still gets an
                // entry, with an empty value when the document lacks the set or property.
                if (!PropertyTools.Configuration.InventorStandardPropertyCatalog.TryGet(propertyName, out PropertyTools.Configuration.InventorStandardPropertyDefinition def))
                {
                    continue;
                }

                string value = string.Empty;
                try
                {
                    PropertySet propertySet = document.PropertySets[def.PropertySetName];
                    Property property = propertySet[def.Name];
                    value = Convert.ToString(property.Value) ?? string.Empty;
                }
                catch { }

                standard.Add(new ExpressionPickerDialog.PropertyEntry(propertyName, value));
            }

            try
            {
                PropertySet userDefined = document.PropertySets[CustomPropertySetName];
                if (userDefined != null)
                {
                    // A property whose name cannot be read or is blank is skipped, while an
                    // unreadable value keeps the entry with an empty value.
                    foreach (Property property in userDefined)
                    {
                        if (property == null) continue;
                        string name;
                        try { name = property.Name ?? string.Empty; }
                        catch { continue; }
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        string value = string.Empty;
                        try { value = Convert.ToString(property.Value) ?? string.Empty; }
                        catch { }

                        custom.Add(new ExpressionPickerDialog.PropertyEntry(name, value));
                    }
                }
            }
            catch (Exception ex)
            {
                PropertyTools.Utilities.PropertyToolsLog.Write(
                    "PropertyPanelManager",
                    "EnumerateCurrentTargetPropertyEntries: custom set enumeration failed.",
                    ex);
            }
        }

        /// <summary>
        /// Null counts as empty on both sides and the comparison is ordinal. Unchanged values are
        /// skipped, and a property that does not exist is not created just to hold an empty string.
        /// For example, loaded "A" and current "" on an existing property writes "", while loaded
        /// "" and current "X" on a missing property creates it with "X".
        /// </summary>
        private static void WriteCustomPropertyIfNeeded(Document document, string propertyName, string loadedValue, string currentValue)
        {
            string loaded = loadedValue ?? string.Empty;
            string current = currentValue ?? string.Empty;
            if (string.Equals(loaded, current, StringComparison.Ordinal))
            {
                return;
            }

            if (!CustomPropertyExists(document, propertyName) && string.IsNullOrEmpty(current))
            {
                return;
            }

            WriteCustomProperty(document, propertyName, current);
        }

        /// <summary>
        /// Writes only a value the user touched. A missing property is written even when the value
        /// equals the loaded one, so touching a checkbox creates it; an existing property is
        /// written only when the value changed.
        /// </summary>
        private static void WriteCustomBoolPropertyIfNeeded(Document document, string propertyName, bool loadedValue, bool currentValue, bool touched)
        {
            if (!touched)
            {
                return;
            }

            if (CustomPropertyExists(document, propertyName) && loadedValue == currentValue)
            {
                return;
            }

            WriteCustomProperty(document, propertyName, currentValue);
        }

        /// <summary>
        /// First picks which panel values to write, then applies them to each document. Yes/No
        /// values count only when their id is in touchedYesNoPropertyIds. Other values are skipped
        /// when their text equals VariesSentinel, and otherwise count when touched in the control
        /// or when their expression text differs from the loaded one.
        /// </summary>
        private void ApplyConfiguredPropertiesMultiSelect(
            System.Collections.Generic.IReadOnlyList<Document> documents,
            System.Collections.Generic.IReadOnlyList<PropertyPanelPropertyValue> loadedProperties,
            System.Collections.Generic.IReadOnlyList<PropertyPanelPropertyValue> currentProperties,
            System.Collections.Generic.IReadOnlyCollection<int> touchedYesNoPropertyIds,
            System.Collections.Generic.IReadOnlyList<object> virtualDefinitions = null)
        {
            // Without a panel control this is null, and every non-Varies value is then treated as
            // touched.
            System.Collections.Generic.IReadOnlyCollection<int> touchedIds = m_panelControl?.GetTouchedConfiguredPropertyIds();
            var touched = new System.Collections.Generic.List<PropertyPanelPropertyValue>(currentProperties.Count);

            foreach (PropertyPanelPropertyValue current in currentProperties)
            {
                bool isVaries = string.Equals(current.TextValue, VariesSentinel, StringComparison.Ordinal);

                if (current.Type == PropertyPanelPropertyType.YesNo)
                {
                    bool yesNoTouched = touchedYesNoPropertyIds != null
                        && touchedYesNoPropertyIds.Contains(current.Id);
                    if (!yesNoTouched)
                    {
                        continue;
                    }
                }
                else
                {
                    if (isVaries)
                    {
                        continue;
                    }

                    bool isTouched = touchedIds == null || touchedIds.Contains(current.Id);
                    if (!isTouched)
                    {
                        // The expression check covers values whose text was not edited but whose
                        // expression was; a missing loaded entry compares as an empty expression.
                        PropertyPanelPropertyValue loaded = loadedProperties != null
                            ? loadedProperties.FirstOrDefault(p => p.Id == current.Id)
                            : null;
                        bool expressionTouched =
                            !string.Equals(loaded?.ExpressionText ?? string.Empty, current.ExpressionText ?? string.Empty, StringComparison.Ordinal);
                        if (!expressionTouched)
                        {
                            continue;
                        }
                    }
                }

                touched.Add(current);
            }

            if (touched.Count == 0)
            {
                return;
            }

            var failures = new System.Collections.Generic.List<string>();
            // virtualDefinitions is matched to documents by index, and an index past its end gives
            // no virtual definition.
            for (int di = 0; di < documents.Count; di++)
            {
                Document document = documents[di];
                if (document == null) continue;
                object vd = (virtualDefinitions != null && di < virtualDefinitions.Count) ? virtualDefinitions[di] : null;

                // The read-only skip applies only to real documents, not to virtual components,
                // and not when m_allowEditingReadOnlyFiles is set.
                if (vd == null && IsFileReadOnly(document) && !m_allowEditingReadOnlyFiles)
                {
                    PropertyTools.Utilities.PropertyToolsLog.Write("PropertyPanelManager",
                        $"ApplyConfiguredPropertiesMultiSelect: skipping read-only document '{GetSafeDocumentDescription(document)}'.");
                    continue;
                }

                // Each document's own current values are read so ApplyConfiguredProperty compares
                // against that document rather than the panel's shared loaded values.
                System.Collections.Generic.IReadOnlyList<PropertyPanelPropertyValue> loaded = ReadConfiguredPropertyValues(document, vd, false);
                var byId = new System.Collections.Generic.Dictionary<int, PropertyPanelPropertyValue>(loaded.Count);
                foreach (PropertyPanelPropertyValue prop in loaded)
                {
                    // If an id appears twice, the later entry replaces the earlier one.
                    byId[prop.Id] = prop;
                }

                string docLabel = vd != null ? "virtual component" : document.DisplayName ?? "unknown";

                foreach (PropertyPanelPropertyValue baseline in touched)
                {
                    PropertyPanelPropertyValue loadedOnDoc = byId.TryGetValue(baseline.Id, out PropertyPanelPropertyValue l)
                        ? l
                        : baseline;
                    try
                    {
                        // A failing write is recorded and the loop continues with the remaining
                        // properties and documents.
                        ApplyConfiguredProperty(document, loadedOnDoc, baseline, touchedYesNoPropertyIds, vd);
                    }
                    catch (Exception ex)
                    {
                        failures.Add($"{docLabel} / {baseline.DisplayName}: {ex.Message}");
                        PropertyTools.Utilities.PropertyToolsLog.Write(
                            "PropertyPanelManager",
                            $"ApplyConfiguredPropertiesMultiSelect: write '{baseline.Name}' on '{docLabel}' failed.",
                            ex);
                    }
                }
            }

            // All failures are reported in one warning, one line each in the form "document /
            // property: message".
            if (failures.Count > 0)
            {
                MessageBox.Show(
                    "Some properties could not be written:\n" + string.Join("\n", failures.ToArray()),
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
