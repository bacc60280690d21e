/*
 * Carries the settings read from configuration as a plain mutable object whose defaults apply when
 * a value is not set: editing of read-only files and hover thumbnails on, both tooltip opacities
 * at 85, mass shown per document settings, and both group names set to "Default properties". The
 * collection properties start as empty arrays rather than null, so readers can enumerate them
 * without a null check.
 */
using System.Drawing;
using System.Xml.Linq;

namespace PropertyTools.Configuration;

/// <summary>
/// Represents the normalized configuration loaded from disk.
/// </summary>
internal sealed class PropertyToolsConfigurationData
{
    public bool AllowEditingReadOnlyFiles { get; set; } = true;
    /// <summary>
    /// The colors are nullable, so an unset color stays distinct from every real color value.
    /// </summary>
    public Color? AssemblyColor { get; set; }
    public Color? DrawingColor { get; set; }
    public Color? OtherColor { get; set; }
    public Color? PartColor { get; set; }
    public string? AboutDialogLogoPath { get; set; }
    public bool LoggingEnabled { get; set; }
    public string? ConfigurationFilePath { get; set; }
    public string? ConfigurationFolderPath { get; set; }
    internal XDocument? ConfigurationDocument { get; set; }
    public string? GlobalConfigurationFilePath { get; set; }
    public string? PropertyPanelTitle { get; set; }
    public string? RibbonTabName { get; set; }
    public bool ShowDebugPropertyPanelGroups { get; set; }
    public bool ShowDocumentCategory { get; set; }
    public bool ThicknessShowRay { get; set; }
    public int ThicknessRayLengthMm { get; set; }
    public bool ThicknessShowThumbnail { get; set; }

    public IReadOnlyList<PropertyPanelPropertyDefinition> PropertyDefinitions { get; set; } =
        Array.Empty<PropertyPanelPropertyDefinition>();

    public IReadOnlyList<PropertyPanelListDefinition> ListDefinitions { get; set; } =
        Array.Empty<PropertyPanelListDefinition>();

    public IReadOnlyList<DocumentCategoryDefinition> DocumentCategories { get; set; } =
        Array.Empty<DocumentCategoryDefinition>();

    public IReadOnlyList<PropertyPanelGroupDefinition> PropertyPanelGroups { get; set; } =
        Array.Empty<PropertyPanelGroupDefinition>();

    public IReadOnlyCollection<string> DisabledModuleIds { get; set; } =
        Array.Empty<string>();
    public bool HoverShowThumbnail { get; set; } = true;
    public MassDisplayUnitOption MassUnit { get; set; } = MassDisplayUnitOption.DocumentSettings;
    public MassDisplayPrecisionOption MassPrecision { get; set; } = MassDisplayPrecisionOption.DocumentSettings;
    /// <summary>
    /// Nothing here limits the range, so a percentage outside 0 to 100 is stored as given.
    /// </summary>
    public int HoverTooltipOpacityPercent { get; set; } = 85;
    public int ThicknessTooltipOpacityPercent { get; set; } = 85;
    /// <summary>
    /// Each group is held both as a nullable id and as a name; the id starts null while the name
    /// starts as "Default properties", and this class does not relate the two.
    /// </summary>
    public int? HoverPropertyGroupId { get; set; }
    public int? ThicknessPropertyGroupId { get; set; }
    public string HoverPropertyGroup { get; set; } = "Default properties";
    public string ThicknessPropertyGroup { get; set; } = "Default properties";
}
