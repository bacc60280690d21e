/*
 * Builds and refreshes this add-in's Inventor ribbon UI from button definitions passed in at
 * start-up, and keeps them in static fields so that later refresh calls can rebuild without them.
 * CreateRibbonUI stores the definitions and client id, then CreateRibbonUiCore walks each listed
 * ribbon: it gets or creates the add-in tab and its panels, prunes module controls that are no
 * longer registered, and adds each known button. After that, module buttons are placed into native
 * environment tabs, filtered by the active document, and into named native panels or under native
 * parent controls. UpdateModuleRibbonVisibility reruns only those two placement steps and does
 * nothing until a client id has been stored. Every add goes through AddButtonIfMissing, which
 * matches controls by internal name, so repeated passes do not duplicate buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Inventor;
using PropertyTools.Commands;
using PropertyTools.Modules;

namespace PropertyTools.UI
{
    /// <summary>
    /// Creates the add-in tab with its General and Property panels on the ZeroDoc, Part, Assembly,
    /// Drawing and Presentation ribbons, adds a panel to the Assembly tab and places module buttons
    /// in the native environment tabs and panels.  Button definitions are created elsewhere and
    /// attached to every ribbon.
    /// </summary>
    internal static class RibbonSetup
    {
        /// <summary>
        /// GetOrCreateTab finds the add-in tab only by an ordinal match on this name, so a tab
        /// carrying any other internal name is never reused or renamed.
        /// </summary>
        private const string TabInternalName = "PropertyTools:PropertyTools:Tab";
        /// <summary>
        /// Used only when reading the configured tab name fails with one of the exception types
        /// caught in LoadTabDisplayName.
        /// </summary>
        private const string DefaultTabDisplayName = "Flow";
        private const string GeneralPanelName = "PropertyTools:PropertyTools:GeneralPanel";
        private const string GeneralPanelDisplay = "General";
        private const string PropertyPanelInternalName = "PropertyTools:PropertyTools:PropertyPanel";
        private const string PropertyPanelDisplay = "Property";

        /// <summary>
        /// Internal name of the native Assemble tab on the Assembly ribbon. It is used both for the
        /// Flow panel below and as one of the environment-tab targets, and FindTab compares it
        /// case-insensitively.
        /// </summary>
        private const string AssembleTabInternalName = "id_TabAssemble";
        private const string AssemblePanelInternalName = "PropertyTools:Assemble:PropertyToolsPanel";
        private const string AssemblePanelDisplay = "Flow";

        // Inventor ribbon names to populate.  ZeroDoc is intentionally included so the module
        // ribbon buttons remain available after closing the last document.
        private static readonly string[] RibbonNames = { "ZeroDoc", "Part", "Assembly", "Drawing", "Presentation" };

        /// <summary>
        /// Module descriptors paired with their definitions. The whole list is replaced by
        /// CreateRibbonUI and by the three-argument refresh, and a null input becomes an empty
        /// array, so the field is never null. Individual definitions may still be null, and every
        /// loop over the list skips those.
        /// </summary>
        private static IReadOnlyList<(ModuleButtonDescriptor Descriptor, ButtonDefinition Definition)> s_moduleButtons =
            Array.Empty<(ModuleButtonDescriptor, ButtonDefinition)>();

        /// <summary>
        /// Cached definitions for the fixed buttons. A null field means that button is not added on
        /// any pass; for the donation button it also removes an existing control.
        /// </summary>
        private static ButtonDefinition? s_aboutButtonDefinition;
        private static ButtonDefinition? s_donationButtonDefinition;
        private static ButtonDefinition? s_configurationButtonDefinition;
        private static ButtonDefinition? s_toggleButtonDefinition;
        private static ButtonDefinition? s_hoverButtonDefinition;
        private static ButtonDefinition? s_thicknessButtonDefinition;
        private static ButtonDefinition? s_propertyCopyButtonDefinition;
        private static ButtonDefinition? s_propertyPasteButtonDefinition;
        /// <summary>
        /// Set by CreateRibbonUI and the three-argument refresh only. UpdateModuleRibbonVisibility
        /// returns early while this is null or whitespace.
        /// </summary>
        private static string? s_clientId;

        /// <summary>
        /// Copies each supplied definition into its field, with null arguments leaving the field
        /// null, and then runs the full build. Any later refresh reuses these cached fields.
        /// </summary>
        public static void CreateRibbonUI(Application inventorApp, ConfigurationButton configurationButton, AboutButton aboutButton, DonationButton donationButton, PropertyPanelManager? propertyPanelManager, HoverButton? hoverButton, ThicknessButton? thicknessButton, PropertyCopyButton? propertyCopyButton, PropertyPasteButton? propertyPasteButton, string clientId, IReadOnlyList<(ModuleButtonDescriptor, ButtonDefinition)>? moduleButtons = null)
        {
            s_configurationButtonDefinition = configurationButton?.ButtonDefinition;
            s_aboutButtonDefinition = aboutButton?.ButtonDefinition;
            s_donationButtonDefinition = donationButton?.ButtonDefinition;
            s_toggleButtonDefinition = propertyPanelManager?.ToggleButtonDefinition;
            s_hoverButtonDefinition = hoverButton?.ButtonDefinition;
            s_thicknessButtonDefinition = thicknessButton?.ButtonDefinition;
            s_propertyCopyButtonDefinition = propertyCopyButton?.ButtonDefinition;
            s_propertyPasteButtonDefinition = propertyPasteButton?.ButtonDefinition;
            s_clientId = clientId;
            s_moduleButtons = moduleButtons ?? Array.Empty<(ModuleButtonDescriptor, ButtonDefinition)>();

            CreateRibbonUiCore(inventorApp, clientId);
        }

        /// <summary>
        /// Rebuilds everything from the cached definitions and module list. It does not update
        /// s_clientId, so UpdateModuleRibbonVisibility keeps using the id stored earlier.
        /// </summary>
        internal static void RefreshRibbonUI(Inventor.Application inventorApp, string clientId)
        {
            if (inventorApp is null || string.IsNullOrWhiteSpace(clientId)) return;

            CreateRibbonUiCore(inventorApp, clientId);
        }

        /// <summary>
        /// Replaces the module list and the stored client id, then rebuilds. The fixed-button
        /// definitions stay as they were cached by CreateRibbonUI.
        /// </summary>
        internal static void RefreshRibbonUI(
            Inventor.Application inventorApp,
            string clientId,
            IReadOnlyList<(ModuleButtonDescriptor Descriptor, ButtonDefinition Definition)> updatedModuleButtons)
        {
            if (inventorApp is null || string.IsNullOrWhiteSpace(clientId)) return;

            s_clientId = clientId;
            s_moduleButtons = updatedModuleButtons ?? Array.Empty<(ModuleButtonDescriptor, ButtonDefinition)>();
            CreateRibbonUiCore(inventorApp, clientId);
        }

        /// <summary>
        /// Full build pass. Each ribbon is handled in its own try block so that one failing ribbon
        /// does not stop the others. Afterwards the Assembly Flow panel, the environment tabs and
        /// the native panels are handled in that order.
        /// </summary>
        private static void CreateRibbonUiCore(Application inventorApp, string clientId)
        {
            Ribbons ribbons = inventorApp.UserInterfaceManager.Ribbons;
            // Read on every pass, so a changed configured name takes effect on refresh:
            // GetOrCreateTab deletes and recreates the tab when its display name differs. This
            // call sits outside any try, so exceptions not filtered in LoadTabDisplayName
            // propagate to the caller.
            string tabDisplayName = LoadTabDisplayName();
            // Built once from s_moduleButtons and shared by every prune in this loop, so any
            // module control missing from the current list is treated as stale.
            HashSet<string> validModuleButtonNames = BuildValidModuleButtonNameSet();

            foreach (string ribbonName in RibbonNames)
            {
                try
                {
                    Ribbon ribbon = ribbons[ribbonName];
                    RibbonTab tab = GetOrCreateTab(ribbon, clientId, tabDisplayName);

                    RibbonPanel generalPanel = GetOrCreatePanel(tab, clientId, GeneralPanelDisplay, GeneralPanelName);
                    RibbonPanel propertyPanel = GetOrCreatePanel(tab, clientId, PropertyPanelDisplay, PropertyPanelInternalName);
                    // Pruning runs before adding, so module buttons from an earlier registration
                    // that are gone now are removed before the current ones are placed.
                    RemoveStaleModuleButtons(generalPanel.CommandControls, validModuleButtonNames);
                    RemoveStaleModuleButtons(propertyPanel.CommandControls, validModuleButtonNames);

                    if (s_configurationButtonDefinition is not null)
                    {
                        AddButtonIfMissing(generalPanel, s_configurationButtonDefinition);
                    }

                    if (s_aboutButtonDefinition is not null)
                    {
                        AddButtonIfMissing(generalPanel, s_aboutButtonDefinition);
                    }

                    if (s_donationButtonDefinition is not null)
                    {
                        // The donation button goes after the about button only if that control is
                        // already in the panel; otherwise it is appended at the end.
                        AddButtonIfMissing(generalPanel, s_donationButtonDefinition, afterControlName: s_aboutButtonDefinition?.InternalName);
                    }
                    else
                    {
                        // With no donation definition, an existing control under this fixed
                        // internal name is removed. This name does not start with a module prefix,
                        // so RemoveStaleModuleButtons would never remove it.
                        RemoveButtonIfPresent(generalPanel.CommandControls, "PropertyTools:PropertyTools:DonateCmd");
                    }

                    if (s_toggleButtonDefinition is not null)
                    {
                        AddButtonIfMissing(propertyPanel, s_toggleButtonDefinition);
                    }

                    if (s_propertyCopyButtonDefinition is not null)
                    {
                        // Copy and paste use small icons. The other fixed buttons rely on the
                        // large-icon default of AddButtonIfMissing.
                        AddButtonIfMissing(propertyPanel, s_propertyCopyButtonDefinition, useLargeIcon: false);
                    }

                    if (s_propertyPasteButtonDefinition is not null)
                    {
                        AddButtonIfMissing(propertyPanel, s_propertyPasteButtonDefinition, useLargeIcon: false);
                    }

                    if (s_hoverButtonDefinition is not null)
                    {
                        AddButtonIfMissing(propertyPanel, s_hoverButtonDefinition);
                    }

                    if (s_thicknessButtonDefinition is not null)
                    {
                        AddButtonIfMissing(propertyPanel, s_thicknessButtonDefinition);
                    }

                    // A descriptor that names a panel gets that panel on the add-in tab, created
                    // on demand and shared by every descriptor naming the same internal name.
                    // Otherwise the button falls into the General panel.
                    foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in s_moduleButtons)
                    {
                        if (buttonDef is null) continue;

                        if (!string.IsNullOrWhiteSpace(descriptor.RibbonPanelInternalName))
                        {
                            RibbonPanel modulePanel = GetOrCreatePanel(tab, clientId, descriptor.RibbonPanelName, descriptor.RibbonPanelInternalName);
                            // Pruning repeats for each descriptor that shares a panel. Controls
                            // that are already valid survive, so repeating it only costs time.
                            RemoveStaleModuleButtons(modulePanel.CommandControls, validModuleButtonNames);
                            AddButtonIfMissing(modulePanel, buttonDef, descriptor.UseLargeIcon);
                        }
                        else
                        {
                            AddButtonIfMissing(generalPanel, buttonDef, descriptor.UseLargeIcon);
                        }
                    }
                }
                catch
                {
                    // Some ribbon environments cannot be extended by add-ins. Continue with the
                    // ribbons that are available instead of aborting start-up.
                }
            }

            // ── Assembly tab, Flow panel ─────────────────────────────────────────────────────
            try
            {
                // Only an existing native Assemble tab is used; when FindTab returns null nothing
                // is created, and only the hover and thickness buttons are placed here.
                Ribbon assemblyRibbon = ribbons["Assembly"];
                RibbonTab? assembleTab = FindTab(assemblyRibbon, AssembleTabInternalName);
                if (assembleTab is not null)
                {
                    RibbonPanel assemblePanel = GetOrCreatePanel(assembleTab, clientId,
                        AssemblePanelDisplay, AssemblePanelInternalName);
                    RemoveStaleModuleButtons(assemblePanel.CommandControls, validModuleButtonNames);
                    if (s_hoverButtonDefinition is not null)
                        AddButtonIfMissing(assemblePanel, s_hoverButtonDefinition);
                    if (s_thicknessButtonDefinition is not null)
                        AddButtonIfMissing(assemblePanel, s_thicknessButtonDefinition);
                }
            }
            catch
            {
                // If the Assembly tab cannot be modified, the other ribbons remain usable.
            }

            // The environment placement checks each module's display predicate against the current
            // active document, which may be null when no document is open.
            PlaceModuleButtonsInEnvironmentTabs(ribbons, clientId, inventorApp.ActiveDocument);
            PlaceModuleButtonsInNativePanels(ribbons);
        }


        /// <summary>
        /// Re-evaluates where module buttons appear without rebuilding the add-in tab. A non-null
        /// hint is passed to the display predicates instead of ActiveDocument.
        /// </summary>
        internal static void UpdateModuleRibbonVisibility(Application inventorApp, object? activeDocumentHint = null)
        {
            if (inventorApp is null || string.IsNullOrWhiteSpace(s_clientId)) return;

            PlaceModuleButtonsInEnvironmentTabs(
                inventorApp.UserInterfaceManager.Ribbons,
                s_clientId,
                activeDocumentHint ?? inventorApp.ActiveDocument);
            PlaceModuleButtonsInNativePanels(inventorApp.UserInterfaceManager.Ribbons);
        }

        /// <summary>
        /// Adds module ribbon buttons to the standard Inventor environment tabs.
        /// Existing stale Property Tools module controls are removed from those native Environment tabs first.
        /// </summary>
        private static void PlaceModuleButtonsInEnvironmentTabs(Ribbons ribbons, string clientId, object? activeDocumentHint)
        {
            // Looks for at least one descriptor that asks for environment tabs and stops at the
            // first. With none, the method returns before touching any native tab.
            bool hasEnvironmentTabButtons = false;
            foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in s_moduleButtons)
            {
                if (!descriptor.PlaceInEnvironmentTabs) continue;
                hasEnvironmentTabButtons = true;
                break;
            }

            if (!hasEnvironmentTabButtons) return;

            (string RibbonName, string TabInternalName, string PanelPrefix, DocumentTabFilter Filter)[] targets =
            {
                ("Assembly", AssembleTabInternalName, "Environment:Assemble", DocumentTabFilter.Assembly),
                ("Part", "id_TabModel", "Environment:Part", DocumentTabFilter.Part),
                ("Part", "id_TabSheetMetal", "Environment:SheetMetal", DocumentTabFilter.SheetMetal),
                ("Drawing", "id_TabPlaceViews", "Environment:Drawing", DocumentTabFilter.Drawing)
            };

            // Each target pairs a native tab with a panel-name prefix and a document filter. Both
            // Part targets use the Part ribbon but different tabs.
            foreach ((string ribbonName, string tabInternalName, string panelPrefix, DocumentTabFilter filter) in targets)
            {
                try
                {
                    Ribbon ribbon = ribbons[ribbonName];
                    RibbonTab? tab = FindTab(ribbon, tabInternalName);
                    if (tab is null) continue;

                    // Records every prefixed panel this pass wants for this tab.
                    // DeleteEmptyEnvironmentPanels later deletes prefixed panels that are missing
                    // from this set or have no controls.
                    HashSet<string> touchedModulePanelNames = new(StringComparer.OrdinalIgnoreCase);
                    foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in s_moduleButtons)
                    {
                        if (!descriptor.PlaceInEnvironmentTabs || buttonDef is null) continue;
                        // The filters are combined bitwise. A descriptor whose filter includes
                        // Part and SheetMetal matches both the model tab and the sheet-metal tab,
                        // but not Assemble or Drawing.
                        if ((descriptor.EnvironmentTabFilter & filter) == 0) continue;

                        // For example, prefix "Environment:Part" with panel internal name "X"
                        // gives "Environment:Part:X". With no panel name and a button name
                        // "Tools:Foo", it gives "Environment:Part:Tools:Panel".
                        string internalName = BuildEnvironmentPanelInternalName(panelPrefix, descriptor);
                        // The name is added before the display check. A panel whose only button is
                        // hidden still counts as touched, but it is deleted afterwards because it
                        // has no controls.
                        touchedModulePanelNames.Add(internalName);

                        RibbonPanel? existingPanel = FindPanel(tab, internalName);
                        if (existingPanel is not null)
                        {
                            // The valid-name set is rebuilt for each descriptor rather than reused
                            // across the loop.
                            RemoveStaleModuleButtons(existingPanel.CommandControls, BuildValidModuleButtonNameSet());
                        }

                        bool shouldDisplay = ShouldDisplayEnvironmentRibbonButton(descriptor, activeDocumentHint);
                        if (shouldDisplay)
                        {
                            // A panel is created only when the button is to be shown, so a hidden
                            // button never creates a new, empty panel.
                            existingPanel ??= GetOrCreatePanel(tab, clientId, GetEnvironmentPanelDisplayName(descriptor), internalName);
                            AddButtonIfMissing(existingPanel, buttonDef, descriptor.UseLargeIcon);
                        }
                        else if (existingPanel is not null)
                        {
                            // A hidden button is removed from a panel that already exists, leaving
                            // that panel for the empty-panel cleanup below.
                            RemoveButtonIfPresent(existingPanel, buttonDef.InternalName);
                        }
                    }

                    // Remove empty or untouched Property Tools-owned environment panels and the
                    // legacy iLogic panel from this tab.
                    DeleteEmptyEnvironmentPanels(tab, panelPrefix, touchedModulePanelNames);
                    // Runs after the cleanup above. It handles a panel outside the prefix scheme,
                    // so DeleteEmptyEnvironmentPanels never matches it.
                    DeleteLegacyILogicEnvironmentPanel(tab, panelPrefix);
                }
                catch
                {
                    // Native Environment tab may not be customizable in this environment.
                }
            }
        }

        /// <summary>
        /// For a null descriptor or a blank button name, the segment becomes "Module", giving for
        /// example "Environment:Drawing:Module:Panel". Split on an empty string yields one empty
        /// element, so the fallback also covers that case.
        /// </summary>
        private static string BuildEnvironmentPanelInternalName(string panelPrefix, ModuleButtonDescriptor? descriptor)
        {
            string? moduleInternalName = descriptor?.RibbonPanelInternalName;
            if (!string.IsNullOrWhiteSpace(moduleInternalName))
            {
                return panelPrefix + ":" + moduleInternalName;
            }

            string? buttonInternalName = descriptor?.InternalName;
            string? prefix = buttonInternalName?.Split(':')[0];
            return panelPrefix + ":" + (string.IsNullOrWhiteSpace(prefix) ? "Module" : prefix) + ":Panel";
        }

        /// <summary>
        /// Prefers the descriptor's panel name. Otherwise it takes the text before the first colon
        /// of the descriptor's InternalName, for example "Tools:Foo" gives "Tools". A missing
        /// colon, or a colon at position 0, gives "Flow".
        /// </summary>
        private static string GetEnvironmentPanelDisplayName(ModuleButtonDescriptor? descriptor)
        {
            if (!string.IsNullOrWhiteSpace(descriptor?.RibbonPanelName)) return descriptor!.RibbonPanelName;

            string? buttonDisplayName = descriptor?.InternalName;
            int separator = buttonDisplayName?.IndexOf(':') ?? -1;
            return separator > 0 ? buttonDisplayName![..separator] : "Flow";
        }

        /// <summary>
        /// Walks from Count down to 1 because the panel collection is 1-based and deleting a panel
        /// shifts the later indices. Panels outside the prefix are never touched, and delete
        /// failures are swallowed.
        /// </summary>
        private static void DeleteEmptyEnvironmentPanels(
            RibbonTab tab,
            string panelPrefix,
            HashSet<string> touchedPanelNames)
        {
            for (int i = tab.RibbonPanels.Count; i >= 1; i--)
            {
                RibbonPanel panel = tab.RibbonPanels[i];
                // The trailing colon keeps a prefix from matching a longer name that merely begins
                // with the same text.
                if (!panel.InternalName.StartsWith(panelPrefix + ":", StringComparison.OrdinalIgnoreCase)) continue;
                if (touchedPanelNames.Contains(panel.InternalName) && panel.CommandControls.Count > 0) continue;

                TryDeletePanel(panel);
            }
        }

        /// <summary>
        /// Maps each environment prefix to a fixed panel name. Any other prefix maps to an empty
        /// string and returns early.
        /// </summary>
        private static void DeleteLegacyILogicEnvironmentPanel(RibbonTab tab, string panelPrefix)
        {
            string legacyPanelInternalName = panelPrefix switch
            {
                "Environment:Assemble" => "iLogic:Assemble:iLogicPanel",
                "Environment:Part" => "iLogic:Part:iLogicPanel",
                "Environment:SheetMetal" => "iLogic:SheetMetal:iLogicPanel",
                "Environment:Drawing" => "iLogic:Drawing:iLogicPanel",
                _ => string.Empty
            };

            if (string.IsNullOrWhiteSpace(legacyPanelInternalName)) return;

            RibbonPanel? legacyPanel = FindPanel(tab, legacyPanelInternalName);
            if (legacyPanel is null) return;

            try
            {
                // On a successful delete the event is logged. If the delete throws, the panel is
                // kept, its stale module buttons are pruned, and it is deleted only once no
                // controls remain.
                legacyPanel.Delete();
                PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                    "RibbonSetup",
                    $"Deleted legacy environment panel '{legacyPanelInternalName}'.");
            }
            catch (Exception ex)
            {
                PropertyTools.Utilities.PropertyToolsLog.Write(
                    "RibbonSetup",
                    $"Could not delete legacy environment panel '{legacyPanelInternalName}'.",
                    ex);
                RemoveStaleModuleButtons(legacyPanel.CommandControls, BuildValidModuleButtonNameSet());
                if (legacyPanel.CommandControls.Count == 0) TryDeletePanel(legacyPanel);
            }
        }

        /// <summary>
        /// Swallows any failure so that callers can keep cleaning up the remaining panels.
        /// </summary>
        private static void TryDeletePanel(RibbonPanel? panel)
        {
            try { panel?.Delete(); }
            catch { }
        }

        /// <summary>
        /// Deletes only the first control whose internal name matches exactly (case-sensitive).
        /// Unlike the CommandControls overload, it does not check for a null or blank name.
        /// </summary>
        private static void RemoveButtonIfPresent(RibbonPanel panel, string internalName)
        {
            foreach (CommandControl existing in panel.CommandControls)
            {
                if (existing.InternalName == internalName)
                {
                    existing.Delete();
                    return;
                }
            }
        }

        /// <summary>
        /// A null collection or a blank name is a no-op. Only the first exact, case-sensitive match
        /// is deleted.
        /// </summary>
        private static void RemoveButtonIfPresent(CommandControls? commandControls, string internalName)
        {
            if (commandControls is null || string.IsNullOrWhiteSpace(internalName)) return;

            foreach (CommandControl existing in commandControls)
            {
                if (existing.InternalName == internalName)
                {
                    existing.Delete();
                    return;
                }
            }
        }

        /// <summary>
        /// A descriptor with no predicate is always shown, and a predicate that throws also counts
        /// as shown, so a failing check never hides a button.
        /// </summary>
        private static bool ShouldDisplayEnvironmentRibbonButton(ModuleButtonDescriptor? descriptor, object? activeDocumentHint)
        {
            if (descriptor?.ShouldDisplayInRibbon is null) return true;

            try
            {
                return descriptor!.ShouldDisplayInRibbon(activeDocumentHint);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// When a module descriptor carries <see cref="ModuleButtonDescriptor.NativeInventorPanelInternalName"/>,
        /// also adds the button to the named native Inventor ribbon panel.
        /// </summary>
        private static void PlaceModuleButtonsInNativePanels(Ribbons ribbons)
        {
            // A descriptor is handled only if it names both a native panel and a ribbon and has a
            // definition. Every tab of that ribbon is searched, and the button is placed in each
            // matching panel, not just the first one found.
            foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in s_moduleButtons)
            {
                if (string.IsNullOrWhiteSpace(descriptor.NativeInventorPanelInternalName)) continue;
                if (string.IsNullOrWhiteSpace(descriptor.NativeInventorRibbonName)) continue;
                if (buttonDef is null) continue;

                try
                {
                    Ribbon ribbon = ribbons[descriptor.NativeInventorRibbonName!];
                    bool placed = false;
                    foreach (RibbonTab tab in ribbon.RibbonTabs)
                    {
                        RibbonPanel? panel = FindPanel(tab, descriptor.NativeInventorPanelInternalName!);
                        if (panel is not null)
                        {
                            RemoveStaleModuleButtons(panel.CommandControls, BuildValidModuleButtonNameSet());
                            // When a parent control is named, any direct panel-level copy is
                            // removed first so the button ends up only under the parent.
                            if (!string.IsNullOrWhiteSpace(descriptor.NativeInventorParentControlInternalName))
                            {
                                RemoveButtonIfPresent(panel.CommandControls, buttonDef.InternalName);
                            }

                            // Falls back to placing the button directly in the panel, after the
                            // requested control if it exists, when no parent is named, the parent
                            // is not found, or adding under it fails.
                            if (!TryAddButtonToNativeParentControl(panel, descriptor, buttonDef))
                            {
                                AddButtonIfMissing(panel, buttonDef, descriptor.UseLargeIcon, descriptor.NativeInventorInsertAfterControl);
                            }

                            placed = true;
                        }
                    }

                    // One log line per descriptor reports either the placement or that no tab on
                    // the ribbon has the panel.
                    PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        placed
                            ? $"NativePanel: placed '{descriptor.InternalName}' in '{descriptor.NativeInventorPanelInternalName}'."
                            : $"NativePanel: panel '{descriptor.NativeInventorPanelInternalName}' not found on any '{descriptor.NativeInventorRibbonName}' tab.");
                }
                catch (Exception ex)
                {
                    PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        $"NativePanel: exception placing '{descriptor.InternalName}'.",
                        ex);
                }
            }
        }

        /// <summary>
        /// Walks the panel's controls in order. Copies of the button seen before the parent are
        /// deleted as it goes. The first matching parent receives the button among its child
        /// controls and the method returns true. If no control matches, the panel's controls are
        /// logged and it returns false.
        /// </summary>
        private static bool TryAddButtonToNativeParentControl(RibbonPanel panel, ModuleButtonDescriptor descriptor, ButtonDefinition buttonDef)
        {
            if (string.IsNullOrWhiteSpace(descriptor.NativeInventorParentControlInternalName)) return false;

            foreach (CommandControl existing in panel.CommandControls)
            {
                // A control counts as the parent when its own name, its definition's name or its
                // displayed control's name matches. See IsMatchingCommandControl.
                bool isMatch = IsMatchingCommandControl(existing, descriptor.NativeInventorParentControlInternalName!);

                if (!isMatch && string.Equals(existing.InternalName, buttonDef.InternalName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        existing.Delete();
                        PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                            "RibbonSetup",
                            $"Removed direct native panel copy of '{buttonDef.InternalName}'.");
                    }
                    catch (Exception ex)
                    {
                        PropertyTools.Utilities.PropertyToolsLog.Write(
                            "RibbonSetup",
                            $"Could not remove direct native panel copy of '{buttonDef.InternalName}'.",
                            ex);
                    }
                }

                if (!isMatch) continue;

                try
                {
                    // Repeats the removal over the whole panel to catch direct copies that come
                    // after the parent in order.
                    RemoveButtonIfPresent(panel.CommandControls, buttonDef.InternalName);
                    // Prunes stale module buttons inside the parent before adding, so the child
                    // list holds only current modules.
                    RemoveStaleModuleButtons(existing.ChildControls, BuildValidModuleButtonNameSet());
                    PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        $"NativePanel: placing '{descriptor.InternalName}' under native control '{GetCommandControlLogName(existing)}'.");
                    AddButtonIfMissing(
                        existing.ChildControls,
                        buttonDef,
                        descriptor.UseLargeIcon,
                        descriptor.NativeInventorInsertAfterControl);
                    return true;
                }
                catch (Exception ex)
                {
                    PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        $"NativePanel: could not place '{descriptor.InternalName}' under '{descriptor.NativeInventorParentControlInternalName}'.",
                        ex);
                    // Returning false makes the caller add the button directly to the panel
                    // instead.
                    return false;
                }
            }

            LogNativePanelControls(panel, descriptor.NativeInventorParentControlInternalName!);
            return false;
        }

        /// <summary>
        /// Comparisons are case-insensitive. A null control or a blank name never matches.
        /// </summary>
        private static bool IsMatchingCommandControl(CommandControl? ctrl, string internalName)
        {
            if (ctrl is null || string.IsNullOrWhiteSpace(internalName)) return false;

            return string.Equals(ctrl.InternalName, internalName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ctrl.ControlDefinition?.InternalName, internalName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ctrl.DisplayedControl?.InternalName, internalName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Formats all four identifying names so the log shows which name a parent lookup could
        /// match.
        /// </summary>
        private static string GetCommandControlLogName(CommandControl? ctrl)
        {
            if (ctrl is null) return string.Empty;

            return $"InternalName='{ctrl.InternalName}', DisplayName='{ctrl.DisplayName}', " +
                   $"ControlDefinition='{ctrl.ControlDefinition?.InternalName}', DisplayedControl='{ctrl.DisplayedControl?.InternalName}'";
        }

        /// <summary>
        /// Diagnostic listing used when the expected parent is missing. Any failure while
        /// enumerating is logged rather than thrown.
        /// </summary>
        private static void LogNativePanelControls(RibbonPanel panel, string expectedParentControlInternalName)
        {
            try
            {
                PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                    "RibbonSetup",
                    $"NativePanel: parent control '{expectedParentControlInternalName}' not found in panel '{panel.InternalName}'. Controls follow.");

                foreach (CommandControl ctrl in panel.CommandControls)
                {
                    PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        "NativePanelControl: " + GetCommandControlLogName(ctrl));
                }
            }
            catch (Exception ex)
            {
                PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                    "RibbonSetup",
                    "NativePanel: failed while logging panel controls.",
                    ex);
            }
        }

        /// <summary>
        /// Only the four filtered exception types fall back to the default name. Any other
        /// exception propagates out of the build pass.
        /// </summary>
        private static string LoadTabDisplayName()
        {
            try
            {
                return PropertyTools.Configuration.PropertyToolsConfigurationStore.Load().RibbonTabName;
            }
            catch (Exception ex) when (ex is InvalidOperationException
                                           or IOException
                                           or UnauthorizedAccessException
                                           or System.Xml.XmlException)
            {
                PropertyTools.Utilities.PropertyToolsLog.Write(
                    "RibbonSetup",
                    "Property-tools ribbon config read failed.",
                    ex);
                return DefaultTabDisplayName;
            }
        }

        /// <summary>
        /// Matches the tab by exact internal name. If the display name also matches, the tab is
        /// reused. If it differs, the tab is deleted and recreated with the new name. If the delete
        /// throws, the old tab is kept under its old name. The loop stops at the first
        /// internal-name match.
        /// </summary>
        private static RibbonTab GetOrCreateTab(Ribbon ribbon, string clientId, string tabDisplayName)
        {
            foreach (RibbonTab tab in ribbon.RibbonTabs)
            {
                if (tab.InternalName != TabInternalName)
                    continue;

                if (string.Equals(tab.DisplayName, tabDisplayName, StringComparison.Ordinal))
                    return tab;

                try
                {
                    tab.Delete();
                }
                catch (Exception ex)
                {
                    PropertyTools.Utilities.PropertyToolsLog.Write(
                        "RibbonSetup",
                        "Property-tools ribbon tab rename failed.",
                        ex);
                    return tab;
                }

                break;
            }
            // An empty target-tab name and false flags add an ordinary, non-contextual tab with no
            // position relative to any other tab.
            return ribbon.RibbonTabs.Add(tabDisplayName, TabInternalName, clientId, "", false, false);
        }

        /// <summary>
        /// Matches the panel by exact, case-sensitive internal name. An existing panel keeps its
        /// current display name, because the given name is used only when creating a new one.
        /// </summary>
        private static RibbonPanel GetOrCreatePanel(RibbonTab tab, string clientId, string displayName, string internalName)
        {
            foreach (RibbonPanel p in tab.RibbonPanels)
                if (p.InternalName == internalName) return p;
            return tab.RibbonPanels.Add(displayName, internalName, clientId, "", false);
        }

        private static RibbonPanel? FindPanel(RibbonTab tab, string internalName)
        {
            foreach (RibbonPanel p in tab.RibbonPanels)
                if (p.InternalName == internalName) return p;
            return null;
        }

        /// <summary>
        /// The set is case-insensitive and skips blank names. Only descriptor names are included,
        /// whether or not their definition is null.
        /// </summary>
        private static HashSet<string> BuildValidModuleButtonNameSet()
        {
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? _) in s_moduleButtons)
            {
                if (string.IsNullOrWhiteSpace(descriptor.InternalName)) continue;

                names.Add(descriptor.InternalName);
            }

            return names;
        }

        /// <summary>
        /// Removes old Property Tools module buttons that are no longer registered, including those
        /// nested in child controls.
        /// </summary>
        private static void RemoveStaleModuleButtons(CommandControls? commandControls, HashSet<string> validModuleButtonNames)
        {
            // Walks backwards from Count to 1 because the collection is 1-based and deletes shift
            // indices. Child controls are pruned first, with their errors swallowed, before the
            // control itself is judged. For example, "Tools:Old" is deleted when it is not in the
            // valid set, while a name without a module prefix is always kept.
            if (commandControls is null) return;

            for (int i = commandControls.Count; i >= 1; i--)
            {
                CommandControl control = commandControls[i];

                try
                {
                    if (control.ChildControls is not null && control.ChildControls.Count > 0)
                    {
                        RemoveStaleModuleButtons(control.ChildControls, validModuleButtonNames);
                    }
                }
                catch { }

                string internalName = control.InternalName ?? string.Empty;
                if (!IsPropertyToolsModuleButtonName(internalName)) continue;
                if (validModuleButtonNames.Contains(internalName)) continue;

                try
                {
                    control.Delete();
                    PropertyTools.Utilities.PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        $"Removed stale module ribbon control '{internalName}'.");
                }
                catch (Exception ex)
                {
                    PropertyTools.Utilities.PropertyToolsLog.Write(
                        "RibbonSetup",
                        $"Could not remove stale module ribbon control '{internalName}'.",
                        ex);
                }
            }
        }

        /// <summary>
        /// Only names starting with "iLogic:", "Tools:" or "Drawing:" (any case) are candidates for
        /// pruning. Blank names never are.
        /// </summary>
        private static bool IsPropertyToolsModuleButtonName(string internalName)
        {
            return !string.IsNullOrWhiteSpace(internalName)
                && (internalName.StartsWith("iLogic:", StringComparison.OrdinalIgnoreCase)
                    || internalName.StartsWith("Tools:", StringComparison.OrdinalIgnoreCase)
                    || internalName.StartsWith("Drawing:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Convenience overload that forwards the panel's command controls.
        /// </summary>
        private static void AddButtonIfMissing(RibbonPanel panel, ButtonDefinition buttonDef, bool useLargeIcon = true, string? afterControlName = null)
        {
            AddButtonIfMissing(panel.CommandControls, buttonDef, useLargeIcon, afterControlName);
        }

        /// <summary>
        /// Matches an existing control by exact, case-sensitive internal name. When one is found,
        /// only its icon size is updated (failures ignored) and nothing new is added.
        /// </summary>
        private static void AddButtonIfMissing(CommandControls commandControls, ButtonDefinition buttonDef, bool useLargeIcon = true, string? afterControlName = null)
        {
            foreach (CommandControl control in commandControls)
            {
                if (control.InternalName == buttonDef.InternalName)
                {
                    try { control.UseLargeIcon = useLargeIcon; }
                    catch { }
                    return;
                }
            }

            // The control is inserted after the command whose InternalName is supplied, when that
            // command exists; an empty string appends it at the end.
            string insertAfter = string.Empty;
            if (!string.IsNullOrEmpty(afterControlName))
            {
                foreach (CommandControl control in commandControls)
                {
                    if (control.InternalName == afterControlName) { insertAfter = afterControlName!; break; }
                }
            }

            // The arguments give the definition, the icon size, text shown, the target control
            // name, and insertion after the target rather than before it.
            CommandControl addedControl = commandControls.AddButton(
                buttonDef,
                useLargeIcon,
                true,
                insertAfter,
                false);

            try
            {
                // The icon size is set again after adding, and any failure is ignored.
                addedControl.UseLargeIcon = useLargeIcon;
            }
            catch { }
        }

        /// <summary>
        /// Unlike GetOrCreateTab, this lookup ignores case and never creates a tab; it returns null
        /// when nothing matches.
        /// </summary>
        private static RibbonTab? FindTab(Ribbon ribbon, string internalName)
        {
            foreach (RibbonTab t in ribbon.RibbonTabs)
                if (string.Equals(t.InternalName, internalName, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
    }
}
