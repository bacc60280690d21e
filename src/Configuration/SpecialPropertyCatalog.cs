/*
 * Catalog of three built-in special properties (physical mass, BOM structure and material
 * selector). Each is keyed by a name with a '¤ ' prefix, matched case-insensitively after
 * trimming, and given a fixed ID from 1000 upward. Contains and TryGet look properties up by name,
 * while IsReservedId looks them up by ID. Two builder methods merge user-configured definitions
 * with the special ones. The group-selection builder drops configured copies of special properties
 * and adds the catalog defaults. The property-list builder keeps configured display name, tooltip
 * and sort order for special properties and appends any that were not configured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PropertyTools.Utilities;

#nullable enable

namespace PropertyTools.Configuration
{
    /// <summary>
    /// Immutable metadata describing a special property that Flow can inject.
    /// </summary>
    internal sealed record SpecialPropertyDefinition(
        int Id,
        string Name,
        string DisplayName,
        PropertyPanelPropertyType Type,
        bool IsReadOnly,
        string DefaultTooltip);

    /// <summary>
    /// Resolves special property names into definitions and fallback metadata used by configuration and runtime code.
    /// </summary>
    internal static class SpecialPropertyCatalog
    {
        /// <summary>
        /// Each key must equal its definition's Name. Lookups use the key, but the builders output
        /// Name. The ID constants can be used in this initializer even though they are declared
        /// below, because they are compile-time constants.
        /// </summary>
        private static readonly Dictionary<string, SpecialPropertyDefinition> s_properties = new(StringComparer.OrdinalIgnoreCase)
        {
            ["¤ Physical Mass"] = new SpecialPropertyDefinition(
                MassPropertyId,
                "¤ Physical Mass",
                "Physical Mass",
                PropertyPanelPropertyType.Text,
                true,
                "Mass calculated by Inventor. Click the update button to refresh physical properties"),
            ["¤ BOM Structure"] = new SpecialPropertyDefinition(
                BomStructurePropertyId,
                "¤ BOM Structure",
                "BOM Structure",
                PropertyPanelPropertyType.Text,
                false,
                "Select default BOM Structure for the component"),
            ["¤ Material Selector"] = new SpecialPropertyDefinition(
                MaterialSelectorPropertyId,
                "¤ Material Selector",
                "Material",
                PropertyPanelPropertyType.Text,
                false,
                "Set material on part")
        };

        /// <summary>
        /// IsReservedId checks membership in the catalog, not a range. For example, 1003 is not
        /// reserved even though it is above 1000.
        /// </summary>
        internal const int ReservedPropertyIdStart = 1000;
        internal const int MassPropertyId = 1000;
        internal const int BomStructurePropertyId = 1001;
        internal const int MaterialSelectorPropertyId = 1002;

        internal static readonly string[] BomStructureValues = ["Normal", "Inseparable", "Purchased", "Phantom", "Reference"];
        /// <summary>
        /// Built once when the type initializes, as an array sorted case-insensitively.
        /// </summary>
        internal static IReadOnlyList<string> PropertyNames { get; } = s_properties.Keys
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        /// <summary>
        /// Returns whether the supplied name is one of the Flow special properties.
        /// </summary>
        internal static bool Contains(string? propertyName)
        {
            // Null, empty and whitespace names return false without a lookup. A name such as " ¤
            // bom structure " matches after trimming because the dictionary ignores case.
            return TryNormalizePropertyName(propertyName, out string? normalizedName)
                && s_properties.ContainsKey(normalizedName!);
        }

        internal static bool IsReservedId(int id)
        {
            // A linear scan over the catalog entries.
            foreach (SpecialPropertyDefinition specialProperty in s_properties.Values)
            {
                if (specialProperty.Id == id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to resolve a special property definition by name.
        /// </summary>
        internal static bool TryGet(string? propertyName, out SpecialPropertyDefinition? definition)
        {
            // Setting definition first ensures it is null on every false path, including blank
            // names.
            definition = null;
            return TryNormalizePropertyName(propertyName, out string? normalizedName)
                && s_properties.TryGetValue(normalizedName!, out definition);
        }

        /// <summary>
        /// Creates metadata-only property definitions used when adding group selections in the UI.
        /// </summary>
        internal static IReadOnlyList<PropertyPanelPropertyDefinition> CreateGroupSelectablePropertyDefinitions(
            IReadOnlyList<PropertyPanelPropertyDefinition> configuredProperties)
        {
            // Keyed by Id, so a later configured entry with the same Id replaces an earlier one.
            // For example, two entries with Id 5 leave only the second.
            var definitionsById = new Dictionary<int, PropertyPanelPropertyDefinition>();

            foreach (PropertyPanelPropertyDefinition? configuredProperty in configuredProperties ?? Array.Empty<PropertyPanelPropertyDefinition>())
            {
                // Skips null entries and any entry that is special by ID or by name. This ensures
                // special entries come only from catalog defaults, with no configured overrides.
                if (configuredProperty is null
                    || IsReservedId(configuredProperty.Id)
                    || Contains(configuredProperty.Name))
                {
                    continue;
                }

                definitionsById[configuredProperty.Id] = configuredProperty.Clone();
            }

            foreach (SpecialPropertyDefinition specialProperty in s_properties.Values)
            {
                // Special properties always use default text and sort order int.MaxValue. They
                // cannot collide with configured entries, because reserved IDs were skipped above.
                definitionsById[specialProperty.Id] = new PropertyPanelPropertyDefinition
                {
                    Id = specialProperty.Id,
                    Name = specialProperty.Name,
                    DisplayName = specialProperty.DisplayName,
                    IsCustom = false,
                    IsReadOnly = specialProperty.IsReadOnly,
                    Type = specialProperty.Type,
                    SortOrder = int.MaxValue,
                    Tooltip = specialProperty.DefaultTooltip,
                };
            }

            // Entries are not sorted by SortOrder here.
            return definitionsById.Values.ToArray();
        }

        /// <summary>
        /// Creates property definitions used to configure the Flow Property List, including reserved Flow properties.
        /// </summary>
        internal static IReadOnlyList<PropertyPanelPropertyDefinition> CreatePropertyListDefinitions(
            IReadOnlyList<PropertyPanelPropertyDefinition> configuredProperties)
        {
            var propertyListDefinitions = new List<PropertyPanelPropertyDefinition>();
            // Records which special properties were already emitted from configuration, so the
            // final loop does not add them again.
            var specialPropertyIds = new HashSet<int>();

            foreach (PropertyPanelPropertyDefinition? configuredProperty in configuredProperties ?? Array.Empty<PropertyPanelPropertyDefinition>())
            {
                if (configuredProperty is null)
                {
                    continue;
                }

                // A name match wins. If only the ID matches, specialProperty is null and the entry
                // is found by ID. First cannot throw here, because IsReservedId has just confirmed
                // that ID exists. For example, a configured "Weight" with Id 1000 becomes Physical
                // Mass and keeps its configured display name.
                if (TryGet(configuredProperty.Name, out SpecialPropertyDefinition? specialProperty)
                    || IsReservedId(configuredProperty.Id))
                {
                    PropertyPanelPropertyDefinition definition = CreateSpecialPropertyDefinition(
                        specialProperty ?? s_properties.Values.First(property => property.Id == configuredProperty.Id));

                    // Blank overrides keep the catalog default, and non-blank overrides are
                    // trimmed. The tooltip follows the same rule.
                    if (!string.IsNullOrWhiteSpace(configuredProperty.DisplayName))
                    {
                        definition.DisplayName = configuredProperty.DisplayName.Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(configuredProperty.Tooltip))
                    {
                        definition.Tooltip = configuredProperty.Tooltip.Trim();
                    }

                    // Unlike the display name and tooltip, sort order is always taken from
                    // configuration. If a special property is configured twice, this branch adds
                    // it twice.
                    definition.SortOrder = configuredProperty.SortOrder;
                    propertyListDefinitions.Add(definition);
                    specialPropertyIds.Add(definition.Id);
                    continue;
                }

                // Ordinary configured properties pass through as clones, in input order.
                propertyListDefinitions.Add(configuredProperty.Clone());
            }

            // Special properties absent from configuration are appended after the configured
            // entries, with the largest sort order.
            foreach (SpecialPropertyDefinition specialProperty in s_properties.Values)
            {
                if (specialPropertyIds.Contains(specialProperty.Id))
                {
                    continue;
                }

                PropertyPanelPropertyDefinition definition = CreateSpecialPropertyDefinition(specialProperty);
                definition.SortOrder = int.MaxValue;
                propertyListDefinitions.Add(definition);
            }

            return propertyListDefinitions;
        }
        /// <summary>
        /// Builds a runtime property definition for a special property.
        /// </summary>
        internal static PropertyPanelPropertyDefinition CreateSpecialPropertyDefinition(SpecialPropertyDefinition specialProperty)
        {
            // Throws ArgumentNullException for a null definition.
            ArgumentNullException.ThrowIfNull(specialProperty);

            // Sort order defaults to int.MaxValue. CreatePropertyListDefinitions overwrites it
            // when the property is configured.
            return new PropertyPanelPropertyDefinition
            {
                Id = specialProperty.Id,
                Name = specialProperty.Name,
                DisplayName = specialProperty.DisplayName,
                IsCustom = false,
                IsReadOnly = specialProperty.IsReadOnly,
                Type = specialProperty.Type,
                SortOrder = int.MaxValue,
                Tooltip = specialProperty.DefaultTooltip,
            };
        }

        /// <summary>
        /// Normalizes a special property name before lookup or comparison.
        /// </summary>
        private static bool TryNormalizePropertyName(string? propertyName, out string? normalizedName)
        {
            // This only trims. Case is handled by the dictionary's comparer. It returns false for
            // null, empty or whitespace input.
            normalizedName = propertyName?.Trim();
            return string.IsNullOrWhiteSpace(normalizedName) == false;
        }
    }
}
