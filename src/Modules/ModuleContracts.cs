using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Configuration;

namespace PropertyTools.Modules;

/// <summary>
/// Entry point of a module assembly (<c>*.Module.dll</c>); the loader creates it through its parameterless constructor.
/// </summary>
public interface IPropertyToolsModule : IDisposable
{
    string ModuleId { get; }
    string DisplayName { get; }
    /// <summary>
    /// The loader calls this once before GetRibbonButtons. It is also called for unlicensed or
    /// disabled modules that are loaded for the settings UI only.
    /// </summary>
    void Initialize(IModuleHost host);
    /// <summary>
    /// A null result is logged and ignored. A descriptor whose InternalName is already registered
    /// takes over the existing button.
    /// </summary>
    IReadOnlyList<ModuleButtonDescriptor> GetRibbonButtons();
    Control? CreateSettingsPage();
}

/// <summary>
/// What the add-in offers a module.
/// </summary>
public interface IModuleHost
{
    Inventor.Application InventorApp { get; }
    string AddInClientId { get; }
    string GetModuleDirectory(string moduleId);
    string GetConfigDirectory();
    IReadOnlyList<DocumentCategoryDefinition> GetDocumentCategories();
    void Log(string message, Exception? exception = null);
    /// <summary>
    /// This is raised only for modules that are licensed and enabled.
    /// </summary>
    event EventHandler<DocumentSavingEventArgs>? DocumentSaving;
}

/// <summary>
/// A module settings page that the configuration dialog saves on OK and Apply.
/// </summary>
public interface IModuleSettingsPage
{
    void Save();
}

/// <summary>
/// A module that adds tabs of its own to the configuration dialog.
/// </summary>
public interface IModuleWithExtraSettingsTabs
{
    IReadOnlyList<ExtraSettingsTab> CreateExtraSettingsTabs();
}

/// <summary>
/// A module that offers AutoSize to the expression picker.
/// </summary>
public interface IAutoSizeCapable
{
    (bool Active, bool Auto) GetAutoSizeInfo(Inventor.Document document);
    Bitmap? GetAutoSizeSmallIcon();
    void RunAutoSize(Inventor.Document document);
    void DeactivateAutoSize(Inventor.Document document);
}

/// <summary>
/// The native environment tabs a module button is placed in.
/// </summary>
[Flags]
public enum DocumentTabFilter
{
    /// <summary>
    /// Values are single bits so tabs can be combined. All is 15.
    /// </summary>
    Assembly = 1,
    Part = 2,
    SheetMetal = 4,
    Drawing = 8,
    All = Assembly | Part | SheetMetal | Drawing
}
