/*
 * Holds the tools module's XML-serialized settings under a ToolsModuleConfiguration root element,
 * with one options object per feature. Each options object and each property is initialized to a
 * default. XmlSerializer constructs objects before reading elements, so a missing element keeps
 * its default value. AutoSizeOptions also accepts a legacy boolean UpdateOnSave element and maps
 * it onto the UpdateOnSaveMode enum.
 */
using System.Text.Json;
using System.Xml;
using System.Xml.Serialization;
using Inventor;

namespace ToolsModule;

[XmlRoot("ToolsModuleConfiguration")]
public sealed class ToolsModuleConfiguration
{
    [XmlElement]
    public ExportPngOptions ExportPng { get; set; } = new();

    [XmlElement]
    public PlaceFromTabsOptions PlaceFromTabs { get; set; } = new();

    [XmlElement]
    public MassToCustomPropertyOptions MassToCustomProperty { get; set; } = new();

    [XmlElement]
    public CreateIndependentOptions CreateIndependent { get; set; } = new();

    [XmlElement]
    public AutoSizeOptions AutoSize { get; set; } = new();
}

/// <summary>
/// Controls when auto-size updates run on save; the default in AutoSizeOptions is OnDirtySaveOnly.
/// </summary>
public enum AutoSizeUpdateOnSaveMode
{
    Off,
    OnDirtySaveOnly,
    OnEverySave
}

public sealed class AutoSizeOptions
{
    [XmlElement]
    public bool Enabled { get; set; } = true;

    [XmlElement]
    public bool UseOrientedBoundingBox { get; set; } = false;

    [XmlElement]
    public AutoSizeUpdateOnSaveMode UpdateOnSaveMode { get; set; } = AutoSizeUpdateOnSaveMode.OnDirtySaveOnly;

    /// <summary>
    /// Legacy mapping: reading true sets OnEverySave and reading false sets Off, so an old file
    /// never yields OnDirtySaveOnly. The getter reports true only for OnEverySave.
    /// </summary>
    [XmlElement("UpdateOnSave")]
    public bool UpdateOnSaveLegacy
    {
        get => UpdateOnSaveMode == AutoSizeUpdateOnSaveMode.OnEverySave;
        set => UpdateOnSaveMode = value ? AutoSizeUpdateOnSaveMode.OnEverySave : AutoSizeUpdateOnSaveMode.Off;
    }

    /// <summary>
    /// XmlSerializer calls ShouldSerialize followed by the property name; returning false keeps the
    /// legacy element out of written XML, so only UpdateOnSaveMode is saved.
    /// </summary>
    public bool ShouldSerializeUpdateOnSaveLegacy()
    {
        return false;
    }

    [XmlElement]
    public string ParameterNameX { get; set; } = "AutoSizeX";

    [XmlElement]
    public string ParameterNameY { get; set; } = "AutoSizeY";

    [XmlElement]
    public string ParameterNameZ { get; set; } = "AutoSizeZ";

    [XmlElement]
    public string ActivatedPropertyName { get; set; } = "AutoSizeActivated";

    [XmlElement]
    public string ParameterFormatUnits { get; set; } = "mm";

    [XmlElement]
    public int ParameterFormatPrecision { get; set; } = 0;

    [XmlElement]
    public bool ParameterFormatShowUnitsString { get; set; } = false;

    [XmlElement]
    public bool ParameterFormatShowLeadingZeros { get; set; } = true;

    [XmlElement]
    public bool ParameterFormatShowTrailingZeros { get; set; } = false;

    /// <summary>
    /// When true, deactivating auto-size also removes the X, Y and Z parameters named above.
    /// </summary>
    [XmlElement]
    public bool DeleteParametersOnDeactivation { get; set; } = true;
}

public sealed class CreateIndependentOptions
{
    [XmlElement]
    public bool AllowVaultNumbering { get; set; } = true;

    /// <summary>
    /// Only the default choice; AllowVaultNumbering separately decides whether Vault numbering is
    /// offered at all.
    /// </summary>
    [XmlElement]
    public bool UseVaultNumberingByDefault { get; set; } = false;

    [XmlElement]
    public string DefaultVaultSchemeName { get; set; } = string.Empty;

    [XmlElement]
    public bool KeepCopiedDrawingOpen { get; set; } = true;
}

public sealed class ExportPngOptions
{
    /// <summary>
    /// Default output folder, used unless a configuration file supplies another.
    /// </summary>
    [XmlElement]
    public string TargetFolder { get; set; } = @"C:\Projects";

    [XmlElement]
    public int WidthPixels { get; set; } = 3000;

    [XmlElement]
    public bool TransparentBackground { get; set; } = false;

    [XmlElement]
    public bool HideWorkFeatures { get; set; } = false;
}

public sealed class PlaceFromTabsOptions
{
    [XmlElement]
    public bool Enabled { get; set; } = true;
}

public sealed class MassToCustomPropertyOptions
{
    [XmlElement]
    public bool Enabled { get; set; } = false;

    [XmlElement]
    public string CustomPropertyName { get; set; } = "Mass";

    /// <summary>
    /// Number of decimals for the mass value written to the custom property named by
    /// CustomPropertyName.
    /// </summary>
    [XmlElement]
    public int Decimals { get; set; } = 1;

    [XmlElement]
    public string Unit { get; set; } = "kilogram";

    [XmlElement]
    public bool ShowUnit { get; set; } = true;
}
