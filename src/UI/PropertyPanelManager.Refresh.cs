/*
 * Keeps a dockable Inventor property panel in step with the document or selection being edited.
 * RefreshPanel resolves the current target, reads its thumbnail, mass and configured properties
 * into a PropertyPanelValues record, and hands that record to the panel control.
 * ApplyPanelChangesToTarget writes the user's edits back to a target. A polling timer watches for
 * a new active document or target key and first applies pending edits to the old target. Shared
 * fields tie the steps together: m_loadedTarget, m_lastTargetKey, the thumbnail and mass caches
 * keyed by target key, and the pending-refresh flags used while refreshes are suspended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Copies a new configuration into the manager's fields and pushes the tooltip settings to
        /// the hover and thickness buttons. A null configuration changes nothing. If the dockable
        /// window has not been created yet, it stops after the fields and buttons are updated, so
        /// the title, theme and refresh wait for window creation.
        /// </summary>
        internal void ApplyConfiguration(PropertyToolsConfigurationData configuration)
        {
            if (configuration == null)
            {
                return;
            }

            // A blank or whitespace-only title falls back to DefaultDockWndTitle; any other title
            // is trimmed.
            m_panelTitle = string.IsNullOrWhiteSpace(configuration.PropertyPanelTitle)
                ? DefaultDockWndTitle
                : configuration.PropertyPanelTitle.Trim();
            m_allowEditingReadOnlyFiles = configuration.AllowEditingReadOnlyFiles;
            // Null collections become empty arrays so later readers can enumerate the definitions
            // without null checks.
            m_propertyDefinitions = configuration.PropertyDefinitions ?? Array.Empty<PropertyPanelPropertyDefinition>();
            m_listDefinitions = configuration.ListDefinitions ?? Array.Empty<PropertyPanelListDefinition>();
            m_categoryDefinitions = configuration.DocumentCategories ?? Array.Empty<DocumentCategoryDefinition>();
            m_propertyPanelGroups = configuration.PropertyPanelGroups ?? Array.Empty<PropertyPanelGroupDefinition>();
            bool massFormatChanged = m_massUnit != configuration.MassUnit || m_massPrecision != configuration.MassPrecision;
            m_massUnit = configuration.MassUnit;
            m_massPrecision = configuration.MassPrecision;
            // Mass is re-read only when the cached mass string belongs to the loaded target. For
            // example, a unit change from kilograms to pounds with matching keys replaces the
            // cached text at once instead of waiting for the next mass update.
            if (massFormatChanged && string.Equals(m_loadedTarget?.TargetKey, m_cachedMassTargetKey, StringComparison.Ordinal))
                m_cachedMassDisplay = ReadMassDisplay(m_loadedTarget.Document);
            // A null group name falls back to "Default properties"; the id and the name are both
            // passed to ResolveTooltipGroup below.
            m_hoverTooltipGroupName = configuration.HoverPropertyGroup ?? "Default properties";
            m_hoverTooltipGroupId = configuration.HoverPropertyGroupId;
            m_hoverShowThumbnail = configuration.HoverShowThumbnail;
            m_hoverTooltipOpacityPercent = configuration.HoverTooltipOpacityPercent;
            m_thicknessTooltipGroupName = configuration.ThicknessPropertyGroup ?? "Default properties";
            m_thicknessTooltipGroupId = configuration.ThicknessPropertyGroupId;
            m_thicknessShowThumbnail = configuration.ThicknessShowThumbnail;
            m_thicknessTooltipOpacityPercent = configuration.ThicknessTooltipOpacityPercent;
            // Either button may not exist yet; the null-conditional calls skip it, and the stored
            // fields still carry the new settings.
            m_hoverButton?.UpdateTooltipProperties(ResolveTooltipGroup(m_hoverTooltipGroupId, m_hoverTooltipGroupName));
            m_hoverButton?.UpdateShowThumbnail(m_hoverShowThumbnail);
            m_hoverButton?.UpdateTooltipOpacity(m_hoverTooltipOpacityPercent);
            m_hoverButton?.UpdateMassDisplayOptions(m_massUnit, m_massPrecision);
            m_thicknessButton?.UpdateTooltipProperties(ResolveTooltipGroup(m_thicknessTooltipGroupId, m_thicknessTooltipGroupName));
            m_thicknessButton?.UpdateShowThumbnail(m_thicknessShowThumbnail);
            m_thicknessButton?.UpdateTooltipOpacity(m_thicknessTooltipOpacityPercent);
            m_thicknessButton?.UpdateMassDisplayOptions(m_massUnit, m_massPrecision);
            // The ray options are forwarded only and are not kept in any field of this manager.
            m_thicknessButton?.UpdateRayOptions(configuration.ThicknessShowRay, configuration.ThicknessRayLengthMm);

            if (m_dockableWindow == null)
            {
                return;
            }

            m_dockableWindow.Title = m_panelTitle;
            m_dockableWindow.Caption = m_panelTitle;
            // The theme configuration cache is cleared before ApplyCurrentTheme runs below.
            ThemeHelper.InvalidateConfigurationCache();
            if (m_panelControl != null)
            {
                m_panelControl.ShowDebugGroups = configuration.ShowDebugPropertyPanelGroups;
                m_panelControl.AllowEditingReadOnlyFiles = configuration.AllowEditingReadOnlyFiles;
                // Set before RefreshPanel so the refresh that follows sees the flag.
                m_panelControl.ForceRebuildConfiguredRows = true;
            }
            ApplyCurrentTheme();
            RefreshPanel();
        }

        /// <summary>
        /// Runs the auto-size callback only when the auto-size probe returns true; a null probe
        /// counts as inactive. With requireDirtyDocument, the active document must also report
        /// Dirty, and a failure reading Dirty counts as not dirty. Exceptions from the callback are
        /// swallowed.
        /// </summary>
        private void TryRunAutoSize(bool requireDirtyDocument)
        {
            if (m_isAutoSizeActive?.Invoke() != true)
                return;

            if (requireDirtyDocument)
            {
                Inventor.Document activeDoc = TryGetActiveDocumentSafe();
                bool isDirty;
                try { isDirty = activeDoc?.Dirty == true; } catch { isDirty = false; }
                if (!isDirty) return;
            }

            try { m_runAutoSizeCallback?.Invoke(); } catch { }
        }

        /// <summary>
        /// Clearing the thumbnail key makes the key comparison in RefreshPanel fail, so the
        /// thumbnail is read again. Auto-size here runs only for a dirty active document.
        /// </summary>
        private void OnUpdateRequested(object sender, EventArgs e)
        {
            m_cachedThumbnailKey = null;
            ApplyCurrentTheme();
            TryRunAutoSize(true);
            RefreshPanel();
        }

        /// <summary>
        /// Resolves the target at the moment of the click and writes the edits, then refreshes. Any
        /// exception appears in an error box instead of reaching the panel's event source.
        /// </summary>
        private void OnApplyRequested(object sender, EventArgs e)
        {
            try
            {
                ApplyPanelChangesToTarget(ResolveCurrentTarget(), refreshAfterApply: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Applying properties failed:\n" + ex.Message, "Flow",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The cached selected document and target are cleared so the next target resolution does
        /// not reuse a selection from the previous scope.
        /// </summary>
        private void OnScopeChanged(object sender, EventArgs e)
        {
            if (m_panelControl == null)
            {
                return;
            }

            m_currentScope = m_panelControl.SelectedScope;
            m_lastSelectedDocument = null;
            m_lastSelectedTarget = null;
            RefreshPanel();
        }

        private void OnConfigurePropertiesRequested(object sender, EventArgs e)
        {
            ConfigurePropertiesRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds the panel contents for the current target. It records the target even when the
        /// window is hidden, and only then skips the reads. On any exception it clears the loaded
        /// target and multi-select info, and it shows a "(Not available)" state with editing off
        /// and no properties.
        /// </summary>
        private void RefreshPanel()
        {
            if (m_panelControl == null)
            {
                return;
            }

            Stopwatch totalTimer = Stopwatch.StartNew();
            Stopwatch stageTimer = new Stopwatch();
            try
            {
                stageTimer.Restart();
                PropertyTargetContext target = ResolveCurrentTarget();
                long resolveTargetMs = stageTimer.ElapsedMilliseconds;
                // Stored before the visibility check so that RefreshPanelIfTargetChanged compares
                // against this target even while the window is hidden.
                m_loadedTarget = target;
                ApplyThemeForTarget(target.Document);
                m_lastTargetKey = target.TargetKey;
                // A null window counts as hidden here, so only the resolve time is logged.
                if (m_dockableWindow?.Visible != true)
                {
                    long hiddenTotalMs = totalTimer.ElapsedMilliseconds;
                    PropertyToolsLog.Write(
                        "PropertyPanelManager",
                        $"RefreshPanel timing (hidden): total={hiddenTotalMs}ms; resolveTarget={resolveTargetMs}ms; targetKey={target.TargetKey}");
                    return;
                }

                ModelStateInfo modelStateInfo = target.ModelStateInfo;
                string displayName = BuildDisplayName(target.DisplayName, modelStateInfo, m_currentScope);
                // Multi-select view needs three things: multi-select info, SelectedComponent scope
                // and the panel's multi-select editing option. ApplyPanelChangesToTarget repeats
                // the same test so edits go to the same documents that were shown.
                bool showMulti = m_lastMultiSelectInfo != null && m_currentScope == PropertyEditScope.SelectedComponent && m_panelControl.EnableMultiSelectEditing;
                if (showMulti)
                {
                    displayName = m_lastMultiSelectInfo.SummaryLabel;
                    m_panelControl.SetMultiSelectTooltip(m_lastMultiSelectInfo.FileNames);
                }
                else
                {
                    m_panelControl.SetMultiSelectTooltip(null);
                }
                stageTimer.Restart();
                // The thumbnail is re-read when the target key differs from the cached key. It is
                // also re-read when nothing is cached but a document exists, so a null read for
                // the same key is tried again on each refresh. The old bitmap is disposed before
                // it is replaced.
                if ((m_dockableWindow?.Visible ?? true) &&
                    (!string.Equals(m_cachedThumbnailKey, target.TargetKey, StringComparison.Ordinal) ||
                    (m_cachedThumbnail == null && target.Document != null)))
                {
                    m_cachedThumbnail?.Dispose();
                    m_cachedThumbnail = ReadThumbnail(target.Document);
                    m_cachedThumbnailKey = target.TargetKey;
                }
                long readThumbnailMs = stageTimer.ElapsedMilliseconds;
                // Mass is read fresh only when the active document has not changed since the last
                // mass update and the document type supports mass. Otherwise the cached string is
                // reused only for the same target key, and another target shows an empty mass. The
                // same flag feeds PhysicalPropertiesUpToDate.
                bool needsActivation = !m_activeDocumentChangedSinceLastUpdate &&
                                       MassDisplayFormatter.IsSupportedMassDocument(target.Document);
                string massDisplay;
                if (needsActivation)
                {
                    massDisplay = ReadMassDisplay(target.Document);
                    // Both branches store the fresh string; only the second also re-keys the cache
                    // to the new target.
                    if (string.Equals(target.TargetKey, m_cachedMassTargetKey, StringComparison.Ordinal))
                    {
                        m_cachedMassDisplay = massDisplay;
                    }
                    else
                    {
                        m_cachedMassDisplay = massDisplay;
                        m_cachedMassTargetKey = target.TargetKey;
                    }
                }
                else
                {
                    massDisplay = string.Equals(target.TargetKey, m_cachedMassTargetKey, StringComparison.Ordinal)
                        ? m_cachedMassDisplay
                        : string.Empty;
                }
                stageTimer.Restart();
                // In multi-select mode, values and groups come from every selected document and
                // its virtual definition. Single-target reads are told to use the stale mass cache
                // whenever mass was not read fresh above.
                IReadOnlyList<PropertyPanelPropertyValue> configuredProperties = showMulti
                    ? ReadConfiguredPropertyValuesForMultiSelect(
                        m_lastMultiSelectInfo.Documents,
                        m_lastMultiSelectInfo.VirtualDefinitions)
                    : ReadConfiguredPropertyValues(target.Document, target.VirtualDefinition, useStaleMassCache: !needsActivation);
                IReadOnlyList<PropertyGroupRenderInfo> propertyGroups = showMulti
                    ? ResolveConfiguredPropertyGroupsForMultiSelect(
                        m_lastMultiSelectInfo.Documents,
                        configuredProperties,
                        m_lastMultiSelectInfo.VirtualDefinitions)
                    : ResolveConfiguredPropertyGroups(target.Document, target.VirtualDefinition);
                long readPropertiesMs = stageTimer.ElapsedMilliseconds;
                // The fixed test_list, test_combo and test_bool custom properties are read
                // separately from the configured properties.
                PropertyPanelValues values = new PropertyPanelValues(
                    Scope: m_currentScope,
                    TargetFileName: displayName,
                    TargetFilePath: GetDocumentFilePath(target.Document),
                    DocumentCategory: ResolveDocumentCategory(target.Document, target.VirtualDefinition),
                    HasDocument: target.Document != null,
                    CanEdit: target.CanEdit,
                    IsReadOnly: IsFileReadOnly(target.Document),
                    Description: ReadDescription(target.Document),
                    TestList: ReadCustomProperty(target.Document, "test_list"),
                    TestCombo: ReadCustomProperty(target.Document, "test_combo"),
                    TestBool: ReadCustomBoolProperty(target.Document, "test_bool"),
                    Author: ReadAuthor(target.Document),
                    MassDisplay: massDisplay,
                    IsPartOrAssembly: IsPartOrAssembly(target.Document),
                    PhysicalPropertiesUpToDate: needsActivation,
                    ModelState: modelStateInfo,
                    Thumbnail: m_cachedThumbnail,
                    DefinedProperties: configuredProperties,
                    DefinedPropertyGroups: propertyGroups);

                m_panelControl.SetValues(values);
                long totalMs = totalTimer.ElapsedMilliseconds;
                PropertyToolsLog.Write(
                    "PropertyPanelManager",
                    $"RefreshPanel timing: total={totalMs}ms; resolveTarget={resolveTargetMs}ms; readThumbnail={readThumbnailMs}ms; readProperties={readPropertiesMs}ms; targetKey={target.TargetKey}");
            }
            catch (Exception ex)
            {
                // The failure is logged with a state snapshot. The target is then cleared, so a
                // later ApplyPanelChangesToTarget on m_loadedTarget writes nothing.
                LogState("RefreshPanel failed.");
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager refresh failed.", ex);
                m_loadedTarget = null;
                m_lastMultiSelectInfo = null;
                ApplyThemeForTarget(null);
                m_panelControl.SetMultiSelectTooltip(null);
                m_panelControl.SetValues(
                    new PropertyPanelValues(
                        Scope: m_currentScope,
                        TargetFileName: "(Not available)",
                        TargetFilePath: string.Empty,
                        DocumentCategory: string.Empty,
                        HasDocument: false,
                        CanEdit: false,
                        IsReadOnly: false,
                        Description: string.Empty,
                        TestList: string.Empty,
                        TestCombo: string.Empty,
                        TestBool: false,
                        Author: string.Empty,
                        MassDisplay: string.Empty,
                        IsPartOrAssembly: false,
                        PhysicalPropertiesUpToDate: false,
                        ModelState: ModelStateInfo.None,
                        Thumbnail: null,
                        DefinedProperties: Array.Empty<PropertyPanelPropertyValue>(),
                        DefinedPropertyGroups: null));
            }
        }

        /// <summary>
        /// Called from the polling timer. It first checks whether the active document changed,
        /// comparing InternalName without case; a failure reading the name counts as a change. On a
        /// change it writes pending edits, forces ActiveDocument scope, clears the selection and
        /// refreshes. Otherwise it refreshes only when the resolved target key differs from the
        /// last one. On the first call it just records the active document.
        /// </summary>
        private void RefreshPanelIfTargetChanged()
        {
            if (m_panelControl == null)
            {
                return;
            }

            try
            {
                Inventor.Document activeDoc = TryGetActiveDocumentSafe();
                if (activeDoc != null)
                {
                    if (m_lastActiveDocument != null)
                    {
                        bool docChanged = false;
                        try { docChanged = !string.Equals(activeDoc.InternalName, m_lastActiveDocument.InternalName, StringComparison.OrdinalIgnoreCase); } catch { docChanged = true; }

                        if (docChanged)
                        {
                            // Pending edits must be written before the refresh, because
                            // RefreshPanel replaces m_loadedTarget and the panel values that hold
                            // those edits.
                            ApplyPendingChangesBeforeContextSwitch();
                            LogState("Document switch detected in background; restoring scope to ActiveDocument.");

                            // Force back to Active Document when the main model changes
                            m_currentScope = PropertyEditScope.ActiveDocument;
                            m_lastSelectedDocument = null;
                            m_lastSelectedTarget = null;
                            m_lastActiveDocument = activeDoc;

                            RefreshPanel();
                            return;
                        }
                    }
                    m_lastActiveDocument = activeDoc;
                }

                // The safe resolver is used because this runs from a timer; the surrounding catch
                // only logs.
                PropertyTargetContext target = ResolveCurrentTargetSafe();
                if (string.Equals(m_lastTargetKey, target.TargetKey, StringComparison.Ordinal))
                {
                    return;
                }

                // The same target key means nothing changed, so no write or refresh happens. A new
                // key first flushes pending edits to the old target.
                ApplyPendingChangesBeforeContextSwitch();
                RefreshPanel();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager conditional refresh failed.", ex);
            }
        }

        /// <summary>
        /// Writes edits automatically only when all four hold: auto-apply is on, the user edited
        /// something, and the panel reports the edits can be applied. It writes to m_loadedTarget,
        /// the target whose values are on screen, and it does not refresh because the caller
        /// refreshes next. Failures are logged without a message box.
        /// </summary>
        private void ApplyPendingChangesBeforeContextSwitch()
        {
            if (m_panelControl == null ||
                !m_panelControl.ApplyPropertiesAutomatically ||
                !m_panelControl.HasUserEditedValues ||
                !m_panelControl.CanApplyPendingChanges)
            {
                return;
            }

            try
            {
                ApplyPanelChangesToTarget(m_loadedTarget, refreshAfterApply: false);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Automatic property apply before context change failed.", ex);
            }
        }

        /// <summary>
        /// Writes panel edits to a target by one of two paths. With debug groups off, the
        /// configured properties are written for one target or for the multi-selection. With debug
        /// groups on, the fixed debug fields are written one at a time. When nothing can be
        /// written, a requested refresh still runs and reloads the panel from the document.
        /// </summary>
        private void ApplyPanelChangesToTarget(PropertyTargetContext target, bool refreshAfterApply)
        {
            if (m_panelControl == null)
            {
                return;
            }

            // No document or a non-editable target ends the write here.
            if (target?.Document == null || !target.CanEdit)
            {
                if (refreshAfterApply)
                {
                    RefreshPanel();
                }
                return;
            }

            // Read-only files are skipped unless the configuration allows editing them; virtual
            // targets skip this check.
            if (!target.IsVirtual && IsFileReadOnly(target.Document) && !m_allowEditingReadOnlyFiles)
            {
                if (refreshAfterApply)
                {
                    RefreshPanel();
                }
                return;
            }

            PropertyPanelValues loadedValues = m_panelControl.LoadedValues;
            PropertyPanelValues currentValues = m_panelControl.CurrentValues;
            if (!m_panelControl.ShowDebugGroups)
            {
                bool showMulti = m_lastMultiSelectInfo != null && m_currentScope == PropertyEditScope.SelectedComponent && m_panelControl.EnableMultiSelectEditing;
                if (showMulti)
                {
                    // The loaded defined properties are the baseline, compared with the current
                    // values and the touched yes/no property ids. The same multi-select condition
                    // as RefreshPanel decides this path.
                    ApplyConfiguredPropertiesMultiSelect(
                        m_lastMultiSelectInfo.Documents,
                        loadedValues.DefinedProperties,
                        m_panelControl.CurrentDefinedPropertyValues,
                        m_panelControl.GetTouchedDefinedYesNoPropertyIds(),
                        m_lastMultiSelectInfo.VirtualDefinitions);
                }
                else
                {
                    ApplyConfiguredProperties(
                        target.Document,
                        loadedValues.DefinedProperties,
                        m_panelControl.CurrentDefinedPropertyValues,
                        m_panelControl.GetTouchedDefinedYesNoPropertyIds(),
                        target.VirtualDefinition);
                }
                // Expression edit mode ends after the write, whichever path wrote.
                m_panelControl.ExitExpressionEditMode();
                // Auto-size runs after a single-target write without requiring a dirty document;
                // multi-select writes skip it.
                if (!showMulti)
                    TryRunAutoSize(false);
                if (refreshAfterApply)
                {
                    RefreshPanel();
                }
                return;
            }

            // Each debug field is written in its own try block, so one failing write does not stop
            // the others. All failures are collected into one warning. The touched flag is read
            // before any write.
            bool testBoolTouched = m_panelControl.TestBoolTouched;
            List<string> writeFailures = new List<string>();
            try
            {
                // Null and empty descriptions count as equal, so a null-to-empty difference does
                // not write.
                if (!string.Equals(loadedValues.Description ?? string.Empty, currentValues.Description ?? string.Empty, StringComparison.Ordinal))
                {
                    WriteDescription(target.Document, currentValues.Description);
                }
            }
            catch (Exception ex)
            {
                writeFailures.Add("Description: " + ex.Message);
                PropertyToolsLog.Write("PropertyPanelManager", "Write Description failed.", ex);
            }

            try
            {
                WriteCustomPropertyIfNeeded(
                    target.Document,
                    "test_list",
                    loadedValues.TestList,
                    currentValues.TestList);
            }
            catch (Exception ex)
            {
                writeFailures.Add("test_list: " + ex.Message);
                PropertyToolsLog.Write("PropertyPanelManager", "Write test_list failed.", ex);
            }

            try
            {
                WriteCustomPropertyIfNeeded(
                    target.Document,
                    "test_combo",
                    loadedValues.TestCombo,
                    currentValues.TestCombo);
            }
            catch (Exception ex)
            {
                writeFailures.Add("test_combo: " + ex.Message);
                PropertyToolsLog.Write("PropertyPanelManager", "Write test_combo failed.", ex);
            }

            try
            {
                WriteCustomBoolPropertyIfNeeded(
                    target.Document,
                    "test_bool",
                    loadedValues.TestBool,
                    currentValues.TestBool,
                    testBoolTouched);
            }
            catch (Exception ex)
            {
                writeFailures.Add("test_bool: " + ex.Message);
                PropertyToolsLog.Write("PropertyPanelManager", "Write test_bool failed.", ex);
            }
            // The warning comes after every write has been attempted, and a requested refresh
            // still runs afterwards.
            if (writeFailures.Count > 0)
            {
                MessageBox.Show(
                    "Some properties could not be written:\n" + string.Join("\n", writeFailures),
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            if (refreshAfterApply)
            {
                RefreshPanel();
            }
        }

        /// <summary>
        /// Stopping before starting restarts the interval from zero. Resetting the flag lets the
        /// next hidden-window detection be logged again. It does nothing when no timer exists.
        /// </summary>
        internal void StartPollingTimer()
        {
            if (m_refreshTimer == null) return;
            m_refreshTimer.Stop();
            m_refreshTimer.Start();
            m_visibilityHiddenLogged = false;
        }

        /// <summary>
        /// Each tick checks the window first. A hidden window is logged once and then a restore is
        /// tried; if the restore fails, the timer stops until StartPollingTimer runs again. While
        /// refresh is suspended, the tick only lets the tracker flush a deferred refresh after a
        /// 1250 ms timeout. Otherwise it polls for a target change when ShouldPollForTargetChanges
        /// allows it.
        /// </summary>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            if (m_panelControl == null || m_dockableWindow == null)
            {
                return;
            }

            if (!m_dockableWindow.Visible)
            {
                if (!m_visibilityHiddenLogged)
                {
                    LogState("Refresh timer detected a hidden dockable window.");
                    m_visibilityHiddenLogged = true;
                }

                if (!TryRestoreDockableWindowVisibility())
                {
                    m_refreshTimer?.Stop();
                    return;
                }
            }
            else
            {
                m_visibilityHiddenLogged = false;
            }

            if (IsRefreshSuspended)
            {
                // The tracker decides whether the timeout has passed; the callback logs its reason
                // and then flushes.
                m_transitionTracker.TryFlushOnTimeout(
                    TimeSpan.FromMilliseconds(1250),
                    reason => { LogState(reason); FlushDeferredRefresh(); });
                return;
            }

            if (!ShouldPollForTargetChanges())
                return;

            RefreshPanelIfTargetChanged();
        }

        /// <summary>
        /// Runs a queued refresh once and does nothing if none is queued. The flags are copied and
        /// cleared before RequestRefreshCore is called, so a refresh queued during that call is
        /// kept for the next flush.
        /// </summary>
        private void FlushDeferredRefresh()
        {
            if (!m_pendingRefresh)
            {
                return;
            }

            bool applyTheme = m_pendingApplyTheme;
            bool resetSelection = m_pendingResetSelection;
            m_pendingRefresh = false;
            m_pendingApplyTheme = false;
            m_pendingResetSelection = false;
            LogState($"Flushing deferred refresh. applyTheme={applyTheme}; resetSelection={resetSelection}");
            RequestRefreshCore(applyTheme, resetSelection);
        }

        /// <summary>
        /// Queued requests merge by OR. For example, queuing (applyTheme true, resetSelection
        /// false) and then (false, true) leaves both flags true. A selection reset clears the
        /// cached selection at once, not at flush time.
        /// </summary>
        private void QueueDeferredRefresh(bool applyTheme, bool resetSelection)
        {
            m_pendingRefresh = true;
            m_pendingApplyTheme |= applyTheme;
            m_pendingResetSelection |= resetSelection;
            if (resetSelection)
            {
                m_lastSelectedDocument = null;
                m_lastSelectedTarget = null;
            }
            LogState($"Deferred refresh queued. applyTheme={applyTheme}; resetSelection={resetSelection}");
        }

        /// <summary>
        /// Maps each list definition's id to its leaf values from GetLeafValues. A null input gives
        /// an empty map, and a repeated id keeps the last definition.
        /// </summary>
        private static Dictionary<int, IReadOnlyList<string>> BuildListValuesById(IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
        {
            Dictionary<int, IReadOnlyList<string>> listValuesById = new Dictionary<int, IReadOnlyList<string>>();
            if (listDefinitions == null)
            {
                return listValuesById;
            }

            foreach (PropertyPanelListDefinition definition in listDefinitions)
            {
                listValuesById[definition.Id] = GetLeafValues(definition);
            }

            return listValuesById;
        }

        /// <summary>
        /// Maps each list id to the definition's Items collection; a null input gives an empty map,
        /// and a repeated id keeps the last one.
        /// </summary>
        private static Dictionary<int, IReadOnlyList<PropertyPanelListItemDefinition>> BuildListItemsById(
            IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
        {
            Dictionary<int, IReadOnlyList<PropertyPanelListItemDefinition>> listItemsById = new Dictionary<int, IReadOnlyList<PropertyPanelListItemDefinition>>();
            if (listDefinitions == null)
            {
                return listItemsById;
            }

            foreach (PropertyPanelListDefinition definition in listDefinitions)
            {
                listItemsById[definition.Id] = definition.Items;
            }

            return listItemsById;
        }

        /// <summary>
        /// Maps each list id to its ListOnly flag, using the same null and repeated-id rules as the
        /// maps above.
        /// </summary>
        private static Dictionary<int, bool> BuildListOnlyById(IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
        {
            Dictionary<int, bool> listOnlyById = new Dictionary<int, bool>();
            if (listDefinitions == null)
            {
                return listOnlyById;
            }

            foreach (PropertyPanelListDefinition definition in listDefinitions)
            {
                listOnlyById[definition.Id] = definition.ListOnly;
            }

            return listOnlyById;
        }

        /// <summary>
        /// Trims and lower-cases the text, then maps the yes/true/1 spellings to "true" and
        /// no/false/0 to "false". For example, " YES " becomes "true" and "0" becomes "false". Any
        /// other text is returned trimmed and lower-cased, so " Maybe " becomes "maybe", and null
        /// becomes an empty string.
        /// </summary>
        private static string NormalizeBoolish(string value)
        {
            string normalized = value?.Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "true":
                case "yes":
                case "1":
                    return "true";
                case "false":
                case "no":
                case "0":
                    return "false";
                default:
                    return normalized ?? string.Empty;
            }
        }

        /// <summary>
        /// Every state log carries the full snapshot so visibility and refresh problems can be
        /// traced from the log alone.
        /// </summary>
        private void LogState(string message)
        {
            PropertyToolsLog.Write("PropertyPanelManager", message + "; " + GetStateSnapshot());
        }

        /// <summary>
        /// Builds one log line covering window visibility, the preferred visibility settings, the
        /// transition tracker, the pending flags, the scope and the documents. The documents are
        /// read through the Try and Safe helpers.
        /// </summary>
        private string GetStateSnapshot()
        {
            string activeDocument = GetSafeDocumentDescription(TryGetActiveDocumentSafe());
            string activeEditDocument = GetSafeDocumentDescription(TryGetActiveEditDocument());
            string selectedDocument = GetSafeDocumentDescription(m_lastSelectedDocument);
            string dockableVisible = TryGetDockableWindowVisibleState();
            string dockableClosed = TryGetDockableWindowUserClosedState();

            return $"visible={dockableVisible}; userClosed={dockableClosed}; preferredVisible={m_preferredVisible}; preferredUserClosed={m_preferredUserClosed}; temporarilyHidden={m_temporarilyHiddenForNoDocuments}; hasPersistedLayout={m_hasPersistedLayoutState}; suspendCount={m_transitionTracker.DocumentOpenSuspendCount}; waitingForReady={m_transitionTracker.WaitingForReadyAfterOpen}; pendingRefresh={m_pendingRefresh}; pendingApplyTheme={m_pendingApplyTheme}; pendingResetSelection={m_pendingResetSelection}; scope={m_currentScope}; activeDocument={activeDocument}; activeEditDocument={activeEditDocument}; lastSelectedDocument={selectedDocument}; lastTargetKey={m_lastTargetKey}";
        }

        /// <summary>
        /// Recomputes the target document with Update. A missing document does nothing, and
        /// failures are logged and shown.
        /// </summary>
        private void OnUpdateMassRequested(object sender, EventArgs e)
        {
            try
            {
                PropertyTargetContext target = ResolveCurrentTarget();
                if (target.Document == null)
                {
                    return;
                }

                target.Document.Update();
                // Cleared before RefreshPanel so that needsActivation there is true and the mass
                // is read fresh.
                m_activeDocumentChangedSinceLastUpdate = false;
                RefreshPanel();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Update mass failed.", ex);
                MessageBox.Show(
                    "Update mass failed:\n" + ex.Message,
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the external iLogic rule on the current target only if it is a part or assembly. A
        /// missing rule file gives a warning with its path. A failed run with a blank error text
        /// shows a generic message. No refresh follows a successful run.
        /// </summary>
        private void OnRunILogicRequested(object sender, EventArgs e)
        {
            try
            {
                PropertyTargetContext target = ResolveCurrentTarget();
                if (target.Document == null)
                {
                    return;
                }

                if (!IsPartOrAssembly(target.Document))
                {
                    return;
                }

                if (!File.Exists(ExternalILogicRulePath))
                {
                    MessageBox.Show(
                        "External iLogic rule not found:\n" + ExternalILogicRulePath,
                        "Flow",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                if (!ILogicAutomationHelper.TryRunExternalRule(
                        m_inventorApp,
                        target.Document,
                        ExternalILogicRulePath,
                        out string error))
                {
                    MessageBox.Show(
                        string.IsNullOrWhiteSpace(error) ? "iLogic automation is not available." : error,
                        "Flow",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Run iLogic rule failed.", ex);
                MessageBox.Show("Running iLogic rule failed:\n" + ex.Message, "Flow",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rebuilds the ribbon toggle icons in the current ribbon icon color. The source bitmap is
        /// loaded once and cached; if loading fails, the method returns and tries again on the next
        /// call. The 16 px and 32 px bitmaps are disposed once they have been converted to picture
        /// objects.
        /// </summary>
        internal void RefreshToggleButtonAppearance()
        {
            if (m_toggleButtonDef == null)
            {
                return;
            }

            if (m_toggleButtonSourceImage == null) m_toggleButtonSourceImage = ThemeImageHelper.LoadResourceBitmap("PropEdit.png");
            if (m_toggleButtonSourceImage == null)
            {
                return;
            }

            Color iconColor = ThemeHelper.GetRibbonIconColor(m_inventorApp);
            using (Bitmap small = ThemeImageHelper.CreateThemedBitmap(m_toggleButtonSourceImage, 16, iconColor, false))
            using (Bitmap large = ThemeImageHelper.CreateThemedBitmap(m_toggleButtonSourceImage, 32, iconColor, false))
            {
                m_toggleButtonDef.StandardIcon = PictureDispConverter.ToIPictureDisp(small);
                m_toggleButtonDef.LargeIcon = PictureDispConverter.ToIPictureDisp(large);
            }
        }

        /// <summary>
        /// Creation runs if either the window or the control is missing, so a missing control is
        /// rebuilt even when the window exists.
        /// </summary>
        internal void EnsureDockableWindowCreated()
        {
            if (m_dockableWindow != null && m_panelControl != null)
            {
                return;
            }

            CreateDockableWindow();
        }

        /// <summary>
        /// Finds or adds the dockable window and creates and wires the panel control once. It loads
        /// the initial configuration, hosts the control, sets a 350 by 220 minimum size and applies
        /// visibility, theme and a first refresh, in that order. Any failure is logged and reported
        /// in an error box.
        /// </summary>
        private void CreateDockableWindow()
        {
            try
            {
                Inventor.DockableWindows dockableWindows = m_inventorApp.UserInterfaceManager.DockableWindows;
                bool wasExisting = false;
                try
                {
                    // The lookup by internal name throws when no such window exists; the catch
                    // then adds a new window under the client id.
                    m_dockableWindow = dockableWindows[DockWndInternalName];
                    wasExisting = true;
                }
                catch
                {
                    m_dockableWindow = dockableWindows.Add(m_clientId, DockWndInternalName, m_panelTitle);
                }
                LogDockableWindowState(wasExisting ? "Using existing dockable window instance" : "Created new dockable window instance");

                if (m_panelControl == null)
                {
                    m_panelControl = new PropertyPanelControl();
                    // Reset for the new control, which has had no panel colors applied yet.
                    m_lastAppliedPanelColors = null;
                    m_panelControl.LabelColumnWidthChanged += OnLabelColumnWidthChanged;
                    m_panelControl.UpdateRequested += OnUpdateRequested;
                    m_panelControl.ApplyRequested += OnApplyRequested;
                    m_panelControl.ScopeChanged += OnScopeChanged;
                    m_panelControl.UpdateMassRequested += OnUpdateMassRequested;
                    m_panelControl.RunILogicRequested += OnRunILogicRequested;
                    m_panelControl.ShowPreviewChanged += OnShowPreviewChanged;
                    m_panelControl.ShowDocumentCategoryChanged += OnShowDocumentCategoryChanged;
                    m_panelControl.HideScrollbarChanged += OnHideScrollbarChanged;
                    m_panelControl.ApplyPropertiesAutomaticallyChanged += OnApplyPropertiesAutomaticallyChanged;
                    m_panelControl.EnableMultiSelectEditingChanged += OnEnableMultiSelectEditingChanged;
                    m_panelControl.AllowScrollWheelInListsChanged += OnAllowScrollWheelInListsChanged;
                    m_panelControl.ConfigurePropertiesRequested += OnConfigurePropertiesRequested;
                    m_panelControl.PropertiesCopyRequested += OnPropertiesCopyRequested;
                    m_panelControl.PropertiesPasteRequested += OnPropertiesPasteRequested;
                    // The probes and callbacks are assigned before CreateControl, so the control
                    // has them from the start.
                    m_panelControl.CanCopyPropertiesProbe = CanCopyPropertiesFromCurrentTarget;
                    m_panelControl.HasPropertiesCacheProbe = () => HasCopyPasteCache;
                    m_panelControl.ExpressionPickerSource = EnumerateCurrentTargetPropertyEntries;
                    m_panelControl.InventorMainWindowProbe = m_inventorMainWindowProbe;
                    m_panelControl.AutoSizeProbe = m_autoSizeProbe;
                    m_panelControl.RunAutoSizeCallback = m_runAutoSizeCallback;
                    m_panelControl.DeactivateAutoSizeCallback = m_deactivateAutoSizeCallback;
                    m_panelControl.CreateControl();

                    try
                    {
                        // This block reads the stored configuration directly instead of calling
                        // ApplyConfiguration. It does not set the panel title, the mass unit or
                        // precision, or the tooltip opacities, which keep their current field
                        // values. A load failure is only logged, and the panel is still attached.
                        PropertyToolsConfigurationData configuration = PropertyToolsConfigurationStore.Load();
                        m_panelControl.ShowDebugGroups = configuration.ShowDebugPropertyPanelGroups;
                        m_allowEditingReadOnlyFiles = configuration.AllowEditingReadOnlyFiles;
                        m_propertyDefinitions = configuration.PropertyDefinitions ?? Array.Empty<PropertyPanelPropertyDefinition>();
                        m_listDefinitions = configuration.ListDefinitions ?? Array.Empty<PropertyPanelListDefinition>();
                        m_categoryDefinitions = configuration.DocumentCategories ?? Array.Empty<DocumentCategoryDefinition>();
                        m_propertyPanelGroups = configuration.PropertyPanelGroups ?? Array.Empty<PropertyPanelGroupDefinition>();
                        m_hoverTooltipGroupName = configuration.HoverPropertyGroup ?? "Default properties";
                        m_hoverTooltipGroupId = configuration.HoverPropertyGroupId;
                        m_hoverShowThumbnail = configuration.HoverShowThumbnail;
                        m_thicknessTooltipGroupName = configuration.ThicknessPropertyGroup ?? "Default properties";
                        m_thicknessTooltipGroupId = configuration.ThicknessPropertyGroupId;
                        m_thicknessShowThumbnail = configuration.ThicknessShowThumbnail;
                        m_panelControl.AllowEditingReadOnlyFiles = configuration.AllowEditingReadOnlyFiles;
                        ApplyPersistedPanelOptions();
                    }
                    catch (Exception ex)
                    {
                        PropertyToolsLog.Write(
                            "PropertyPanelManager",
                            "PropertyPanelManager initial config load failed.",
                            ex);
                    }
                }

                m_dockableWindow.Title = m_panelTitle;
                m_dockableWindow.Caption = m_panelTitle;
                // The control is hosted through its window handle.
                m_dockableWindow.AddChild(m_panelControl.Handle);
                m_dockableWindow.SetMinimumSize(350, 220);
                LogDockableWindowState("Dockable window child handle attached and minimum size applied");

                // Visibility is settled before the first refresh, because RefreshPanel skips the
                // reads when the window is hidden.
                UpdateDockableWindowVisibility();
                LogDockableWindowState("UpdateDockableWindowVisibility completed during dockable-window creation");

                ApplyCurrentTheme();
                RefreshPanel();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager initialization failed.", ex);
                MessageBox.Show(
                    "Flow could not create the property editor panel.\n" + ex.Message,
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
