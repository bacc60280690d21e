/*
 * Reads and writes the configured property values the property panel shows for a document, a
 * virtual component or several selected documents. Reading turns each property definition into a
 * PropertyPanelPropertyValue. Special properties (mass, BOM structure, material) come from the
 * component definition or the asset libraries, and the rest come from the document's or virtual
 * component's property sets. List options come from fixed, linked or special lists, and hide rules
 * filter which rows are shown. Writing compares the values loaded earlier with the panel's current
 * ones and writes only changed, touched entries, routing each to a property set, a virtual
 * component, the BOM structure or the active material. Several members reach host objects
 * late-bound through reflection and turn a missing member into null or false instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Writes back every current value that differs from its loaded counterpart, pairing the
        /// two by Id. A property that fails is logged and collected so the remaining ones are still
        /// written, and all failures are shown together in one warning at the end. A current value
        /// with no loaded match is compared with itself, so only the YesNo test can still select
        /// it, and only when the current value does not exist.
        /// </summary>
        private void ApplyConfiguredProperties(
            Document document,
            IReadOnlyList<PropertyPanelPropertyValue> loadedProperties,
            IReadOnlyList<PropertyPanelPropertyValue> currentProperties,
            IReadOnlyCollection<int> touchedYesNoPropertyIds,
            object virtualDefinition = null)
        {
            // Null when there is no panel control; the text test below then treats every text
            // difference as touched.
            var touchedConfiguredPropertyIds = m_panelControl?.GetTouchedConfiguredPropertyIds();
            var failures = new List<string>();
            // A later loaded value with the same Id overwrites an earlier one, so the last one
            // wins.
            var loadedById = new Dictionary<int, PropertyPanelPropertyValue>();
            foreach (var loaded in loadedProperties) { loadedById[loaded.Id] = loaded; }

            foreach (var current in currentProperties)
            {
                PropertyPanelPropertyValue loaded = loadedById.TryGetValue(current.Id, out var ld) ? ld : current;

                // Null and empty compare equal here, so a null expression becoming empty is not a
                // change.
                var expressionChanged = !string.Equals(
                    loaded.ExpressionText ?? string.Empty,
                    current.ExpressionText ?? string.Empty,
                    StringComparison.Ordinal);
                // A text difference counts only for properties the control reports as touched, so
                // an untouched text difference is not written.
                var textChanged = !string.Equals(
                    loaded.TextValue ?? string.Empty,
                    current.TextValue ?? string.Empty,
                    StringComparison.Ordinal)
                    && (touchedConfiguredPropertyIds == null || touchedConfiguredPropertyIds.Contains(current.Id));

                // YesNo edits are tracked in their own touched set; a touched checkbox counts when
                // the property did not exist at load time or its bool flipped, so setting a
                // missing property's box to its default value still reaches the write.
                var yesNoTouchedAndChanged =
                    current.Type == PropertyPanelPropertyType.YesNo
                    && touchedYesNoPropertyIds != null
                    && touchedYesNoPropertyIds.Contains(current.Id)
                    && (!loaded.Exists || loaded.BoolValue != current.BoolValue);

                // Nothing relevant changed for this property, so the document is not called at
                // all.
                if (!textChanged && !expressionChanged && !yesNoTouchedAndChanged)
                {
                    continue;
                }

                try
                {
                    // ApplyConfiguredProperty repeats finer checks (the varies marker, read-only,
                    // special routing) and may still decide not to write.
                    ApplyConfiguredProperty(document, loaded, current, touchedYesNoPropertyIds, virtualDefinition);
                }
                catch (Exception ex)
                {
                    // The warning shows the display name the user knows, while the log below
                    // records the internal name with the exception.
                    failures.Add($"{current.DisplayName}: {ex.Message}");
                    PropertyToolsLog.Write(nameof(PropertyPanelManager), $"Write configured property '{current.Name}' failed.", ex);
                }
            }

            if (failures.Count > 0)
            {
                // Shown once, after the loop, so a single bad value never stops the writes that
                // follow it.
                MessageBox.Show(
                    "Some properties could not be written:\n" + string.Join("\n", failures),
                    "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Writes one changed property, choosing the target by kind: BOM structure or active
        /// material for those special properties, a bool for YesNo, an expression when a non-blank
        /// expression changed, a parsed double for Number, and text otherwise. With
        /// virtualDefinition set, every write goes to the virtual component's property sets instead
        /// of the document. Invalid input throws InvalidOperationException, which
        /// ApplyConfiguredProperties catches and reports.
        /// </summary>
        private static void ApplyConfiguredProperty(
            Document document,
            PropertyPanelPropertyValue loadedProperty,
            PropertyPanelPropertyValue currentProperty,
            IReadOnlyCollection<int> touchedYesNoPropertyIds,
            object virtualDefinition = null)
        {
            // The varies marker appears when a multi-selection disagrees; written unchanged it
            // would replace each document's own value with the marker text, so it is skipped.
            if (string.Equals(currentProperty.TextValue, VariesSentinel, StringComparison.Ordinal))
            {
                return;
            }

            // Only the BOM structure and the material selector are writable special properties,
            // and only on a real document; any other special name falls through to the checks
            // below, where WriteConfiguredPropertyValue and WriteConfiguredPropertyExpression
            // ignore it.
            if (virtualDefinition == null && SpecialPropertyCatalog.TryGet(currentProperty.Name, out var specialDefinition))
            {
                if (string.Equals(specialDefinition.Name, "¤ BOM Structure", StringComparison.OrdinalIgnoreCase))
                {
                    var loadedBomText = loadedProperty.TextValue ?? string.Empty;
                    var currentBomText = currentProperty.TextValue ?? string.Empty;
                    // Written only on an actual text change, so an expression-only difference
                    // never resets the BOM structure.
                    if (!string.Equals(loadedBomText, currentBomText, StringComparison.Ordinal))
                    {
                        WriteBomStructure(document, currentBomText);
                    }
                    return;
                }

                // The text is in library|material form, as TryReadSpecialPropertyValue builds it.
                if (string.Equals(specialDefinition.Name, "¤ Material Selector", StringComparison.OrdinalIgnoreCase))
                {
                    var loadedMatText = loadedProperty.TextValue ?? string.Empty;
                    var currentMatText = currentProperty.TextValue ?? string.Empty;
                    if (!string.Equals(loadedMatText, currentMatText, StringComparison.Ordinal))
                    {
                        // WriteMaterialSelector ignores anything that is not a part and throws
                        // when the material is not found.
                        WriteMaterialSelector(document, currentMatText);
                    }
                    return;
                }
            }
            else if (virtualDefinition != null && SpecialPropertyCatalog.Contains(currentProperty.Name))
            {
                // Other special properties remain read-only.
                return;
            }

            // Checked only after the special routing above, so the BOM structure and the material
            // selector are written whatever this flag says.
            if (currentProperty.IsReadOnly)
            {
                return;
            }

            // YesNo values are written from BoolValue, never from the text, and only when the
            // checkbox was touched.
            if (currentProperty.Type == PropertyPanelPropertyType.YesNo)
            {
                var yesNoTouched = touchedYesNoPropertyIds != null
                    && touchedYesNoPropertyIds.Contains(currentProperty.Id);
                if (!yesNoTouched)
                {
                    return;
                }
                // An existing property whose bool is unchanged is skipped; a missing one is
                // written even when the bool matches, so it can be created.
                if (currentProperty.Exists && loadedProperty.BoolValue == currentProperty.BoolValue)
                {
                    return;
                }

                if (virtualDefinition != null)
                {
                    WritePropertyToVirtual(virtualDefinition, currentProperty, currentProperty.BoolValue);
                }
                else
                {
                    WriteConfiguredPropertyValue(document, currentProperty, currentProperty.BoolValue);
                }
                return;
            }

            var loadedText = loadedProperty.TextValue ?? string.Empty;
            var currentText = currentProperty.TextValue ?? string.Empty;
            var loadedExpression = loadedProperty.ExpressionText ?? string.Empty;
            var currentExpression = currentProperty.ExpressionText ?? string.Empty;

            // A changed, non-blank expression takes priority over the text and is written instead
            // of it; clearing the expression falls through to the text write below.
            if (!string.Equals(loadedExpression, currentExpression, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(currentExpression))
            {
                if (virtualDefinition != null)
                {
                    WritePropertyToVirtual(virtualDefinition, currentProperty, currentExpression);
                }
                else
                {
                    WriteConfiguredPropertyExpression(document, currentProperty, currentExpression);
                }
                return;
            }

            // Returns only when the expression is unchanged as well, so clearing an expression
            // rewrites the plain text value even when the text itself did not change.
            if (string.Equals(loadedText, currentText, StringComparison.Ordinal)
                && string.Equals(loadedExpression, currentExpression, StringComparison.Ordinal))
            {
                return;
            }

            if (currentProperty.Type == PropertyPanelPropertyType.Number)
            {
                // A blank number is accepted for a property that does not exist yet, since there
                // is nothing to create, and rejected for an existing one.
                if (string.IsNullOrWhiteSpace(currentText))
                {
                    if (!currentProperty.Exists)
                    {
                        return;
                    }

                    throw new InvalidOperationException("Number properties require a numeric value.");
                }

                // Text that fails both cultures in TryParseNumericPropertyValue throws here,
                // leaving the property unchanged.
                if (!TryParseNumericPropertyValue(currentText, out var numericValue))
                {
                    throw new InvalidOperationException("Number properties require a valid numeric value.");
                }

                if (virtualDefinition != null)
                {
                    WritePropertyToVirtual(virtualDefinition, currentProperty, numericValue);
                }
                else
                {
                    WriteConfiguredPropertyValue(document, currentProperty, numericValue);
                }
            }
            else
            {
                // A custom property that does not exist and is still blank is not created only to
                // hold an empty string.
                if (!currentProperty.Exists && currentProperty.IsCustom && string.IsNullOrEmpty(currentText))
                {
                    return;
                }

                if (virtualDefinition != null)
                {
                    WritePropertyToVirtual(virtualDefinition, currentProperty, currentText);
                }
                else
                {
                    WriteConfiguredPropertyValue(document, currentProperty, currentText);
                }
            }
        }

        /// <summary>
        /// Tries the current culture first and the invariant culture second, each allowing
        /// exponents and thousands separators; for example, under an English culture "1,234.5"
        /// parses as 1234.5 on the first try. Returns false only when both attempts fail.
        /// </summary>
        private static bool TryParseNumericPropertyValue(string text, out double value)
        {
            return double.TryParse(
                       text,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.CurrentCulture,
                       out value)
                   || double.TryParse(
                       text,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.InvariantCulture,
                       out value);
        }

        /// <summary>
        /// Writes a value to the document's custom set, creating the property when needed, or to
        /// the standard set the catalog names for this property. Special properties and a null
        /// document are ignored, and an unknown standard name throws.
        /// </summary>
        private static void WriteConfiguredPropertyValue(
            Document document,
            PropertyPanelPropertyValue propertyValue,
            object value)
        {
            if (document == null)
            {
                return;
            }

            if (SpecialPropertyCatalog.Contains(propertyValue.Name))
            {
                return;
            }

            if (propertyValue.IsCustom)
            {
                var customPropertySet = document.PropertySets[CustomPropertySetName];
                // GetOrCreateCustomProperty receives the value as well; it is assigned again below
                // so that an already existing property also gets it.
                var property = GetOrCreateCustomProperty(customPropertySet, propertyValue.Name, value);
                property.Value = value;
                return;
            }

            if (!InventorStandardPropertyCatalog.TryGet(propertyValue.Name, out var definition))
            {
                throw new InvalidOperationException("Standard property definition not found.");
            }

            var propertySet = document.PropertySets[definition.PropertySetName];
            var standardProperty = propertySet[definition.Name];
            // Any exception the host raises here propagates to ApplyConfiguredProperties, which
            // reports it.
            standardProperty.Value = value;
        }

        /// <summary>
        /// Parses the display text back to a BOMStructureEnum and sets it on a part or an assembly,
        /// but only when it differs; other document types are left as they are, and unknown text
        /// throws, listing the accepted names.
        /// </summary>
        private static void WriteBomStructure(Document document, string textValue)
        {
            if (document == null)
            {
                return;
            }

            if (!TryDisplayTextToBomStructure(textValue, out var structure))
            {
                throw new InvalidOperationException("BOM Structure must be Normal, Inseparable, Purchased, Phantom, or Reference.");
            }

            if (document is PartDocument part)
            {
                if (part.ComponentDefinition.BOMStructure != structure)
                {
                    part.ComponentDefinition.BOMStructure = structure;
                }
            }
            else if (document is AssemblyDocument assembly)
            {
                if (assembly.ComponentDefinition.BOMStructure != structure)
                {
                    assembly.ComponentDefinition.BOMStructure = structure;
                }
            }
        }

        /// <summary>
        /// Sets an expression by trying the late-bound Expression member, then Formula; only when
        /// neither can be set is the text assigned as the plain value.
        /// </summary>
        private static void WriteConfiguredPropertyExpression(
            Document document,
            PropertyPanelPropertyValue propertyValue,
            string expressionText)
        {
            if (document == null)
            {
                return;
            }

            if (SpecialPropertyCatalog.Contains(propertyValue.Name))
            {
                return;
            }

            Property property;
            if (propertyValue.IsCustom)
            {
                var customPropertySet = document.PropertySets[CustomPropertySetName];
                // For a new custom property, the expression text also serves as its initial value.
                property = GetOrCreateCustomProperty(customPropertySet, propertyValue.Name, expressionText);
            }
            else
            {
                if (!InventorStandardPropertyCatalog.TryGet(propertyValue.Name, out var definition))
                {
                    throw new InvalidOperationException("Standard property definition not found.");
                }

                var propertySet = document.PropertySets[definition.PropertySetName];
                property = propertySet[definition.Name];
            }

            // Formula is tried only when setting Expression failed.
            if (TryWriteComProperty(property, "Expression", expressionText)
                || TryWriteComProperty(property, "Formula", expressionText))
            {
                return;
            }

            property.Value = expressionText;
        }

        /// <summary>
        /// Builds the panel rows for one document or virtual component. When the document matches a
        /// category that has groups, rows follow the order of those groups, each property once,
        /// drawn from SpecialPropertyCatalog.CreateGroupSelectablePropertyDefinitions. Otherwise
        /// every configured definition is used in its configured order. In both paths the hide
        /// rules drop a row before its value is read.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyValue> ReadConfiguredPropertyValues(
            Document document,
            object virtualDefinition = null,
            bool useStaleMassCache = false)
        {
            // A null configuration reads as an empty list and yields no rows.
            var propertyDefinitions = m_propertyDefinitions ?? Array.Empty<PropertyPanelPropertyDefinition>();

            var matchedCategory = TryMatchCategory(document, virtualDefinition);

            // Falls back to the full list when no category matches, the category has no groups, or
            // no groups are configured.
            if (matchedCategory != null
                && matchedCategory.GroupIds.Count > 0
                && m_propertyPanelGroups != null
                && m_propertyPanelGroups.Count > 0)
            {
                var groupById = new Dictionary<int, PropertyPanelGroupDefinition>(m_propertyPanelGroups.Count);
                foreach (var g in m_propertyPanelGroups) groupById[g.Id] = g;

                // Example: groups A with ids 3,1 and B with ids 1,5 give the order 3,1,5, because
                // the repeated 1 keeps its first place; a group Id with no configured group is
                // skipped.
                var orderedIds = new List<int>();
                foreach (var groupId in matchedCategory.GroupIds)
                {
                    if (!groupById.TryGetValue(groupId, out var groupDef)) continue;
                    foreach (var propertyId in groupDef.PropertyIds)
                    {
                        if (!orderedIds.Contains(propertyId)) orderedIds.Add(propertyId);
                    }
                }

                var groupSelectable = SpecialPropertyCatalog.CreateGroupSelectablePropertyDefinitions(propertyDefinitions);
                var groupSelectableById = new Dictionary<int, PropertyPanelPropertyDefinition>(groupSelectable.Count);
                foreach (var def in groupSelectable) groupSelectableById[def.Id] = def;

                var filteredList = new List<PropertyPanelPropertyValue>(orderedIds.Count);
                foreach (var id in orderedIds)
                {
                    // Ids that have no selectable definition are dropped without notice.
                    if (!groupSelectableById.TryGetValue(id, out var def)) continue;
                    if (!ShouldDisplayConfiguredProperty(document, def)) continue;
                    filteredList.Add(ReadConfiguredPropertyValue(document, def, m_listDefinitions, virtualDefinition, useStaleMassCache));
                }
                return filteredList;
            }

            var values = new List<PropertyPanelPropertyValue>(propertyDefinitions.Count);
            foreach (var definition in propertyDefinitions)
            {
                if (!ShouldDisplayConfiguredProperty(document, definition)) continue;
                values.Add(ReadConfiguredPropertyValue(document, definition, m_listDefinitions,
                    virtualDefinition, useStaleMassCache));
            }
            return values;
        }


        /// <summary>
        /// Merges the rows of several selected documents. The first document decides which rows
        /// appear and in what order, and a row is kept only if every other document also has its
        /// Id. A row whose text differs in any document shows the varies marker, with a false bool
        /// and no expression. virtualDefinitions lines up with documents by index, and a missing
        /// entry reads the plain document.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyValue> ReadConfiguredPropertyValuesForMultiSelect(
            IReadOnlyList<Document> documents,
            IReadOnlyList<object> virtualDefinitions = null)
        {
            if (documents == null || documents.Count == 0)
            {
                return Array.Empty<PropertyPanelPropertyValue>();
            }

            // The first document provides the property schema.
            var firstDoc = documents[0];
            var firstDefn = virtualDefinitions != null && virtualDefinitions.Count > 0
                ? virtualDefinitions[0]
                : null;
            IReadOnlyList<PropertyPanelPropertyValue> firstDefaults = ReadConfiguredPropertyValues(firstDoc, firstDefn);
            // A single document needs no merging.
            if (documents.Count == 1)
            {
                return firstDefaults;
            }

            // Per-document id sets for O(1) presence checks in the keep-loop below.
            var perDocIdSets = new List<HashSet<int>>(documents.Count - 1);
            // Index 0 holds the first document's rows, so perDocAllProps[i] matches documents[i],
            // while perDocIdSets has no entry for the first document.
            var perDocAllProps = new List<IReadOnlyList<PropertyPanelPropertyValue>>(documents.Count)
            {
                firstDefaults
            };

            for (int i = 1; i < documents.Count; i++)
            {
                var docDefn = virtualDefinitions != null && i < virtualDefinitions.Count
                    ? virtualDefinitions[i]
                    : null;
                IReadOnlyList<PropertyPanelPropertyValue> docProps;
                try
                {
                    docProps = ReadConfiguredPropertyValues(documents[i], docDefn);
                }
                catch (System.Exception ex)
                {
                    PropertyToolsLog.Write(nameof(PropertyPanelManager),
                        $"ReadConfiguredPropertyValuesForMultiSelect: read failed for doc {i}.", ex);
                    // Empty list for this doc — every property then fails the
                    // presence check below and is left out of the result.
                    docProps = Array.Empty<PropertyPanelPropertyValue>();
                }
                perDocAllProps.Add(docProps);
                // Capture id set for this doc — used by the keep-filter below.
                var idSet = new HashSet<int>(docProps.Count);
                foreach (var p in docProps) { idSet.Add(p.Id); }
                perDocIdSets.Add(idSet);
            }

            var result = new List<PropertyPanelPropertyValue>(firstDefaults.Count);
            foreach (var defProp in firstDefaults)
            {
                // Inclusion: every doc must have this property.
                bool present = true;
                foreach (var idSet in perDocIdSets)
                {
                    if (!idSet.Contains(defProp.Id)) { present = false; break; }
                }
                if (!present) continue;

                // Conflict? Compare TextValue across all docs (ordinal).
                // Only the displayed text-value can collapse to *varies*.
                bool conflict = false;
                // Example: texts "A", "A" and "B" across three documents produce a conflict at i =
                // 2, so the row shows the marker; null and empty text compare equal.
                for (int i = 1; i < perDocAllProps.Count; i++)
                {
                    var other = perDocAllProps[i]
                        .FirstOrDefault(p => p.Id == defProp.Id);
                    var otherText = other?.TextValue ?? string.Empty;
                    if (!string.Equals(defProp.TextValue ?? string.Empty, otherText,
                            StringComparison.Ordinal))
                    {
                        conflict = true;
                        break;
                    }
                }

                // The with expression copies the first document's row, keeping its list and flag
                // data and replacing only the three value fields.
                result.Add(conflict
                    ? defProp with
                    {
                        TextValue = VariesSentinel,
                        BoolValue = false,
                        ExpressionText = string.Empty
                    }
                    : defProp);
            }
            return result;
        }

        /// <summary>
        /// Reads one row. First it works out the list options: the special lists, a linked list
        /// chosen by another property's value, or a fixed list by ListId. Then it reads the value
        /// from the special reader, the virtual component or the document, in that order. A failed
        /// read is logged and leaves the defaults (empty text, false, not existing), so a row is
        /// still returned.
        /// </summary>
        private PropertyPanelPropertyValue ReadConfiguredPropertyValue(
            Document document,
            PropertyPanelPropertyDefinition definition,
            IReadOnlyList<PropertyPanelListDefinition> listDefinitions,
            object virtualDefinition = null,
            bool useStaleMassCache = false)
        {
            var textValue = string.Empty;
            var expression = string.Empty;
            var boolValue = false;
            var exists = false;
            var isReadOnly = definition.IsReadOnly;
            var usesList = false;
            var listOnly = false;
            var allowBlank = false;
            IReadOnlyList<string> listValues = Array.Empty<string>();
            IReadOnlyList<PropertyPanelListItemDefinition> listItems = Array.Empty<PropertyPanelListItemDefinition>();
            var usesLinkedLists = false;

            // Every row carries lookup tables covering all configured lists, keyed by list Id.
            var listValuesById = BuildListValuesById(listDefinitions);
            var listItemsById = BuildListItemsById(listDefinitions);
            var listOnlyById = BuildListOnlyById(listDefinitions);

            // spDef is filled in by TryGet and tested again below for the material case.
            bool isBomStructure = SpecialPropertyCatalog.TryGet(definition.Name, out var spDef)
                && string.Equals(spDef.Name, "¤ BOM Structure", StringComparison.OrdinalIgnoreCase);
            bool isMaterialSelector = spDef != null
                && string.Equals(spDef.Name, "¤ Material Selector", StringComparison.OrdinalIgnoreCase);

            if (isBomStructure)
            {
                usesList = true;
                listOnly = true;
                listValues = SpecialPropertyCatalog.BomStructureValues;
            }
            else if (isMaterialSelector)
            {
                usesList = true;
                listOnly = true;
                // Only the library names are offered here; the row's value is library|material, as
                // TryReadSpecialPropertyValue builds it.
                listValues = ReadMaterialLibraryNames(document);
            }
            else if (definition.UseLinkedLists)
            {
                usesLinkedLists = true;
                usesList = true;
                // listOnly comes from the list the mapping selects; with no match the list is
                // empty and does not restrict input.
                listItems = ResolveLinkedListItems(document, definition, listDefinitions, m_propertyDefinitions, out listOnly);
                listValues = GetLeafValues(listItems);
            }
            else if (definition.ListId.HasValue)
            {
                // A ListId that matches no list leaves the row as a free text field.
                foreach (var listDefinition in listDefinitions)
                {
                    if (listDefinition.Id == definition.ListId.Value)
                    {
                        usesList = true;
                        listOnly = listDefinition.ListOnly;
                        allowBlank = listDefinition.AllowBlank;
                        listItems = listDefinition.Items;
                        listValues = GetLeafValues(listDefinition);
                        break;
                    }
                }
            }

            // The special reader is asked first, even when a virtual component is given, so
            // special rows always read from the document.
            if (TryReadSpecialPropertyValue(
                    document,
                    definition,
                    out var spVal,
                    out var spBool,
                    out var spExists,
                    out var spReadOnly,
                    useStaleMassCache))
            {
                textValue = spVal;
                boolValue = spBool;
                exists = spExists;
                isReadOnly = spReadOnly;
            }
            else if (virtualDefinition != null)
            {
                try
                {
                    var property = TryGetConfiguredPropertyFromVirtual(virtualDefinition, definition, out var virtualPropertyExists);
                    exists = virtualPropertyExists;
                    if (property != null)
                    {
                        var rawValue = property.Value;
                        // A YesNo row shows the bool's text ("True" or "False"); other types show
                        // the raw value in the current culture and still get a bool reading.
                        switch (definition.Type)
                        {
                            case PropertyPanelPropertyType.YesNo:
                                boolValue = ConvertPropertyValueToBool(rawValue);
                                textValue = boolValue.ToString();
                                break;
                            default:
                                textValue = Convert.ToString(rawValue, CultureInfo.CurrentCulture) ?? string.Empty;
                                boolValue = ConvertPropertyValueToBool(rawValue);
                                break;
                        }

                        // Empty unless the property holds a real formula; see
                        // ReadPropertyExpression.
                        expression = ReadPropertyExpression(property, textValue);
                    }
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write(nameof(PropertyPanelManager), $"Read virtual configured property '{definition.Name}' failed.", ex);
                }
            }
            else if (document != null)
            {
                try
                {
                    var property = TryGetConfiguredProperty(document, definition, out var standardPropertyExists);
                    exists = standardPropertyExists;
                    if (property != null)
                    {
                        var rawValue = property.Value;
                        // Same conversion as for the virtual component above, applied to the
                        // document's own property.
                        switch (definition.Type)
                        {
                            case PropertyPanelPropertyType.YesNo:
                                boolValue = ConvertPropertyValueToBool(rawValue);
                                textValue = boolValue.ToString();
                                break;
                            default:
                                textValue = Convert.ToString(rawValue, CultureInfo.CurrentCulture) ?? string.Empty;
                                boolValue = ConvertPropertyValueToBool(rawValue);
                                break;
                        }

                        expression = ReadPropertyExpression(property, textValue);
                    }
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write(nameof(PropertyPanelManager), $"Read configured property '{definition.Name}' failed.", ex);
                }
            }

            // Definition fields pass through unchanged; only the value, existence, read-only and
            // list fields were worked out above.
            return new PropertyPanelPropertyValue(
                definition.Id,
                definition.Name,
                definition.DisplayName,
                definition.Type,
                definition.IsCustom,
                isReadOnly,
                definition.IsMandatory,
                exists,
                textValue,
                boolValue,
                usesList,
                listOnly,
                allowBlank,
                listValues,
                listItems,
                usesLinkedLists,
                definition.LinkedListPropertyName ?? string.Empty,
                definition.LinkedListPropertyId,
                definition.LinkedListMappings,
                listValuesById,
                listItemsById,
                listOnlyById,
                expression,
                definition.Tooltip ?? string.Empty);
        }

        private static IReadOnlyList<string> GetLeafValues(PropertyPanelListDefinition listDefinition)
        {
            // A null list yields an empty array rather than null.
            return listDefinition?.GetLeafValues() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Category items are headings rather than choosable values, so only non-category items are
        /// returned, with a null value turned into empty text.
        /// </summary>
        private static IReadOnlyList<string> GetLeafValues(IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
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
        /// Prefers the name of the property whose Id the definition links to, and falls back to the
        /// stored name when there is no Id, no definition list or no match.
        /// </summary>
        private static string ResolveLinkedPropertyName(
            PropertyPanelPropertyDefinition definition,
            IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions)
        {
            if (definition.LinkedListPropertyId.HasValue && propertyDefinitions != null)
            {
                foreach (var property in propertyDefinitions)
                {
                    if (property.Id == definition.LinkedListPropertyId.Value)
                    {
                        return property.Name;
                    }
                }
            }

            return definition.LinkedListPropertyName;
        }

        /// <summary>
        /// Picks a list from the current value of the linked property: the first mapping whose
        /// value equals it, ignoring case, gives the list Id, and that list's leaf values are
        /// returned. Example: a linked value "steel" matches a mapping "Steel" pointing to list 4,
        /// which yields list 4's leaf values. A missing property reads as empty text, so it can
        /// match a mapping whose value is empty.
        /// </summary>
        private static IReadOnlyList<string> ResolveLinkedListValues(
            Document document,
            PropertyPanelPropertyDefinition definition,
            IReadOnlyList<PropertyPanelListDefinition> listDefinitions,
            IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions)
        {
            if (definition == null)
            {
                return Array.Empty<string>();
            }

            var linkedPropertyName = ResolveLinkedPropertyName(definition, propertyDefinitions);
            if (string.IsNullOrWhiteSpace(linkedPropertyName))
            {
                return Array.Empty<string>();
            }

            var matchValue = TryReadPropertyByName(document, linkedPropertyName) ?? string.Empty;
            var mapping = definition.LinkedListMappings
                .FirstOrDefault(mapping => string.Equals(mapping.Value ?? string.Empty, matchValue, StringComparison.OrdinalIgnoreCase));
            if (mapping?.ListId == null)
            {
                return Array.Empty<string>();
            }

            foreach (var list in listDefinitions)
            {
                if (list.Id == mapping.ListId.Value)
                {
                    return GetLeafValues(list);
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Same lookup as ResolveLinkedListValues, but returns the full items, categories included,
        /// and reports the chosen list's ListOnly; listOnly stays false whenever no list is found.
        /// </summary>
        private static IReadOnlyList<PropertyPanelListItemDefinition> ResolveLinkedListItems(
            Document document,
            PropertyPanelPropertyDefinition definition,
            IReadOnlyList<PropertyPanelListDefinition> listDefinitions,
            IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions,
            out bool listOnly)
        {
            listOnly = false;
            if (definition == null)
            {
                return Array.Empty<PropertyPanelListItemDefinition>();
            }

            var linkedPropertyName = ResolveLinkedPropertyName(definition, propertyDefinitions);
            if (string.IsNullOrWhiteSpace(linkedPropertyName))
            {
                return Array.Empty<PropertyPanelListItemDefinition>();
            }

            var matchValue = TryReadPropertyByName(document, linkedPropertyName) ?? string.Empty;
            var mapping = definition.LinkedListMappings
                .FirstOrDefault(mapping => string.Equals(mapping.Value ?? string.Empty, matchValue, StringComparison.OrdinalIgnoreCase));
            if (mapping?.ListId == null)
            {
                return Array.Empty<PropertyPanelListItemDefinition>();
            }

            foreach (var list in listDefinitions)
            {
                if (list.Id == mapping.ListId.Value)
                {
                    listOnly = list.ListOnly;
                    return list.Items;
                }
            }

            return Array.Empty<PropertyPanelListItemDefinition>();
        }


        /// <summary>
        /// Reads the Expression member late-bound, or Formula when that yields null, and trims the
        /// result; a null property or blank text gives empty text.
        /// </summary>
        private static string ReadPropertyExpression(Property property, string calculatedValue)
        {
            if (property == null)
            {
                return string.Empty;
            }

            var expression = TryReadComProperty(property, "Expression") ?? TryReadComProperty(property, "Formula");
            var expressionText = Convert.ToString(expression, CultureInfo.CurrentCulture)?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(expressionText))
            {
                return string.Empty;
            }

            var valueText = (calculatedValue ?? string.Empty).Trim();
            // If Inventor returns the calculated value as the "expression" because there is no
            // real formula, suppress it. Real expressions start with '=' (Inventor) or may differ
            // from the bare value ("24 in * 1" vs "24"). Only suppress when it's a bare echo.
            if (!expressionText.StartsWith("=", StringComparison.Ordinal)
                && string.Equals(expressionText, valueText, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            return expressionText;
        }

        /// <summary>
        /// Reads the Flow special properties: the mass (read-only), the BOM structure and the material.
        /// Returns false for every other property.
        /// </summary>
        private bool TryReadSpecialPropertyValue(
            Document document,
            PropertyPanelPropertyDefinition definition,
            out string value,
            out bool boolValue,
            out bool exists,
            out bool isReadOnly,
            bool useStaleMassCache)
        {
            value = string.Empty;
            boolValue = false;
            exists = false;
            // All out values are set before any return, so callers see defaults for non-special
            // properties.
            isReadOnly = definition.IsReadOnly;
            if (!SpecialPropertyCatalog.TryGet(definition.Name, out var special))
            {
                return false;
            }

            isReadOnly = special.IsReadOnly;
            // A special property with no document is reported as handled, with empty text and not
            // existing.
            if (document == null)
            {
                return true;
            }

            try
            {
                switch (special.Id)
                {
                    case SpecialPropertyCatalog.MassPropertyId:
                        exists = MassDisplayFormatter.IsSupportedMassDocument(document);
                        // With useStaleMassCache the mass is not recomputed; the cached display is
                        // reused only while its key equals the loaded target's key, otherwise the
                        // mass shows as empty.
                        value = !exists ? string.Empty
                            : !useStaleMassCache ? ReadMassDisplay(document)
                            : string.Equals(m_loadedTarget?.TargetKey, m_cachedMassTargetKey, StringComparison.Ordinal) ? m_cachedMassDisplay : string.Empty;
                        break;
                    case SpecialPropertyCatalog.BomStructurePropertyId:
                        // Any other document type gives null, so the BOM row reads as not
                        // existing.
                        BOMStructureEnum? structure = document switch
                        {
                            PartDocument part => part.ComponentDefinition.BOMStructure,
                            AssemblyDocument assembly => assembly.ComponentDefinition.BOMStructure,
                            _ => null
                        };
                        exists = structure.HasValue;
                        value = structure.HasValue ? BomStructureToDisplayText(structure.Value) : string.Empty;
                        break;
                    case SpecialPropertyCatalog.MaterialSelectorPropertyId:
                        string materialName = (TryReadProperty(document, "ActiveMaterial") as Asset)?.DisplayName;
                        exists = document is PartDocument;
                        // The value has the form library|material, for example "Lib|Steel"; when
                        // no library holds the material, FindMaterialLibraryName returns empty
                        // text and the value becomes "|Steel".
                        value = string.IsNullOrWhiteSpace(materialName) ? string.Empty : FindMaterialLibraryName(materialName) + "|" + materialName;
                        break;
                }
            }
            catch (Exception ex)
            {
                // A host failure is logged and the row keeps whatever was set before the
                // exception; true is still returned, so the general readers are not tried.
                PropertyToolsLog.Write(nameof(PropertyPanelManager), $"Read special property '{definition.Name}' failed.", ex);
            }

            return true;
        }

        // Which documents have a special property, as the reading above finds it, without reading its value:
        // the mass and the BOM structure parts and assemblies, the material parts.
        private static bool SpecialPropertyExists(Document document, int specialId) => specialId switch
        {
            SpecialPropertyCatalog.MassPropertyId => MassDisplayFormatter.IsSupportedMassDocument(document),
            SpecialPropertyCatalog.BomStructurePropertyId => document is PartDocument or AssemblyDocument,
            SpecialPropertyCatalog.MaterialSelectorPropertyId => document is PartDocument,
            _ => false
        };

        /// <summary>
        /// Reads MassProperties then Mass late-bound from the part or assembly definition, and
        /// formats the number with the panel's unit, precision and the document's units of measure;
        /// a missing value or any failure gives empty text.
        /// </summary>
        private string ReadMassDisplay(Document document)
        {
            if (!MassDisplayFormatter.IsSupportedMassDocument(document))
            {
                return string.Empty;
            }

            try
            {
                object componentDefinition = document is PartDocument part
                    ? part.ComponentDefinition
                    : ((AssemblyDocument)document).ComponentDefinition;
                object massKilograms = TryReadProperty(TryReadProperty(componentDefinition, "MassProperties"), "Mass");
                return massKilograms == null
                    ? string.Empty
                    : MassDisplayFormatter.Format(Convert.ToDouble(massKilograms, CultureInfo.InvariantCulture), m_massUnit, m_massPrecision, document.UnitsOfMeasure);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(PropertyPanelManager), "Reading the mass failed.", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Display names of the five selectable structures; any other value, such as the default
        /// structure, shows as empty text.
        /// </summary>
        private static string BomStructureToDisplayText(BOMStructureEnum structure)
        {
            return structure switch
            {
                BOMStructureEnum.kNormalBOMStructure => "Normal",
                BOMStructureEnum.kInseparableBOMStructure => "Inseparable",
                BOMStructureEnum.kPurchasedBOMStructure => "Purchased",
                BOMStructureEnum.kPhantomBOMStructure => "Phantom",
                BOMStructureEnum.kReferenceBOMStructure => "Reference",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Matches the trimmed text against those display names, ignoring case; for example "
        /// phantom " gives kPhantomBOMStructure. Null or unknown text returns false, with the
        /// default structure as the out value.
        /// </summary>
        private static bool TryDisplayTextToBomStructure(string text, out BOMStructureEnum structure)
        {
            foreach (BOMStructureEnum candidate in new[]
                     {
                         BOMStructureEnum.kNormalBOMStructure, BOMStructureEnum.kInseparableBOMStructure, BOMStructureEnum.kPurchasedBOMStructure,
                         BOMStructureEnum.kPhantomBOMStructure, BOMStructureEnum.kReferenceBOMStructure
                     })
            {
                if (string.Equals(BomStructureToDisplayText(candidate), text?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    structure = candidate;
                    return true;
                }
            }

            structure = BOMStructureEnum.kDefaultBOMStructure;
            return false;
        }

        /// <summary>The material libraries the selector offers: its value is "library|material".</summary>
        private IReadOnlyList<string> ReadMaterialLibraryNames(Document document)
        {
            // Empty for anything but a part, which is also the only document type where the
            // material row exists.
            var names = new List<string>();
            if (document is not PartDocument)
            {
                return names;
            }

            try
            {
                AssetLibraries libraries = m_inventorApp.AssetLibraries;
                // The libraries collection is indexed from 1 to Count, as the loop bounds show.
                for (int i = 1; i <= libraries.Count; i++)
                {
                    string name = libraries[i]?.DisplayName;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(PropertyPanelManager), "Reading the material libraries failed.", ex);
            }

            return names;
        }

        /// <summary>
        /// Returns the display name of the first library, in collection order, that holds a
        /// material with this display name, ignoring case; empty text when none does. Host
        /// exceptions are not caught here, so they reach the handler in
        /// TryReadSpecialPropertyValue.
        /// </summary>
        private string FindMaterialLibraryName(string materialName)
        {
            AssetLibraries libraries = m_inventorApp.AssetLibraries;
            for (int i = 1; i <= libraries.Count; i++)
            {
                AssetsEnumerator materials = libraries[i].MaterialAssets;
                for (int j = 1; j <= materials.Count; j++)
                {
                    if (string.Equals(materials[j]?.DisplayName, materialName, StringComparison.OrdinalIgnoreCase))
                    {
                        return libraries[i].DisplayName;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Splits the text into library and material. Text without a bar is a bare material name
        /// searched in every library, and an empty library part also searches all of them. Example:
        /// "Lib|Steel" looks only in Lib, while "Steel" takes the first match in any library. The
        /// first match is set as ActiveMaterial late-bound, and no match throws.
        /// </summary>
        private static void WriteMaterialSelector(Document document, string textValue)
        {
            if (document is not PartDocument)
            {
                return;
            }

            string[] parts = (textValue ?? string.Empty).Split('|');
            string libraryName = parts.Length > 1 ? parts[0] : string.Empty;
            string materialName = parts[parts.Length - 1].Trim();
            // The application comes from AddInServer here, whereas the instance readers above use
            // m_inventorApp.
            AssetLibraries libraries = AddInServer.InventorApp.AssetLibraries;
            for (int i = 1; i <= libraries.Count; i++)
            {
                AssetLibrary library = libraries[i];
                if (libraryName.Length > 0 && !string.Equals(library.DisplayName, libraryName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                AssetsEnumerator materials = library.MaterialAssets;
                for (int j = 1; j <= materials.Count; j++)
                {
                    if (string.Equals(materials[j]?.DisplayName, materialName, StringComparison.OrdinalIgnoreCase))
                    {
                        document.GetType().InvokeMember("ActiveMaterial", System.Reflection.BindingFlags.SetProperty, null, document, new object[] { materials[j] });
                        return;
                    }
                }
            }

            throw new InvalidOperationException($"Material '{materialName}' was not found in library '{libraryName}'.");
        }

        /// <summary>
        /// The document's PropertySets is read directly, so the document must not be null.
        /// </summary>
        private static Property TryGetConfiguredProperty(Document document, PropertyPanelPropertyDefinition definition, out bool exists)
        {
            return TryGetConfiguredProperty(document.PropertySets, definition, out exists);
        }

        /// <summary>
        /// Any object other than a VirtualComponentDefinition gives null with exists false.
        /// </summary>
        private static Property TryGetConfiguredPropertyFromVirtual(object virtualDefinition, PropertyPanelPropertyDefinition definition, out bool exists)
        {
            exists = false;
            return virtualDefinition is VirtualComponentDefinition virtualComponent
                ? TryGetConfiguredProperty(virtualComponent.PropertySets, definition, out exists)
                : null;
        }

        /// <summary>
        /// Picks the custom set or the standard set the catalog names; an unknown standard name
        /// returns null without touching the sets. A set or property that the host reports as
        /// missing through one of the listed exceptions also gives null with exists false.
        /// </summary>
        private static Property TryGetConfiguredProperty(PropertySets propertySets, PropertyPanelPropertyDefinition definition, out bool exists)
        {
            exists = false;
            string setName = definition.IsCustom
                ? CustomPropertySetName
                : InventorStandardPropertyCatalog.TryGet(definition.Name, out var standard) ? standard.PropertySetName : null;
            if (setName == null)
            {
                return null;
            }

            try
            {
                Property property = propertySets[setName][definition.Name];
                // A null returned by the indexer, rather than an exception, also counts as not
                // existing.
                exists = property != null;
                return property;
            }
            catch (Exception ex) when (ex is COMException or ArgumentException or KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Virtual-component counterpart of WriteConfiguredPropertyValue: it does nothing for any
        /// other object or for a special property, and throws for an unknown standard name.
        /// </summary>
        private static void WritePropertyToVirtual(object virtualDefinition, PropertyPanelPropertyValue propertyValue, object value)
        {
            if (virtualDefinition is not VirtualComponentDefinition virtualComponent || SpecialPropertyCatalog.Contains(propertyValue.Name))
            {
                return;
            }

            Property property;
            if (propertyValue.IsCustom)
            {
                property = GetOrCreateCustomProperty(virtualComponent.PropertySets[CustomPropertySetName], propertyValue.Name, value);
            }
            else if (InventorStandardPropertyCatalog.TryGet(propertyValue.Name, out var definition))
            {
                property = virtualComponent.PropertySets[definition.PropertySetName][definition.Name];
            }
            else
            {
                throw new InvalidOperationException("Standard property definition not found.");
            }

            property.Value = value;
        }

        /// <summary>
        /// Numbers are true when non-zero, for example 1 or -2.5; strings count as true only when
        /// NormalizeBoolish yields "true"; null is false.
        /// </summary>
        private static bool ConvertPropertyValueToBool(object value)
        {
            return value switch
            {
                bool flag => flag,
                string text => NormalizeBoolish(text) == "true",
                null => false,
                _ => value is IConvertible && Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0
            };
        }

        /// <summary>
        /// A property is hidden when its hide rule matches the document: a property value or a document sub-type;
        /// a special property also when the document does not have it.
        /// </summary>
        private bool ShouldDisplayConfiguredProperty(Document document, PropertyPanelPropertyDefinition definition)
        {
            // Without a document or a definition nothing is hidden.
            if (document == null || definition == null)
            {
                return true;
            }

            // A special property the document does not have (a drawing's mass or BOM structure) is not shown.
            if (SpecialPropertyCatalog.TryGet(definition.Name, out var special) && !SpecialPropertyExists(document, special.Id))
            {
                return false;
            }

            bool matches;
            // Sub-type rules test the kind of document; a blank rule value never hides the row.
            if (definition.HideIfSourceType is "Document sub-type" or "Special")
            {
                if (string.IsNullOrWhiteSpace(definition.HideIfValue))
                {
                    return true;
                }

                matches = IsDocumentSubType(document, definition.HideIfValue);
            }
            else
            {
                // The Id link takes priority over the stored name, as in
                // ResolveLinkedPropertyName; an unknown Id falls back to the name.
                string propertyName = definition.HideIfPropertyId is int id
                    ? m_propertyDefinitions.FirstOrDefault(p => p.Id == id)?.Name ?? definition.HideIfPropertyName
                    : definition.HideIfPropertyName;
                if (string.IsNullOrWhiteSpace(propertyName))
                {
                    return true;
                }

                // Both sides pass through NormalizeBoolish and are compared ignoring case; a
                // missing property compares as empty text.
                matches = string.Equals(
                    NormalizeBoolish(TryReadPropertyByName(document, propertyName) ?? string.Empty),
                    NormalizeBoolish(definition.HideIfValue ?? string.Empty),
                    StringComparison.OrdinalIgnoreCase);
            }

            // Any operator other than "Is not" acts as a plain match. Example: operator "Is not"
            // with value "Sheet metal" on a plain part gives matches false, so hidden is true and
            // the row is dropped.
            bool hidden = definition.HideIfOperator == "Is not" ? !matches : matches;
            return !hidden;
        }

        /// <summary>
        /// Unknown sub-type names never match, and a COMException while reading the component
        /// definition counts as no match.
        /// </summary>
        private static bool IsDocumentSubType(Document document, string subType)
        {
            try
            {
                return subType switch
                {
                    "Sheet metal" => document is PartDocument part && part.ComponentDefinition is SheetMetalComponentDefinition,
                    "Weldment assembly" => document is AssemblyDocument assembly && assembly.ComponentDefinition is WeldmentComponentDefinition,
                    "Content Center part" => document is PartDocument contentPart && contentPart.ComponentDefinition?.IsContentMember == true,
                    _ => false
                };
            }
            catch (COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// Searches every property set in order and returns the first property whose name matches,
        /// ignoring case; a bool comes back as "True" or "False" and other values as
        /// current-culture text. Returns null when nothing matches or the host throws a
        /// COMException.
        /// </summary>
        private static string TryReadPropertyByName(Document document, string propertyName)
        {
            if (document == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                foreach (PropertySet propertySet in document.PropertySets)
                {
                    foreach (Property property in propertySet)
                    {
                        if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            object value = property.Value;
                            return value is bool flag ? flag.ToString() : Convert.ToString(value, CultureInfo.CurrentCulture);
                        }
                    }
                }
            }
            catch (COMException ex)
            {
                PropertyToolsLog.Write(nameof(PropertyPanelManager), $"Reading '{propertyName}' failed.", ex);
            }

            return null;
        }

        /// <summary>
        /// Late-bound read through TryReadProperty; null when the member is missing or its call
        /// fails.
        /// </summary>
        private static object TryReadComProperty(Property property, string memberName) => TryReadProperty(property, memberName);

        /// <summary>
        /// Late-bound set; returns true only when the host accepted the value, and false for a
        /// missing member or one of the listed errors, which lets WriteConfiguredPropertyExpression
        /// try the next member.
        /// </summary>
        private static bool TryWriteComProperty(Property property, string memberName, object value)
        {
            try
            {
                property.GetType().InvokeMember(memberName, System.Reflection.BindingFlags.SetProperty, null, property, new[] { value });
                return true;
            }
            catch (Exception ex) when (ex is MissingMemberException or System.Reflection.TargetInvocationException or COMException or ArgumentException)
            {
                return false;
            }
        }

        /// <summary>Reads a member late-bound, as the host's proxies expose more than their interfaces.</summary>
        private static object TryReadProperty(object source, string memberName)
        {
            if (source == null)
            {
                return null;
            }

            try
            {
                // Errors of the listed kinds become null, so callers can chain reads such as
                // MassProperties then Mass without checking each step.
                return source.GetType().InvokeMember(memberName, System.Reflection.BindingFlags.GetProperty, null, source, null);
            }
            catch (Exception ex) when (ex is MissingMemberException or System.Reflection.TargetInvocationException or COMException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// A missing member and blank text both give null.
        /// </summary>
        private static string TryReadStringProperty(object source, string memberName)
        {
            string text = Convert.ToString(TryReadProperty(source, memberName), CultureInfo.CurrentCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        private static System.Drawing.Bitmap ReadThumbnail(Document document) => DocumentThumbnailHelper.ReadThumbnail(document);

        /// <summary>
        /// True only for an existing file that has the read-only attribute; a blank path, a missing
        /// file, or a file-system or COM error gives false.
        /// </summary>
        private static bool IsFileReadOnly(Document document)
        {
            try
            {
                string path = document?.FullFileName;
                return !string.IsNullOrWhiteSpace(path)
                    && System.IO.File.Exists(path)
                    && (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReadOnly) != 0;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same document test as the mass row.
        /// </summary>
        private static bool IsPartOrAssembly(Document document) => MassDisplayFormatter.IsSupportedMassDocument(document);

        /// <summary>The properties of the group the hover or thickness tooltip shows; null keeps the default lines.</summary>
        private IReadOnlyList<(string Name, string Label)> ResolveTooltipGroup(int? groupId, string groupName)
        {
            if (groupId == null)
            {
                return null;
            }

            // The group is found by Id first; the name is used only when no group has that Id.
            PropertyPanelGroupDefinition group = m_propertyPanelGroups.FirstOrDefault(g => g.Id == groupId.Value)
                ?? m_propertyPanelGroups.FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
            if (group == null)
            {
                return null;
            }

            var definitions = SpecialPropertyCatalog.CreateGroupSelectablePropertyDefinitions(m_propertyDefinitions);
            var result = new List<(string Name, string Label)>();
            // Keeps the group's property order and skips Ids with no selectable definition; a
            // blank display name falls back to the property name.
            foreach (int propertyId in group.PropertyIds)
            {
                PropertyPanelPropertyDefinition definition = definitions.FirstOrDefault(d => d.Id == propertyId);
                if (definition != null)
                {
                    result.Add((definition.Name, string.IsNullOrWhiteSpace(definition.DisplayName) ? definition.Name : definition.DisplayName));
                }
            }

            return result;
        }
    }
}
