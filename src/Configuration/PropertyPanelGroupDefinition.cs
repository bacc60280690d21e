namespace PropertyTools.Configuration;

/// <summary>
/// Represents a grouping in the property panel.
/// Groups can contain properties and define their organization.
/// </summary>
internal sealed class PropertyPanelGroupDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public List<int> PropertyIds { get; set; } = new();
    public bool CollapsedByDefault { get; set; }

    /// <summary>
    /// Creates a copy of this group definition.
    /// </summary>
    public PropertyPanelGroupDefinition Clone()
    {
        // PropertyIds is copied into a new list, so adding or removing ids on the clone leaves the
        // original group unchanged.
        return new PropertyPanelGroupDefinition
        {
            Id = Id,
            Name = Name,
            SortOrder = SortOrder,
            PropertyIds = new List<int>(PropertyIds),
            CollapsedByDefault = CollapsedByDefault
        };
    }
}
