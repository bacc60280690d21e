/*
 * Maps a fixed set of standard Inventor file property names to the property set that owns each
 * one, and answers lookups against that map after trimming the requested name, ignoring case. It
 * also builds the starting list of text property definitions for the property panel and exposes
 * the known names in sorted order. Every member is static and reads the same dictionary, which is
 * filled once when the class is first used and is never written afterward.
 */
namespace PropertyTools.Configuration;

/// <summary>
/// Identifies a known Inventor file property and its owning property set.
/// </summary>
/// <param name="Name">Name of the Inventor file property.</param>
/// <param name="PropertySetName">Name of the Inventor property set that owns the property.</param>
internal sealed record InventorStandardPropertyDefinition(string Name, string PropertySetName);

/// <summary>
/// Defines the known Inventor file properties that PropertyTools can map in its configuration document.
/// </summary>
internal static class InventorStandardPropertyCatalog
{
    /// <summary>
    /// Each definition stores one of these three set names, so a successful TryGet hands the caller
    /// both the canonical property name and the set to look it up in.
    /// </summary>
    private const string DesignTrackingPropertySetName = "Design Tracking Properties";
    private const string SummaryInformationPropertySetName = "Summary Information";
    private const string DocumentSummaryInformationPropertySetName = "Document Summary Information";

    /// <summary>
    /// Each key equals the Name of its definition, and the OrdinalIgnoreCase comparer lets "part
    /// number" find the "Part Number" entry; the comparer does not ignore surrounding spaces, which
    /// is why lookups trim first.
    /// </summary>
    private static readonly Dictionary<string, InventorStandardPropertyDefinition> s_properties =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Author"] = new("Author", SummaryInformationPropertySetName),
            ["Category"] = new("Category", DocumentSummaryInformationPropertySetName),
            ["Comments"] = new("Comments", SummaryInformationPropertySetName),
            ["Company"] = new("Company", DocumentSummaryInformationPropertySetName),
            ["Keywords"] = new("Keywords", SummaryInformationPropertySetName),
            ["Manager"] = new("Manager", DocumentSummaryInformationPropertySetName),
            ["Subject"] = new("Subject", SummaryInformationPropertySetName),
            ["Title"] = new("Title", SummaryInformationPropertySetName),
            ["Revision Number"] = new("Revision Number", SummaryInformationPropertySetName),
            ["Catalog Web Link"] = new("Catalog Web Link", DesignTrackingPropertySetName),
            ["Cost Center"] = new("Cost Center", DesignTrackingPropertySetName),
            ["Description"] = new("Description", DesignTrackingPropertySetName),
            ["Designer"] = new("Designer", DesignTrackingPropertySetName),
            ["Engineer"] = new("Engineer", DesignTrackingPropertySetName),
            ["Material"] = new("Material", DesignTrackingPropertySetName),
            ["Part Number"] = new("Part Number", DesignTrackingPropertySetName),
            ["Project"] = new("Project", DesignTrackingPropertySetName),
            ["Specification"] = new("Specification", DesignTrackingPropertySetName),
            ["Standard"] = new("Standard", DesignTrackingPropertySetName),
            ["Stock Number"] = new("Stock Number", DesignTrackingPropertySetName),
            ["Vendor"] = new("Vendor", DesignTrackingPropertySetName)
        };

    /// <summary>
    /// A new list of new objects is built on every call, so a caller that edits the returned
    /// definitions does not affect later calls.
    /// </summary>
    internal static IReadOnlyList<PropertyPanelPropertyDefinition> CreateDefaultPropertyDefinitions()
    {
        string[] defaultPropertyNames = ["Description", "Subject", "Title", "Author", "Comments", "Part Number"];
        List<PropertyPanelPropertyDefinition> propertyDefinitions = new(defaultPropertyNames.Length);

        for (int index = 0; index < defaultPropertyNames.Length; index++)
        {
            // Ids start at 1 while SortOrder starts at 0, so the fourth name, Author, gets Id 4
            // and SortOrder 3; all six names also appear as keys in s_properties.
            propertyDefinitions.Add(new PropertyPanelPropertyDefinition
            {
                Id = index + 1,
                Name = defaultPropertyNames[index],
                DisplayName = defaultPropertyNames[index],
                IsCustom = false,
                IsReadOnly = false,
                Type = PropertyPanelPropertyType.Text,
                SortOrder = index
            });
        }

        return propertyDefinitions;
    }

    /// <summary>
    /// Static initializers run in source order, so s_properties is already filled when this sorted
    /// snapshot is taken; moving this above the dictionary would make Keys read a null field.
    /// </summary>
    internal static IReadOnlyList<string> PropertyNames { get; } = s_properties.Keys
        .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Null, empty or whitespace-only input returns false without reaching the dictionary, while "
    /// Title " is trimmed to "Title" and found.
    /// </summary>
    internal static bool Contains(string? propertyName)
    {
        return TryNormalizePropertyName(propertyName, out string normalizedName) &&
            s_properties.ContainsKey(normalizedName);
    }

    internal static bool TryGet(
        string? propertyName,
        out InventorStandardPropertyDefinition? definition)
    {
        // Assigned first because the && short-circuits when normalisation fails, and the out
        // parameter must still be set on that path.
        definition = null;
        return TryNormalizePropertyName(propertyName, out string normalizedName) &&
            s_properties.TryGetValue(normalizedName, out definition);
    }

    /// <summary>
    /// Null becomes an empty string, and trimming turns whitespace-only input into an empty string
    /// too, so the whitespace check fails exactly when nothing usable remains.
    /// </summary>
    private static bool TryNormalizePropertyName(string? propertyName, out string normalizedName)
    {
        normalizedName = propertyName?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(normalizedName);
    }
}
