namespace PropertyTools.Configuration;

/// <summary>
/// Represents one node in a property list tree.
/// Category nodes group selectable leaf values but cannot themselves be selected.
/// </summary>
internal sealed class PropertyPanelListItemDefinition
{
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;
    public bool IsCategory { get; set; }
    public int? ParentCategoryId { get; set; }

    /// <summary>
    /// Creates a copy of this list item definition.
    /// </summary>
    public PropertyPanelListItemDefinition Clone()
    {
        // Every member is a value type or a string, so this member-wise copy is fully independent
        // of the original.
        return new PropertyPanelListItemDefinition
        {
            Id = Id,
            Value = Value,
            IsCategory = IsCategory,
            ParentCategoryId = ParentCategoryId
        };
    }
}
