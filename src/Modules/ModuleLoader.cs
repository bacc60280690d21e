/*
 * Finds module assemblies under a directory and creates each exported concrete
 * IPropertyToolsModule. Each instance is then sorted by license and configuration into a running
 * module, a settings-only module, or a disposed one. Once every assembly has been scanned, the
 * ribbon descriptors of running modules become Inventor ButtonDefinitions, kept in m_moduleButtons
 * and matched by internal name. A click looks that name up again in the list, so a replaced
 * descriptor takes effect without rewiring the handler. ReloadButtons, UpdateButtonStates and
 * RefreshButtonAppearance all work on that list, and Dispose releases the modules and clears the
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Inventor;
using PropertyTools.UI;
using PropertyTools.Utilities;
using Color = System.Drawing.Color;
using File = System.IO.File;
using Path = System.IO.Path;

namespace PropertyTools.Modules;

/// <summary>
/// Discovers and loads module assemblies from disk, registers their ribbon buttons,
/// and dispatches lifecycle events.
/// </summary>
internal sealed partial class ModuleLoader : IDisposable
{
    private readonly Application m_inventorApp;
    private readonly string m_clientId;
    /// <summary>
    /// Only modules that passed both the license and the disabled checks. These are the ones whose
    /// buttons are registered and whose hosts receive DocumentSaving.
    /// </summary>
    private readonly List<IPropertyToolsModule> m_modules = new();
    /// <summary>
    /// Hosts of the running modules. RaiseDocumentSaving iterates this list, so a module gets save
    /// events only if its host is here.
    /// </summary>
    private readonly List<ModuleHost> m_moduleHosts = new();
    /// <summary>
    /// One entry per InternalName. A later registration under the same name replaces the descriptor
    /// in place instead of adding a second entry.
    /// </summary>
    private readonly List<(ModuleButtonDescriptor descriptor, ButtonDefinition buttonDef)> m_moduleButtons = new();
    /// <summary>
    /// Filled for every instantiated module before the license and disabled checks, so it also
    /// lists modules that were skipped.
    /// </summary>
    private readonly List<ModuleMetadata> m_allDiscoveredModules = new();
    /// <summary>
    /// Superset of m_modules: running modules plus those initialised only for the settings UI.
    /// Dispose relies on this overlap when it avoids disposing a module twice.
    /// </summary>
    private readonly List<IPropertyToolsModule> m_settingsModules = new();
    private readonly List<ModuleHost> m_settingsModuleHosts = new();
    /// <summary>
    /// Case-insensitive, so "Export" and "EXPORT" count as one id.
    /// </summary>
    private readonly HashSet<string> m_nonLicensedModuleIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null until DiscoverAndLoad runs. ReloadButtons treats null as "nothing loaded yet".
    /// </summary>
    private string? m_modulesDirectory;

    public IReadOnlyList<IPropertyToolsModule> Modules => m_modules;

    /// <summary>
    /// All modules that have been instantiated for settings UI purposes — includes
    /// non-licensed or disabled modules whose behavior was not started.
    /// </summary>
    public IReadOnlyList<IPropertyToolsModule> SettingsModules => m_settingsModules;

    public IReadOnlyList<(ModuleButtonDescriptor descriptor, ButtonDefinition buttonDef)> ModuleButtons => m_moduleButtons;

    /// <summary>All modules discovered on disk, including non-licensed and disabled ones.</summary>
    public IReadOnlyList<ModuleMetadata> AllDiscoveredModules => m_allDiscoveredModules;

    /// <summary>IDs of modules discovered but excluded by the license.</summary>
    public IReadOnlyCollection<string> NonLicensedModuleIds => m_nonLicensedModuleIds;

    /// <summary>
    /// Only stores the application and client id; discovery happens in DiscoverAndLoad.
    /// </summary>
    internal ModuleLoader(Application inventorApp, string clientId)
    {
        m_inventorApp = inventorApp;
        m_clientId = clientId;
    }

    /// <summary>
    /// Scans <paramref name="modulesDirectory"/> for module assemblies (any <c>*.Module.dll</c>),
    /// instantiates every concrete <see cref="IPropertyToolsModule"/> found, initialises it,
    /// and registers its ribbon buttons.
    /// </summary>
    internal void DiscoverAndLoad(string modulesDirectory, IReadOnlyCollection<string>? disabledModuleIds = null,
        IReadOnlyList<string>? licensedModuleNames = null, bool loadSettingsForUnlicensedModules = false)
    {
        // Recorded before the existence check, so ReloadButtons is no longer a no-op even when the
        // directory turned out to be missing.
        m_modulesDirectory = modulesDirectory;
        if (!Directory.Exists(modulesDirectory))
        {
            return;
        }

        // Searches subfolders as well. Each file goes through LoadAssembly separately, and that
        // method catches its own failures, so one bad assembly does not stop the others.
        foreach (string dllPath in Directory.GetFiles(modulesDirectory, "*.Module.dll", SearchOption.AllDirectories))
        {
            LoadAssembly(dllPath, modulesDirectory, disabledModuleIds, licensedModuleNames, loadSettingsForUnlicensedModules);
        }

        // Register ribbon buttons after all assemblies are loaded.
        foreach (IPropertyToolsModule module in m_modules)
        {
            // Modules register in load order. If two modules use the same InternalName, the later
            // descriptor replaces the earlier one's entry.
            RegisterModuleButtons(module);
        }
    }

    private void LoadAssembly(string dllPath, string modulesDirectory, IReadOnlyCollection<string>? disabledModuleIds,
        IReadOnlyList<string>? licensedModuleNames, bool loadSettingsForUnlicensedModules)
    {
        try
        {
            // An exception anywhere in this try abandons the remaining types of this assembly.
            // Modules already added from it stay loaded.
            Assembly assembly = Assembly.LoadFrom(dllPath);
            foreach (Type type in assembly.GetExportedTypes())
            {
                // Skips types that do not implement the module interface, and abstract types or
                // interfaces that cannot be instantiated.
                if (!typeof(IPropertyToolsModule).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
                {
                    continue;
                }

                // Needs a public parameterless constructor. If it fails, the exception lands in
                // the catch below and skips the rest of the assembly.
                IPropertyToolsModule module = (IPropertyToolsModule)Activator.CreateInstance(type)!;

                m_allDiscoveredModules.Add(new ModuleMetadata(module.ModuleId, module.DisplayName));

                // A null list turns license filtering off. An empty list excludes every module.
                // For example, with ["Export"], a module with id "export" passes and one with id
                // "Import" is skipped.
                if (licensedModuleNames is not null && !ContainsIgnoreCase(licensedModuleNames, module.ModuleId))
                {
                    PropertyToolsLog.WriteAlways("ModuleLoader", $"Module '{module.ModuleId}' is not included in the license, skipping.");
                    m_nonLicensedModuleIds.Add(module.ModuleId);
                    // Settings-only modules are initialised with their own host but never enter
                    // m_modules. They therefore get no ribbon buttons and no DocumentSaving
                    // events.
                    if (loadSettingsForUnlicensedModules)
                    {
                        ModuleHost settingsHost = new(m_inventorApp, m_clientId, modulesDirectory, module.ModuleId);
                        module.Initialize(settingsHost);
                        m_settingsModules.Add(module);
                        m_settingsModuleHosts.Add(settingsHost);
                        PropertyToolsLog.WriteAlways("ModuleLoader", $"Loaded module '{module.ModuleId}' for disabled settings UI only.");
                    }
                    else
                    {
                        module.Dispose();
                    }

                    continue;
                }

                // The license check runs first, so a module that is both unlicensed and disabled
                // is recorded only as non-licensed.
                if (IsModuleDisabled(module.ModuleId, disabledModuleIds))
                {
                    PropertyToolsLog.WriteAlways("ModuleLoader", $"Module '{module.ModuleId}' is disabled in configuration, skipping.");
                    if (loadSettingsForUnlicensedModules)
                    {
                        ModuleHost settingsHost = new(m_inventorApp, m_clientId, modulesDirectory, module.ModuleId);
                        module.Initialize(settingsHost);
                        m_settingsModules.Add(module);
                        m_settingsModuleHosts.Add(settingsHost);
                        PropertyToolsLog.WriteAlways("ModuleLoader", $"Loaded module '{module.ModuleId}' for settings UI only (disabled).");
                    }
                    else
                    {
                        module.Dispose();
                    }

                    continue;
                }

                // A running module is added both to the running lists and to the settings lists,
                // with the same host object in each.
                ModuleHost host = new(m_inventorApp, m_clientId, modulesDirectory, module.ModuleId);
                module.Initialize(host);
                m_modules.Add(module);
                m_settingsModules.Add(module);
                m_moduleHosts.Add(host);
                m_settingsModuleHosts.Add(host);

                PropertyToolsLog.WriteAlways("ModuleLoader", $"Loaded module '{module.ModuleId}' ({module.DisplayName}) from {Path.GetFileName(dllPath)}.");
            }
        }
        catch (Exception ex)
        {
            // Load failures are logged and swallowed, so discovery continues with the next file.
            PropertyToolsLog.WriteAlways("ModuleLoader", $"Failed to load module assembly '{Path.GetFileName(dllPath)}'.", ex);
        }
    }

    /// <summary>
    /// A null collection means no module is disabled. Ids are compared case-insensitively.
    /// </summary>
    private static bool IsModuleDisabled(string moduleId, IReadOnlyCollection<string>? disabledModuleIds)
    {
        if (disabledModuleIds is null)
        {
            return false;
        }

        foreach (string disabledId in disabledModuleIds)
        {
            if (string.Equals(disabledId, moduleId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Linear case-insensitive search, used for the licensed-module list.
    /// </summary>
    private static bool ContainsIgnoreCase(IReadOnlyList<string> list, string value)
    {
        foreach (string item in list)
        {
            if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Creates/caches the Inventor ribbon button definitions for a single module.
    /// </summary>
    private void RegisterModuleButtons(IPropertyToolsModule module)
    {
        try
        {
            // An exception thrown by the module, or while building its buttons, is caught below
            // and skips only this module's remaining descriptors.
            IReadOnlyList<ModuleButtonDescriptor> descriptors = module.GetRibbonButtons();
            if (descriptors is null)
            {
                PropertyToolsLog.WriteAlways("ModuleLoader", $"Module '{module.ModuleId}' returned null from GetRibbonButtons.");
                return;
            }

            PropertyToolsLog.WriteAlways("ModuleLoader", $"Module '{module.ModuleId}' returned {descriptors.Count} button descriptor(s).");

            foreach (ModuleButtonDescriptor descriptor in descriptors)
            {
                // Matched with ordinal, case-sensitive equality. An existing entry comes from an
                // earlier registration with the same name: another module, a repeat in this list,
                // or an earlier DiscoverAndLoad.
                int existingIdx = m_moduleButtons.FindIndex(bb => bb.descriptor.InternalName == descriptor.InternalName);
                if (existingIdx >= 0)
                {
                    (ModuleButtonDescriptor existingDescriptor, ButtonDefinition? existingButtonDef) = m_moduleButtons[existingIdx];
                    // A changed label or tooltip means the definition is deleted and created
                    // again, because those texts are passed to AddButtonDefinition only at
                    // creation.
                    if (ShouldRecreateButtonDefinition(existingDescriptor, descriptor))
                    {
                        ButtonDefinition? recreated = RecreateButtonDefinition(existingButtonDef, descriptor);
                        // If recreation returns null, the previous definition object stays in the
                        // entry.
                        if (recreated is not null)
                        {
                            existingButtonDef = recreated;
                        }
                    }
                    else if (ShouldRefreshButtonIcon(existingDescriptor, descriptor))
                    {
                        // When only the icon path or the themed flag changed, the icon is
                        // reapplied to the existing definition in place.
                        ApplyButtonIcon(existingButtonDef, descriptor.IconFilePath, GetCurrentIconColor(), descriptor.ThemedIcon);
                    }

                    // The descriptor is swapped even when the definition is kept, so the click
                    // handler, which looks the name up by string, runs the newest Execute.
                    m_moduleButtons[existingIdx] = (descriptor, existingButtonDef);
                    continue;
                }

                ButtonDefinition? buttonDef = TryCreateButtonDefinition(descriptor);
                // When creation fails, the descriptor is not recorded at all, so
                // UpdateButtonStates and RefreshButtonAppearance never see it.
                if (buttonDef is null)
                {
                    continue;
                }

                m_moduleButtons.Add((descriptor, buttonDef));
            }
        }
        catch (Exception ex)
        {
            PropertyToolsLog.WriteAlways("ModuleLoader", $"Failed to register ribbon buttons for module '{module.ModuleId}'.", ex);
        }
    }

    /// <summary>
    /// Recreates all module button definitions and reloads the ribbon.
    /// </summary>
    internal void ReloadButtons()
    {
        // Nothing has been discovered yet, so there is nothing to rebuild.
        if (m_modulesDirectory is null)
        {
            return;
        }

        foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in m_moduleButtons)
        {
            try
            {
                // Each deletion is tried separately. A failure is logged and the rest are still
                // deleted.
                buttonDef?.Delete();
                PropertyToolsLog.WriteAlways("ModuleLoader", $"Deleted module ButtonDefinition '{descriptor.InternalName}' before reload.");
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", $"Delete module ButtonDefinition failed for '{descriptor.InternalName}'.", ex);
            }
        }

        // Clearing first means RegisterModuleButtons finds no existing entries and creates every
        // definition fresh, with the current icon colour.
        m_moduleButtons.Clear();

        foreach (IPropertyToolsModule module in m_modules)
        {
            RegisterModuleButtons(module);
        }
    }

    /// <summary>
    /// Evaluates <see cref="ModuleButtonDescriptor.ShouldEnable"/> for each module button and
    /// sets <see cref="ButtonDefinition.Enabled"/> accordingly. Call this on startup, on
    /// <c>ActivateRibbonTab</c>, and whenever the active document changes.
    /// </summary>
    internal void UpdateButtonStates(_Document? activeDocumentHint = null)
    {
        foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in m_moduleButtons)
        {
            // A button without ShouldEnable keeps whatever Enabled state it already has.
            if (buttonDef is null || descriptor.ShouldEnable is null)
            {
                continue;
            }

            try
            {
                // The hint may be null. Each descriptor's predicate decides what a missing
                // document means for its button.
                buttonDef.Enabled = descriptor.ShouldEnable(activeDocumentHint);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", $"ShouldEnable evaluation failed for '{descriptor.InternalName}'.", ex);
            }
        }

        // Runs even when there are no module buttons, so ribbon visibility is updated on every
        // call.
        RibbonSetup.UpdateModuleRibbonVisibility(m_inventorApp, activeDocumentHint);
    }

    private void ExecuteCurrentDescriptor(string internalName)
    {
        // A blank name cannot match any descriptor, so it returns without logging.
        if (string.IsNullOrWhiteSpace(internalName))
        {
            return;
        }

        // Uses a case-insensitive match and runs only the first matching entry. A null Execute
        // makes the click do nothing, and no stale message is logged.
        foreach ((ModuleButtonDescriptor descriptor, _) in m_moduleButtons)
        {
            if (!string.Equals(descriptor.InternalName, internalName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            descriptor.Execute?.Invoke();
            return;
        }

        // Reached when a definition outlives its entry, for example after ReloadButtons or Dispose
        // has cleared the list.
        PropertyToolsLog.WriteAlways("ModuleLoader", $"Ignored stale module button execute for '{internalName}'.");
    }

    /// <summary>
    /// Refreshes icons of all module buttons from their descriptors.
    /// Must be called on the STA thread that owns the ribbon (directly or via UI marshalling).
    /// ButtonDefinition objects are kept alive across refreshes.
    /// </summary>
    internal void RefreshButtonAppearance()
    {
        // Read once, so every button in this pass gets the same colour.
        Color iconColor = GetCurrentIconColor();
        foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in m_moduleButtons)
        {
            // Buttons that manage their own icon are left untouched, as in
            // TryCreateButtonDefinition.
            if (buttonDef is null || descriptor.SelfManagedIcon)
            {
                continue;
            }
            try
            {
                ApplyButtonIcon(buttonDef, descriptor.IconFilePath, iconColor, descriptor.ThemedIcon);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", $"RefreshButtonAppearance failed for '{descriptor.InternalName}'.", ex);
            }
        }
    }

    private Color GetCurrentIconColor()
    {
        try
        {
            // Any failure to read the theme falls back to white.
            return ThemeHelper.GetRibbonIconColor(m_inventorApp);
        }
        catch
        {
            return Color.White;
        }
    }

    private static bool ShouldRecreateButtonDefinition(ModuleButtonDescriptor existingDescriptor, ModuleButtonDescriptor updatedDescriptor)
    {
        // A null tooltip is treated as the label. So Label "Export" with Tooltip null, and Label
        // "Export" with Tooltip "Export", compare equal and need no recreation.
        if (existingDescriptor is null || updatedDescriptor is null) return false;
        string existingTooltip = existingDescriptor.Tooltip ?? existingDescriptor.Label;
        string updatedTooltip = updatedDescriptor.Tooltip ?? updatedDescriptor.Label;
        return !string.Equals(existingDescriptor.Label, updatedDescriptor.Label, StringComparison.Ordinal)
            || !string.Equals(existingTooltip, updatedTooltip, StringComparison.Ordinal);
    }

    private static bool ShouldRefreshButtonIcon(ModuleButtonDescriptor existingDescriptor, ModuleButtonDescriptor updatedDescriptor)
    {
        if (existingDescriptor is null || updatedDescriptor is null) return false;
        // The icon path is compared case-insensitively, so a change only in letter case does not
        // trigger an icon refresh.
        return !string.Equals(existingDescriptor.IconFilePath, updatedDescriptor.IconFilePath, StringComparison.OrdinalIgnoreCase)
            || existingDescriptor.ThemedIcon != updatedDescriptor.ThemedIcon;
    }

    private ButtonDefinition? RecreateButtonDefinition(ButtonDefinition? existingButtonDef, ModuleButtonDescriptor descriptor)
    {
        try
        {
            // A failed deletion is logged, and creation is still attempted with the new
            // descriptor.
            existingButtonDef?.Delete();
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("ModuleLoader", $"Delete existing button definition failed for '{descriptor.InternalName}'.", ex);
        }

        return TryCreateButtonDefinition(descriptor);
    }

    /// <summary>
    /// Creates the Inventor button of a module descriptor; a click runs the descriptor registered under that name.
    /// </summary>
    private ButtonDefinition? TryCreateButtonDefinition(ModuleButtonDescriptor descriptor)
    {
        try
        {
            // The same text goes into both the description and the tooltip arguments.
            string tooltip = descriptor.Tooltip ?? descriptor.Label;
            ButtonDefinition buttonDef = m_inventorApp.CommandManager.ControlDefinitions.AddButtonDefinition(
                descriptor.Label,
                descriptor.InternalName,
                CommandTypesEnum.kShapeEditCmdType,
                m_clientId,
                tooltip,
                tooltip);
            // Only the name is captured, not the descriptor, so later descriptor swaps in
            // m_moduleButtons are what a click executes.
            string internalName = descriptor.InternalName;
            buttonDef.OnExecute += _ => ExecuteCurrentDescriptor(internalName);
            // When the module draws its own icon, none is set here.
            if (!descriptor.SelfManagedIcon)
            {
                ApplyButtonIcon(buttonDef, descriptor.IconFilePath, GetCurrentIconColor(), descriptor.ThemedIcon);
            }

            PropertyToolsLog.WriteAlways("ModuleLoader", $"Created module ButtonDefinition '{internalName}'.");
            return buttonDef;
        }
        catch (Exception ex)
        {
            PropertyToolsLog.WriteAlways("ModuleLoader", $"Creating module ButtonDefinition '{descriptor.InternalName}' failed.", ex);
            return null;
        }
    }

    private static void ApplyButtonIcon(
        ButtonDefinition buttonDef,
        string? iconFilePath,
        Color iconColor,
        bool themedIcon = true)
    {
        // A blank or missing path falls back to a default icon drawn in the ribbon colour.
        if (!string.IsNullOrWhiteSpace(iconFilePath) && File.Exists(iconFilePath))
        {
            using Bitmap outline = new(iconFilePath);
            // Themed icons are recoloured with iconColor at 16 and 32 pixels. Unthemed icons are
            // only resized and keep their own colours.
            if (themedIcon)
            {
                using Bitmap themedStd = ThemeImageHelper.CreateThemedBitmap(outline, 16, iconColor, false);
                using Bitmap themedLg = ThemeImageHelper.CreateThemedBitmap(outline, 32, iconColor, false);
                buttonDef.StandardIcon = PictureDispConverter.ToIPictureDisp(themedStd);
                buttonDef.LargeIcon = PictureDispConverter.ToIPictureDisp(themedLg);
            }
            else
            {
                using Bitmap std = ResizeBitmap(outline, 16);
                using Bitmap lg = ResizeBitmap(outline, 32);
                buttonDef.StandardIcon = PictureDispConverter.ToIPictureDisp(std);
                buttonDef.LargeIcon = PictureDispConverter.ToIPictureDisp(lg);
            }
        }
        else
        {
            using Bitmap fallbackStd = ThemeImageHelper.CreateDefaultModuleButtonIcon(16, iconColor);
            using Bitmap fallbackLg = ThemeImageHelper.CreateDefaultModuleButtonIcon(32, iconColor);
            buttonDef.StandardIcon = PictureDispConverter.ToIPictureDisp(fallbackStd);
            buttonDef.LargeIcon = PictureDispConverter.ToIPictureDisp(fallbackLg);
        }
    }

    private static Bitmap ResizeBitmap(Bitmap source, int size)
    {
        // 32-bit ARGB keeps transparency. The source is stretched to a square without keeping its
        // aspect ratio, so a 48x24 image becomes 16x16 and is squashed horizontally.
        Bitmap result = new(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(result);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(source, 0, 0, size, size);
        return result;
    }

    /// <summary>
    /// Disposes running modules first, then settings-only ones. Each Dispose is guarded, so one
    /// failing module does not stop the rest.
    /// </summary>
    public void Dispose()
    {
        foreach (IPropertyToolsModule module in m_modules)
        {
            try
            {
                module.Dispose();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", $"Module '{module.ModuleId}' threw during Dispose.", ex);
            }
        }

        foreach (IPropertyToolsModule module in m_settingsModules)
        {
            // Running modules are also in m_settingsModules and were already disposed above.
            if (m_modules.Contains(module))
            {
                continue;
            }

            try
            {
                module.Dispose();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", $"Settings module '{module.ModuleId}' threw during Dispose.", ex);
            }
        }

        // m_allDiscoveredModules and m_nonLicensedModuleIds are not cleared here.
        m_modules.Clear();
        m_settingsModules.Clear();
        m_moduleHosts.Clear();
        m_settingsModuleHosts.Clear();
        m_moduleButtons.Clear();
    }

    /// <summary>Raise DocumentSaving on all modules that have been loaded.</summary>
    internal void RaiseDocumentSaving(Document document)
    {
        // Only running hosts are notified, so settings-only modules never see saves. One module
        // throwing is logged and the remaining hosts are still notified.
        foreach (ModuleHost host in m_moduleHosts)
        {
            try
            {
                host.RaiseDocumentSaving(document);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", "A module threw during DocumentSaving.", ex);
            }
        }
    }
}
