/*
 * Picks the document, and optionally the occurrence or virtual component, that the property panel
 * should show, starting from the active document's selection and falling back step by step.
 * ResolveSelectedComponent tries multi-selection, then an occurrence-aware context, then a plain
 * document from the selected item. For drawings it then tries the browser tree, the drawing views
 * and the referenced models. Last come the cached target, the cached document and finally the
 * active document. The static helpers turn arbitrary COM selection objects into documents, first
 * by typed casts and then by late-bound property probes with depth limits. Cached COM objects are
 * checked by reading FullFileName inside try/catch before they are reused.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Inventor;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Resolves the target document from the SelectSet using multiple fallback strategies.
        /// </summary>
        private PropertyTargetContext ResolveSelectedComponentTarget()
        {
            // Reads ActiveDocument on every call rather than caching it, because the caches below
            // are validated against whatever document is active now.
            var activeDoc = m_inventorApp.ActiveDocument;

            // ActiveDocument may transiently return null.
            // Fall back to last known active document so the panel remains functional.
            if (activeDoc == null && m_lastActiveDocument != null)
            {
                try
                {
                    // Reading a COM property is the liveness probe: if the cached document was
                    // closed or released, this throws and the cache is dropped instead of being
                    // returned.
                    _ = m_lastActiveDocument.FullFileName;
                    activeDoc = m_lastActiveDocument;
                }
                catch
                {
                    m_lastActiveDocument = null;
                }
            }

            // Reached when nothing is active and the cached document was missing or dead; both
            // selection caches are cleared so a later document never inherits a stale target.
            if (activeDoc == null)
            {
                m_lastSelectedDocument = null;
                m_lastSelectedTarget = null;
                // The same placeholder text is used both as display name and as target key, so
                // every "no document" context compares equal to the others.
                return new PropertyTargetContext(
                    null,
                    "(No document open)",
                    false,
                    "(No document open)",
                    ModelStateInfo.None,
                    false,
                    null);
            }

            // When the active document differs from the previous one, the cached mass display and
            // its key are emptied so values computed for the previous document are not shown for
            // the new one.
            if (!IsSameDocument(m_lastActiveDocument, activeDoc))
            {
                m_activeDocumentChangedSinceLastUpdate = false;
                m_cachedMassDisplay = string.Empty;
                m_cachedMassTargetKey = string.Empty;
            }

            // Stored only after the comparison above, so the next call compares against this
            // call's document.
            m_lastActiveDocument = activeDoc;

            // Set only when the SelectSet held items that no strategy could map to a document; it
            // later suppresses the drawing-view and referenced-model fallbacks.
            var hadUnresolvedSelection = false;

            // Try SelectSet first.
            var selectSet = activeDoc.SelectSet;
            // SelectSet is 1-based, so Count >= 1 guarantees selectSet[1] below exists.
            if (selectSet != null && selectSet.Count >= 1)
            {
                // Multi-select is taken only when the panel control exists, has the option turned
                // on and more than one item is selected; otherwise the first item alone is used
                // even in a larger selection.
                if ((m_panelControl?.EnableMultiSelectEditing ?? false) && selectSet.Count > 1)
                {
                    // A null result means the selection could not be treated as a group, and
                    // resolution continues with the first item as for a single selection.
                    var multiSelectInfo = TryResolveMultiSelectInfo(selectSet);
                    if (multiSelectInfo != null)
                    {
                        m_lastMultiSelectInfo = multiSelectInfo;
                        // The first document of the group stands for the whole selection, both in
                        // the document cache and as the base of the target context.
                        var representativeDocument = multiSelectInfo.Documents[0];
                        m_lastSelectedDocument = representativeDocument;
                        var representativeContext = CreateTargetContext(representativeDocument);
                        // Extends the representative key so the panel sees a new target whenever
                        // the group changes; for example, key "K", summary "3 parts" and three
                        // documents give "K|MultiSelect=3 parts|Count=3".
                        var multiSelectKey = string.Concat(
                            representativeContext.TargetKey,
                            "|MultiSelect=",
                            multiSelectInfo.SummaryLabel,
                            "|Count=",
                            multiSelectInfo.Documents.Count);
                        // Copies the representative context and changes only its TargetKey, so
                        // document, display name and model state still come from the first
                        // document.
                        m_lastSelectedTarget = representativeContext with { TargetKey = multiSelectKey };
                        return m_lastSelectedTarget;
                    }
                }

                // Cleared whenever the single-selection path runs, including when multi-select was
                // enabled but could not be resolved, so stale group info never outlives the
                // selection it described.
                m_lastMultiSelectInfo = null;
                // Resolve the active selection (SelectSet[1] in 1-based indexing).
                var selectedItem = selectSet[1];
                // Tried before the plain document lookup because it keeps occurrence detail such
                // as model state and virtual components, which a bare document would lose.
                var targetContext = TryResolveTargetContextFromSelection(selectedItem);
                if (targetContext != null)
                {
                    PropertyToolsLog.Write("PropertyPanelManager",
                        $"ResolveSelectedComponent: SelectSet.Count={selectSet.Count}, itemType={selectedItem?.GetType().Name ?? "(null)"}, resolved={targetContext.Document?.DisplayName ?? "(null)"}, targetKey={targetContext.TargetKey}");
                    m_lastSelectedDocument = targetContext.Document;
                    m_lastSelectedTarget = targetContext;
                    return targetContext;
                }

                // Handles selections that are not occurrences, such as drawing views, curves or
                // component definitions, and yields only a document-level context.
                var resolvedDocument = TryResolveDocumentFromSelection(selectedItem);
                PropertyToolsLog.Write("PropertyPanelManager",
                    $"ResolveSelectedComponent: SelectSet.Count={selectSet.Count}, itemType={selectedItem?.GetType().Name ?? "(null)"}, resolved={resolvedDocument?.DisplayName ?? "(null)"}");
                // On success both caches are updated so the cached fallbacks further down can
                // reuse this result while the selection is empty.
                if (resolvedDocument != null)
                {
                    m_lastSelectedDocument = resolvedDocument;
                    m_lastSelectedTarget = CreateTargetContext(resolvedDocument);
                    return m_lastSelectedTarget;
                }

                // SelectSet had items but none resolved — signal to skip drawing fallbacks that
                // could override the explicit selection.
                hadUnresolvedSelection = true;
            }
            else
            {
                // An empty or missing SelectSet clears the multi-select info; the single-target
                // caches are left intact so the cached fallbacks below can still use them.
                m_lastMultiSelectInfo = null;
            }

            // For drawing documents: the SelectSet is drawing-local, not model-component-local.
            // Resolution order (each step yields to the previous one when it succeeds):
            //   1. Drawing browser: finds which model is selected in the drawing
            //      document's own browser tree.
            //   2. Drawing view:    used only when no unresolved SelectSet item was present.
            //   3. ReferencedDocuments: models referenced by the drawing, preferring one
            //      that has an active selection.
            if (activeDoc.DocumentType == DocumentTypeEnum.kDrawingDocumentObject)
            {
                // Drawings reach this point either with an empty SelectSet or with an item that
                // failed to resolve; both cases are logged to tell them apart.
                PropertyToolsLog.Write("PropertyPanelManager", $"ResolveSelectedComponent: drawing document — hadUnresolvedSelection={hadUnresolvedSelection}.");

                // The browser node selection is honoured even when an unresolved SelectSet item
                // exists, because it reflects an explicit pick in the drawing's own tree.
                var browserResolved = TryResolveFromDrawingBrowser(activeDoc);
                if (browserResolved != null)
                {
                    PropertyToolsLog.Write("PropertyPanelManager",
                        $"ResolveSelectedComponent: drawing browser resolved to '{browserResolved.DisplayName}'.");
                    m_lastSelectedDocument = browserResolved;
                    m_lastSelectedTarget = CreateTargetContext(browserResolved);
                    return m_lastSelectedTarget;
                }

                // With an unresolved item present, the view and referenced-model guesses are
                // skipped, so an explicit selection is not replaced by an unrelated model from the
                // sheet.
                if (!hadUnresolvedSelection)
                {
                    // Finds the first part or assembly shown in a view, searching the active sheet
                    // before the other sheets.
                    var viewResolved = TryResolveModelDocumentFromDrawingViews(activeDoc);
                    if (viewResolved != null)
                    {
                        PropertyToolsLog.Write("PropertyPanelManager",
                            $"ResolveSelectedComponent: drawing view resolved to '{viewResolved.DisplayName}'.");
                        // Fills only empty caches and then returns the cached target; if an
                        // earlier target exists, that target is returned unchanged and the view
                        // result serves only as a fallback for empty caches.
                        if (m_lastSelectedDocument == null) m_lastSelectedDocument = viewResolved;
                        if (m_lastSelectedTarget == null) m_lastSelectedTarget = CreateTargetContext(viewResolved);
                        return m_lastSelectedTarget;
                    }

                    // Reached only when no view yields a part or assembly; it uses the drawing's
                    // referenced documents instead.
                    var refDoc = TryResolveSelectedFromDrawing(activeDoc);
                    if (refDoc != null)
                    {
                        PropertyToolsLog.Write("PropertyPanelManager",
                            $"ResolveSelectedComponent: drawing model resolved to '{refDoc.DisplayName}'.");
                        if (m_lastSelectedDocument == null) m_lastSelectedDocument = refDoc;
                        if (m_lastSelectedTarget == null) m_lastSelectedTarget = CreateTargetContext(refDoc);
                        return m_lastSelectedTarget;
                    }
                }
                else
                {
                    PropertyToolsLog.Write("PropertyPanelManager",
                        "ResolveSelectedComponent: all drawing fallbacks skipped — active unresolved SelectSet item present.");
                }
            }

            // With no fresh resolution, the last target stays on screen as long as its document is
            // still reachable, so clearing a selection does not blank the panel.
            if (m_lastSelectedTarget?.Document != null)
            {
                try
                {
                    // Check if late-bound proxy is still alive by accessing a COM property
                    _ = m_lastSelectedTarget.Document.FullFileName;
                    // The context is returned as is, keeping its key, model state and virtual
                    // definition from when it was built.
                    return m_lastSelectedTarget;
                }
                catch
                {
                    m_lastSelectedTarget = null;
                }
            }

            // Reached when there was no cached target or it went stale; the cached document is
            // then rebuilt into a plain document context.
            if (m_lastSelectedDocument != null)
            {
                try
                {
                    // Check if late-bound proxy is still alive by accessing a COM property
                    _ = m_lastSelectedDocument.FullFileName;
                    // The rebuilt context is document-level only, so occurrence details such as
                    // model state are not recovered here.
                    m_lastSelectedTarget = CreateTargetContext(m_lastSelectedDocument);
                    return m_lastSelectedTarget;
                }
                catch
                {
                    // The cached document is no longer valid; fall through to the active document.
                    m_lastSelectedDocument = null;
                    m_lastSelectedTarget = null;
                }
            }

            // Final fallback: show info for the active document itself.
            PropertyToolsLog.Write("PropertyPanelManager",
                $"ResolveSelectedComponent: final fallback to active document '{activeDoc?.DisplayName ?? "(null)"}'.");
            // The result is not cached in m_lastSelectedTarget, so the active document never takes
            // the place of a remembered selection.
            return CreateTargetContext(activeDoc);
        }

        // Resolves the model shown in the views of a drawing document.
        // The active sheet is checked first, then the remaining sheets.
        private static Document TryResolveModelDocumentFromDrawingViews(Document drawingDocument)
        {
            // Any failure here ends with null so the caller can move on to its next strategy.
            try
            {
                // The caller has already checked DocumentType, but the cast can still fail, which
                // is handled by the InvalidCastException handler below.
                var drawingDoc = (DrawingDocument)drawingDocument;
                var activeSheet = drawingDoc.ActiveSheet;
                if (activeSheet != null)
                {
                    var result = TryResolveFromSheetViews(activeSheet);
                    if (result != null)
                    {
                        return result;
                    }
                }

                // Sheets are scanned in collection order after the active sheet, and the first
                // sheet with a usable view wins.
                foreach (Sheet sheet in drawingDoc.Sheets)
                {
                    // Casting both sides to object makes this a reference comparison, so the
                    // active sheet already scanned above is not scanned twice.
                    if ((object)sheet == (object)activeSheet)
                    {
                        continue;
                    }

                    var result = TryResolveFromSheetViews(sheet);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            catch (InvalidCastException)
            {
                // Not a DrawingDocument despite DocumentType check; safe to ignore and try other methods.
            }
            catch (COMException ex)
            {
                // COM errors and other exceptions are logged the same way; only the cast failure
                // is passed over without a log entry.
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveModelDocumentFromDrawingViews failed.", ex);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveModelDocumentFromDrawingViews failed.", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the first view on the sheet whose referenced document is a part or assembly, in
        /// DrawingViews order, or null when none qualifies.
        /// </summary>
        private static Document TryResolveFromSheetViews(Sheet sheet)
        {
            try
            {
                // Each view is probed in its own try block, so one broken view does not stop the
                // scan of the remaining views.
                foreach (DrawingView view in sheet.DrawingViews)
                {
                    try
                    {
                        // DrawingView.ReferencedDocumentDescriptor -> DocumentDescriptor.ReferencedDocument
                        object descriptor = view.GetType().InvokeMember(
                            "ReferencedDocumentDescriptor",
                            BindingFlags.GetProperty,
                            null, view, null);
                        // A view without a descriptor references no model and is skipped.
                        if (descriptor == null)
                        {
                            continue;
                        }

                        // Read late-bound like the descriptor itself, so a COM object that does
                        // not expose the typed interface can still be probed.
                        object referencedDoc = descriptor.GetType().InvokeMember(
                            "ReferencedDocument",
                            BindingFlags.GetProperty,
                            null, descriptor, null);

                        var doc = referencedDoc as Document;
                        // Only parts and assemblies count; a view that references any other
                        // document type is passed over and the next view is tried.
                        if (doc != null && (doc.DocumentType == DocumentTypeEnum.kPartDocumentObject ||
                                            doc.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject))
                        {
                            PropertyToolsLog.Write("PropertyPanelManager",
                                $"TryResolveFromSheetViews: resolved view '{view.Name}' to '{doc.DisplayName}'.");
                            return doc;
                        }
                    }
                    catch (MissingMethodException)
                    {
                        // Member not available through late binding; try the next view.
                    }
                    catch (TargetInvocationException)
                    {
                        // The COM member invocation failed; try the next view.
                    }
                    catch (COMException)
                    {
                        // View is inactive, deleted, or otherwise unavailable — skip.
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the DrawingViews enumeration itself, which the per-view
                // handlers do not cover.
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveFromSheetViews failed.", ex);
            }
            return null;
        }

        // Reads the currently selected node from the drawing document browser when available.
        private static Document TryResolveFromDrawingBrowser(Document drawingDocument)
        {
            // Walks the active browser pane from its top node, looking for the first selected node
            // that maps to a document.
            try
            {
                // Each step of the chain BrowserPanes, ActivePane, TopNode is read late-bound, and
                // a null at any step ends the search with null.
                object browserPanes = drawingDocument.GetType().InvokeMember(
                    "BrowserPanes",
                    BindingFlags.GetProperty,
                    null, drawingDocument, null);
                if (browserPanes == null) return null;

                object activePane = browserPanes.GetType().InvokeMember(
                    "ActivePane",
                    BindingFlags.GetProperty,
                    null, browserPanes, null);
                if (activePane == null) return null;

                object topNode = activePane.GetType().InvokeMember(
                    "TopNode",
                    BindingFlags.GetProperty,
                    null, activePane, null);
                if (topNode == null) return null;

                // The search starts at depth 0, which counts against the nesting limit of the
                // recursive walk.
                return TryFindSelectedDocumentInBrowserNodes(topNode, 0);
            }
            catch (MissingMethodException)
            {
                // A missing member or a failed COM invocation is treated as "no browser selection"
                // without logging; only other exceptions are logged.
                return null;
            }
            catch (TargetInvocationException)
            {
                return null;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveFromDrawingBrowser failed.", ex);
                return null;
            }
        }

        // DFS search for the currently selected model node in browser tree.
        // Limited depth to avoid runaway traversal on very large trees.
        private static Document TryFindSelectedDocumentInBrowserNodes(object parentNode, int depth = 0)
        {
            // Depth-first, pre-order walk; the limit check comes first, so the children of nodes
            // down to depth 20 are searched and deeper levels return null.
            if (depth > 20 || parentNode == null) return null;

            try
            {
                object children = parentNode.GetType().InvokeMember(
                    "BrowserNodes",
                    BindingFlags.GetProperty,
                    null, parentNode, null);
                if (children == null) return null;

                // The local named id holds the child count; a null Count converts to 0, so the
                // loop below then does nothing.
                int id = Convert.ToInt32(children.GetType().InvokeMember(
                    "Count",
                    BindingFlags.GetProperty,
                    null, children, null));

                // Browser node collections are indexed from 1, so the loop runs from 1 through the
                // count inclusive.
                for (int i = 1; i <= id; i++)
                {
                    try
                    {
                        // Both InvokeMethod and GetProperty are passed so that Item binds whether
                        // the collection exposes it as a method or as an indexed property.
                        object child = children.GetType().InvokeMember(
                            "Item",
                            BindingFlags.InvokeMethod | BindingFlags.GetProperty,
                            null, children, new object[] { i });
                        if (child == null) continue;

                        // If Selected cannot be read, the whole node is skipped, including its
                        // subtree, and the walk continues with the next sibling.
                        bool hasSelected = false;
                        try
                        {
                            hasSelected = Convert.ToBoolean(child.GetType().InvokeMember(
                                "Selected",
                                BindingFlags.GetProperty,
                                null, child, null));
                        }
                        catch
                        {
                            continue;
                        }

                        // A selected node that fails to resolve is not final: the walk still
                        // descends into its children below.
                        if (hasSelected)
                        {
                            try
                            {
                                object nativeObject = child.GetType().InvokeMember(
                                    "NativeObject",
                                    BindingFlags.GetProperty,
                                    null, child, null);
                                // NativeObject is passed to the general selection resolver, so an
                                // occurrence, a definition or a document behind the node can all
                                // resolve.
                                if (nativeObject != null)
                                {
                                    PropertyToolsLog.Write("PropertyPanelManager",
                                        $"TryFindSelectedDocumentInBrowserNodes: selected node nativeObject type={nativeObject.GetType().Name}");
                                    var resolved = TryResolveDocumentFromSelection(nativeObject);
                                    if (resolved != null) return resolved;
                                }
                            }
                            catch (MissingMethodException)
                            {
                                // NativeObject not available through late binding; fall through.
                            }
                            catch (TargetInvocationException)
                            {
                                // The COM member invocation failed; fall through.
                            }
                            catch (COMException)
                            {
                                // Object was deleted or is inaccessible — skip and continue.
                            }
                        }

                        // Defaults to true so that a node whose Expanded state cannot be read is
                        // still searched.
                        bool expanded = true;
                        try
                        {
                            expanded = Convert.ToBoolean(child.GetType().InvokeMember(
                                "Expanded",
                                BindingFlags.GetProperty,
                                null, child, null));
                        }
                        catch
                        {
                            // Assume expanded if unknown, which allows browser traversal continuation.
                        }

                        // Collapsed nodes are not entered, so a selected node hidden under a
                        // collapsed parent is not found by this walk.
                        if (expanded)
                        {
                            var result = TryFindSelectedDocumentInBrowserNodes(child, depth + 1);
                            if (result != null) return result;
                        }
                    }
                    catch
                    {
                        // Ignore individual node issues but continue DFS.
                    }
                }
            }
            catch (MissingMethodException)
            {
                // BrowserNodes not available through late binding; the caller tries other strategies.
            }
            catch (TargetInvocationException)
            {
                // The COM member invocation failed. Return null gracefully.
            }
            catch (COMException)
            {
                // Node was deleted or is inaccessible — return null gracefully.
            }

            return null;
        }

        // Resolves a model referenced by the drawing, preferring one with an active selection.
        private static Document TryResolveSelectedFromDrawing(Document drawingDocument)
        {
            // Any failure while reading the collection logs and returns null, discarding models
            // found so far.
            try
            {
                // Reads ReferencedDocuments on the drawing to locate the model documents.
                Document firstModel = null;
                // firstModel holds the first part or assembly found, and activeModel the first one
                // whose own SelectSet was non-empty.
                Document activeModel = null;

                // ReferencedDocuments, Count and Item are all read late-bound, matching the other
                // drawing probes.
                object referencedDocs = drawingDocument.GetType().InvokeMember(
                    "ReferencedDocuments",
                    BindingFlags.GetProperty,
                    null, drawingDocument, null);
                if (referencedDocs == null) return null;

                // A null Count converts to 0, which leaves both candidates null and returns null.
                int count = Convert.ToInt32(referencedDocs.GetType().InvokeMember(
                    "Count",
                    BindingFlags.GetProperty,
                    null, referencedDocs, null));

                // The collection is 1-based, so the loop runs from 1 through the count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    object item = referencedDocs.GetType().InvokeMember(
                        "Item",
                        BindingFlags.InvokeMethod | BindingFlags.GetProperty,
                        null, referencedDocs, new object[] { i });

                    var doc = item as Document;
                    if (doc == null) continue;

                    // Documents of any other type are skipped and can never become a candidate.
                    DocumentTypeEnum type = doc.DocumentType;
                    if (type != DocumentTypeEnum.kAssemblyDocumentObject &&
                        type != DocumentTypeEnum.kPartDocumentObject) continue;

                    // The first qualifying model is kept as the fallback even if its SelectSet
                    // later fails to read.
                    if (firstModel == null) firstModel = doc;

                    // Check SelectSet on the model document to determine active state.
                    try
                    {
                        // Failures reading one model's selection are swallowed so the remaining
                        // referenced models are still examined.
                        var selectSet = doc.SelectSet;
                        if (selectSet != null && selectSet.Count >= 1)
                        {
                            var selectedItem = selectSet[1];

                            // The selected item may resolve to a different document, such as a
                            // subcomponent; if it resolves to nothing, the model holding the
                            // selection is used instead.
                            var resolved = TryResolveDocumentFromSelection(selectedItem) ?? doc;
                            // Only the first model with a selection is kept; selections in later
                            // models do not override it.
                            if (activeModel == null)
                            {
                                activeModel = resolved;
                            }
                        }
                    }
                    catch { }
                }

                // Prefer the model with an active selection, otherwise the first referenced model.
                return activeModel ?? firstModel;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveSelectedFromDrawing failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Tries to resolve an Inventor Document from a selected object.
        /// Supports both typed access and late-binding fallbacks.
        /// </summary>
        private static Document TryResolveDocumentFromSelection(object selectedItem, int depth = 0)
        {
            // Caps the nested probes at depth 10; depth grows by one each time a probed value is
            // resolved in turn, and a null input returns null at once.
            if (depth > 10 || selectedItem == null) return null;

            // Try typed access first
            var doc = selectedItem as Document;
            // A document passes through unchanged, which also ends each recursive chain that
            // reaches one.
            if (doc != null) return doc;

            try
            {
                // Typed component definitions give their owning document directly, so no late
                // binding is needed.
                var partDef = selectedItem as Inventor.PartComponentDefinition;
                if (partDef != null)
                {
                    return partDef.Document as Document;
                }

                var asmDef = selectedItem as Inventor.AssemblyComponentDefinition;
                if (asmDef != null)
                {
                    return asmDef.Document as Document;
                }

                // Other ComponentDefinition-shaped selections: read the Document property dynamically.
                var selectedTypeName = selectedItem.GetType().Name;
                // Only objects whose runtime type name contains ComponentDefinition get the
                // late-bound Document read; all others go on to the native-object probes.
                if (selectedTypeName.Contains("ComponentDefinition"))
                {
                    object compDefDocument = selectedItem.GetType().InvokeMember(
                        "Document",
                        BindingFlags.GetProperty,
                        null, selectedItem, null);
                    var compDefDoc = compDefDocument as Document;
                    if (compDefDoc != null)
                    {
                        return compDefDoc;
                    }
                }
            }
            catch { }

            // Late-bound access to the native object behind proxies.
            string[] propertyNames = { "NativeOccurrence", "NativeObject" };
            // NativeOccurrence is tried before NativeObject, and the first one that resolves wins;
            // a probe that resolves to nothing lets the next one be tried.
            foreach (var propName in propertyNames)
            {
                try
                {
                    object val = selectedItem.GetType().InvokeMember(
                        propName,
                        BindingFlags.GetProperty,
                        null, selectedItem, null);
                    // The reference check stops an object that returns itself from recursing at
                    // once; longer cycles are cut off by the depth limit.
                    if (val != null && val != selectedItem)
                    {
                        var result = TryResolveDocumentFromSelection(val, depth + 1);
                        if (result != null) return result;
                    }
                }
                catch { }
            }

            // Direct late-bound: Document, ModelDocument or ReferencedDocument property
            string[] docPropertyNames = { "Document", "ModelDocument", "ReferencedDocument" };
            // These probes run before the occurrence checks below, so any object exposing one of
            // these properties as a Document is resolved here and never through an occurrence.
            foreach (var propName in docPropertyNames)
            {
                try
                {
                    object val = selectedItem.GetType().InvokeMember(
                        propName,
                        BindingFlags.GetProperty,
                        null, selectedItem, null);
                    var result = val as Document;
                    if (result != null) return result;
                }
                catch { }
            }

            // DrawingView.ReferencedDocumentDescriptor
            var drawingView = selectedItem as DrawingView;
            // Typed read of the view's descriptor; unlike the probes around it, this one is not
            // inside a try block.
            if (drawingView != null)
            {
                // A view whose descriptor is null, or whose referenced document is not a Document,
                // returns null here without trying the later probes.
                var descriptor = drawingView.ReferencedDocumentDescriptor;
                return descriptor?.ReferencedDocument as Document;
            }

            // DrawingCurveSegment / DrawingCurve: resolve through the parent curve or the model geometry.
            var curveSeg = selectedItem as DrawingCurveSegment;
            // A segment is resolved through its parent curve, which then reaches the curve branch
            // below.
            if (curveSeg != null)
            {
                return TryResolveDocumentFromSelection(curveSeg.Parent, depth + 1);
            }

            // A curve resolves through the model geometry it was projected from, for example an
            // edge of a part.
            var drawingCurve = selectedItem as DrawingCurve;
            if (drawingCurve != null)
            {
                try
                {
                    // A null or unreadable ModelGeometry lets resolution continue with the
                    // occurrence probes.
                    if (drawingCurve.ModelGeometry != null)
                    {
                        return TryResolveDocumentFromSelection(drawingCurve.ModelGeometry, depth + 1);
                    }
                }
                catch { }
            }

            // Occurrences resolve through their definition's document, not through any document
            // property of the occurrence itself.
            var selfOcc = selectedItem as ComponentOccurrence;
            if (selfOcc != null)
            {
                return GetDocumentFromOccurrence(selfOcc);
            }

            // Try ContainingOccurrence as another dynamic member access path.
            try
            {
                // ContainingOccurrence is present on objects that live inside an occurrence, so
                // the containing component's document can be reached.
                object valCo = selectedItem.GetType().InvokeMember(
                    "ContainingOccurrence",
                    BindingFlags.GetProperty,
                    null, selectedItem, null);
                var coResult = valCo as ComponentOccurrence;
                if (coResult != null) return GetDocumentFromOccurrence(coResult);
                // Any non-null value ends resolution here, even if the nested call returns null,
                // so the later probes are not tried.
                if (valCo != null)
                {
                    return TryResolveDocumentFromSelection(valCo, depth + 1);
                }
            }
            catch { }

            // Occurrence and ComponentOccurrence are probed in order; the first that yields a
            // non-null value decides the result.
            string[] occPropertyNames = { "Occurrence", "ComponentOccurrence" };
            foreach (var propName in occPropertyNames)
            {
                try
                {
                    object val = selectedItem.GetType().InvokeMember(
                        propName,
                        BindingFlags.GetProperty,
                        null, selectedItem, null);
                    var valOcc = val as ComponentOccurrence;
                    if (valOcc != null)
                    {
                        return GetDocumentFromOccurrence(valOcc);
                    }
                    // As with ContainingOccurrence, a non-occurrence value is resolved in turn and
                    // its result, null included, is returned without trying the next name.
                    if (val != null && val != selectedItem)
                    {
                        return TryResolveDocumentFromSelection(val, depth + 1);
                    }
                }
                catch { }
            }

            // Definition
            try
            {
                // Definition is the last probe; a definition that resolves to nothing yields null.
                object def = selectedItem.GetType().InvokeMember(
                    "Definition",
                    BindingFlags.GetProperty,
                    null, selectedItem, null);
                if (def != null && def != selectedItem)
                {
                    return TryResolveDocumentFromSelection(def, depth + 1);
                }
            }
            catch { }

            // Reached when no typed cast matched and no probe returned a usable value.
            return null;
        }

        /// <summary>
        /// Resolves through the occurrence's definition, returning null when the occurrence is null
        /// or its definition cannot be read.
        /// </summary>
        private static Document GetDocumentFromOccurrence(ComponentOccurrence occ)
        {
            if (occ == null) return null;
            try
            {
                var def = occ.Definition;
                // Starts a new depth count at 0 instead of continuing the caller's count.
                return TryResolveDocumentFromSelection(def);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Reports whether the occurrence's definition is a virtual component definition; a null
        /// occurrence or an unreadable definition gives false.
        /// </summary>
        private static bool IsVirtualOccurrence(ComponentOccurrence occ)
        {
            if (occ == null) return false;
            try
            {
                return occ.Definition is VirtualComponentDefinition;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Same test as IsVirtualOccurrence but returns the definition itself, or null when the
        /// occurrence is not virtual or cannot be read.
        /// </summary>
        private static VirtualComponentDefinition TryGetVirtualDefinition(ComponentOccurrence occ)
        {
            if (occ == null) return null;
            try
            {
                return occ.Definition as VirtualComponentDefinition;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Builds a target for a virtual component; the parent assembly serves as the document and
        /// the virtual definition is passed along as the target's definition.
        /// </summary>
        private static PropertyTargetContext CreateVirtualTargetContext(
            ComponentOccurrence occ,
            Document parentAssembly,
            VirtualComponentDefinition virtualDefinition)
        {
            // Name fallback: the definition's DisplayName, then the occurrence's Name, then the
            // literal "Virtual".
            var name = virtualDefinition.DisplayName
                ?? TryReadStringProperty(occ, "Name")
                ?? "Virtual";
            // For example a virtual component named Bolt is shown as "Bolt (virtual)".
            var displayName = name + " (virtual)";

            // Key by parent assembly and occurrence name.
            var selectionKey = "Virtual|Parent=" + GetDocumentKey(parentAssembly)
                + "|Occurrence=" + name;

            // Virtual components always get an empty model state.
            var modelStateInfo = ModelStateInfo.None;

            // Unlike the occurrence target below, the key here is used as given and not passed
            // through BuildTargetKey.
            return new PropertyTargetContext(
                parentAssembly,
                displayName,
                true,
                selectionKey,
                modelStateInfo,
                true,
                virtualDefinition);
        }

        /// <summary>
        /// Builds an occurrence-aware target, returning null when the item maps to no occurrence or
        /// the occurrence maps to no document, so the caller falls back to the plain document
        /// lookup.
        /// </summary>
        private static PropertyTargetContext TryResolveTargetContextFromSelection(object selectedItem)
        {
            // Only occurrences lead to a context here; drawing views, curves and documents return
            // null at this step.
            var occurrence = TryResolveOccurrenceFromSelection(selectedItem);
            if (occurrence == null)
            {
                return null;
            }

            // Virtual occurrences target the parent assembly together with the virtual definition.
            var virtualDef = TryGetVirtualDefinition(occurrence);
            if (virtualDef != null)
            {
                // Virtual occurrences use the definition's Document as the parent assembly; if
                // that is null, the occurrence is handled like an ordinary one.
                var virtualParentDoc = virtualDef.Document as Document;
                if (virtualParentDoc != null)
                {
                    return CreateVirtualTargetContext(occurrence, virtualParentDoc, virtualDef);
                }
            }

            // Reads the document through the occurrence's definition, the same path used by the
            // plain document lookup.
            var targetDocument = GetDocumentFromOccurrence(occurrence);
            if (targetDocument == null)
            {
                return null;
            }

            // Model state comes from the occurrence, so two occurrences of one file in different
            // model states get different targets.
            var modelStateInfo = DetectOccurrenceModelStateInfo(occurrence, targetDocument);
            var selectionKey = BuildOccurrenceSelectionKey(occurrence, modelStateInfo);

            // The display name comes from the document, not the occurrence, while the key combines
            // document, model state and the occurrence selection key.
            return new PropertyTargetContext(
                targetDocument,
                GetDocumentDisplayName(targetDocument),
                true,
                BuildTargetKey(targetDocument, modelStateInfo, selectionKey),
                modelStateInfo,
                false,
                null);
        }
    }
}
