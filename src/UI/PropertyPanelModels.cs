/*
 * Holds an immutable snapshot of one property for the panel: its value, its flags, its own list
 * options, and the linked-list options keyed by list id. The three lookup methods turn a list id
 * into linked values, linked items or a list-only flag. Each falls back to an empty list or false
 * when the id is null, the dictionary is null or the id is absent.
 */
using System;
using System.Collections.Generic;
using PropertyTools.Configuration;

#nullable enable
namespace PropertyTools.UI;

internal sealed record PropertyPanelPropertyValue(
    int Id,
    string Name,
    string DisplayName,
    PropertyPanelPropertyType Type,
    bool IsCustom,
    bool IsReadOnly,
    bool IsMandatory,
    bool Exists,
    string TextValue,
    bool BoolValue,
    bool HasList,
    bool ListOnly,
    bool AllowBlank,
    IReadOnlyList<string> ListValues,
    IReadOnlyList<PropertyPanelListItemDefinition> ListItems,
    bool HasLinkedList,
    string? LinkedListPropertyName,
    int? LinkedListPropertyId,
    IReadOnlyList<PropertyPanelLinkedListMapping> LinkedListMappings,
    IReadOnlyDictionary<int, IReadOnlyList<string>> LinkedListValuesById,
    IReadOnlyDictionary<int, IReadOnlyList<PropertyPanelListItemDefinition>> LinkedListItemsById,
    IReadOnlyDictionary<int, bool> LinkedListOnlyById,
    string? ExpressionText,
    string? Tooltip)
{
    internal IReadOnlyList<string> ListValuesById(int? listId)
    {
        IReadOnlyList<string> values;
        // A null id or an unknown id returns a shared empty array rather than null, so callers can
        // enumerate the result without checks; for example, id 7 with no entry for 7 gives zero
        // values.
        return listId is int value && LinkedListValuesById is not null && LinkedListValuesById.TryGetValue(value, out values!)
            ? values
            : Array.Empty<string>();
    }

    internal IReadOnlyList<PropertyPanelListItemDefinition> ListItemsById(int? listId)
    {
        IReadOnlyList<PropertyPanelListItemDefinition> values;
        return listId is int value && LinkedListItemsById is not null && LinkedListItemsById.TryGetValue(value, out values!)
            ? values
            : Array.Empty<PropertyPanelListItemDefinition>();
    }

    internal bool ListOnlyById(int? listId)
    {
        // True only when the id is present and its stored flag is true; a null id, a missing entry
        // or a false flag all give false.
        return listId is int value && LinkedListOnlyById is not null && LinkedListOnlyById.TryGetValue(value, out bool listOnly) && listOnly;
    }
}
