/*
 * Drives a dockable property panel inside Inventor. The constructor registers a toggle button and
 * a 500 ms Windows Forms timer. Refresh requests go through RequestRefresh: while a document is
 * opening they are queued; otherwise they clear selection caches, reapply the theme and reload the
 * panel, unless the user has unapplied edits for the same target. The target is either the edited
 * document or the current selection, and two or more distinct documents or virtual components in
 * the selection become a multi-select set with a summary label. Each target gets a key built from
 * its file, model-state scope and occurrence, which the refresh path compares. Copy caches the
 * writable, non-varying properties of the target, and paste writes the user's pick onto every
 * resolved target and shows the outcomes in a modal report.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Inventor;
using PropertyTools.Commands;
using PropertyTools.Configuration;
using PropertyTools.UI;
using PropertyTools.Utilities;
using File = System.IO.File;
using Path = System.IO.Path;

namespace PropertyTools.UI
{
    /// <summary>
    /// Manages the Properties panel lifecycle and provides the command handler (entry point).
    /// </summary>
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        private const string DockWndInternalName = "PropertyTools:PropertyTools:PropertyPanel";
        private const string DefaultDockWndTitle = "Property Flow";
        private const string ToggleButtonInternalName = "PropertyTools:PropertyTools:PropertyPanelCmd";
        private const string PanelOptionsRegistryPath = @"Software\Autodesk\InventorConfig\PropertyExtensions\PropertyPanel";
        /// <summary>
        /// Text that marks a property whose value differs across a multi-selection;
        /// ExecutePropertyCopy compares against it ordinally and leaves any such property out of
        /// the copy.
        /// </summary>
        private const string VariesSentinel = "*varies*";
        private const string CustomPropertySetName = "Inventor User Defined Properties";
        private const string SummaryPropertySetName = "Inventor Summary Information";
        private const string DescriptionPropertySetName = "Design Tracking Properties";
        private const string DescriptionPropertyName = "Description";
        private const string AuthorPropertyName = "Author";
        /// <summary>
        /// Tick interval of m_refreshTimer: while enabled, OnRefreshTimerTick fires about twice a
        /// second.
        /// </summary>
        private const int RefreshTimerIntervalMs = 500;

        private readonly Inventor.Application m_inventorApp;
        private readonly string m_clientId;
        private readonly HoverButton m_hoverButton;
        private readonly ThicknessButton m_thicknessButton;
        private readonly ButtonDefinition m_toggleButtonDef;
        private readonly System.Windows.Forms.Timer m_refreshTimer;
        /// <summary>
        /// Holds the count of document opens in progress that IsRefreshSuspended reads; it is
        /// handed OnTransitionFlushReady as the callback that runs queued refreshes once a
        /// transition allows it.
        /// </summary>
        private readonly PropertyPanelTransitionTracker m_transitionTracker = new PropertyPanelTransitionTracker();
        private DockableWindow m_dockableWindow;
        private PropertyPanelControl m_panelControl;
        private System.Drawing.Bitmap m_toggleButtonSourceImage;
        private string m_panelTitle = DefaultDockWndTitle;
        private bool m_preferredVisible;
        private bool m_preferredUserClosed;
        private bool m_hasPersistedLayoutState;
        /// <summary>
        /// Set by RequestRefreshCore only when no document is active and the dock window exists and
        /// is hidden; with no window the nullable comparison is false, so the flag stays false.
        /// </summary>
        private bool m_temporarilyHiddenForNoDocuments;
        private bool m_visibilityHiddenLogged;
        /// <summary>
        /// While true, PasteProperties never treats a target as read-only at file level, so only
        /// per-property read-only flags block a write.
        /// </summary>
        private bool m_allowEditingReadOnlyFiles = true;
        private IReadOnlyList<PropertyPanelPropertyDefinition> m_propertyDefinitions = Array.Empty<PropertyPanelPropertyDefinition>();
        private IReadOnlyList<PropertyPanelListDefinition> m_listDefinitions = Array.Empty<PropertyPanelListDefinition>();
        private IReadOnlyList<DocumentCategoryDefinition> m_categoryDefinitions = Array.Empty<DocumentCategoryDefinition>();
        private IReadOnlyList<PropertyPanelGroupDefinition> m_propertyPanelGroups = Array.Empty<PropertyPanelGroupDefinition>();
        private MassDisplayUnitOption m_massUnit = MassDisplayUnitOption.DocumentSettings;
        private MassDisplayPrecisionOption m_massPrecision = MassDisplayPrecisionOption.DocumentSettings;
        private string m_hoverTooltipGroupName = "Default properties";
        private int? m_hoverTooltipGroupId;
        private bool m_hoverShowThumbnail = true;
        private int m_hoverTooltipOpacityPercent = 85;
        private string m_thicknessTooltipGroupName = "Default properties";
        private int? m_thicknessTooltipGroupId;
        private bool m_thicknessShowThumbnail;
        private int m_thicknessTooltipOpacityPercent = 85;
        /// <summary>
        /// Last colors pushed into the panel control. ApplyThemeForTarget compares new colors to it
        /// field by field to skip identical updates, and sets it to null whenever no control
        /// exists, so the next control is themed rather than matched against stale colors.
        /// </summary>
        private PanelColors? m_lastAppliedPanelColors;
        /// <summary>
        /// Starts at active-document scope; ResolveCurrentTarget looks at the selection only when
        /// this is SelectedComponent.
        /// </summary>
        private PropertyEditScope m_currentScope = PropertyEditScope.ActiveDocument;
        /// <summary>
        /// m_lastSelectedTarget, m_lastSelectedDocument and m_lastMultiSelectInfo are cleared
        /// together when RequestRefreshCore is asked to reset the selection.
        /// </summary>
        private PropertyTargetContext? m_lastSelectedTarget;
        private PropertyTargetContext? m_loadedTarget;
        private Document? m_lastSelectedDocument;
        /// <summary>
        /// Previous document seen by ResolveCurrentTarget; moving to a different document clears
        /// m_activeDocumentChangedSinceLastUpdate.
        /// </summary>
        private Document? m_lastActiveDocument;
        private MultiSelectInfo? m_lastMultiSelectInfo;
        /// <summary>
        /// Target key of what the panel last showed; RequestRefreshCore compares it ordinally with
        /// the freshly resolved key to decide whether the user's typed values survive a refresh.
        /// </summary>
        private string m_lastTargetKey;
        private System.Drawing.Bitmap m_cachedThumbnail;
        private string m_cachedThumbnailKey;
        private string m_cachedMassDisplay = string.Empty;
        private string m_cachedMassTargetKey = string.Empty;
        /// <summary>
        /// Set by NotifyDocumentChanged for the loaded or active document, and cleared by
        /// ResolveCurrentTarget when the active document switches, so the flag only describes the
        /// current document.
        /// </summary>
        private bool m_activeDocumentChangedSinceLastUpdate;
        private bool m_pendingRefresh;
        private bool m_pendingApplyTheme;
        private bool m_pendingResetSelection;
        /// <summary>
        /// These callbacks are stored as well as forwarded: the setters pass them to the panel
        /// control only when it already exists, and m_inventorMainWindowProbe also supplies the
        /// owner window for the paste dialogs.
        /// </summary>
        private Func<ExpressionPickerDialog.AutoSizeInfo?> m_autoSizeProbe;
        private Action m_runAutoSizeCallback;
        private Action m_deactivateAutoSizeCallback;
        private Func<bool> m_isAutoSizeActive;
        private Func<IWin32Window> m_inventorMainWindowProbe;
        /// <summary>
        /// Copy cache filled by ExecutePropertyCopy and read by paste. An empty list, including a
        /// copy that kept zero properties, makes HasCopyPasteCache false and paste a no-op.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyValue> m_copiedProperties = Array.Empty<PropertyPanelPropertyValue>();
        private string m_copiedSourceName = string.Empty;

        /// <summary>
        /// inventorApp must be non-null, or ArgumentNullException is thrown; the other arguments
        /// are stored without checks. Registers the toggle as a query-only command, hooks its
        /// execute handler, creates the refresh timer and sets the button's appearance.
        /// </summary>
        internal PropertyPanelManager(Inventor.Application inventorApp, string clientId, HoverButton hoverButton, ThicknessButton thicknessButton)
        {
            ArgumentNullException.ThrowIfNull(inventorApp);
            m_inventorApp = inventorApp;
            m_clientId = clientId;
            m_hoverButton = hoverButton;
            m_thicknessButton = thicknessButton;
            m_toggleButtonDef = inventorApp.CommandManager.ControlDefinitions.AddButtonDefinition(
                "Property Panel",
                ToggleButtonInternalName,
                CommandTypesEnum.kQueryOnlyCmdType,
                clientId,
                "Shows or hides the property panel",
                "Property panel");
            m_toggleButtonDef.OnExecute += OnToggleExecute;
            // A new Windows Forms timer starts disabled, so no tick runs until something enables
            // it.
            m_refreshTimer = new System.Windows.Forms.Timer { Interval = RefreshTimerIntervalMs };
            m_refreshTimer.Tick += OnRefreshTimerTick;
            RefreshToggleButtonAppearance();
        }

        /// <summary>Raised by the panel's "Configure properties" menu item.</summary>
        internal event EventHandler ConfigurePropertiesRequested;

        /// <summary>Raised when a copy has filled the properties that Paste writes.</summary>
        internal event EventHandler PropertiesCopied;

        internal Inventor.Application InventorApp => m_inventorApp;

        internal ButtonDefinition ToggleButtonDefinition => m_toggleButtonDef;

        /// <summary>True while a document opens: refreshes wait until it has finished.</summary>
        internal bool IsRefreshSuspended => m_transitionTracker.DocumentOpenSuspendCount > 0;

        /// <summary>
        /// Built on each read under the user's temp folder: the temp path, then Prop-tools, iLogic
        /// and ExternalRule.iLogicVb.
        /// </summary>
        private static string ExternalILogicRulePath => Path.Combine(Path.GetTempPath(), "Prop-tools", "iLogic", "ExternalRule.iLogicVb");

        /// <summary>
        /// While a document is opening, the request is queued with its flags and later run through
        /// OnTransitionFlushReady; otherwise it runs at once.
        /// </summary>
        internal void RequestRefresh(bool applyTheme, bool resetSelection)
        {
            if (IsRefreshSuspended)
            {
                QueueDeferredRefresh(applyTheme, resetSelection);
                return;
            }

            RequestRefreshCore(applyTheme, resetSelection);
        }

        /// <summary>
        /// Converts the host's before/after timing and hands it to the tracker together with the
        /// flush callback.
        /// </summary>
        internal void NotifyDocumentOpen(EventTimingEnum beforeOrAfter)
        {
            m_transitionTracker.NotifyDocumentOpen(ToEventTiming(beforeOrAfter), OnTransitionFlushReady);
        }

        internal void NotifyApplicationReady(EventTimingEnum beforeOrAfter)
        {
            m_transitionTracker.NotifyApplicationReady(ToEventTiming(beforeOrAfter), OnTransitionFlushReady);
        }

        /// <summary>A changed document leaves its mass out of date until the user updates it.</summary>
        internal void NotifyDocumentChanged(_Document document)
        {
            // Only a change to the loaded target's document or the active document sets the flag.
            // IsSameDocument returns false for null, so with nothing loaded only the active
            // document is checked.
            if (document is Document changed && (IsSameDocument(changed, m_loadedTarget?.Document) || IsSameDocument(changed, TryGetActiveDocumentSafe())))
            {
                m_activeDocumentChangedSinceLastUpdate = true;
            }
        }

        internal void SetInventorMainWindowProbe(Func<IWin32Window> probe)
        {
            m_inventorMainWindowProbe = probe;
            if (m_panelControl != null)
            {
                m_panelControl.InventorMainWindowProbe = probe;
            }
        }

        /// <summary>
        /// The three panel-facing callbacks go to the control when it exists; isAutoSizeActive is
        /// only stored on the manager.
        /// </summary>
        internal void SetAutoSizeProbes(
            Func<ExpressionPickerDialog.AutoSizeInfo?> autoSizeProbe,
            Action runAutoSize,
            Action deactivateAutoSize,
            Func<bool> isAutoSizeActive)
        {
            m_autoSizeProbe = autoSizeProbe;
            m_runAutoSizeCallback = runAutoSize;
            m_deactivateAutoSizeCallback = deactivateAutoSize;
            m_isAutoSizeActive = isAutoSizeActive;
            if (m_panelControl != null)
            {
                m_panelControl.AutoSizeProbe = autoSizeProbe;
                m_panelControl.RunAutoSizeCallback = runAutoSize;
                m_panelControl.DeactivateAutoSizeCallback = deactivateAutoSize;
            }
        }

        /// <summary>
        /// The timer is stopped and unhooked before the control is disposed, so no tick reaches a
        /// disposed control. A COM failure while detaching the button is logged and cleanup
        /// continues. Disposed objects are set to null afterwards.
        /// </summary>
        public void Dispose()
        {
            m_refreshTimer.Stop();
            m_refreshTimer.Tick -= OnRefreshTimerTick;
            m_refreshTimer.Dispose();
            try
            {
                m_toggleButtonDef.OnExecute -= OnToggleExecute;
            }
            catch (COMException ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Detaching the toggle button failed.", ex);
            }

            m_panelControl?.Dispose();
            m_panelControl = null;
            m_dockableWindow = null;
            m_cachedThumbnail?.Dispose();
            m_cachedThumbnail = null;
            m_toggleButtonSourceImage?.Dispose();
            m_toggleButtonSourceImage = null;
        }

        /// <summary>
        /// Steps run in order: clear selection caches if asked, record whether the panel is hidden
        /// for lack of documents, reapply the theme if asked, then either keep the user's unapplied
        /// edits or flush pending changes and reload.
        /// </summary>
        private void RequestRefreshCore(bool applyTheme, bool resetSelection)
        {
            if (resetSelection)
            {
                m_lastSelectedDocument = null;
                m_lastSelectedTarget = null;
                m_lastMultiSelectInfo = null;
            }

            // The nullable comparison is true only for an existing, hidden window; a missing
            // window counts as not hidden.
            m_temporarilyHiddenForNoDocuments = TryGetActiveDocumentSafe() == null && m_dockableWindow?.Visible == false;
            if (applyTheme)
            {
                ApplyCurrentTheme();
            }

            // Text the user typed and has not applied yet stays while the target is the same.
            if (m_panelControl?.HasUserEditedValues == true && string.Equals(m_lastTargetKey, ResolveCurrentTargetSafe().TargetKey, StringComparison.Ordinal))
            {
                // Returning here skips both the pending-change flush and the reload. With no panel
                // control, HasUserEditedValues == true is false, so the refresh always continues.
                return;
            }

            // Runs before RefreshPanel, so edits still pending are applied before the panel
            // reloads for the current target.
            ApplyPendingChangesBeforeContextSwitch();
            RefreshPanel();
        }

        /// <summary>
        /// Logs the transition reason, then runs whatever refresh was queued while opens were in
        /// progress.
        /// </summary>
        private void OnTransitionFlushReady(string reason)
        {
            LogState(reason);
            FlushDeferredRefresh();
        }

        /// <summary>
        /// Only kBefore maps to Before; every other value maps to After.
        /// </summary>
        private static EventTiming ToEventTiming(EventTimingEnum beforeOrAfter)
        {
            return beforeOrAfter == EventTimingEnum.kBefore ? EventTiming.Before : EventTiming.After;
        }

        /// <summary>
        /// The target the panel edits: the selected component(s) in that scope, else the document being edited.
        /// </summary>
        private PropertyTargetContext ResolveCurrentTarget()
        {
            if (m_currentScope == PropertyEditScope.SelectedComponent)
            {
                return ResolveSelectedComponentTarget();
            }

            // Active-document scope has no multi-selection, so any cached multi-select info is
            // dropped here.
            m_lastMultiSelectInfo = null;
            // An in-place edit document wins over the top-level one; for example, a part edited
            // inside an assembly becomes the target instead of the assembly.
            Document document = TryGetActiveEditDocument() ?? TryGetActiveDocumentSafe();
            if (document == null)
            {
                // Placeholder with no document and CanEdit false. Its key is the literal text
                // rather than an empty string, so it still compares as a stable key.
                return new PropertyTargetContext(null, "(No document open)", false, "(No document open)", ModelStateInfo.None);
            }

            // Switching documents clears the changed-since-update flag, so out-of-date mass from
            // the previous document does not carry over.
            if (!IsSameDocument(m_lastActiveDocument, document))
            {
                m_activeDocumentChangedSinceLastUpdate = false;
            }

            m_lastActiveDocument = document;
            return CreateTargetContext(document);
        }

        /// <summary>
        /// Any exception becomes a '(Not available)' placeholder with an empty key, so copy, paste
        /// and the refresh-key comparison need no catch of their own.
        /// </summary>
        private PropertyTargetContext ResolveCurrentTargetSafe()
        {
            try
            {
                return ResolveCurrentTarget();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Target resolution failed.", ex);
                return new PropertyTargetContext(null, "(Not available)", false, string.Empty, ModelStateInfo.None);
            }
        }

        private bool ShouldPollForTargetChanges()
        {
            // True only when the window is shown and the control exists and is not disposed; a
            // null window or control gives false.
            return m_dockableWindow?.Visible == true && m_panelControl is { IsDisposed: false };
        }

        /// <summary>The document edited in place (a part opened inside an assembly), where the host offers one.</summary>
        private Document? TryGetActiveEditDocument()
        {
            // Read by name through TryReadProperty, and any result that is not a Document, null
            // included, comes back as null.
            return TryReadProperty(m_inventorApp, "ActiveEditDocument") as Document;
        }

        private Document? TryResolveThemeTargetDocument()
        {
            // The loaded target's document decides the colors; with nothing loaded, the active
            // document does.
            return m_loadedTarget?.Document ?? TryGetActiveDocumentSafe();
        }

        /// <summary>
        /// Null on either side never matches, not even null against null. Distinct COM wrappers for
        /// the same document match by InternalName, ignoring case; a COM failure while reading the
        /// name counts as different.
        /// </summary>
        private static bool IsSameDocument(Document? left, Document? right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (ReferenceEquals(left, right))
            {
                return true;
            }

            try
            {
                return string.Equals(left.InternalName, right.InternalName, StringComparison.OrdinalIgnoreCase);
            }
            catch (COMException)
            {
                return false;
            }
        }
        /// <summary>
        /// Walks the selection and keeps one entry per distinct document or virtual component, with
        /// a parallel list holding each entry's virtual definition or null. Fewer than two distinct
        /// entries give null, so several faces of one part are not a multi-selection. A failing
        /// item is skipped; a failure while enumerating stops the walk but keeps what was gathered.
        /// </summary>
        private static MultiSelectInfo? TryResolveMultiSelectInfo(Inventor.SelectSet selectSet)
        {
            var docs = new System.Collections.Generic.List<Inventor.Document>();
            var contexts = new System.Collections.Generic.List<object?>(); // parallel: each doc may carry a per-selection proxy
            // Keys are full paths, display names, or 'Virtual|' plus a definition name, compared
            // case-insensitively.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                int count = selectSet.Count;
                // SelectSet is 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        var item = selectSet[i];
                        var occ = TryResolveOccurrenceFromSelection(item);
                        if (occ != null)
                        {
                            // A virtual-component occurrence yields its virtual definition (and a
                            // deduped pseudo key); any other occurrence yields its document with
                            // a null proxy while still being included in the multi-document set.
                            var virtualDef = TryGetVirtualDefinition(occ);
                            if (virtualDef != null)
                            {
                                // Fallback order is the definition display name, then the
                                // occurrence Name, then the loop index. For example, two unnamed
                                // virtuals at positions 2 and 5 get the keys 'Virtual|2' and
                                // 'Virtual|5'.
                                var defName = virtualDef.DisplayName ?? TryReadStringProperty(occ, "Name") ?? i.ToString();
                                var key = "Virtual|" + defName;
                                if (seen.Add(key))
                                {
                                    // If the definition's owning object is not a Document, the
                                    // virtual is dropped, but its key stays in seen, so later
                                    // selections of the same definition are dropped too.
                                    var parentDoc = virtualDef.Document as Inventor.Document;
                                    if (parentDoc != null)
                                    {
                                        docs.Add(parentDoc);
                                        contexts.Add(virtualDef);
                                    }
                                }
                                continue;
                            }

                            var doc = GetDocumentFromOccurrence(occ);
                            if (doc != null)
                            {
                                // Dedupe on the full FileName when set, else
                                // fall back to DisplayName — matches
                                // GetDocumentKey.
                                var key = string.IsNullOrWhiteSpace(doc.FullFileName)
                                    ? doc.DisplayName
                                    : doc.FullFileName;
                                // Several occurrences of one file count once; for example, two
                                // instances of the same bolt file add a single entry.
                                if (seen.Add(key))
                                {
                                    docs.Add(doc);
                                    contexts.Add(null); // model occurrence: no virtual proxy
                                }
                            }
                            continue;
                        }

                        // Items not reached through an occurrence can still name a document
                        // directly; they are deduplicated by the same path-or-display-name key.
                        var documentSelection = TryResolveDocumentFromSelection(item);
                        if (documentSelection != null)
                        {
                            var key = string.IsNullOrWhiteSpace(documentSelection.FullFileName)
                                ? documentSelection.DisplayName
                                : documentSelection.FullFileName;
                            if (seen.Add(key))
                            {
                                docs.Add(documentSelection);
                                contexts.Add(null); // not an occurrence: no virtual proxy
                            }
                        }
                    }
                    catch (COMException)
                    {
                        // Skip items that throw
                    }
                    catch (InvalidCastException)
                    {
                        // Skip non-compatible items
                    }
                }
            }
            catch (COMException ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveMultiSelectInfo failed while iterating SelectSet.", ex);
            }

            // Null here makes ResolvePasteTargets fall back to its single-target path.
            if (docs.Count < 2) return null;

            // Summary label: counts parts, assemblies and virtual
            // components separately; the name list shows file names
            // for documents and a "(virtual)" suffix for virtuals.
            int modelCount = 0, assyCount = 0, virtualCount = 0;
            var names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < docs.Count; i++)
            {
                var d = docs[i];
                // A non-null context marks a virtual. Every other entry is counted by document
                // type: assemblies in assyCount, and any other type in modelCount.
                bool isVirtual = contexts[i] != null;
                if (isVirtual)
                {
                    virtualCount++;
                    // Label shows a friendly "(virtual)" suffix
                    // rather than the raw document filename —
                    // virtuals derive their name from the
                    // parent's virtual-component store, which
                    // the doc filename can mislead about.
                    var virtualName = (contexts[i] as VirtualComponentDefinition)?.DisplayName
                        ?? TryReadStringProperty(contexts[i], "DisplayName")
                        ?? "virtual";
                    names.Add(virtualName + " (virtual)");
                    continue;
                }
                if (d.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject) assyCount++;
                else modelCount++;
                var display = string.IsNullOrWhiteSpace(d.FullFileName)
                    ? d.DisplayName
                    : System.IO.Path.GetFileName(d.FullFileName);
                names.Add(display);
            }

            // Return a null per-document context list when no selected
            // document resolved to a virtual occurrence — the dominant case — so
            // the controller's null fast-path stays intact.
            IReadOnlyList<object?>? perTargetContexts = contexts.Any(c => c != null) ? contexts : null;
            // For example, 3 parts, 1 assembly and 2 virtuals give '3 parts, 1 assy, 2 virtual'.
            string label = BuildMultiSelectSummaryLabel(modelCount, assyCount, virtualCount);
            return new MultiSelectInfo(docs, label, names, perTargetContexts);
        }

        /// <summary>
        /// Zero counts are left out of the joined text, and all three at zero produce an empty
        /// string.
        /// </summary>
        private static string BuildMultiSelectSummaryLabel(int partCount, int assyCount, int virtualCount = 0)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (partCount > 0)
                parts.Add(partCount == 1 ? "1 part" : $"{partCount} parts");
            if (assyCount > 0)
                parts.Add(assyCount == 1 ? "1 assy" : $"{assyCount} assys");
            if (virtualCount > 0)
                parts.Add(virtualCount == 1 ? "1 virtual" : $"{virtualCount} virtual");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Unwraps a selected object to the occurrence that owns it. It recurses through a curve
        /// segment's parent, a drawing curve's model geometry and five properties tried by name, in
        /// that order. Depth is capped at 10 to stop cycles between wrappers. Each failing probe is
        /// swallowed and the next is tried; null means nothing resolved.
        /// </summary>
        private static Inventor.ComponentOccurrence? TryResolveOccurrenceFromSelection(object selectedItem, int depth = 0)
        {
            const int maxDepth = 10;
            if (selectedItem == null || depth > maxDepth) return null;

            if (selectedItem is Inventor.ComponentOccurrence occurrence)
                return occurrence;

            if (selectedItem is Inventor.DrawingCurveSegment curveSegment)
                return TryResolveOccurrenceFromSelection(curveSegment.Parent, depth + 1);

            if (selectedItem is Inventor.DrawingCurve drawingCurve)
            {
                try
                {
                    var modelGeometry = drawingCurve.ModelGeometry;
                    // Skips a self-reference so the recursion does not revisit the same object.
                    if (modelGeometry != null && !ReferenceEquals(modelGeometry, selectedItem))
                    {
                        var resolved = TryResolveOccurrenceFromSelection(modelGeometry, depth + 1);
                        if (resolved != null)
                            return resolved;
                    }
                }
                catch
                {
                    // Ignore and continue through generic fallback probes.
                }
            }

            foreach (var memberName in new[]
                     {
                         "ContainingOccurrence",
                         "Occurrence",
                         "ComponentOccurrence",
                         "NativeOccurrence",
                         "NativeObject"
                     })
            {
                try
                {
                    // Reflection read on the runtime type; if the member does not exist, an
                    // exception is thrown and the catch below moves on to the next name.
                    var candidate = selectedItem.GetType().InvokeMember(
                        memberName,
                        BindingFlags.GetProperty,
                        null,
                        selectedItem,
                        null);

                    // Null or self results are skipped so the remaining names are still probed.
                    if (candidate == null || ReferenceEquals(candidate, selectedItem))
                        continue;

                    var resolved = TryResolveOccurrenceFromSelection(candidate, depth + 1);
                    if (resolved != null)
                        return resolved;
                }
                catch
                {
                    // Probe and move on. Different Inventor selection proxies expose different wrappers.
                }
            }

            return null;
        }

        /// <summary>
        /// A document target built here is marked editable and not virtual, and its key carries the
        /// model-state details detected for the document.
        /// </summary>
        private static PropertyTargetContext CreateTargetContext(Document document)
        {
            var modelState = DetectModelStateInfo(document);
            return new PropertyTargetContext(
                document,
                GetDocumentDisplayName(document),
                CanEdit: true,
                BuildTargetKey(document, modelState),
                modelState,
                false,
                null);
        }

        /// <summary>
        /// The key grows with context: the file key alone, then model-state scope and names, then
        /// the selection key. For example, C:\Work\A.ipt with no model-state scope and selection
        /// key 'Occurrence=A:1' gives 'C:\Work\A.ipt|Selection=Occurrence=A:1'.
        /// </summary>
        private static string BuildTargetKey(Document? document, ModelStateInfo modelStateInfo, string? selectionKey = null)
        {
            var docKey = GetDocumentKey(document);
            // A null document gives an empty key and ignores the selection key.
            if (document == null)
                return docKey;

            if (modelStateInfo == null || modelStateInfo.Scope == ModelStateScope.None)
            {
                return string.IsNullOrWhiteSpace(selectionKey)
                    ? docKey
                    : $"{docKey}|Selection={selectionKey}";
            }

            // Blank names are dropped before joining, so 'Master', '' and 'Short' become
            // 'Master|Short'; a null or empty array gives an empty list.
            var modelStateNames = modelStateInfo.ModelStateNames == null || modelStateInfo.ModelStateNames.Length == 0
                ? string.Empty
                : string.Join("|", modelStateInfo.ModelStateNames.Where(name => !string.IsNullOrWhiteSpace(name)));
            var key = $"{docKey}|ModelStateScope={modelStateInfo.Scope}|ModelStates={modelStateNames}";
            return string.IsNullOrWhiteSpace(selectionKey)
                ? key
                : $"{key}|Selection={selectionKey}";
        }

        /// <summary>
        /// An empty string stands for both a null document and an unsaved one.
        /// </summary>
        private static string GetDocumentFilePath(Document? document)
        {
            if (document == null)
                return string.Empty;

            if (string.IsNullOrWhiteSpace(document.FullFileName))
                return string.Empty;

            return document.FullFileName;
        }

        /// <summary>
        /// Saved documents are keyed by full path and unsaved ones by display name; the
        /// multi-select deduplication in TryResolveMultiSelectInfo applies the same rule inline.
        /// </summary>
        private static string GetDocumentKey(Document? document)
        {
            if (document == null)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(document.FullFileName))
                return document.FullFileName;

            return document.DisplayName;
        }

        /// <summary>
        /// Returns the file-name part of the path, for example 'Frame.iam', the display name when
        /// unsaved, or '(Not available)' for null.
        /// </summary>
        private static string GetDocumentDisplayName(Document? document)
        {
            if (document == null)
                return "(Not available)";

            if (!string.IsNullOrWhiteSpace(document.FullFileName))
                return Path.GetFileName(document.FullFileName);

            return document.DisplayName;
        }

        /// <summary>
        /// Tells occurrences of one document apart. For example, occurrence 'Bracket:2' with the
        /// model state Master gives 'Occurrence=Bracket:2|OccurrenceModelStates=Master'. Blank
        /// parts are omitted, and a null occurrence gives an empty string.
        /// </summary>
        private static string BuildOccurrenceSelectionKey(ComponentOccurrence? occurrence, ModelStateInfo? modelStateInfo)
        {
            if (occurrence == null)
                return string.Empty;

            var parts = new System.Collections.Generic.List<string>();
            var occurrenceName = TryReadStringProperty(occurrence, "Name");
            if (!string.IsNullOrWhiteSpace(occurrenceName))
                parts.Add($"Occurrence={occurrenceName}");

            if (modelStateInfo?.ModelStateNames != null && modelStateInfo.ModelStateNames.Length > 0)
            {
                var modelStateScope = string.Join("|", modelStateInfo.ModelStateNames.Where(name => !string.IsNullOrWhiteSpace(name)));
                if (!string.IsNullOrWhiteSpace(modelStateScope))
                    parts.Add($"OccurrenceModelStates={modelStateScope}");
            }

            return string.Join("|", parts);
        }

        /// <summary>
        /// Appends ' (All MS)' in selected-component scope and ' (MS)' otherwise, but only when a
        /// model-state scope applies and the name is not blank.
        /// </summary>
        private static string BuildDisplayName(string baseName, ModelStateInfo modelState, PropertyEditScope scope)
        {
            if (string.IsNullOrWhiteSpace(baseName) || modelState.Scope == ModelStateScope.None)
                return baseName;

            var scopeLabel = scope == PropertyEditScope.SelectedComponent ? " (All MS)" : " (MS)";
            return baseName + scopeLabel;
        }

        /// <summary>
        /// Reading ActiveDocument can throw inside the host; any failure is logged and treated as
        /// no document.
        /// </summary>
        private Document? TryGetActiveDocumentSafe()
        {
            try
            {
                return m_inventorApp.ActiveDocument;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Active document lookup failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Text for log lines: the path, the display name, '(null)', or '(error)' when reading the
        /// document fails.
        /// </summary>
        private static string GetSafeDocumentDescription(Document? document)
        {
            if (document == null)
                return "(null)";

            try
            {
                return string.IsNullOrWhiteSpace(document.FullFileName)
                    ? document.DisplayName
                    : document.FullFileName;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Document description lookup failed.", ex);
                return "(error)";
            }
        }

        /// <summary>
        /// Theme failures are logged and swallowed, so a refresh continues with the old colors.
        /// </summary>
        private void ApplyCurrentTheme()
        {
            try
            {
                ApplyThemeForTarget(TryResolveThemeTargetDocument());
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager theme update failed.", ex);
            }
        }

        /// <summary>
        /// Colors are derived from the host, the target document and the category it matches; they
        /// are discarded when no panel control exists.
        /// </summary>
        private void ApplyThemeForTarget(Document? targetDocument)
        {
            var matchedCategory = TryMatchCategory(targetDocument);
            var colors = ThemeHelper.GetPanelColors(m_inventorApp, targetDocument, matchedCategory);
            if (m_panelControl == null)
            {
                m_lastAppliedPanelColors = null;
                return;
            }

            // Identical colors skip ApplyTheme, so a refresh with an unchanged theme does not
            // restyle the control.
            if (ArePanelColorsEquivalent(m_lastAppliedPanelColors, colors))
                return;

            m_panelControl.ApplyTheme(colors);
            m_lastAppliedPanelColors = colors;
        }

        /// <summary>
        /// Compares by value over these 23 fields only; a change confined to any other member of
        /// PanelColors does not count as different.
        /// </summary>
        private static bool ArePanelColorsEquivalent(PanelColors? left, PanelColors? right)
        {
            if (ReferenceEquals(left, right))
                return true;

            if (left == null || right == null)
                return false;

            return left.Background == right.Background
                && left.SurfaceBackground == right.SurfaceBackground
                && left.HeaderBackground == right.HeaderBackground
                && left.ToolbarBackground == right.ToolbarBackground
                && left.ForegroundText == right.ForegroundText
                && left.HeaderText == right.HeaderText
                && left.LabelText == right.LabelText
                && left.TextBoxBackground == right.TextBoxBackground
                && left.TextBoxForeground == right.TextBoxForeground
                && left.ReadOnlyTextBoxBackground == right.ReadOnlyTextBoxBackground
                && left.ReadOnlyTextBoxForeground == right.ReadOnlyTextBoxForeground
                && left.ComboBoxBackground == right.ComboBoxBackground
                && left.ComboBoxForeground == right.ComboBoxForeground
                && left.EditorBorder == right.EditorBorder
                && left.ReadOnlyEditorBorder == right.ReadOnlyEditorBorder
                && left.Separator == right.Separator
                && left.Border == right.Border
                && left.ButtonBackground == right.ButtonBackground
                && left.ButtonForeground == right.ButtonForeground
                && left.ButtonBorder == right.ButtonBorder
                && left.ButtonHoverBackground == right.ButtonHoverBackground
                && left.ButtonPressedBackground == right.ButtonPressedBackground
                && left.Accent == right.Accent;
        }

        internal bool HasCopyPasteCache => m_copiedProperties.Count > 0;

        /// <summary>Properties can be copied from a part, an assembly or a virtual component.</summary>
        internal bool CanCopyPropertiesFromCurrentTarget() => CanCopyFrom(ResolveCurrentTargetSafe());

        /// <summary>
        /// A virtual component qualifies whatever its document type; a null document never
        /// qualifies.
        /// </summary>
        private static bool CanCopyFrom(PropertyTargetContext target) =>
            target.Document != null && (target.IsVirtual || IsPartOrAssembly(target.Document));

        /// <summary>
        /// Copies the settable properties of the current target: not read-only, present on the target and
        /// not varying across a multi-selection.
        /// </summary>
        internal void ExecutePropertyCopy()
        {
            PropertyTargetContext target = ResolveCurrentTargetSafe();
            if (!CanCopyFrom(target))
            {
                return;
            }

            // Replaces any earlier copy. Keeps only properties that are writable, present on the
            // target and not the varies marker, so a copy from a multi-selection holds only values
            // that do not vary across it.
            m_copiedProperties = ReadConfiguredPropertyValues(target.Document, target.VirtualDefinition)
                .Where(p => !p.IsReadOnly && p.Exists && !string.Equals(p.TextValue, VariesSentinel, StringComparison.Ordinal))
                .ToList();
            m_copiedSourceName = target.DisplayName;
            // For example, 7 kept properties from Bracket.ipt show '7 properties copied from
            // Bracket.ipt.' in the status bar.
            m_inventorApp.StatusBarText = $"{m_copiedProperties.Count} properties copied from {m_copiedSourceName}.";
            PropertyToolsLog.Write("PropertyPanelManager", $"Copied {m_copiedProperties.Count} properties from '{m_copiedSourceName}'.");
            PropertiesCopied?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pastes the copied properties the user keeps onto the selected components (or the active document)
        /// and shows what was written, skipped and refused.
        /// </summary>
        internal void ExecutePropertyPaste()
        {
            // Nothing is written without a cache or without a target, and cancelling the pick
            // dialog also ends the paste before any write.
            if (!HasCopyPasteCache)
            {
                return;
            }

            List<(Document Document, object VirtualDefinition)> targets = ResolvePasteTargets();
            if (targets.Count == 0)
            {
                return;
            }

            // Without a probe the owner is null, and ShowDialog(null) behaves like ShowDialog()
            // with no explicit owner.
            IWin32Window owner = m_inventorMainWindowProbe?.Invoke();
            List<PropertyPanelPropertyValue> selected;
            using (var dialog = new PropertiesPasteDialog(m_copiedProperties, m_copiedSourceName, targets.Count))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }

                // Indices are positions in m_copiedProperties, so the cache must stay unchanged
                // while the dialog is open.
                selected = dialog.SelectedIndices.Select(index => m_copiedProperties[index]).ToList();
            }

            PasteReport report = PasteProperties(targets, selected);
            using (var reportDialog = new PasteReportDialog(report))
            {
                reportDialog.ShowDialog(owner);
            }

            // Reloads the panel so the written values show; this also runs when every write was
            // skipped or failed.
            RefreshPanel();
        }

        /// <summary>
        /// Two or more selected items that resolve to at least two distinct entries become a
        /// multi-target paste. Otherwise a single selected item resolves to its own target, falling
        /// back to the current target. An empty result means there is nothing to paste onto.
        /// </summary>
        private List<(Document Document, object VirtualDefinition)> ResolvePasteTargets()
        {
            var targets = new List<(Document Document, object VirtualDefinition)>();
            SelectSet selectSet = TryGetActiveDocumentSafe()?.SelectSet;
            if (selectSet != null && selectSet.Count > 1 && TryResolveMultiSelectInfo(selectSet) is MultiSelectInfo multi)
            {
                for (int i = 0; i < multi.Documents.Count; i++)
                {
                    // A null VirtualDefinitions list gives every target a null definition, so each
                    // is written as a plain document.
                    targets.Add((multi.Documents[i], multi.VirtualDefinitions?[i]));
                }

                return targets;
            }

            // selectSet[1] is the lone item because SelectSet is 1-based. Several items on one
            // document also land here, through the current target.
            PropertyTargetContext target = selectSet != null && selectSet.Count == 1
                ? TryResolveTargetContextFromSelection(selectSet[1]) ?? ResolveCurrentTargetSafe()
                : ResolveCurrentTargetSafe();
            if (target.Document != null)
            {
                targets.Add((target.Document, target.VirtualDefinition));
            }

            return targets;
        }

        /// <summary>
        /// For each target, reads its configured properties keyed by Id and sorts every pasted
        /// property into one outcome: absent on the target, read-only file or property, failed
        /// write, or written. A failed write is recorded and the loop moves on to the next
        /// property.
        /// </summary>
        private PasteReport PasteProperties(IReadOnlyList<(Document Document, object VirtualDefinition)> targets, IReadOnlyList<PropertyPanelPropertyValue> properties)
        {
            var report = new PasteReport();
            foreach ((Document document, object virtualDefinition) in targets)
            {
                string fileName = virtualDefinition is VirtualComponentDefinition virtualComponent
                    ? virtualComponent.DisplayName + " (virtual)"
                    : GetDocumentDisplayName(document);
                // The file-level check applies only to real documents, and only while editing
                // read-only files is disallowed; virtual components skip it.
                bool fileReadOnly = virtualDefinition == null && IsFileReadOnly(document) && !m_allowEditingReadOnlyFiles;
                // ToDictionary throws on duplicate keys, so each target's configured list needs
                // unique Ids.
                var onTargetById = ReadConfiguredPropertyValues(document, virtualDefinition).ToDictionary(p => p.Id);
                foreach (PropertyPanelPropertyValue property in properties)
                {
                    if (!onTargetById.TryGetValue(property.Id, out PropertyPanelPropertyValue onTarget))
                    {
                        report.AddSkippedCategory(property, fileName);
                        continue;
                    }

                    if (fileReadOnly || onTarget.IsReadOnly)
                    {
                        report.AddSkippedReadOnly(property, fileName);
                        continue;
                    }

                    try
                    {
                        // When the pasted property has no expression, the target's expression is
                        // cleared in the loaded copy, so the write is compared against a plain
                        // value; otherwise the target's loaded state is passed as read.
                        PropertyPanelPropertyValue loaded = string.IsNullOrEmpty(property.ExpressionText)
                            ? onTarget with { ExpressionText = string.Empty }
                            : onTarget;
                        // Passes the target's current value as the loaded state and the copied
                        // value as the new one, limited to this single property Id.
                        ApplyConfiguredProperty(document, loaded, property, new[] { property.Id }, virtualDefinition);
                        report.AddWritten(property, fileName);
                    }
                    catch (Exception ex)
                    {
                        report.AddError(property, fileName, ex.Message);
                        PropertyToolsLog.Write("PropertyPanelManager", $"Pasting '{property.Name}' onto '{fileName}' failed.", ex);
                    }
                }
            }

            return report;
        }

        private void OnPropertiesCopyRequested(object sender, EventArgs e)
        {
            RunCopyPasteCommand(ExecutePropertyCopy, "Copying properties failed");
        }

        private void OnPropertiesPasteRequested(object sender, EventArgs e)
        {
            RunCopyPasteCommand(ExecutePropertyPaste, "Pasting properties failed");
        }

        /// <summary>
        /// Any failure is logged and shown in an error box titled 'Flow' instead of escaping into
        /// the panel's event.
        /// </summary>
        private static void RunCopyPasteCommand(Action command, string failureMessage)
        {
            try
            {
                command();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", failureMessage + ".", ex);
                MessageBox.Show(failureMessage + ":\n" + ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Accumulator for paste annotations. Splits caught writes
        /// into four categories: successful writes, skipped on the category
        /// policy gate, skipped on read-only gates, and write errors.
        /// Each category lives on the report so the dialog renders each
        /// in a consistent place regardless of the order in which the
        /// loop encountered them.
        /// </summary>
        private sealed class PasteReport
        {
            internal List<PasteWriteEntry> Written { get; } = new();
            internal List<PasteSkipEntry> SkippedCategory { get; } = new();
            internal List<PasteSkipEntry> SkippedReadOnly { get; } = new();
            internal List<PasteErrorEntry> Errors { get; } = new();

            internal void AddWritten(
                PropertyPanelPropertyValue p,
                string file) =>
                Written.Add(new PasteWriteEntry(p.DisplayName, FormatValue(p), file));

            internal void AddSkippedCategory(
                PropertyPanelPropertyValue p,
                string file) =>
                SkippedCategory.Add(new PasteSkipEntry(p.DisplayName, file));

            internal void AddSkippedReadOnly(
                PropertyPanelPropertyValue p,
                string file) =>
                SkippedReadOnly.Add(new PasteSkipEntry(p.DisplayName, file));

            internal void AddError(
                PropertyPanelPropertyValue p,
                string file,
                string message) =>
                Errors.Add(new PasteErrorEntry(p.DisplayName, file, message));

            /// <summary>
            /// Yes/No properties print as 'yes' or 'no'. Empty text prints '(empty)', so a cleared
            /// value is still visible in the report.
            /// </summary>
            private static string FormatValue(PropertyPanelPropertyValue p)
            {
                if (p.Type == PropertyPanelPropertyType.YesNo)
                    return p.BoolValue ? "yes" : "no";
                return string.IsNullOrEmpty(p.TextValue) ? "(empty)" : p.TextValue;
            }
        }

        /// <summary>
        /// Row data for the report: the property's display name and file, plus the written value or
        /// the error message where one applies.
        /// </summary>
        private readonly record struct PasteWriteEntry(
            string PropertyDisplayName,
            string Value,
            string FileName);

        private readonly record struct PasteSkipEntry(
            string PropertyDisplayName,
            string FileName);

        private readonly record struct PasteErrorEntry(
            string PropertyDisplayName,
            string FileName,
            string Message);

        /// <summary>
        /// Modal, resizable report dialog using the dialog theme palette —
        /// 12px padding, FormBackground + ContentBackground +
        /// ContentForeground. Closure is the explicit Close button
        /// (also wired to AcceptButton / CancelButton so Enter / Esc
        /// dismiss it). It is a one-shot summary of the user's
        /// just-finished paste.
        /// </summary>
        private sealed partial class PasteReportDialog : Form
        {
            private readonly PasteReport m_report;

            internal PasteReportDialog(PasteReport report)
            {
                // A null report is replaced by an empty one, so the dialog always has lists to
                // read.
                m_report = report ?? new PasteReport();

                Text = "Properties Paste — Report";
                FormBorderStyle = FormBorderStyle.Sizable;
                MinimizeBox = false;
                MaximizeBox = true;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                // Opens at a 640 by 480 client area; the user can shrink it down to 480 by 320 or
                // maximize it.
                ClientSize = new System.Drawing.Size(640, 480);
                MinimumSize = new System.Drawing.Size(480, 320);

                // Colors come from the dialog theme for the running host, not from the panel
                // colors.
                var dialogTheme = DialogTheme.Get(AddInServer.InventorApp);
                BackColor = dialogTheme.FormBackground;
                ForeColor = dialogTheme.ContentForeground;

                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    Padding = new Padding(12),
                };
                // Row 0 takes all the remaining height for the text, and row 1 sizes itself to the
                // Close button.
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                // Read-only multi-line rich text so the user can
                // scroll past the visible area if there are many rows.
                var rt = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = dialogTheme.ContentBackground,
                    ForeColor = dialogTheme.ContentForeground,
                    Font = new System.Drawing.Font("Segoe UI", 9f),
                    DetectUrls = false,
                    WordWrap = true,
                    Margin = new Padding(0, 0, 0, 10),
                };
                // The text is filled once, during construction.
                PopulateText(rt);
                layout.Controls.Add(rt, 0, 0);

                var actions = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    AutoSize = true,
                };
                // DialogResult OK closes the modal dialog on click without a separate handler.
                var closeBtn = new Button
                {
                    Text = "Close",
                    DialogResult = DialogResult.OK,
                    AutoSize = true,
                    Padding = new Padding(8, 2, 8, 2),
                    ForeColor = dialogTheme.ButtonForeground,
                    BackColor = dialogTheme.ButtonBackground,
                };
                // Flat style is used only in dark mode, where the themed border color then takes
                // effect; light mode keeps the standard button look.
                if (dialogTheme.IsDarkMode)
                {
                    closeBtn.FlatStyle = FlatStyle.Flat;
                    closeBtn.FlatAppearance.BorderColor = dialogTheme.ButtonBorder;
                }
                actions.Controls.Add(closeBtn);
                layout.Controls.Add(actions, 0, 1);

                Controls.Add(layout);
                AcceptButton = closeBtn;
                CancelButton = closeBtn;
            }
        }
    }
}
