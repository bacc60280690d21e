/*
 * Holds one configurable property of the property panel: its editor kind, list binding,
 * linked-list rules, hide condition and tooltip, all as plain settable values. Clone produces an
 * independent copy: strings and nullable ids are copied as values, and each linked-list mapping is
 * cloned through its own Clone, so changing the copy's mapping list or its entries leaves the
 * source untouched.
 */
namespace PropertyTools.Configuration;

/// <summary>
/// Represents a property definition in the property panel.
/// This defines the structure of a property, not its current value.
/// </summary>
internal sealed class PropertyPanelPropertyDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsCustom { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsMandatory { get; set; }
    public PropertyPanelPropertyType Type { get; set; } = PropertyPanelPropertyType.Text;
    public int? ListId { get; set; }
    public bool UseLinkedLists { get; set; }
    /// <summary>
    /// The controller property is kept both as an id and as a name; nothing in this class keeps the
    /// two in agreement, and Clone copies both as they are.
    /// </summary>
    public int? LinkedListPropertyId { get; set; }
    public string LinkedListPropertyName { get; set; } = string.Empty;
    public List<PropertyPanelLinkedListMapping> LinkedListMappings { get; set; } = new();
    public int SortOrder { get; set; }
    public int? HideIfPropertyId { get; set; }
    public string HideIfPropertyName { get; set; } = string.Empty;
    /// <summary>
    /// These defaults are plain strings, and nothing here checks them against a fixed set of
    /// operators or source types.
    /// </summary>
    public string HideIfOperator { get; set; } = "Is";
    public string HideIfValue { get; set; } = string.Empty;
    public string HideIfSourceType { get; set; } = "Property";
    public string Tooltip { get; set; } = string.Empty;

    /// <summary>
    /// Creates a copy of this property definition.
    /// </summary>
    public PropertyPanelPropertyDefinition Clone()
    {
        // Every property must be listed here; one left out would silently take its default value
        // in the copy.
        return new PropertyPanelPropertyDefinition
        {
            Id = Id,
            Name = Name,
            DisplayName = DisplayName,
            IsCustom = IsCustom,
            IsReadOnly = IsReadOnly,
            IsMandatory = IsMandatory,
            Type = Type,
            ListId = ListId,
            UseLinkedLists = UseLinkedLists,
            LinkedListPropertyId = LinkedListPropertyId,
            LinkedListPropertyName = LinkedListPropertyName,
            LinkedListMappings = CloneLinkedListMappings(),
            SortOrder = SortOrder,
            HideIfPropertyId = HideIfPropertyId,
            HideIfPropertyName = HideIfPropertyName,
            HideIfOperator = HideIfOperator,
            HideIfValue = HideIfValue,
            HideIfSourceType = HideIfSourceType,
            Tooltip = Tooltip
        };
    }

    /// <summary>
    /// The list is presized to the source count, and each mapping is cloned, so the copy shares no
    /// mapping objects with the source.
    /// </summary>
    private List<PropertyPanelLinkedListMapping> CloneLinkedListMappings()
    {
        List<PropertyPanelLinkedListMapping> clone = new(LinkedListMappings.Count);
        foreach (PropertyPanelLinkedListMapping mapping in LinkedListMappings)
        {
            clone.Add(mapping.Clone());
        }

        return clone;
    }
}

/// <summary>
/// The kind of editor a configured property uses.
/// </summary>
internal enum PropertyPanelPropertyType
{
    /// <summary>
    /// Text is value 0, which matches the field's explicit default.
    /// </summary>
    Text,
    Number,
    YesNo
}
