namespace PropertyTools.Configuration;

/// <summary>
/// Represents a reusable list definition in the property panel.
/// Lists can be reused by enum properties and list controls.
/// </summary>
internal sealed class PropertyPanelListDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool ListOnly { get; set; }
    public bool AllowBlank { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// This is computed, not stored: one past the highest item Id, and never below 1. Items with
    /// Ids 1, 4 and 2 give 5, and no items give 1.
    /// </summary>
    public int NextItemId
    {
        get
        {
            int nextId = 1;
            foreach (PropertyPanelListItemDefinition item in Items)
            {
                nextId = Math.Max(nextId, item.Id + 1);
            }

            return nextId;
        }
    }
    public List<string> Values { get; set; } = new();
    public List<PropertyPanelListItemDefinition> Items { get; set; } = new();

    /// <summary>
    /// Gets the concrete selectable values from the hierarchical or legacy list content.
    /// </summary>
    public IReadOnlyList<string> GetLeafValues()
    {
        // With no items, the Values list itself is returned, not a copy. Once any item exists,
        // Values is ignored.
        if (Items.Count == 0)
        {
            return Values;
        }

        List<string> leafValues = new();
        foreach (PropertyPanelListItemDefinition item in Items)
        {
            if (!item.IsCategory)
            {
                // Category nodes are skipped, and a null Value becomes an empty string.
                leafValues.Add(item.Value ?? string.Empty);
            }
        }

        return leafValues;
    }

    /// <summary>
    /// Creates a copy of this list definition.
    /// </summary>
    public PropertyPanelListDefinition Clone()
    {
        // NextItemId is not copied because it is derived from the cloned Items.
        return new PropertyPanelListDefinition
        {
            Id = Id,
            Name = Name,
            ListOnly = ListOnly,
            AllowBlank = AllowBlank,
            SortOrder = SortOrder,
            Values = new List<string>(Values),
            Items = Items.Select(item => item.Clone()).ToList()
        };
    }
}
