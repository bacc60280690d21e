/*
 * Describes one command button as init-only data: names, tooltip and icon settings, the action to
 * run, predicates deciding when it is enabled and shown in the ribbon, and optional ribbon panel
 * and tab placement.
 */
using System;

namespace PropertyTools.Modules;

public sealed class ModuleButtonDescriptor
{
    public string InternalName { get; init; } = null!;
    public string Label { get; init; } = null!;
    public string Tooltip { get; init; } = null!;
    public string? IconFilePath { get; init; }

    public bool UseLargeIcon { get; init; } = true;
    public bool ThemedIcon { get; init; } = true;
    public bool SelfManagedIcon { get; init; } = false;

    /// <summary>
    /// Execute and ShouldEnable start as null via null!, so an initializer that omits them leaves
    /// null in these members.
    /// </summary>
    public Action Execute { get; init; } = null!;
    public Func<object?, bool> ShouldEnable { get; init; } = null!;
    public Func<object?, bool>? ShouldDisplayInRibbon { get; init; }

    public string? RibbonPanelName { get; init; }
    public string? RibbonPanelInternalName { get; init; }
    public string? NativeInventorPanelInternalName { get; init; }
    public string? NativeInventorRibbonName { get; init; }
    public string? NativeInventorInsertAfterControl { get; init; }
    public string? NativeInventorParentControlInternalName { get; init; }
    
    // mark true to surface on part/assembly/drawing environment tabs anyway.
    public bool PlaceInEnvironmentTabs { get; init; } = false; 
    public DocumentTabFilter EnvironmentTabFilter { get; init; } = DocumentTabFilter.All;
}
