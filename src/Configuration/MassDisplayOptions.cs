/*
 * Converts the mass display unit and precision choices to and from the text shown in the UI,
 * falling back to DocumentSettings whenever a value is missing or not recognised. For every
 * defined option, ToDisplayString and the matching Parse method are inverses, so a value written
 * by one reads back as the same option through the other.
 */
namespace PropertyTools.Configuration;

/// <summary>
/// Provides UI and storage helpers for mass display preferences.
/// </summary>
internal static class MassDisplayOptions
{
    /// <summary>
    /// The discard arm only catches integer values cast to the enum that match no member, and maps
    /// them to the same text as DocumentSettings.
    /// </summary>
    internal static string ToDisplayString(MassDisplayUnitOption option)
    {
        return option switch
        {
            MassDisplayUnitOption.DocumentSettings => "Document Settings",
            MassDisplayUnitOption.Lbmass => "lbmass",
            MassDisplayUnitOption.Slug => "slug",
            MassDisplayUnitOption.Gram => "gram",
            MassDisplayUnitOption.Kilogram => "kilogram",
            _ => "Document Settings"
        };
    }

    internal static string ToDisplayString(MassDisplayPrecisionOption option)
    {
        return option switch
        {
            MassDisplayPrecisionOption.DocumentSettings => "Document Settings",
            MassDisplayPrecisionOption.Zero => "0",
            MassDisplayPrecisionOption.One => "1",
            MassDisplayPrecisionOption.Two => "2",
            MassDisplayPrecisionOption.Three => "3",
            MassDisplayPrecisionOption.Four => "4",
            _ => "Document Settings"
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming, so " gram " gives Gram but "Gram" or
    /// "Document Settings" gives DocumentSettings.
    /// </summary>
    internal static MassDisplayUnitOption ParseUnitDisplayName(string? value)
    {
        string normalizedValue = value?.Trim() ?? string.Empty;
        return normalizedValue switch
        {
            "lbmass" => MassDisplayUnitOption.Lbmass,
            "slug" => MassDisplayUnitOption.Slug,
            "gram" => MassDisplayUnitOption.Gram,
            "kilogram" => MassDisplayUnitOption.Kilogram,
            _ => MassDisplayUnitOption.DocumentSettings
        };
    }

    /// <summary>
    /// For example "2" gives Two, while "5", "2.0" or null give DocumentSettings.
    /// </summary>
    internal static MassDisplayPrecisionOption ParsePrecisionDisplayName(string? value)
    {
        string normalizedValue = value?.Trim() ?? string.Empty;
        return normalizedValue switch
        {
            "0" => MassDisplayPrecisionOption.Zero,
            "1" => MassDisplayPrecisionOption.One,
            "2" => MassDisplayPrecisionOption.Two,
            "3" => MassDisplayPrecisionOption.Three,
            "4" => MassDisplayPrecisionOption.Four,
            _ => MassDisplayPrecisionOption.DocumentSettings
        };
    }
}

/// <summary>
/// The unit the mass is shown in.
/// </summary>
internal enum MassDisplayUnitOption
{
    /// <summary>
    /// DocumentSettings is value 0, the enum default, so a field that was never assigned means the
    /// document's own settings; the precision enum follows the same pattern.
    /// </summary>
    DocumentSettings,
    Lbmass,
    Slug,
    Gram,
    Kilogram
}

/// <summary>
/// The number of decimals the mass is shown with.
/// </summary>
internal enum MassDisplayPrecisionOption
{
    DocumentSettings,
    Zero,
    One,
    Two,
    Three,
    Four
}
