namespace PropertyTools.Configuration;

/// <summary>
/// Defines a linked-list rule keyed by a controller property value.
/// </summary>
internal sealed class PropertyPanelLinkedListMapping
{
    public string Value { get; set; } = string.Empty;
    public int? ListId { get; set; }

    /// <summary>
    /// Creates a copy of this linked-list mapping.
    /// </summary>
    public PropertyPanelLinkedListMapping Clone()
    {
        // Both members are a string and a nullable int, so the copy shares nothing mutable with
        // the original.
        return new PropertyPanelLinkedListMapping
        {
            Value = Value,
            ListId = ListId
        };
    }
}
