/*
 * Reads and writes the add-in's settings as two XML files: a global file beside the executing
 * assembly that records the configuration folder and the logging switch, and a main configuration
 * document in that folder that holds every other setting. Load finds the folder through the global
 * file and moves legacy-named files into place. It then parses the main document without writing
 * it and maps each element into a PropertyToolsConfigurationData, using a per-setting default
 * wherever a value is missing or unparsable. Save starts from a copy of the loaded document,
 * applies every supplied value through the Set helpers, writes the main file only when something
 * differs, then refreshes the global file. Each Read helper and its Set helper agree on one
 * element path under the PropertyTools root.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using PropertyTools.Properties;
using PropertyTools.Utilities;

namespace PropertyTools.Configuration;

/// <summary>
/// Holds only constants and no static fields, so every call goes back to disk and nothing is cached
/// between calls.
/// </summary>
internal static class PropertyToolsConfigurationStore
{
    /// <summary>
    /// ResolveConfigurationFilePath uses this name only when a file by that name already exists in
    /// the folder; otherwise NewConfigurationFileName is used, so a folder with no file gets the
    /// newer name.
    /// </summary>
    private const string ConfigurationFileName = "Property-tools_config.xml";
    private const string NewConfigurationFileName = "Flow_config.xml";
    /// <summary>
    /// A relative folder name, combined with the add-in directory whenever the global file is
    /// absent or its ConfigurationFolderPath is blank.
    /// </summary>
    private const string DefaultConfigurationFolderName = "Config";
    /// <summary>
    /// A relative path, written into new documents and returned by ReadAboutDialogLogoPath whenever
    /// LogoPath is blank.
    /// </summary>
    internal const string DefaultAboutDialogLogoPath = @"Resources\Flow.png";
    internal const bool DefaultLoggingEnabled = false;
    private const string DefaultPropertyPanelTitle = "Property Flow";
    private const string DefaultRibbonTabName = "Flow";
    private const bool DefaultShowDebugPropertyPanelGroups = false;
    private const bool DefaultAllowEditingReadOnlyFiles = true;
    /// <summary>
    /// The global file always lives in the add-in directory, never in the configuration folder it
    /// points to.
    /// </summary>
    private const string GlobalConfigurationFileName = "Flow_Global.xml";
    /// <summary>
    /// The two legacy names below are only moved onto the current names, by the Migrate methods,
    /// and only when the current file is missing.
    /// </summary>
    private const string LegacyGlobalConfigurationFileName = "Property-tools_Global.xml";
    private const string LegacyConfigurationFileName = "Property-tools.xml";
    internal const bool DefaultHoverShowThumbnail = true;
    internal const bool DefaultThicknessShowRay = true;
    internal const bool DefaultThicknessShowThumbnail = false;
    /// <summary>
    /// Also used when the stored ray length is zero or negative, not only when it is missing.
    /// </summary>
    internal const int DefaultThicknessRayLengthMm = 30;
    /// <summary>
    /// Opacity is clamped into this range on both read and write. For example, a stored 50 reads
    /// back as 75 and a stored 120 reads back as 100.
    /// </summary>
    internal const int MinimumTooltipOpacityPercent = 75;
    internal const int MaximumTooltipOpacityPercent = 100;
    internal const int DefaultHoverTooltipOpacityPercent = 85;
    internal const int DefaultThicknessTooltipOpacityPercent = 85;
    /// <summary>
    /// Both mass options fall back to these values when the element is missing or Enum.TryParse
    /// rejects its text.
    /// </summary>
    internal const MassDisplayUnitOption DefaultMassUnit = MassDisplayUnitOption.DocumentSettings;
    internal const MassDisplayPrecisionOption DefaultMassPrecision = MassDisplayPrecisionOption.DocumentSettings;

    /// <summary>
    /// Returns the tab name that Load resolves. Any exception yields DefaultRibbonTabName instead
    /// of reaching the caller.
    /// </summary>
    internal static string GetRibbonTabName()
    {
        try
        {
            return Load().RibbonTabName;
        }
        catch
        {
            return DefaultRibbonTabName;
        }
    }

    /// <summary>
    /// Never throws. Any failure in resolving, migrating or reading is logged, and a freshly
    /// constructed PropertyToolsConfigurationData is returned instead, so callers get that type's
    /// initial values rather than an exception.
    /// </summary>
    internal static PropertyToolsConfigurationData Load()
    {
        try
        {
            var addInDirectory = GetAddInDirectory();
            var globalConfigurationFilePath = Path.Combine(addInDirectory, GlobalConfigurationFileName);
            // Migration has to run before the global file is read; otherwise a file left under the
            // legacy global name would be ignored and the default folder used.
            MigrateLegacyGlobalConfiguration(addInDirectory, globalConfigurationFilePath);
            // Yields "Config" when the global file is missing or its folder entry is blank.
            var storedConfigurationFolderPath = LoadStoredConfigurationFolderPath(globalConfigurationFilePath);
            var configurationFolderPath = ResolveConfigurationFolderPath(addInDirectory, storedConfigurationFolderPath);
            // The file name depends on which name already exists in the resolved folder.
            var configurationFilePath = ResolveConfigurationFilePath(configurationFolderPath);
            // Any move happens before the read below, so a legacy file moved into the folder is
            // the one parsed on this same call.
            MigrateLegacyConfiguration(addInDirectory, configurationFilePath);
            // Nothing is written here. A missing, unparsable or rootless file gives an in-memory
            // default document.
            var configurationDocument = LoadConfigurationDocumentReadOnly(configurationFilePath);
            // The global file's LoggingEnabled takes precedence; the Diagnostics element of the
            // main document is consulted only when the global value is absent or unparsable.
            var loggingEnabled = ReadLoggingEnabled(globalConfigurationFilePath, configurationDocument);
            // On first run the global file is created. The folder is stored relative to the add-in
            // directory when it lies inside it, so C:\AddIn with folder C:\AddIn\Config stores
            // "Config".
            if (!File.Exists(globalConfigurationFilePath))
            {
                SaveGlobalConfiguration(globalConfigurationFilePath, ConvertToStoredConfigurationFolderPath(addInDirectory, configurationFolderPath), loggingEnabled);
            }

            // Each property is read from the same parsed document. OtherColor also falls back to
            // the ColoredBar element, and PropertyDefinitions falls back to the default catalog
            // when no usable entries exist.
            return new PropertyToolsConfigurationData
            {
                AboutDialogLogoPath = ReadAboutDialogLogoPath(configurationDocument),
                ConfigurationDocument = configurationDocument,
                ConfigurationFilePath = configurationFilePath,
                ConfigurationFolderPath = configurationFolderPath,
                GlobalConfigurationFilePath = globalConfigurationFilePath,
                LoggingEnabled = loggingEnabled,
                AssemblyColor = ReadAppearanceColor(configurationDocument, "Assembly"),
                DrawingColor = ReadAppearanceColor(configurationDocument, "Drawing"),
                OtherColor = ReadOtherColor(configurationDocument),
                PropertyPanelTitle = ReadPropertyPanelTitle(configurationDocument),
                PartColor = ReadAppearanceColor(configurationDocument, "Part"),
                RibbonTabName = ReadRibbonTabName(configurationDocument),
                ShowDebugPropertyPanelGroups = ReadShowDebugPropertyPanelGroups(configurationDocument),
                AllowEditingReadOnlyFiles = ReadAllowEditingReadOnlyFiles(configurationDocument),
                ShowDocumentCategory = ReadShowDocumentCategory(configurationDocument),
                PropertyDefinitions = ReadPropertyDefinitions(configurationDocument),
                ListDefinitions = ReadListDefinitions(configurationDocument),
                DocumentCategories = DocumentCategoriesSerializer.ReadDocumentCategories(configurationDocument),
                DisabledModuleIds = ReadDisabledModuleIds(configurationDocument),
                PropertyPanelGroups = ReadPropertyPanelGroups(configurationDocument),
                HoverShowThumbnail = ReadHoverShowThumbnail(configurationDocument),
                MassUnit = ReadMassUnit(configurationDocument),
                MassPrecision = ReadMassPrecision(configurationDocument),
                HoverTooltipOpacityPercent = ReadHoverTooltipOpacityPercent(configurationDocument),
                HoverPropertyGroup = ReadHoverPropertyGroup(configurationDocument),
                HoverPropertyGroupId = ReadHoverPropertyGroupId(configurationDocument),
                ThicknessShowThumbnail = ReadThicknessShowThumbnail(configurationDocument),
                ThicknessTooltipOpacityPercent = ReadThicknessTooltipOpacityPercent(configurationDocument),
                ThicknessShowRay = ReadThicknessShowRay(configurationDocument),
                ThicknessRayLengthMm = ReadThicknessRayLengthMm(configurationDocument),
                ThicknessPropertyGroup = ReadThicknessPropertyGroup(configurationDocument),
                ThicknessPropertyGroupId = ReadThicknessPropertyGroupId(configurationDocument)
            };
        }
        catch (System.Exception ex)
        {
            // The message text is repeated in the log line and the exception is passed along as
            // well.
            PropertyToolsLog.Write(nameof(PropertyToolsConfigurationStore), $"Failed to load configuration. {ex.Message}", ex);
            return new PropertyToolsConfigurationData();
        }
    }

    /// <summary>
    /// The three string arguments checked below must be non-blank. The result is read back from the
    /// document just built, so it reflects normalisation such as trimmed names, clamped opacities
    /// and a relative logo path, rather than echoing the arguments.
    /// </summary>
    internal static PropertyToolsConfigurationData Save(
        string configurationFolderPath,
        string propertyPanelTitle,
        string ribbonTabName,
        string? aboutDialogLogoPath,
        bool loggingEnabled,
        Color? otherColor,
        Color? assemblyColor,
        Color? partColor,
        Color? drawingColor,
        bool showDebugPropertyPanelGroups,
        bool allowEditingReadOnlyFiles,
        MassDisplayUnitOption massUnit,
        MassDisplayPrecisionOption massPrecision,
        IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions,
        IReadOnlyList<PropertyPanelListDefinition> listDefinitions,
        IReadOnlyList<DocumentCategoryDefinition> documentCategories,
        IReadOnlyList<PropertyPanelGroupDefinition> propertyPanelGroups,
        bool thicknessShowRay,
        int thicknessRayLengthMm,
        bool hoverShowThumbnail,
        int hoverTooltipOpacityPercent,
        string hoverPropertyGroup = "Default properties",
        int? hoverPropertyGroupId = null,
        bool thicknessShowThumbnail = false,
        int thicknessTooltipOpacityPercent = DefaultThicknessTooltipOpacityPercent,
        string thicknessPropertyGroup = "Default properties",
        int? thicknessPropertyGroupId = null,
        IReadOnlyCollection<string>? disabledModuleIds = null)
    {
        // Validation runs before any directory is created or file touched, so a bad argument
        // leaves the disk unchanged.
        if (string.IsNullOrWhiteSpace(configurationFolderPath))
            throw new ArgumentException("Configuration folder path is required.", nameof(configurationFolderPath));

        if (string.IsNullOrWhiteSpace(propertyPanelTitle))
            throw new ArgumentException("Property panel title is required.", nameof(propertyPanelTitle));

        if (string.IsNullOrWhiteSpace(ribbonTabName))
            throw new ArgumentException("Tab name is required.", nameof(ribbonTabName));

        var addInDirectory = GetAddInDirectory();
        // A relative folder is resolved against the add-in directory, so "Settings" becomes
        // C:\AddIn\Settings when the add-in lives in C:\AddIn.
        var resolvedConfigurationFolderPath = ResolveConfigurationFolderPath(addInDirectory, configurationFolderPath.Trim());
        // The new folder is created even when the main file later turns out not to need writing.
        Directory.CreateDirectory(resolvedConfigurationFolderPath);
        // Load still follows the folder stored in the global file, not the new one. When the
        // folder changes, the current settings are therefore the starting point for the file in
        // the new folder.
        var currentConfiguration = Load();
        // Copying keeps the document held by currentConfiguration from being changed by the edits
        // below.
        var configurationDocument = currentConfiguration.ConfigurationDocument is not null
            ? new XDocument(currentConfiguration.ConfigurationDocument)
            : CreateDefaultConfigurationDocument();
        // A second copy is needed because configurationDocument stays as the unedited baseline for
        // the DeepEquals check further down.
        var savedConfigurationDocument = new XDocument(configurationDocument);

        SetPropertyPanelTitle(savedConfigurationDocument, propertyPanelTitle.Trim());
        // The trimmed tab name also goes to the branding store, which ReadRibbonTabName consults
        // before the document.
        FlowBrandingStore.SaveRibbonTabName(ribbonTabName.Trim());
        SetRibbonTabName(savedConfigurationDocument, ribbonTabName.Trim());
        // NormalizeLogoPath shortens an absolute logo path inside the configuration folder to a
        // relative one; a blank result becomes DefaultAboutDialogLogoPath inside
        // SetAboutDialogLogoPath.
        SetAboutDialogLogoPath(savedConfigurationDocument, NormalizeLogoPath(aboutDialogLogoPath?.Trim(), resolvedConfigurationFolderPath));
        // A null color removes that color's element rather than writing an empty value.
        SetAppearanceColor(savedConfigurationDocument, "Other", otherColor);
        SetAppearanceColor(savedConfigurationDocument, "Assembly", assemblyColor);
        SetAppearanceColor(savedConfigurationDocument, "Part", partColor);
        SetAppearanceColor(savedConfigurationDocument, "Drawing", drawingColor);
        SetShowDebugPropertyPanelGroups(savedConfigurationDocument, showDebugPropertyPanelGroups);
        SetAllowEditingReadOnlyFiles(savedConfigurationDocument, allowEditingReadOnlyFiles);
        SetMassUnit(savedConfigurationDocument, massUnit);
        SetMassPrecision(savedConfigurationDocument, massPrecision);
        // The ApplyPropertiesAutomatically element is dropped from PropertyPanel on every save, so
        // it never survives a save.
        RemoveApplyPropertiesAutomatically(savedConfigurationDocument);
        // Each Set*Definitions and Set*Groups call replaces its whole element. An empty property
        // list writes the default catalog instead of an empty Properties element.
        SetPropertyDefinitions(savedConfigurationDocument, propertyDefinitions);
        SetListDefinitions(savedConfigurationDocument, listDefinitions);
        DocumentCategoriesSerializer.SetDocumentCategories(savedConfigurationDocument, documentCategories);
        SetPropertyPanelGroups(savedConfigurationDocument, propertyPanelGroups);
        SetHoverShowThumbnail(savedConfigurationDocument, hoverShowThumbnail);
        SetHoverTooltipOpacityPercent(savedConfigurationDocument, hoverTooltipOpacityPercent);
        SetThicknessShowRay(savedConfigurationDocument, thicknessShowRay);
        SetThicknessRayLengthMm(savedConfigurationDocument, thicknessRayLengthMm);
        // A null group name falls back to "Default properties", and an id that is null or not
        // positive removes PropertyGroupId altogether.
        SetHoverPropertyGroup(savedConfigurationDocument, hoverPropertyGroup ?? "Default properties", hoverPropertyGroupId);
        SetThicknessShowThumbnail(savedConfigurationDocument, thicknessShowThumbnail);
        SetThicknessTooltipOpacityPercent(savedConfigurationDocument, thicknessTooltipOpacityPercent);
        SetThicknessPropertyGroup(savedConfigurationDocument, thicknessPropertyGroup ?? "Default properties", thicknessPropertyGroupId);
        // A null or empty collection removes the Disabled element and, when nothing else remains,
        // the Modules element.
        SetDisabledModuleIds(savedConfigurationDocument, disabledModuleIds);

        // The file name is resolved in the new folder, so an existing file under
        // ConfigurationFileName there keeps that name.
        var resolvedConfigurationFilePath = ResolveConfigurationFilePath(resolvedConfigurationFolderPath);
        // Compared with the path Load used, ignoring case. Any difference means the target folder
        // moved.
        var configurationFolderChanged = !string.Equals(currentConfiguration.ConfigurationFilePath, resolvedConfigurationFilePath, StringComparison.OrdinalIgnoreCase);
        // Only element content is compared; the XML declaration is not part of the check.
        var configurationDocumentChanged = !XNode.DeepEquals(configurationDocument.Root, savedConfigurationDocument.Root);
        var globalConfigurationFilePath = Path.Combine(addInDirectory, GlobalConfigurationFileName);
        var storedConfigurationFolderPath = ConvertToStoredConfigurationFolderPath(addInDirectory, resolvedConfigurationFolderPath);
        // The last condition covers the case where Load returned an in-memory default document
        // because no file existed yet.
        if (configurationDocumentChanged || configurationFolderChanged || !File.Exists(resolvedConfigurationFilePath))
        {
            // Logging is kept only in the global file, so any Diagnostics/LoggingEnabled element
            // is stripped before the main file is written. An emptied Diagnostics element is
            // removed too.
            RemoveLoggingEnabled(savedConfigurationDocument);
            try
            {
                Directory.CreateDirectory(resolvedConfigurationFolderPath);
                savedConfigurationDocument.Save(resolvedConfigurationFilePath);
            }
            catch (UnauthorizedAccessException)
            {
                // The global file is still brought up to date, so the folder choice and logging
                // switch persist even though the main file could not be written. The caller then
                // gets an InvalidOperationException carrying the path.
                SaveGlobalConfigurationIfChanged(addInDirectory, globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);
                throw new InvalidOperationException(
                    $"The configuration folder is read-only — settings could not be saved to:\n{resolvedConfigurationFilePath}\n\n" +
                    $"Flow loaded the existing configuration from that folder successfully.\n" +
                    $"To save changes, either make the folder writable or choose a different configuration folder.");
            }
            catch (IOException)
            {
                // Same handling as the read-only case, with a message about locking instead.
                SaveGlobalConfigurationIfChanged(addInDirectory, globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);
                throw new InvalidOperationException(
                    $"The configuration file could not be written to:\n{resolvedConfigurationFilePath}\n\n" +
                    $"Check that the file or folder is not locked by another process.");
            }
        }

        // Runs after a successful write or when no write was needed. It rewrites the global file
        // only when the folder or logging value differs from what is on disk.
        SaveGlobalConfigurationIfChanged(addInDirectory, globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);

        // LoggingEnabled comes straight from the argument because the main document no longer
        // carries it. RibbonTabName is read through the branding store, which already holds the
        // name saved above.
        return new PropertyToolsConfigurationData
        {
            AboutDialogLogoPath = ReadAboutDialogLogoPath(savedConfigurationDocument),
            ConfigurationDocument = savedConfigurationDocument,
            ConfigurationFilePath = resolvedConfigurationFilePath,
            ConfigurationFolderPath = resolvedConfigurationFolderPath,
            GlobalConfigurationFilePath = globalConfigurationFilePath,
            LoggingEnabled = loggingEnabled,
            AssemblyColor = ReadAppearanceColor(savedConfigurationDocument, "Assembly"),
            DrawingColor = ReadAppearanceColor(savedConfigurationDocument, "Drawing"),
            OtherColor = ReadOtherColor(savedConfigurationDocument),
            PropertyPanelTitle = ReadPropertyPanelTitle(savedConfigurationDocument),
            PartColor = ReadAppearanceColor(savedConfigurationDocument, "Part"),
            RibbonTabName = ReadRibbonTabName(savedConfigurationDocument),
            ShowDebugPropertyPanelGroups = ReadShowDebugPropertyPanelGroups(savedConfigurationDocument),
            AllowEditingReadOnlyFiles = ReadAllowEditingReadOnlyFiles(savedConfigurationDocument),
            MassUnit = ReadMassUnit(savedConfigurationDocument),
            MassPrecision = ReadMassPrecision(savedConfigurationDocument),
            ShowDocumentCategory = ReadShowDocumentCategory(savedConfigurationDocument),
            PropertyDefinitions = ReadPropertyDefinitions(savedConfigurationDocument),
            ListDefinitions = ReadListDefinitions(savedConfigurationDocument),
            DocumentCategories = DocumentCategoriesSerializer.ReadDocumentCategories(savedConfigurationDocument),
            DisabledModuleIds = ReadDisabledModuleIds(savedConfigurationDocument),
            PropertyPanelGroups = ReadPropertyPanelGroups(savedConfigurationDocument),
            HoverShowThumbnail = ReadHoverShowThumbnail(savedConfigurationDocument),
            HoverTooltipOpacityPercent = ReadHoverTooltipOpacityPercent(savedConfigurationDocument),
            HoverPropertyGroup = ReadHoverPropertyGroup(savedConfigurationDocument),
            HoverPropertyGroupId = ReadHoverPropertyGroupId(savedConfigurationDocument),
            ThicknessShowThumbnail = ReadThicknessShowThumbnail(savedConfigurationDocument),
            ThicknessTooltipOpacityPercent = ReadThicknessTooltipOpacityPercent(savedConfigurationDocument),
            ThicknessShowRay = ReadThicknessShowRay(savedConfigurationDocument),
            ThicknessRayLengthMm = ReadThicknessRayLengthMm(savedConfigurationDocument),
            ThicknessPropertyGroup = ReadThicknessPropertyGroup(savedConfigurationDocument),
            ThicknessPropertyGroupId = ReadThicknessPropertyGroupId(savedConfigurationDocument)
        };
    }

    /// <summary>
    /// Updates only the global file; the main configuration document is neither read for changes
    /// nor written. A null or blank folder throws ArgumentException (ArgumentNullException for
    /// null) before anything is resolved.
    /// </summary>
    internal static PropertyToolsConfigurationData SaveGlobalSettings(string configurationFolderPath, bool loggingEnabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationFolderPath);

        var addInDirectory = GetAddInDirectory();
        var resolvedConfigurationFolderPath = ResolveConfigurationFolderPath(addInDirectory, configurationFolderPath.Trim());
        var globalConfigurationFilePath = Path.Combine(addInDirectory, GlobalConfigurationFileName);
        var storedConfigurationFolderPath = ConvertToStoredConfigurationFolderPath(addInDirectory, resolvedConfigurationFolderPath);
        SaveGlobalConfigurationIfChanged(addInDirectory, globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);

        // Reloading makes the result follow the newly stored folder, so it reflects that folder's
        // file or defaults if the folder has none.
        return Load();
    }

    /// <summary>
    /// Stores a folder inside the add-in directory as a relative path and any other folder as an
    /// absolute one. For example, with the add-in in C:\AddIn, C:\AddIn\Cfg\A becomes "Cfg\A" and
    /// D:\Shared stays "D:\Shared".
    /// </summary>
    private static string ConvertToStoredConfigurationFolderPath(string addInDirectory, string configurationFolderPath)
    {
        // The trailing separator stops a sibling such as C:\AddIn2 from matching the prefix
        // C:\AddIn\.
        var normalizedAddInDirectory = EnsureTrailingDirectorySeparator(Path.GetFullPath(addInDirectory));
        var normalizedConfigurationFolderPath = Path.GetFullPath(configurationFolderPath);

        // The second test catches the folder being the add-in directory itself, which lacks the
        // trailing separator; Path.GetRelativePath then returns ".".
        if (!normalizedConfigurationFolderPath.StartsWith(normalizedAddInDirectory, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(normalizedConfigurationFolderPath, Path.GetFullPath(addInDirectory), StringComparison.OrdinalIgnoreCase))
        {
            return normalizedConfigurationFolderPath;
        }

        return Path.GetRelativePath(addInDirectory, normalizedConfigurationFolderPath);
    }

    /// <summary>
    /// Builds the document used whenever no usable file exists. It has default logo, tab name,
    /// title and two PropertyPanel flags, an empty Appearance element, and property definitions
    /// from the default catalog.
    /// </summary>
    private static XDocument CreateDefaultConfigurationDocument()
    {
        var defaultDocument = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("PropertyTools",
                new XElement("AboutDialog",
                    new XElement("LogoPath", DefaultAboutDialogLogoPath)),
                new XElement("Ribbon",
                    new XElement("TabName", DefaultRibbonTabName)),
                new XElement("Appearance"),
                new XElement("PropertyPanel",
                    new XElement("Title", DefaultPropertyPanelTitle),
                    new XElement("ShowDebugGroups", DefaultShowDebugPropertyPanelGroups),
                    new XElement("AllowEditingReadOnlyFiles", DefaultAllowEditingReadOnlyFiles))));

        SetPropertyDefinitions(defaultDocument, InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions());
        return defaultDocument;
    }

    /// <summary>
    /// Prefers an existing file under ConfigurationFileName and otherwise always returns the
    /// NewConfigurationFileName path, whether or not that file exists.
    /// </summary>
    private static string ResolveConfigurationFilePath(string configurationFolderPath)
    {
        var configurationFilePath = Path.Combine(configurationFolderPath, ConfigurationFileName);
        if (File.Exists(configurationFilePath))
        {
            return configurationFilePath;
        }

        return Path.Combine(configurationFolderPath, NewConfigurationFileName);
    }

    /// <summary>
    /// Appends Path.DirectorySeparatorChar only when the path does not already end with it, so
    /// "C:\Cfg" and "C:\Cfg\" both become "C:\Cfg\".
    /// </summary>
    private static string EnsureTrailingDirectorySeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Falls back to AppContext.BaseDirectory when no directory can be taken from the assembly
    /// location.
    /// </summary>
    private static string GetAddInDirectory()
    {
        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
        return Path.GetDirectoryName(assemblyLocation) ?? AppContext.BaseDirectory;
    }

    /// <summary>
    /// Never writes to disk. A missing file, a parse failure (which is logged) or a rootless
    /// document all yield the default document.
    /// </summary>
    private static XDocument LoadConfigurationDocumentReadOnly(string configurationFilePath)
    {
        if (!File.Exists(configurationFilePath))
        {
            // No config file yet — return defaults without writing anything to disk.
            return CreateDefaultConfigurationDocument();
        }

        XDocument document;
        try
        {
            document = XDocument.Load(configurationFilePath);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyToolsConfigurationStore), $"Failed to load config file '{configurationFilePath}', using defaults.", ex);
            return CreateDefaultConfigurationDocument();
        }

        if (document.Root is null)
        {
            return CreateDefaultConfigurationDocument();
        }

        // May add default property definitions in memory; the return value is ignored because
        // nothing is saved here.
        EnsurePropertyDefinitions(document);

        return document;
    }

    /// <summary>
    /// Unlike LoadConfigurationDocumentReadOnly, this writes the file whenever it creates or
    /// repairs the document, and parse exceptions from XDocument.Load reach the caller.
    /// </summary>
    private static XDocument LoadOrCreateConfigurationDocument(string configurationFilePath)
    {
        if (!File.Exists(configurationFilePath))
        {
            var createdDocument = CreateDefaultConfigurationDocument();
            createdDocument.Save(configurationFilePath);
            return createdDocument;
        }

        var document = XDocument.Load(configurationFilePath);
        if (document.Root is null)
        {
            document = CreateDefaultConfigurationDocument();
            document.Save(configurationFilePath);
        }

        if (EnsurePropertyDefinitions(document))
        {
            document.Save(configurationFilePath);
        }

        return document;
    }

    /// <summary>
    /// Returns the trimmed stored path, or "Config" when the file or element is missing or blank.
    /// XDocument.Load exceptions reach the caller; Load catches them.
    /// </summary>
    private static string LoadStoredConfigurationFolderPath(string globalConfigurationFilePath)
    {
        if (!File.Exists(globalConfigurationFilePath))
        {
            return DefaultConfigurationFolderName;
        }

        var document = XDocument.Load(globalConfigurationFilePath);
        var storedPath = document.Root?.Element("ConfigurationFolderPath")?.Value;
        return string.IsNullOrWhiteSpace(storedPath) ? DefaultConfigurationFolderName : storedPath.Trim();
    }

    /// <summary>
    /// Moves the legacy main file from the add-in directory to the resolved path, but only when the
    /// target is missing and the legacy file exists.
    /// </summary>
    private static void MigrateLegacyConfiguration(string addInDirectory, string configurationFilePath)
    {
        if (File.Exists(configurationFilePath))
        {
            return;
        }

        var legacyConfigurationFilePath = Path.Combine(addInDirectory, LegacyConfigurationFileName);
        if (!File.Exists(legacyConfigurationFilePath))
        {
            return;
        }

        // File.Move does not create directories, so the target folder has to exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(configurationFilePath)!);
        File.Move(legacyConfigurationFilePath, configurationFilePath);
    }

    /// <summary>
    /// Renames the legacy global file within the add-in directory, but only when the current global
    /// file is missing.
    /// </summary>
    private static void MigrateLegacyGlobalConfiguration(string addInDirectory, string globalConfigurationFilePath)
    {
        if (File.Exists(globalConfigurationFilePath))
        {
            return;
        }

        var legacyGlobalConfigurationFilePath = Path.Combine(addInDirectory, LegacyGlobalConfigurationFileName);
        if (!File.Exists(legacyGlobalConfigurationFilePath))
        {
            return;
        }

        File.Move(legacyGlobalConfigurationFilePath, globalConfigurationFilePath);
    }

    /// <summary>
    /// Blank input gives the default folder under the add-in directory. A rooted path is normalised
    /// as is, and a relative path is combined with the add-in directory, so "..\Shared" from
    /// C:\Tools\AddIn becomes C:\Tools\Shared.
    /// </summary>
    private static string ResolveConfigurationFolderPath(string addInDirectory, string configuredPath)
    {
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            return Path.Combine(addInDirectory, DefaultConfigurationFolderName);
        }

        return Path.IsPathRooted(configuredPath)
            ? Path.GetFullPath(configuredPath)
            : Path.GetFullPath(Path.Combine(addInDirectory, configuredPath));
    }

    /// <summary>
    /// Reads Appearance/AccentColors/colorName through ColorTranslator.FromHtml, which accepts
    /// forms such as "#FF0010". A blank value or an ArgumentException from parsing gives null.
    /// </summary>
    private static Color? ReadAppearanceColor(XDocument configurationDocument, string colorName)
    {
        var colorValue = configurationDocument.Root?
            .Element("Appearance")?
            .Element("AccentColors")?
            .Element(colorName)?
            .Value;

        if (string.IsNullOrWhiteSpace(colorValue))
        {
            return null;
        }

        try
        {
            return ColorTranslator.FromHtml(colorValue.Trim());
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The accent color "Other" wins; the ColoredBar element is used only when that accent is
    /// missing or unreadable.
    /// </summary>
    private static Color? ReadOtherColor(XDocument configurationDocument)
    {
        return ReadAppearanceColor(configurationDocument, "Other") ?? ReadLegacyColoredBarColor(configurationDocument);
    }

    private static Color? ReadLegacyColoredBarColor(XDocument configurationDocument)
    {
        var colorValue = configurationDocument.Root?
            .Element("Appearance")?
            .Element("ColoredBar")?
            .Value;

        if (string.IsNullOrWhiteSpace(colorValue))
        {
            return null;
        }

        try
        {
            return ColorTranslator.FromHtml(colorValue.Trim());
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A blank or missing title gives DefaultPropertyPanelTitle; any other value is trimmed.
    /// </summary>
    private static string ReadPropertyPanelTitle(XDocument configurationDocument)
    {
        var panelTitle = configurationDocument.Root?
            .Element("PropertyPanel")?
            .Element("Title")?
            .Value;

        return string.IsNullOrWhiteSpace(panelTitle) ? DefaultPropertyPanelTitle : panelTitle.Trim();
    }

    private static string ReadAboutDialogLogoPath(XDocument configurationDocument)
    {
        var logoPath = configurationDocument.Root?
            .Element("AboutDialog")?
            .Element("LogoPath")?
            .Value;

        return string.IsNullOrWhiteSpace(logoPath) ? DefaultAboutDialogLogoPath : logoPath.Trim();
    }

    /// <summary>
    /// A global value such as "yes" fails bool.TryParse and falls through to the main document,
    /// just as a missing file or element does.
    /// </summary>
    private static bool ReadLoggingEnabled(string globalConfigurationFilePath, XDocument configurationDocument)
    {
        if (File.Exists(globalConfigurationFilePath))
        {
            var document = XDocument.Load(globalConfigurationFilePath);
            var loggingValue = document.Root?.Element("LoggingEnabled")?.Value;
            if (bool.TryParse(loggingValue, out var loggingEnabled))
            {
                return loggingEnabled;
            }
        }

        return ReadLegacyLoggingEnabled(configurationDocument);
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any case, so "TRUE" enables logging and anything
    /// else reads as false.
    /// </summary>
    private static bool ReadLegacyLoggingEnabled(XDocument configurationDocument)
    {
        var rawValue = configurationDocument.Root?
            .Element("Diagnostics")?
            .Element("LoggingEnabled")?
            .Value;

        return bool.TryParse(rawValue, out var value) ? value : false;
    }

    /// <summary>
    /// The branding store comes first. When it is blank or equal to DefaultRibbonTabName, a
    /// different name in the document is copied into the store and returned, so this read can
    /// write. For example, a blank store with a document value of "Tools" saves "Tools" and returns
    /// it.
    /// </summary>
    private static string ReadRibbonTabName(XDocument configurationDocument)
    {
        var brandingData = FlowBrandingStore.Load();
        var tabName = brandingData.RibbonTabName;
        var needsRebrand = string.IsNullOrWhiteSpace(tabName)
            || string.Equals(tabName, DefaultRibbonTabName, StringComparison.OrdinalIgnoreCase);
        if (needsRebrand)
        {
            var stored = configurationDocument.Root?.Element("Ribbon")?.Element("TabName")?.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(stored) && !string.Equals(stored, DefaultRibbonTabName, StringComparison.OrdinalIgnoreCase))
            {
                FlowBrandingStore.SaveRibbonTabName(stored);
                return stored;
            }
        }

        // The store's name is returned untrimmed; only a blank one is replaced by the default.
        return string.IsNullOrWhiteSpace(tabName) ? DefaultRibbonTabName : tabName;
    }

    private static bool ReadShowDebugPropertyPanelGroups(XDocument configurationDocument)
    {
        var rawValue = configurationDocument.Root?
            .Element("PropertyPanel")?
            .Element("ShowDebugGroups")?
            .Value;

        return bool.TryParse(rawValue, out var value) ? value : DefaultShowDebugPropertyPanelGroups;
    }

    /// <summary>
    /// A new element built from a bool writes "true" through XML conversion, while an update
    /// through ToString writes "True". Both forms read back through bool.TryParse.
    /// </summary>
    private static void SetShowDebugPropertyPanelGroups(XDocument configurationDocument, bool showDebugPropertyPanelGroups)
    {
        var propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        var debugElement = propertyPanelElement.Element("ShowDebugGroups");
        if (debugElement is null)
        {
            propertyPanelElement.Add(new XElement("ShowDebugGroups", showDebugPropertyPanelGroups));
            return;
        }

        debugElement.Value = showDebugPropertyPanelGroups.ToString();
    }

    /// <summary>
    /// A missing or unparsable value reads as true, the same value as
    /// DefaultAllowEditingReadOnlyFiles.
    /// </summary>
    private static bool ReadAllowEditingReadOnlyFiles(XDocument configurationDocument)
    {
        var rawValue = configurationDocument.Root?
            .Element("PropertyPanel")?
            .Element("AllowEditingReadOnlyFiles")?
            .Value;
        return bool.TryParse(rawValue, out var value) ? value : true;
    }

    /// <summary>
    /// Save takes no argument for this flag, so Save keeps whatever the loaded document holds; only
    /// SaveShowDocumentCategory changes it.
    /// </summary>
    private static bool ReadShowDocumentCategory(XDocument configurationDocument)
    {
        var rawValue = configurationDocument.Root?
            .Element("PropertyPanel")?
            .Element("ShowDocumentCategory")?
            .Value;
        return bool.TryParse(rawValue, out var value) ? value : false;
    }

    private static void SetAllowEditingReadOnlyFiles(XDocument configurationDocument, bool allowEditingReadOnlyFiles)
    {
        var propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        var element = propertyPanelElement.Element("AllowEditingReadOnlyFiles");
        if (element is null)
            propertyPanelElement.Add(new XElement("AllowEditingReadOnlyFiles", allowEditingReadOnlyFiles));
        else element.Value = allowEditingReadOnlyFiles.ToString();
    }

    /// <summary>
    /// Removing the element from the edited copy also makes DeepEquals report a change when the
    /// loaded file still had it.
    /// </summary>
    private static void RemoveApplyPropertiesAutomatically(XDocument configurationDocument)
    {
        configurationDocument.Root?.Element("PropertyPanel")?.Element("ApplyPropertiesAutomatically")?.Remove();
    }

    private static void SetShowDocumentCategory(XDocument configurationDocument, bool showDocumentCategory)
    {
        var propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        var element = propertyPanelElement.Element("ShowDocumentCategory");
        if (element is null)
            propertyPanelElement.Add(new XElement("ShowDocumentCategory", showDocumentCategory));
        else element.Value = showDocumentCategory.ToString();
    }

    // Saves only the ShowDocumentCategory setting without requiring a full Save() call.
    // Reads the current config file, updates the element, and writes it back.
    public static void SaveShowDocumentCategory(bool showDocumentCategory)
    {
        try
        {
            // Writes to the path Load resolved. When no file existed there, the in-memory default
            // document is saved, which creates the file, provided the folder exists. Errors are
            // logged rather than thrown.
            var data = Load();
            if (data.ConfigurationDocument is null || string.IsNullOrEmpty(data.ConfigurationFilePath)) return;
            if (ReadShowDocumentCategory(data.ConfigurationDocument) == showDocumentCategory) return; // no change needed
            SetShowDocumentCategory(data.ConfigurationDocument, showDocumentCategory);
            // The document is written as Load returned it, including any defaults added by
            // EnsurePropertyDefinitions and any Diagnostics element, which Save would have
            // stripped.
            data.ConfigurationDocument.Save(data.ConfigurationFilePath);
        }
        catch (System.Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyToolsConfigurationStore), $"Failed to save ShowDocumentCategory. {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Replaces the entire global file with a FlowGlobal root holding just the folder path and the
    /// logging flag.
    /// </summary>
    private static void SaveGlobalConfiguration(string globalConfigurationFilePath, string storedConfigurationFolderPath, bool loggingEnabled)
    {
        var document = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("FlowGlobal",
                new XElement("ConfigurationFolderPath", storedConfigurationFolderPath),
                new XElement("LoggingEnabled", loggingEnabled)));
        document.Save(globalConfigurationFilePath);
    }

    /// <summary>
    /// Compares resolved paths, so a stored "Config" and an absolute C:\AddIn\Config count as the
    /// same folder. The file is rewritten when the folder differs, when the logging value differs,
    /// or when the LoggingEnabled element is missing.
    /// </summary>
    private static void SaveGlobalConfigurationIfChanged(string addInDirectory, string globalConfigurationFilePath, string storedConfigurationFolderPath, bool loggingEnabled)
    {
        if (File.Exists(globalConfigurationFilePath))
        {
            var existingStoredFolderPath = LoadStoredConfigurationFolderPath(globalConfigurationFilePath);
            var resolvedExistingFolderPath = ResolveConfigurationFolderPath(addInDirectory, existingStoredFolderPath);
            var resolvedNewFolderPath = ResolveConfigurationFolderPath(addInDirectory, storedConfigurationFolderPath);

            var document = XDocument.Load(globalConfigurationFilePath);
            var loggingValue = document.Root?.Element("LoggingEnabled")?.Value;
            // Unparsable text counts as false. For example, "abc" on disk with loggingEnabled
            // false is treated as unchanged and not rewritten.
            var loggingEnabledOnDisk = bool.TryParse(loggingValue, out var diskLogging) && diskLogging;
            var hasLoggingEnabledElement = document.Root?.Element("LoggingEnabled") is not null;

            if (string.Equals(resolvedExistingFolderPath, resolvedNewFolderPath, StringComparison.OrdinalIgnoreCase)
                && loggingEnabledOnDisk == loggingEnabled
                && hasLoggingEnabledElement)
            {
                return;
            }
        }

        SaveGlobalConfiguration(globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);
    }

    /// <summary>
    /// Stores colors under Appearance/AccentColors and removes AccentColors once it is empty.
    /// Clearing "Other" also removes ColoredBar; otherwise ReadOtherColor would bring back the
    /// cleared color from that fallback element.
    /// </summary>
    private static void SetAppearanceColor(XDocument configurationDocument, string colorName, Color? color)
    {
        var appearanceElement = GetOrCreateChildElement(configurationDocument, "Appearance");
        var accentColorsElement = appearanceElement.Element("AccentColors");
        // AccentColors may be created here even for a null color; the null branch below removes it
        // again when it ends up empty.
        if (accentColorsElement is null)
        {
            accentColorsElement = new XElement("AccentColors");
            appearanceElement.Add(accentColorsElement);
        }

        var colorElement = accentColorsElement.Element(colorName);
        if (color is null)
        {
            colorElement?.Remove();
            if (!accentColorsElement.HasElements)
            {
                accentColorsElement.Remove();
            }

            if (string.Equals(colorName, "Other", StringComparison.Ordinal))
                appearanceElement.Element("ColoredBar")?.Remove();

            return;
        }

        // Only RGB is written; alpha is dropped. Color.FromArgb(128, 255, 0, 16) becomes "#FF0010"
        // and reads back fully opaque.
        var colorValue = $"#{color.Value.R:X2}{color.Value.G:X2}{color.Value.B:X2}";
        if (colorElement is null)
        {
            accentColorsElement.Add(new XElement(colorName, colorValue));
        }
        else
        {
            colorElement.Value = colorValue;
        }
    }

    private static void SetPropertyPanelTitle(XDocument configurationDocument, string propertyPanelTitle)
    {
        var propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        var titleElement = propertyPanelElement.Element("Title");
        if (titleElement is null)
        {
            propertyPanelElement.Add(new XElement("Title", propertyPanelTitle));
            return;
        }

        titleElement.Value = propertyPanelTitle;
    }

    /// <summary>
    /// A blank path writes DefaultAboutDialogLogoPath, so LogoPath is never left empty.
    /// </summary>
    private static void SetAboutDialogLogoPath(XDocument configurationDocument, string aboutDialogLogoPath)
    {
        var aboutDialogElement = GetOrCreateChildElement(configurationDocument, "AboutDialog");
        var logoPathElement = aboutDialogElement.Element("LogoPath");
        var logoPathValue = string.IsNullOrWhiteSpace(aboutDialogLogoPath)
            ? DefaultAboutDialogLogoPath
            : aboutDialogLogoPath;

        if (logoPathElement is null)
        {
            aboutDialogElement.Add(new XElement("LogoPath", logoPathValue));
            return;
        }

        logoPathElement.Value = logoPathValue;
    }

    /// <summary>
    /// Removes Diagnostics/LoggingEnabled and then Diagnostics itself once it has no child elements
    /// left; other Diagnostics children are kept.
    /// </summary>
    private static void RemoveLoggingEnabled(XDocument configurationDocument)
    {
        var diagnosticsElement = configurationDocument.Root?.Element("Diagnostics");
        if (diagnosticsElement is null)
        {
            return;
        }

        diagnosticsElement.Element("LoggingEnabled")?.Remove();
        if (!diagnosticsElement.HasElements)
        {
            diagnosticsElement.Remove();
        }
    }

    private static void SetRibbonTabName(XDocument configurationDocument, string ribbonTabName)
    {
        var ribbonElement = GetOrCreateChildElement(configurationDocument, "Ribbon");
        var tabNameElement = ribbonElement.Element("TabName");
        if (tabNameElement is null)
        {
            ribbonElement.Add(new XElement("TabName", ribbonTabName));
            return;
        }

        tabNameElement.Value = ribbonTabName;
    }

    /// <summary>
    /// Looks only one level below the root. When the document has no root, a PropertyTools root is
    /// created first, so every Set helper built on this works on an empty document.
    /// </summary>
    private static XElement GetOrCreateChildElement(XDocument configurationDocument, string elementName)
    {
        var rootElement = configurationDocument.Root;
        if (rootElement is null)
        {
            rootElement = new XElement("PropertyTools");
            configurationDocument.Add(rootElement);
        }

        var childElement = rootElement.Element(elementName);
        if (childElement is not null)
        {
            return childElement;
        }

        childElement = new XElement(elementName);
        rootElement.Add(childElement);
        return childElement;
    }

    /// <summary>
    /// Trims each ModuleId and drops blank ones; the ordinal HashSet removes exact duplicates but
    /// treats ids that differ only in case as distinct.
    /// </summary>
    private static IReadOnlyCollection<string> ReadDisabledModuleIds(XDocument configurationDocument)
    {
        var modulesElement = configurationDocument.Root?.Element("Modules")?.Element("Disabled");
        if (modulesElement is null)
        {
            return Array.Empty<string>();
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in modulesElement.Elements("ModuleId"))
        {
            var value = element.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                ids.Add(value);
            }
        }
        return ids;
    }

    /// <summary>
    /// Unlike the helpers that call GetOrCreateChildElement, this does nothing on a rootless
    /// document.
    /// </summary>
    private static void SetDisabledModuleIds(XDocument configurationDocument, IReadOnlyCollection<string>? disabledModuleIds)
    {
        var rootElement = configurationDocument.Root;
        if (rootElement is null)
        {
            return;
        }

        var modulesElement = rootElement.Element("Modules");
        modulesElement?.Element("Disabled")?.Remove();

        if (disabledModuleIds is null || disabledModuleIds.Count == 0)
        {
            if (modulesElement is not null && !modulesElement.HasElements)
            {
                modulesElement.Remove();
            }
            return;
        }

        // A newly created Modules element has no parent and must be attached to the root; an
        // existing one already is.
        modulesElement ??= new XElement("Modules");
        if (modulesElement.Parent is null)
        {
            rootElement.Add(modulesElement);
        }

        var disabledElement = new XElement("Disabled");
        // Ids are written exactly as given, without trimming or removing duplicates;
        // ReadDisabledModuleIds does that when reading.
        foreach (var id in disabledModuleIds)
        {
            disabledElement.Add(new XElement("ModuleId", id));
        }
        modulesElement.Add(disabledElement);
    }

    /// <summary>
    /// Turns an absolute logo path inside the configuration folder into one relative to that
    /// folder. For example, C:\Cfg\img\logo.png with folder C:\Cfg becomes "img\logo.png".
    /// Relative, blank and outside paths are returned unchanged.
    /// </summary>
    private static string? NormalizeLogoPath(string? logoPath, string configurationFolderPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath) ||
            !Path.IsPathRooted(logoPath) ||
            string.IsNullOrWhiteSpace(configurationFolderPath))
        {
            return logoPath;
        }

        var normalizedFolder = EnsureTrailingDirectorySeparator(Path.GetFullPath(configurationFolderPath));
        var normalizedLogo = Path.GetFullPath(logoPath);

        if (normalizedLogo.StartsWith(normalizedFolder, StringComparison.OrdinalIgnoreCase))
        {
            // The relative path is computed from the folder as passed, not from the normalised
            // copy used in the prefix test.
            return Path.GetRelativePath(configurationFolderPath, normalizedLogo);
        }

        return logoPath;
    }

    /// <summary>
    /// A missing or unparsable value reads as true.
    /// </summary>
    private static bool ReadHoverShowThumbnail(XDocument configurationDocument)
    {
        var raw = configurationDocument.Root?.Element("HoverTooltip")?.Element("ShowThumbnail")?.Value;
        return bool.TryParse(raw, out var v) ? v : DefaultHoverShowThumbnail;
    }

    private static void SetHoverShowThumbnail(XDocument configurationDocument, bool showThumbnail)
    {
        var el = GetOrCreateChildElement(configurationDocument, "HoverTooltip");
        var value = el.Element("ShowThumbnail");
        if (value is null) el.Add(new XElement("ShowThumbnail", showThumbnail));
        else value.Value = showThumbnail.ToString();
    }

    /// <summary>
    /// Reads the Tooltips/OpacityPercent element, which both tooltip readers fall back to, clamped
    /// to 75–100; without it the hover default of 85 is used.
    /// </summary>
    private static int ReadLegacyTooltipOpacityPercent(XDocument configurationDocument)
    {
        var raw = configurationDocument.Root?.Element("Tooltips")?.Element("OpacityPercent")?.Value;
        return int.TryParse(raw, out var v) ? Math.Clamp(v, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent) : DefaultHoverTooltipOpacityPercent;
    }

    /// <summary>
    /// The HoverTooltip value comes first and is clamped. For example, "60" reads as 75, while a
    /// missing or non-numeric value defers to the Tooltips fallback.
    /// </summary>
    private static int ReadHoverTooltipOpacityPercent(XDocument configurationDocument)
    {
        var raw = configurationDocument.Root?.Element("HoverTooltip")?.Element("OpacityPercent")?.Value;
        return int.TryParse(raw, out var v)
            ? Math.Clamp(v, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent)
            : ReadLegacyTooltipOpacityPercent(configurationDocument);
    }

    /// <summary>
    /// Clamping on write keeps the file within the same 75–100 range that readers enforce.
    /// </summary>
    private static void SetHoverTooltipOpacityPercent(XDocument configurationDocument, int opacityPercent)
    {
        var el = GetOrCreateChildElement(configurationDocument, "HoverTooltip");
        var value = el.Element("OpacityPercent");
        var clamped = Math.Clamp(opacityPercent, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent);
        if (value is null) el.Add(new XElement("OpacityPercent", clamped));
        else value.Value = clamped.ToString();
    }

    /// <summary>
    /// Same order as the hover reader: ThicknessTooltip first, then the Tooltips fallback, then 85.
    /// </summary>
    private static int ReadThicknessTooltipOpacityPercent(XDocument configurationDocument)
    {
        var raw = configurationDocument.Root?.Element("ThicknessTooltip")?.Element("OpacityPercent")?.Value;
        return int.TryParse(raw, out var v)
            ? Math.Clamp(v, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent)
            : ReadLegacyTooltipOpacityPercent(configurationDocument);
    }

    private static void SetThicknessTooltipOpacityPercent(XDocument configurationDocument, int opacityPercent)
    {
        var el = GetOrCreateChildElement(configurationDocument, "ThicknessTooltip");
        var value = el.Element("OpacityPercent");
        var clamped = Math.Clamp(opacityPercent, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent);
        if (value is null) el.Add(new XElement("OpacityPercent", clamped));
        else value.Value = clamped.ToString();
    }

    /// <summary>
    /// A blank or missing group name reads as "Default properties", the same default Save uses.
    /// </summary>
    private static string ReadHoverPropertyGroup(XDocument configurationDocument)
    {
        var raw = configurationDocument.Root?.Element("HoverTooltip")?.Element("PropertyGroup")?.Value;
        return string.IsNullOrWhiteSpace(raw) ? "Default properties" : raw.Trim();
    }

    /// <summary>
    /// Only positive integers count as an id; "0", "-3" or text read as null.
    /// </summary>
    private static int? ReadHoverPropertyGroupId(XDocument configurationDocument)
    {
        var raw = configurationDocument.Root?.Element("HoverTooltip")?.Element("PropertyGroupId")?.Value;
        return int.TryParse(raw, out var id) && id > 0 ? id : null;
    }

    /// <summary>
    /// The group name is always written. The id element is removed when the id is null or not
    /// positive, which keeps ReadHoverPropertyGroupId returning null for that case.
    /// </summary>
    private static void SetHoverPropertyGroup(XDocument configurationDocument, string groupName, int? groupId)
    {
        var el = GetOrCreateChildElement(configurationDocument, "HoverTooltip");
        var nameEl = el.Element("PropertyGroup");
        if (nameEl is null) { nameEl = new XElement("PropertyGroup", groupName); el.Add(nameEl); }
        else nameEl.Value = groupName;

        var idEl = el.Element("PropertyGroupId");
        if (groupId.HasValue && groupId.Value > 0)
        {
            if (idEl is null) el.Add(new XElement("PropertyGroupId", groupId.Value));
            else idEl.Value = groupId.Value.ToString();
        }
        else
        {
            idEl?.Remove();
        }
    }

    /// <summary>
    /// A missing or unparsable value reads as false, matching DefaultThicknessShowThumbnail.
    /// </summary>
    private static bool ReadThicknessShowThumbnail(XDocument configurationDocument)
    {
        var raw = configurationDocument.Root?.Element("ThicknessTooltip")?.Element("ShowThumbnail")?.Value;
        return bool.TryParse(raw, out var v) ? v : DefaultThicknessShowThumbnail;
    }

    private static void SetThicknessShowThumbnail(XDocument configurationDocument, bool showThumbnail)
    {
        var el = GetOrCreateChildElement(configurationDocument, "ThicknessTooltip");
        var value = el.Element("ShowThumbnail");
        if (value is null) el.Add(new XElement("ShowThumbnail", showThumbnail));
        else value.Value = showThumbnail.ToString();
    }

    private static string ReadThicknessPropertyGroup(XDocument configurationDocument)
    {
        var raw = configurationDocument.Root?.Element("ThicknessTooltip")?.Element("PropertyGroup")?.Value;
        return string.IsNullOrWhiteSpace(raw) ? "Default properties" : raw.Trim();
    }

    private static int? ReadThicknessPropertyGroupId(XDocument configurationDocument)
    {
        var raw = configurationDocument.Root?.Element("ThicknessTooltip")?.Element("PropertyGroupId")?.Value;
        return int.TryParse(raw, out var id) && id > 0 ? id : null;
    }

    /// <summary>
    /// Same rules as SetHoverPropertyGroup, applied under ThicknessTooltip.
    /// </summary>
    private static void SetThicknessPropertyGroup(XDocument configurationDocument, string groupName, int? groupId)
    {
        var el = GetOrCreateChildElement(configurationDocument, "ThicknessTooltip");
        var nameEl = el.Element("PropertyGroup");
        if (nameEl is null) { nameEl = new XElement("PropertyGroup", groupName); el.Add(nameEl); }
        else nameEl.Value = groupName;

        var idEl = el.Element("PropertyGroupId");
        if (groupId.HasValue && groupId.Value > 0)
        {
            if (idEl is null) el.Add(new XElement("PropertyGroupId", groupId.Value));
            else idEl.Value = groupId.Value.ToString();
        }
        else
        {
            idEl?.Remove();
        }
    }

    /// <summary>
    /// The ray settings live under ThicknessAnalysis, a different element from ThicknessTooltip.
    /// </summary>
    private static bool ReadThicknessShowRay(XDocument configurationDocument)
    {
        var rawValue = configurationDocument.Root?
            .Element("ThicknessAnalysis")?
            .Element("ShowRay")?
            .Value;

        return bool.TryParse(rawValue, out var value) ? value : DefaultThicknessShowRay;
    }

    private static void SetThicknessShowRay(XDocument configurationDocument, bool showRay)
    {
        var thicknessElement = GetOrCreateChildElement(configurationDocument, "ThicknessAnalysis");
        var showRayElement = thicknessElement.Element("ShowRay");
        if (showRayElement is null)
        {
            thicknessElement.Add(new XElement("ShowRay", showRay));
            return;
        }

        showRayElement.Value = showRay.ToString();
    }

    /// <summary>
    /// Zero, negative, missing or non-numeric values all read as 30.
    /// </summary>
    private static int ReadThicknessRayLengthMm(XDocument configurationDocument)
    {
        var rawValue = configurationDocument.Root?
            .Element("ThicknessAnalysis")?
            .Element("RayLengthMm")?
            .Value;

        return int.TryParse(rawValue, out var value) && value > 0
            ? value
            : DefaultThicknessRayLengthMm;
    }

    /// <summary>
    /// Parsing ignores case. Enum.TryParse also accepts numeric text, so a number that names no
    /// member can still come back as a value.
    /// </summary>
    private static MassDisplayUnitOption ReadMassUnit(XDocument configurationDocument)
    {
        var rawValue = configurationDocument.Root?.Element("Mass")?.Element("Unit")?.Value;
        return Enum.TryParse<MassDisplayUnitOption>(rawValue, true, out var result)
            ? result
            : DefaultMassUnit;
    }

    /// <summary>
    /// Written as the member name, which ReadMassUnit parses back.
    /// </summary>
    private static void SetMassUnit(XDocument configurationDocument, MassDisplayUnitOption massUnit)
    {
        var massElement = GetOrCreateChildElement(configurationDocument, "Mass");
        var unitElement = massElement.Element("Unit");
        if (unitElement is null)
            massElement.Add(new XElement("Unit", massUnit));
        else
            unitElement.Value = massUnit.ToString();
    }

    private static MassDisplayPrecisionOption ReadMassPrecision(XDocument configurationDocument)
    {
        var rawValue = configurationDocument.Root?.Element("Mass")?.Element("Precision")?.Value;
        return Enum.TryParse<MassDisplayPrecisionOption>(rawValue, true, out var result)
            ? result
            : DefaultMassPrecision;
    }

    private static void SetMassPrecision(XDocument configurationDocument, MassDisplayPrecisionOption massPrecision)
    {
        var massElement = GetOrCreateChildElement(configurationDocument, "Mass");
        var precisionElement = massElement.Element("Precision");
        if (precisionElement is null)
            massElement.Add(new XElement("Precision", massPrecision));
        else
            precisionElement.Value = massPrecision.ToString();
    }

    /// <summary>
    /// The length is written as given; ReadThicknessRayLengthMm turns a non-positive value back
    /// into 30 on the next read.
    /// </summary>
    private static void SetThicknessRayLengthMm(XDocument configurationDocument, int lengthMm)
    {
        var thicknessElement = GetOrCreateChildElement(configurationDocument, "ThicknessAnalysis");
        var rayLengthElement = thicknessElement.Element("RayLengthMm");
        if (rayLengthElement is null)
        {
            thicknessElement.Add(new XElement("RayLengthMm", lengthMm));
            return;
        }

        rayLengthElement.Value = lengthMm.ToString();
    }

    /// <summary>
    /// Reads PropertyPanel/Lists into definitions with unique positive ids and items. Lists without
    /// a Name are skipped. The result is sorted by SortOrder, then Id, and renumbered from 0.
    /// </summary>
    private static IReadOnlyList<PropertyPanelListDefinition> ReadListDefinitions(XDocument configurationDocument)
    {
        var listsElement = configurationDocument.Root?
            .Element("PropertyPanel")?
            .Element("Lists");
        if (listsElement is null)
        {
            return Array.Empty<PropertyPanelListDefinition>();
        }

        var listDefinitions = new List<PropertyPanelListDefinition>();
        var seenIds = new HashSet<int>();
        var nextAvailableId = 1;
        var entryCount = 0;

        foreach (var listElement in listsElement.Elements("List"))
        {
            // Skipped lists do not advance entryCount, so default sort positions count only named
            // lists.
            var name = listElement.Attribute("Name")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // A positive, unused Id is kept; anything else gets the first free id at or above
            // nextAvailableId. For example, ids "3", missing, "3", "2" become 3, 4, 5 and 2.
            var id = nextAvailableId;
            if (int.TryParse(listElement.Attribute("Id")?.Value, out var rawId) &&
                rawId > 0 &&
                seenIds.Add(rawId))
            {
                id = rawId;
            }
            else
            {
                while (seenIds.Contains(nextAvailableId))
                {
                    nextAvailableId++;
                }

                id = nextAvailableId;
                seenIds.Add(id);
            }

            // Keeping nextAvailableId above every id assigned so far means a later explicit id
            // that clashes with a generated one fails seenIds.Add and is reassigned.
            nextAvailableId = Math.Max(nextAvailableId, id + 1);

            // Without a parsable SortOrder attribute, a list keeps its position among the named
            // lists read so far.
            var sortOrder = entryCount;
            if (int.TryParse(listElement.Attribute("SortOrder")?.Value, out var rawSortOrder))
            {
                sortOrder = rawSortOrder;
            }

            var items = new List<PropertyPanelListItemDefinition>();
            var seenItemIds = new HashSet<int>();
            var nextAvailableItemId = 1;
            foreach (var itemElement in listElement.Elements("Item"))
            {
                // A Value attribute takes precedence over the element's text content.
                var itemValue = itemElement.Attribute("Value")?.Value ?? itemElement.Value ?? string.Empty;
                var isCategory = bool.TryParse(itemElement.Attribute("CategoryItem")?.Value, out var cat) && cat;
                var itemId = nextAvailableItemId;
                if (int.TryParse(itemElement.Attribute("Id")?.Value, out var rawItemId) && rawItemId > 0 && seenItemIds.Add(rawItemId))
                {
                    itemId = rawItemId;
                }
                else
                {
                    while (seenItemIds.Contains(nextAvailableItemId))
                    {
                        nextAvailableItemId++;
                    }

                    itemId = nextAvailableItemId;
                    seenItemIds.Add(itemId);
                }

                nextAvailableItemId = Math.Max(nextAvailableItemId, itemId + 1);

                int? parentCategoryId = null;
                // SubItemTo is accepted when positive, without checking that such an item exists.
                if (int.TryParse(itemElement.Attribute("SubItemTo")?.Value, out var subItemToId) && subItemToId > 0)
                {
                    parentCategoryId = subItemToId;
                }

                items.Add(new PropertyPanelListItemDefinition
                {
                    Id = itemId,
                    Value = itemValue,
                    IsCategory = isCategory,
                    ParentCategoryId = parentCategoryId
                });
            }

            // Values holds the Value child elements and becomes the source of items only when the
            // list has no Item children.
            var values = new List<string>();
            foreach (var valueElement in listElement.Elements("Value"))
            {
                var value = valueElement.Value;
                if (value is not null)
                {
                    values.Add(value);
                }
            }

            // With no Item elements, nextAvailableItemId is still 1, so items built from Values
            // get ids 1, 2, 3 and so on.
            if (items.Count == 0)
            {
                foreach (var value in values)
                {
                    items.Add(new PropertyPanelListItemDefinition
                    {
                        Id = nextAvailableItemId++,
                        Value = value
                    });
                }
            }

            var listOnly = bool.TryParse(listElement.Attribute("ListOnly")?.Value, out var listOnlyValue) && listOnlyValue;
            var allowBlank = bool.TryParse(listElement.Attribute("AllowBlank")?.Value, out var allowBlankValue) && allowBlankValue;

            listDefinitions.Add(new PropertyPanelListDefinition
            {
                Id = id,
                Name = name,
                ListOnly = listOnly,
                AllowBlank = allowBlank,
                SortOrder = sortOrder,
                Values = values,
                Items = items
            });
            entryCount++;
        }

        // Ties in SortOrder are broken by Id, then positions are renumbered. For example,
        // SortOrders 5, 5, 2 with ids 7, 3, 9 give the order 9, 3, 7 with SortOrders 0, 1, 2.
        listDefinitions.Sort((left, right) =>
        {
            var sortOrderComparison = left.SortOrder.CompareTo(right.SortOrder);
            return sortOrderComparison != 0
                ? sortOrderComparison
                : left.Id.CompareTo(right.Id);
        });

        for (var index = 0; index < listDefinitions.Count; index++)
        {
            listDefinitions[index].SortOrder = index;
        }

        return listDefinitions;
    }

    /// <summary>
    /// Writes lists in the order given, with SortOrder set to each list's index rather than to its
    /// own SortOrder. Only Item elements are written, so after a round trip Values reads back empty
    /// and the data lives in Items.
    /// </summary>
    private static void SetListDefinitions(XDocument configurationDocument, IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
    {
        var propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        propertyPanelElement.Element("Lists")?.Remove();

        if (listDefinitions is null || listDefinitions.Count == 0)
        {
            return;
        }

        var listsElement = new XElement("Lists");

        for (var sortOrder = 0; sortOrder < listDefinitions.Count; sortOrder++)
        {
            var definition = listDefinitions[sortOrder];

            var listElement = new XElement("List",
                new XAttribute("Id", definition.Id),
                new XAttribute("Name", definition.Name?.Trim() ?? string.Empty),
                new XAttribute("ListOnly", definition.ListOnly),
                new XAttribute("AllowBlank", definition.AllowBlank),
                new XAttribute("SortOrder", sortOrder));

            // When Items is empty, Values are written as items with ids 1 to n, in the same order.
            var itemDefinitions = definition.Items.Count > 0
                ? definition.Items
                : definition.Values.Select((value, index) => new PropertyPanelListItemDefinition
                {
                    Id = index + 1,
                    Value = value
                }).ToList();

            foreach (var itemDefinition in itemDefinitions)
            {
                var itemElement = new XElement("Item",
                    new XAttribute("Id", itemDefinition.Id),
                    new XAttribute("Value", itemDefinition.Value ?? string.Empty));
                // CategoryItem and SubItemTo are written only when set, and their absence reads
                // back as false and null.
                if (itemDefinition.IsCategory)
                {
                    itemElement.Add(new XAttribute("CategoryItem", true));
                }

                if (itemDefinition.ParentCategoryId.HasValue)
                {
                    itemElement.Add(new XAttribute("SubItemTo", itemDefinition.ParentCategoryId.Value));
                }

                listElement.Add(itemElement);
            }

            listsElement.Add(listElement);
        }

        propertyPanelElement.Add(listsElement);
    }

    /// <summary>
    /// Same id rules as the list reader. A Group without a Name is skipped, and a group without a
    /// parsable SortOrder sorts as 0 rather than by position.
    /// </summary>
    private static IReadOnlyList<PropertyPanelGroupDefinition> ReadPropertyPanelGroups(XDocument configurationDocument)
    {
        var groupsElement = configurationDocument.Root?
            .Element("PropertyPanel")?
            .Element("Groups");
        if (groupsElement is null) return Array.Empty<PropertyPanelGroupDefinition>();

        var result = new List<PropertyPanelGroupDefinition>();
        var seenIds = new HashSet<int>();
        var nextId = 1;

        foreach (var groupElement in groupsElement.Elements("Group"))
        {
            var name = groupElement.Attribute("Name")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;

            var id = nextId;
            if (int.TryParse(groupElement.Attribute("Id")?.Value, out var rawId) && rawId > 0 && seenIds.Add(rawId))
                id = rawId;
            else
            {
                while (seenIds.Contains(nextId)) nextId++;
                id = nextId;
                seenIds.Add(id);
            }
            nextId = Math.Max(nextId, id + 1);

            var sortOrder = 0;
            // A failed TryParse sets sortOrder to 0, so unordered groups sort ahead of those with
            // positive orders and among themselves by Id.
            int.TryParse(groupElement.Attribute("SortOrder")?.Value, out sortOrder);

            var propertyIds = new List<int>();
            // PropertyRef ids keep their file order. Non-positive or unparsable ids are dropped;
            // duplicates are kept.
            foreach (var refElement in groupElement.Elements("PropertyRef"))
            {
                if (int.TryParse(refElement.Attribute("Id")?.Value, out var propId) && propId > 0)
                    propertyIds.Add(propId);
            }

            // Only the text "true", in any case, counts; unlike bool.TryParse, surrounding
            // whitespace makes the value false.
            var collapsedByDefault = string.Equals(groupElement.Attribute("CollapsedByDefault")?.Value, "true", StringComparison.OrdinalIgnoreCase);

            result.Add(new PropertyPanelGroupDefinition
            {
                Id = id,
                Name = name,
                SortOrder = sortOrder,
                PropertyIds = propertyIds,
                CollapsedByDefault = collapsedByDefault
            });
        }

        result.Sort(static (a, b) => a.SortOrder != b.SortOrder ? a.SortOrder.CompareTo(b.SortOrder) : a.Id.CompareTo(b.Id));
        for (var i = 0; i < result.Count; i++) result[i].SortOrder = i;
        return result;
    }

    /// <summary>
    /// Writes the groups in the order given, with SortOrder set to the index. CollapsedByDefault is
    /// written only when true.
    /// </summary>
    private static void SetPropertyPanelGroups(XDocument configurationDocument, IReadOnlyList<PropertyPanelGroupDefinition> groups)
    {
        var propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        propertyPanelElement.Element("Groups")?.Remove();

        if (groups is null || groups.Count == 0) return;

        var groupsElement = new XElement("Groups");
        for (var i = 0; i < groups.Count; i++)
        {
            var group = groups[i];
            var groupElement = new XElement("Group",
                new XAttribute("Id", group.Id),
                new XAttribute("Name", group.Name?.Trim() ?? string.Empty),
                new XAttribute("SortOrder", i));
            if (group.CollapsedByDefault)
                groupElement.Add(new XAttribute("CollapsedByDefault", "true"));
            foreach (var propId in group.PropertyIds)
                groupElement.Add(new XElement("PropertyRef", new XAttribute("Id", propId)));
            groupsElement.Add(groupElement);
        }
        propertyPanelElement.Add(groupsElement);
    }

    /// <summary>
    /// Returns true only when it wrote the default catalog. It reads with useDefaultsWhenMissing
    /// false so that the count reflects what the file actually holds.
    /// </summary>
    private static bool EnsurePropertyDefinitions(XDocument configurationDocument)
    {
        var propertyDefinitions = ReadPropertyDefinitions(configurationDocument, useDefaultsWhenMissing: false);
        if (propertyDefinitions.Count > 0)
        {
            return false;
        }

        SetPropertyDefinitions(configurationDocument, InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions());
        return true;
    }

    /// <summary>
    /// Reads PropertyPanel/Property entries, skipping any that lack Name or DisplayName. The type
    /// defaults to Text. The list is passed through
    /// SpecialPropertyCatalog.CreatePropertyListDefinitions, then sorted by SortOrder and Id and
    /// renumbered from 0. With useDefaultsWhenMissing, an absent or empty section yields the
    /// default catalog.
    /// </summary>
    private static IReadOnlyList<PropertyPanelPropertyDefinition> ReadPropertyDefinitions(
        XDocument configurationDocument,
        bool useDefaultsWhenMissing = true)
    {
        var propertiesElement = configurationDocument.Root?
            .Element("PropertyPanel")?
            .Element("Properties");
        if (propertiesElement is null)
        {
            return useDefaultsWhenMissing
                ? SpecialPropertyCatalog.CreatePropertyListDefinitions(InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions())
                : Array.Empty<PropertyPanelPropertyDefinition>();
        }

        var propertyDefinitions = new List<PropertyPanelPropertyDefinition>();
        var seenIds = new HashSet<int>();
        var nextAvailableId = 1;
        var entryCount = 0;

        foreach (var propertyElement in propertiesElement.Elements("Property"))
        {
            var name = propertyElement.Attribute("Name")?.Value?.Trim();
            var displayName = propertyElement.Attribute("DisplayName")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(displayName))
            {
                continue;
            }

            var type = PropertyPanelPropertyType.Text;
            var rawType = propertyElement.Attribute("Type")?.Value;
            if (!string.IsNullOrWhiteSpace(rawType) &&
                Enum.TryParse<PropertyPanelPropertyType>(rawType, ignoreCase: true, out var parsedType))
            {
                type = parsedType;
            }

            var id = nextAvailableId;
            if (int.TryParse(propertyElement.Attribute("Id")?.Value, out var rawId) &&
                rawId > 0 &&
                seenIds.Add(rawId))
            {
                id = rawId;
            }
            else if (SpecialPropertyCatalog.TryGet(name, out var specialDefinition) &&
                     seenIds.Add(specialDefinition.Id))
            {
                id = specialDefinition.Id;
            }
            else
            {
                // Generated ids skip both taken and reserved ids. For example, if 1 and 2 were
                // reserved and 3 taken, the next generated id would be 4.
                while (seenIds.Contains(nextAvailableId) || SpecialPropertyCatalog.IsReservedId(nextAvailableId))
                {
                    nextAvailableId++;
                }

                id = nextAvailableId;
                seenIds.Add(id);
            }

            nextAvailableId = Math.Max(nextAvailableId, id + 1);

            // The default sort position counts only properties that were kept.
            var sortOrder = entryCount;
            if (int.TryParse(propertyElement.Attribute("SortOrder")?.Value, out var rawSortOrder))
            {
                sortOrder = rawSortOrder;
            }

            int? listId = null;
            if (int.TryParse(propertyElement.Attribute("ListId")?.Value, out var rawListId) && rawListId > 0)
            {
                listId = rawListId;
            }

            var useLinkedLists = bool.TryParse(propertyElement.Attribute("UseLinkedLists")?.Value, out var rawUseLinkedLists) && rawUseLinkedLists;
            int? linkedListPropertyId = null;
            if (int.TryParse(propertyElement.Attribute("LinkedListPropertyId")?.Value, out var rawLinkedListPropertyId) && rawLinkedListPropertyId > 0)
            {
                linkedListPropertyId = rawLinkedListPropertyId;
            }

            // The linked-list fields are read whatever UseLinkedLists says; SetPropertyDefinitions
            // writes them back only when it is true.
            var linkedListPropertyName = propertyElement.Attribute("LinkedListPropertyName")?.Value?.Trim() ?? string.Empty;
            var linkedListMappings = ReadLinkedListMappings(propertyElement);

            int? hideIfPropertyId = null;
            if (int.TryParse(propertyElement.Attribute("HideIfPropertyId")?.Value, out var rawHideIfPropertyId) && rawHideIfPropertyId > 0)
            {
                hideIfPropertyId = rawHideIfPropertyId;
            }

            // The Mandatory attribute maps to IsMandatory. Missing hide-if attributes default to
            // operator "Is" and source "Property", and blank strings elsewhere.
            propertyDefinitions.Add(new PropertyPanelPropertyDefinition
            {
                Id = id,
                Name = name,
                DisplayName = displayName,
                IsCustom = bool.TryParse(propertyElement.Attribute("IsCustom")?.Value, out var isCustom) && isCustom,
                IsReadOnly = bool.TryParse(propertyElement.Attribute("IsReadOnly")?.Value, out var isReadOnly) && isReadOnly,
                IsMandatory = bool.TryParse(propertyElement.Attribute("Mandatory")?.Value, out var isMandatory) && isMandatory,
                Type = type,
                ListId = listId,
                UseLinkedLists = useLinkedLists,
                LinkedListPropertyId = linkedListPropertyId,
                LinkedListPropertyName = linkedListPropertyName,
                LinkedListMappings = linkedListMappings,
                SortOrder = sortOrder,
                HideIfPropertyId = hideIfPropertyId,
                HideIfPropertyName = propertyElement.Attribute("HideIfPropertyName")?.Value?.Trim() ?? string.Empty,
                HideIfOperator = propertyElement.Attribute("HideIfOperator")?.Value?.Trim() ?? "Is",
                HideIfValue = propertyElement.Attribute("HideIfValue")?.Value?.Trim() ?? string.Empty,
                HideIfSourceType = propertyElement.Attribute("HideIfSourceType")?.Value?.Trim() ?? "Property",
                Tooltip = propertyElement.Attribute("Tooltip")?.Value ?? string.Empty
            });
            entryCount++;
        }

        // Reached when Properties exists but every entry was skipped, which is treated the same as
        // a missing section.
        if (propertyDefinitions.Count == 0)
        {
            return useDefaultsWhenMissing
                ? SpecialPropertyCatalog.CreatePropertyListDefinitions(InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions())
                : Array.Empty<PropertyPanelPropertyDefinition>();
        }

        propertyDefinitions = SpecialPropertyCatalog.CreatePropertyListDefinitions(propertyDefinitions).ToList();
        propertyDefinitions.Sort((left, right) =>
        {
            var sortOrderComparison = left.SortOrder.CompareTo(right.SortOrder);
            return sortOrderComparison != 0
                ? sortOrderComparison
                : left.Id.CompareTo(right.Id);
        });

        for (var index = 0; index < propertyDefinitions.Count; index++)
        {
            propertyDefinitions[index].SortOrder = index;
        }

        return propertyDefinitions;
    }

    /// <summary>
    /// Reads LinkedLists/Mapping entries and sorts them by Value, ignoring case. A missing Value
    /// becomes empty, and a non-positive ListId becomes null.
    /// </summary>
    private static List<PropertyPanelLinkedListMapping> ReadLinkedListMappings(XElement propertyElement)
    {
        var mappings = new List<PropertyPanelLinkedListMapping>();
        var linkedListsElement = propertyElement.Element("LinkedLists");
        if (linkedListsElement is null)
        {
            return mappings;
        }

        foreach (var mappingElement in linkedListsElement.Elements("Mapping"))
        {
            int? listId = null;
            if (int.TryParse(mappingElement.Attribute("ListId")?.Value, out var rawListId) && rawListId > 0)
            {
                listId = rawListId;
            }

            mappings.Add(new PropertyPanelLinkedListMapping
            {
                Value = mappingElement.Attribute("Value")?.Value ?? string.Empty,
                ListId = listId
            });
        }

        mappings.Sort(static (left, right) => string.Compare(left.Value, right.Value, StringComparison.OrdinalIgnoreCase));
        return mappings;
    }

    /// <summary>
    /// Replaces PropertyPanel/Properties. A null or empty input writes the default catalog. Entries
    /// are written in the order the catalog method returns, with SortOrder set to the index.
    /// </summary>
    private static void SetPropertyDefinitions(XDocument configurationDocument, IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions)
    {
        var propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        propertyPanelElement.Element("Properties")?.Remove();

        var definitionsToWrite = SpecialPropertyCatalog.CreatePropertyListDefinitions(propertyDefinitions is { Count: > 0 }
            ? propertyDefinitions
            : InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions());
        var propertiesElement = new XElement("Properties");

        for (var sortOrder = 0; sortOrder < definitionsToWrite.Count; sortOrder++)
        {
            var definition = definitionsToWrite[sortOrder];
            var propertyElement = new XElement("Property",
                new XAttribute("Id", definition.Id),
                new XAttribute("Name", definition.Name?.Trim() ?? string.Empty),
                new XAttribute("DisplayName", definition.DisplayName?.Trim() ?? string.Empty),
                new XAttribute("IsCustom", definition.IsCustom),
                new XAttribute("IsReadOnly", definition.IsReadOnly),
                new XAttribute("Mandatory", definition.IsMandatory),
                new XAttribute("Type", definition.Type),
                new XAttribute("SortOrder", sortOrder));

            if (definition.ListId.HasValue)
            {
                propertyElement.Add(new XAttribute("ListId", definition.ListId.Value));
            }

            // When UseLinkedLists is false, neither the linked-list attributes nor the mappings
            // are written, so a later read gives an empty mapping list.
            if (definition.UseLinkedLists)
            {
                propertyElement.Add(new XAttribute("UseLinkedLists", true));

                if (definition.LinkedListPropertyId.HasValue)
                {
                    propertyElement.Add(new XAttribute("LinkedListPropertyId", definition.LinkedListPropertyId.Value));
                }

                propertyElement.Add(new XAttribute("LinkedListPropertyName", definition.LinkedListPropertyName?.Trim() ?? string.Empty));

                var linkedListsElement = new XElement("LinkedLists");
                foreach (var mapping in definition.LinkedListMappings.OrderBy(mapping => mapping.Value, StringComparer.OrdinalIgnoreCase))
                {
                    var mappingElement = new XElement("Mapping",
                        new XAttribute("Value", mapping.Value ?? string.Empty));

                    if (mapping.ListId.HasValue)
                    {
                        mappingElement.Add(new XAttribute("ListId", mapping.ListId.Value));
                    }

                    linkedListsElement.Add(mappingElement);
                }

                propertyElement.Add(linkedListsElement);
            }

            // Hide-if data is written when a property name or id is set, or when the source is
            // "Document sub-type" with a value. For example, that source with value "X" and no
            // property is written.
            var writeHideIf = !string.IsNullOrWhiteSpace(definition.HideIfPropertyName)
                || definition.HideIfPropertyId.HasValue
                || (definition.HideIfSourceType == "Document sub-type" && !string.IsNullOrWhiteSpace(definition.HideIfValue));
            if (writeHideIf)
            {
                // HideIfSourceType is written only for "Document sub-type"; every other source
                // reads back as "Property".
                if (definition.HideIfSourceType == "Document sub-type")
                    propertyElement.Add(new XAttribute("HideIfSourceType", "Document sub-type"));
                if (definition.HideIfPropertyId.HasValue)
                    propertyElement.Add(new XAttribute("HideIfPropertyId", definition.HideIfPropertyId.Value));
                propertyElement.Add(new XAttribute("HideIfPropertyName", definition.HideIfPropertyName ?? string.Empty));
                propertyElement.Add(new XAttribute("HideIfOperator", string.IsNullOrEmpty(definition.HideIfOperator) ? "Is" : definition.HideIfOperator));
                propertyElement.Add(new XAttribute("HideIfValue", definition.HideIfValue ?? string.Empty));
            }

            // A tooltip is written only when it is non-blank, and it is written untrimmed.
            if (!string.IsNullOrWhiteSpace(definition.Tooltip))
                propertyElement.Add(new XAttribute("Tooltip", definition.Tooltip));

            propertiesElement.Add(propertyElement);
        }

        propertyPanelElement.Add(propertiesElement);
    }

    /// <summary>
    /// Returns a new list holding each definition's Clone() result, or an empty array for null or
    /// empty input.
    /// </summary>
    private static IReadOnlyList<PropertyPanelPropertyDefinition> ClonePropertyDefinitions(
        IReadOnlyList<PropertyPanelPropertyDefinition>? propertyDefinitions)
    {
        if (propertyDefinitions is null || propertyDefinitions.Count == 0)
        {
            return Array.Empty<PropertyPanelPropertyDefinition>();
        }

        var clonedDefinitions = new List<PropertyPanelPropertyDefinition>(propertyDefinitions.Count);
        foreach (var propertyDefinition in propertyDefinitions)
        {
            clonedDefinitions.Add(propertyDefinition.Clone());
        }

        return clonedDefinitions;
    }
}
