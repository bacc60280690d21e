/*
 * Implements a toggle command that, while active, runs an Inventor interaction in the graphics
 * view and shows a tooltip with properties of whatever the cursor is over. Mouse moves are
 * throttled by time and distance. Each accepted move casts a ray into the active part or assembly,
 * picks the nearest visible hit and resolves it to a document and highlight entity according to
 * the document's selection priority. It then highlights the matching occurrences and builds
 * tooltip text from an optional BOM quantity line plus configured or default properties.
 * Per-session dictionaries cache BOM lines, design-tracking values and property values; StopHover
 * clears them, and the settings hooks clear the ones their option affects. A left click pins a
 * copy of the current tooltip at the hit point, a right click opens a menu, and ending the
 * interaction tears everything down in one place.
 */
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Inventor;
using Point = Inventor.Point;
using View = Inventor.View;

namespace PropertyTools.Commands
{
    internal sealed partial class HoverButton : HoverTooltipBase
    {
        /// <summary>
        /// Minimum time between two full hover queries; mouse moves that arrive sooner only move
        /// the visible tooltip.
        /// </summary>
        private static readonly TimeSpan s_hoverQueryInterval = TimeSpan.FromMilliseconds(90);

        /// <summary>
        /// Live interaction and its mouse events; both are non-null exactly while a session started
        /// by StartHover has not been torn down, and StopHover uses m_interactionEvents being
        /// non-null as its signal that there is anything to undo.
        /// </summary>
        private InteractionEvents m_interactionEvents;
        private MouseEvents m_mouseEvents;
        /// <summary>
        /// Delegates are stored so StopHover can unsubscribe the very same instances that
        /// StartHover attached.
        /// </summary>
        private InteractionEventsSink_OnTerminateEventHandler m_terminateHandler;
        private MouseEventsSink_OnMouseClickEventHandler m_mouseClickHandler;
        private MouseEventsSink_OnMouseMoveEventHandler m_mouseMoveHandler;
        /// <summary>
        /// Highlight set and the document that owns it; a new set is created whenever the highlight
        /// moves to a different document, because a set belongs to one document.
        /// </summary>
        private HighlightSet m_highlightSet;
        private Document m_highlightDocument;
        /// <summary>
        /// Result of the latest ray query: the document whose properties are shown, the model-space
        /// hit point used when pinning, and the entity that is highlighted and keyed on.
        /// </summary>
        private Document m_currentHoverDoc;
        private Point m_currentHoverPoint;
        private object m_currentHoverHighlightEntity;
        /// <summary>
        /// Part Number and Description read for the current hover document; reset to empty at the
        /// start of each query.
        /// </summary>
        private string m_currentPartNumber;
        private string m_currentDescription;
        /// <summary>
        /// Starts at MinValue so the very first mouse move always passes the interval check.
        /// </summary>
        private DateTime m_lastHoverQueryTime = DateTime.MinValue;
        /// <summary>
        /// Radius in view pixels a cursor must move before a new query; the check compares squared
        /// distances, so 8 pixels means a squared distance of at least 64.
        /// </summary>
        private const double HoverMoveThresholdPixels = 8.0;
        /// <summary>
        /// View coordinates of the last query; only meaningful while
        /// m_hasLastHoverQueryViewPosition is true, which StopHover resets so a new session queries
        /// on its first move.
        /// </summary>
        private double m_lastHoverQueryViewX;
        private double m_lastHoverQueryViewY;
        private bool m_hasLastHoverQueryViewPosition;
        /// <summary>
        /// Identity of what the visible tooltip describes; when a query yields the same key and
        /// text is already shown, the tooltip is only moved instead of rebuilt. Setting it to null
        /// forces the next query to rebuild the text.
        /// </summary>
        private string m_lastTooltipContentKey;
        /// <summary>
        /// Identity of what is currently in the highlight set, used by UpdateHighlight to skip
        /// refilling the set when the hover target has not changed.
        /// </summary>
        private object m_lastHighlightEntity;
        private string m_lastHighlightDocumentKey;
        private string m_lastHighlightOccurrenceKey;
        /// <summary>
        /// Maps a BOM cache key to the quantity line; an empty string records a lookup that found
        /// nothing, so misses are not recomputed either.
        /// </summary>
        private readonly Dictionary<string, string> m_bomQuantityCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Part Number and Description per document key, compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, (string PartNumber, string Description)> m_designTrackingCache =
            new Dictionary<string, (string PartNumber, string Description)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Property values keyed by document key plus property name; an empty value records a
        /// property that was not found.
        /// </summary>
        private readonly Dictionary<string, string> m_propertyValueCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A different property list changes what the text contains, so the cached values are
        /// dropped and the content key is reset to force a rebuild on the next query.
        /// </summary>
        protected override void OnUpdateTooltipPropertiesExtras(IReadOnlyList<(string Name, string Label)> properties)
        {
            m_lastTooltipContentKey = null;
            m_propertyValueCache.Clear();
        }

        /// <summary>
        /// Toggling the thumbnail also clears the design-tracking and property caches and forces
        /// the next query to rebuild the tooltip.
        /// </summary>
        protected override void OnUpdateShowThumbnailExtras(bool showThumbnail)
        {
            m_lastTooltipContentKey = null;
            m_designTrackingCache.Clear();
            m_propertyValueCache.Clear();
        }

        /// <summary>
        /// Mass unit or precision changes alter formatted values, so cached property values are
        /// dropped and the next query rebuilds the text.
        /// </summary>
        protected override void OnUpdateMassDisplayOptionsExtras(
            MassDisplayUnitOption massUnit,
            MassDisplayPrecisionOption massPrecision)
        {
            m_lastTooltipContentKey = null;
            m_propertyValueCache.Clear();
        }

        /// <summary>
        /// Enables the button only when the document is one MassDisplayFormatter supports, and ends
        /// a running hover session when it is not.
        /// </summary>
        internal void UpdateAvailability(Document document)
        {
            bool supported = MassDisplayFormatter.IsSupportedMassDocument(document);
            if (!supported && m_isActive)
                StopHover();

            if (ButtonDefinition != null)
                ButtonDefinition.Enabled = supported;
        }

        /// <summary>
        /// Thumbnails default to on and the tooltip to 85 percent opacity before the first icon
        /// refresh.
        /// </summary>
        public HoverButton(string clientId)
            : base(
                "Hover",
                "PropertyTools:PropertyTools:HoverCmd",
                CommandTypesEnum.kShapeEditCmdType,
                clientId,
                "Hover to view Part Number and Description",
                "Hover properties",
                ButtonDisplayEnum.kDisplayTextInLearningMode)
        {
            m_showThumbnail = true;
            m_tooltipOpacityPercent = 85;
            RefreshAppearance();
        }

        /// <summary>
        /// Recolours the Hover.png resource to the current ribbon icon colour and assigns 16- and
        /// 32-pixel versions as the button's standard and large icons. Nothing changes when the
        /// resource fails to load or the button definition does not exist yet; every bitmap created
        /// here is disposed when its using block ends.
        /// </summary>
        internal void RefreshAppearance()
        {
            var iconColor = ThemeHelper.GetRibbonIconColor(CommandButton.InventorApplication);
            using (var icon = ThemeImageHelper.LoadResourceBitmap("Hover.png"))
            {
                if (icon == null || ButtonDefinition == null)
                    return;

                using (var standard = ThemeImageHelper.CreateThemedBitmap(icon, 16, iconColor, false))
                using (var large = ThemeImageHelper.CreateThemedBitmap(icon, 32, iconColor, false))
                {
                    ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standard);
                    ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(large);
                }
            }
        }

        /// <summary>
        /// The tooltip form is created once, on first execution, and kept for later sessions; each
        /// execution then toggles the hover session on or off.
        /// </summary>
        protected override void OnExecute(NameValueMap context)
        {
            if (m_toolTip == null)
            {
                m_toolTip = new ThemedTooltipForm(CommandButton.InventorApplication);
                m_toolTip.UpdateOpacity(m_tooltipOpacityPercent);
                m_toolTip.TooltipMouseUp += ToolTip_TooltipMouseUp;
            }

            if (m_isActive)
                StopHover();
            else
                StartHover();
        }

        /// <summary>
        /// Starts an interaction in the graphics view: mouse moves show the tooltip, a click pins it, Esc ends it.
        /// </summary>
        private void StartHover()
        {
            try
            {
                Inventor.Application application = CommandButton.InventorApplication;
                m_interactionEvents = application.CommandManager.CreateInteractionEvents();
                m_mouseEvents = m_interactionEvents.MouseEvents;
                m_mouseEvents.MouseMoveEnabled = true;
                // Handlers are assigned to fields before subscribing so StopHover can detach them
                // later.
                m_terminateHandler = OnTerminate;
                m_mouseClickHandler = OnMouseClick;
                m_mouseMoveHandler = OnMouseMove;
                m_interactionEvents.OnTerminate += m_terminateHandler;
                m_mouseEvents.OnMouseClick += m_mouseClickHandler;
                m_mouseEvents.OnMouseMove += m_mouseMoveHandler;
                // Start is called only after all handlers are attached, so no early event is
                // missed.
                m_interactionEvents.Start();
                // Pressed reflects the running state on the ribbon until StopHover resets it.
                m_isActive = true;
                ButtonDefinition.Pressed = true;
                application.StatusBarText = "Flow Hover: move over a component to see its properties. Left-click pins, Esc exits.";
            }
            catch (Exception ex)
            {
                // Any failure part way through is rolled back by StopHover, which undoes whatever
                // was set up if the interaction object was already created.
                PropertyToolsLog.Write("HoverButton", "StartHover failed.", ex);
                StopHover();
            }
        }

        /// <summary>
        /// Ends the session and resets all per-session state: hides the tooltip, detaches handlers,
        /// stops the interaction, clears caches, thumbnail, highlight and pinned tooltips, and
        /// unpresses the button. Called from the toggle, the context menu, availability changes,
        /// failed starts and interaction termination; it does nothing beyond hiding the tooltip and
        /// menu when no interaction exists, so calling it twice is harmless.
        /// </summary>
        private void StopHover()
        {
            DisposeContextMenu();

            // Clears the current hover tooltip.
            m_toolTip?.HideTooltip();
            m_lastTooltipText = null;

            if (m_interactionEvents != null)
            {
                // Handlers are removed before Stop; errors here are ignored so the state reset
                // below always runs.
                try
                {
                    m_mouseEvents.OnMouseClick -= m_mouseClickHandler;
                    m_mouseEvents.OnMouseMove -= m_mouseMoveHandler;
                    m_interactionEvents.OnTerminate -= m_terminateHandler;
                    m_interactionEvents.Stop();
                }
                catch { }

                m_interactionEvents = null;
                m_mouseEvents = null;
                m_mouseClickHandler = null;
                m_mouseMoveHandler = null;
                m_terminateHandler = null;
                m_isActive = false;
                m_currentHoverDoc = null;
                m_currentHoverPoint = null;
                m_currentHoverHighlightEntity = null;
                m_lastTooltipDocumentKey = null;
                m_lastTooltipContentKey = null;
                m_hasLastHoverQueryViewPosition = false;
                // Cached values belong to one session, so the next session reads documents afresh.
                m_bomQuantityCache.Clear();
                m_designTrackingCache.Clear();
                m_propertyValueCache.Clear();

                // The hover thumbnail is owned here and disposed; pinned tooltips got their own
                // bitmaps when they were created.
                m_currentThumbnail?.Dispose();
                m_currentThumbnail = null;
                m_currentThumbnailDocumentKey = null;
                ClearHighlight();
                ClearPinnedTooltips();

                // Setting Pressed can fail during shutdown; the error is ignored because the
                // session state is already reset.
                try
                {
                    ButtonDefinition.Pressed = false;
                }
                catch { }
            }
        }

        /// <summary>
        /// Raised when Inventor ends the interaction, for example through Esc, so cleanup runs
        /// through the same path as the toggle.
        /// </summary>
        private void OnTerminate()
        {
            StopHover();
        }

        /// <summary>
        /// A full query runs only when both positions exist, at least 90 ms have passed since the
        /// last query and the cursor moved at least 8 pixels from where that query ran. For
        /// example, events every 30 ms while moving 10 pixels each produce a query about every
        /// third event. Every other event only drags the visible tooltip along.
        /// </summary>
        private void OnMouseMove(MouseButtonEnum Button, ShiftStateEnum Shift, Point ModelPosition, Point2d ViewPosition, View View)
        {
            var now = DateTime.UtcNow;
            if (ViewPosition != null &&
                View != null &&
                now - m_lastHoverQueryTime >= s_hoverQueryInterval &&
                HasSignificantHoverMove(ViewPosition))
            {
                // Time and position are recorded before querying, so a slow or failing query still
                // throttles the following moves.
                m_lastHoverQueryTime = now;
                UpdateLastHoverQueryViewPosition(ViewPosition);
                Point rayVectorPoint = null;
                try
                {
                    // The view position is converted to a model point for the ray; if the camera
                    // conversion throws, the model position supplied by the event is used instead.
                    rayVectorPoint = View.Camera.ViewToModelSpace(ViewPosition);
                }
                catch
                {
                    rayVectorPoint = ModelPosition;
                }

                UpdateTooltip(rayVectorPoint, ViewPosition, View);
                // Pinned tooltips are repositioned for the current view on each handled move.
                UpdatePinnedTooltips(View);
            }
            else
            {
                // Between queries the tooltip only follows the cursor.
                if (m_lastTooltipText != null)
                {
                    // The tooltip sits 20 pixels right of and below the screen cursor, the same
                    // offset UpdateTooltip uses.
                    var screenPos = System.Windows.Forms.Cursor.Position;
                    m_toolTip?.MoveTooltip(screenPos.X + 20, screenPos.Y + 20);
                    UpdatePinnedTooltips(View);
                }
            }
        }
        /// <summary>
        /// A right click always opens the context menu. A left click pins the current tooltip only
        /// when the last query found a document and a hit point and produced non-blank text; other
        /// buttons and empty hovers are ignored.
        /// </summary>
        private void OnMouseClick(MouseButtonEnum Button, ShiftStateEnum ShiftKeys, Point ModelPosition, Point2d ViewPosition, View View)
        {
            if (Button == MouseButtonEnum.kRightMouseButton)
            {
                ShowContextMenu();
                return;
            }

            if (Button != MouseButtonEnum.kLeftMouseButton ||
                m_currentHoverDoc == null ||
                m_currentHoverPoint == null ||
                string.IsNullOrWhiteSpace(m_lastTooltipText))
            {
                return;
            }

            try
            {
                // The key identifies the document and model state, so pinning the same part twice
                // replaces the earlier pin instead of stacking two.
                string pinnedKey = BuildPinnedTooltipKey(m_currentHoverDoc, m_currentHoverHighlightEntity, m_lastTooltipText);
                RemovePinnedTooltip(pinnedKey);
                // The pinned tooltip gets its own thumbnail read from the document, separate from
                // m_currentThumbnail, which is disposed when the hover moves to another document.
                Bitmap pinnedThumbnail = m_showThumbnail ? DocumentThumbnailHelper.ReadThumbnail(m_currentHoverDoc) : null;
                var pinned = new HoverPinnedTooltip(
                    CommandButton.InventorApplication,
                    m_currentHoverPoint.Copy(),
                    m_lastTooltipText,
                    pinnedThumbnail,
                    m_tooltipOpacityPercent,
                    pinnedKey);
                pinned.Clicked += PinnedTooltip_Clicked;
                pinned.TooltipMouseUp += PinnedTooltip_TooltipMouseUp;
                m_pinnedTooltips.Add(pinned);
                // Falls back to the application's active view when the event supplied none.
                pinned.UpdatePosition(View ?? CommandButton.InventorApplication.ActiveView);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("HoverButton", "OnMouseClick failed.", ex);
            }
        }

        /// <summary>
        /// Runs one hover query: updates the status bar, resolves the hit under the cursor,
        /// refreshes the highlight, then shows, moves or hides the tooltip. The content key decides
        /// the cost: when it matches the last shown key and text exists, properties are not read
        /// and the tooltip is only moved. Failures are logged and leave the previous tooltip as it
        /// was.
        /// </summary>
        private void UpdateTooltip(Point modelPosition, Point2d viewPosition, View view)
        {
            try
            {
                // These empties are only seen by BuildTooltipText when the content key changed,
                // and in that case shouldReadProperties is true and fills them.
                m_currentPartNumber = string.Empty;
                m_currentDescription = string.Empty;
                CommandButton.InventorApplication.StatusBarText = BuildHoverStatusText(CommandButton.InventorApplication.ActiveDocument);

                var target = TryResolveHoverTarget(view, modelPosition);
                m_currentHoverDoc = target.HoverDocument;
                m_currentHoverPoint = target.HoverPoint;
                m_currentHoverHighlightEntity = target.HighlightEntity;
                // When the resolver names no separate highlight document, the hover document is
                // used.
                UpdateHighlight(target.HighlightDocument ?? m_currentHoverDoc, m_currentHoverHighlightEntity);

                string tooltipContentKey = BuildTooltipContentCacheKey(
                    m_currentHoverDoc,
                    m_currentHoverHighlightEntity,
                    CommandButton.InventorApplication.ActiveDocument);

                if (m_currentHoverDoc != null)
                {
                    // Properties are read when nothing is shown yet or when the hovered identity
                    // or selection priority differs from what the tooltip currently describes.
                    bool shouldReadProperties =
                        string.IsNullOrWhiteSpace(m_lastTooltipText) ||
                        !string.Equals(m_lastTooltipContentKey, tooltipContentKey, StringComparison.Ordinal);

                    if (shouldReadProperties)
                        GetPropertiesFromDocument(m_currentHoverDoc, out m_currentPartNumber, out m_currentDescription);
                }

                if (m_currentHoverDoc != null)
                {
                    string hoverDocKey = DocumentThumbnailHelper.GetDocumentKey(m_currentHoverDoc);
                    // The thumbnail is fetched before the early return so its single-slot cache
                    // always follows the hovered document.
                    var image = GetThumbnailForCurrentDocument(hoverDocKey);

                    // Same target as the visible tooltip: only the document key and position are
                    // updated.
                    if (!string.IsNullOrWhiteSpace(m_lastTooltipText) &&
                        string.Equals(m_lastTooltipContentKey, tooltipContentKey, StringComparison.Ordinal))
                    {
                        m_lastTooltipDocumentKey = hoverDocKey;
                        var screenPos = Cursor.Position;
                        m_toolTip?.MoveTooltip(screenPos.X + 20, screenPos.Y + 20);
                        return;
                    }

                    // Empty text means no BOM line and no property with a value, in which case the
                    // tooltip is hidden rather than shown blank.
                    string txt = BuildTooltipText();
                    if (!string.IsNullOrEmpty(txt))
                    {
                        m_lastTooltipText = txt;
                        m_lastTooltipDocumentKey = hoverDocKey;
                        m_lastTooltipContentKey = tooltipContentKey;
                        var screenPos = Cursor.Position;
                        m_toolTip?.ShowTooltip(txt, screenPos.X + 20, screenPos.Y + 20, image);
                    }
                    else
                    {
                        m_toolTip?.HideTooltip();
                        m_lastTooltipText = null;
                        m_lastTooltipDocumentKey = null;
                        m_lastTooltipContentKey = null;
                    }
                }
                else
                {
                    // The ray hit nothing usable, so highlight, tooltip and hover point are all
                    // cleared; a later left click then has nothing to pin.
                    ClearHighlight();
                    m_toolTip?.HideTooltip();
                    m_lastTooltipText = null;
                    m_lastTooltipDocumentKey = null;
                    m_lastTooltipContentKey = null;
                    m_currentHoverPoint = null;
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("HoverButton", "UpdateTooltip failed.", ex);
            }
        }

        /// <summary>
        /// Keeps one thumbnail for the most recent document key and reads a new one only when the
        /// key changes, disposing the old bitmap first. Returns null when thumbnails are off; the
        /// returned image stays owned by this class.
        /// </summary>
        private Image GetThumbnailForCurrentDocument(string docKey)
        {
            if (!m_showThumbnail || m_currentHoverDoc == null)
                return null;

            if (!string.Equals(m_currentThumbnailDocumentKey, docKey, StringComparison.Ordinal))
            {
                m_currentThumbnail?.Dispose();
                m_currentThumbnail = DocumentThumbnailHelper.ReadThumbnail(m_currentHoverDoc);
                m_currentThumbnailDocumentKey = docKey;
            }

            return m_currentThumbnail;
        }

        /// <summary>
        /// Builds the tooltip as newline-separated lines: an optional BOM quantity line first, then
        /// either every configured property that has a value or, when no list is configured, Part
        /// Number and Description. For example a part with quantity 2 and part number P-1 gives
        /// "QTY: 2\nPart Number: P-1"; no values at all gives an empty string.
        /// </summary>
        private string BuildTooltipText()
        {
            var lines = new List<string>();
            string bomQuantity = TryGetBomQuantityLine(
                CommandButton.InventorApplication.ActiveDocument,
                m_currentHoverDoc,
                m_currentHoverHighlightEntity);
            if (!string.IsNullOrWhiteSpace(bomQuantity))
                lines.Add(bomQuantity);

            if (m_tooltipProperties != null)
            {
                foreach (var prop in m_tooltipProperties)
                {
                    var value = ReadPropertyValue(m_currentHoverDoc, prop.Name);
                    if (!string.IsNullOrEmpty(value))
                        lines.Add(prop.Label + ": " + value);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(m_currentPartNumber))
                    lines.Add("Part Number: " + m_currentPartNumber);
                if (!string.IsNullOrEmpty(m_currentDescription))
                    lines.Add("Description: " + m_currentDescription);
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns a BOM quantity line only when the active document is an assembly and a document
        /// is hovered. Component priority looks up the hovered top-level occurrence in the
        /// structured view, part priority looks up the hovered document in the parts-only view, and
        /// any other priority yields nothing. Results, including misses, are cached per key; a
        /// blank key disables caching for that call.
        /// </summary>
        private string TryGetBomQuantityLine(Document activeDocument, Document hoverDocument, object highlightEntity)
        {
            if (!(activeDocument is AssemblyDocument assemblyDocument) || hoverDocument == null)
                return null;

            try
            {
                var selectionPriority = GetSelectionPriority(activeDocument);
                var cacheKey = BuildBomQuantityCacheKey(activeDocument, hoverDocument, highlightEntity, selectionPriority);
                // A cached empty string means an earlier lookup found no row, reported as null.
                if (!string.IsNullOrWhiteSpace(cacheKey) && m_bomQuantityCache.TryGetValue(cacheKey, out var cachedValue))
                    return string.IsNullOrWhiteSpace(cachedValue) ? null : cachedValue;

                var bom = assemblyDocument.ComponentDefinition?.BOM;
                if (bom == null)
                    return null;

                string quantityLine;
                switch (selectionPriority)
                {
                    case SelectionPriorityEnum.kComponentSelectionPriority:
                        quantityLine = TryGetComponentBomQuantityLine(bom, highlightEntity);
                        break;
                    case SelectionPriorityEnum.kPartSelectionPriority:
                        quantityLine = TryGetPartBomQuantityLine(bom, hoverDocument);
                        break;
                    default:
                        quantityLine = null;
                        break;
                }

                if (!string.IsNullOrWhiteSpace(cacheKey))
                    m_bomQuantityCache[cacheKey] = quantityLine ?? string.Empty;

                return quantityLine;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("HoverButton", "TryGetBomQuantityLine failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Uses the structured BOM, which is searched only when that view is enabled, and matches
        /// the row containing the hovered top-level occurrence.
        /// </summary>
        private string TryGetComponentBomQuantityLine(BOM bom, object highlightEntity)
        {
            if (!bom.StructuredViewEnabled)
                return null;

            var occurrence = ResolveTopLevelOccurrenceFromEntity(highlightEntity);
            if (occurrence == null)
                return null;

            var bomRow = FindBomRowByOccurrence(GetBomView(bom, BOMViewTypeEnum.kStructuredBOMViewType)?.BOMRows, occurrence);
            if (bomRow == null)
                return null;

            return "QTY: " + FormatBomQuantityValue(bomRow);
        }

        /// <summary>
        /// Uses the parts-only BOM when it is enabled and matches the first row whose component
        /// definitions come from the hovered document.
        /// </summary>
        private string TryGetPartBomQuantityLine(BOM bom, Document hoverDocument)
        {
            if (!bom.PartsOnlyViewEnabled)
                return null;

            var bomRow = FindBomRowByDocument(GetBomView(bom, BOMViewTypeEnum.kPartsOnlyBOMViewType)?.BOMRows, hoverDocument);
            if (bomRow == null)
                return null;

            return "Part QTY: " + FormatBomQuantityValue(bomRow);
        }

        /// <summary>
        /// Shows the item quantity, adding the total quantity in parentheses only when it is
        /// present and different. For item 2 and total "4" the result is "2 (4)"; for total "2" or
        /// blank it is just "2".
        /// </summary>
        private static string FormatBomQuantityValue(BOMRow bomRow)
        {
            if (bomRow == null)
                return string.Empty;

            var itemQty = bomRow.ItemQuantity.ToString();
            var totalQty = bomRow.TotalQuantity?.Trim();
            if (string.IsNullOrWhiteSpace(totalQty) || string.Equals(totalQty, itemQty, StringComparison.OrdinalIgnoreCase))
                return itemQty;

            return itemQty + " (" + totalQty + ")";
        }

        /// <summary>
        /// Scans the 1-based BOMViews collection for the first view of the requested type; null
        /// when the BOM is null or no view matches.
        /// </summary>
        private static BOMView GetBomView(BOM bom, BOMViewTypeEnum viewType)
        {
            if (bom == null)
                return null;

            var bomViews = bom.BOMViews;
            for (int i = 1; i <= bomViews.Count; i++)
            {
                var bomView = bomViews[i];
                if (bomView != null && bomView.ViewType == viewType)
                    return bomView;
            }

            return null;
        }

        /// <summary>
        /// Depth-first search over the 1-based rows, testing a row before descending into its
        /// children, so the first matching row in document order wins.
        /// </summary>
        private static BOMRow FindBomRowByOccurrence(BOMRowsEnumerator bomRows, ComponentOccurrence occurrence)
        {
            if (bomRows == null || occurrence == null)
                return null;

            for (int i = 1; i <= bomRows.Count; i++)
            {
                var bomRow = bomRows[i];
                if (BomRowContainsOccurrence(bomRow, occurrence))
                    return bomRow;

                var nestedMatch = FindBomRowByOccurrence(bomRow.ChildRows, occurrence);
                if (nestedMatch != null)
                    return nestedMatch;
            }

            return null;
        }

        /// <summary>
        /// Same depth-first order as the occurrence search, but matching rows by the document
        /// behind their component definitions.
        /// </summary>
        private static BOMRow FindBomRowByDocument(BOMRowsEnumerator bomRows, Document document)
        {
            if (bomRows == null || document == null)
                return null;

            for (int i = 1; i <= bomRows.Count; i++)
            {
                var bomRow = bomRows[i];
                if (BomRowContainsDocument(bomRow, document))
                    return bomRow;

                var nestedMatch = FindBomRowByDocument(bomRow.ChildRows, document);
                if (nestedMatch != null)
                    return nestedMatch;
            }

            return null;
        }

        /// <summary>
        /// A row matches when any of its component occurrences is the same occurrence by name and
        /// document, as IsSameOccurrence defines it.
        /// </summary>
        private static bool BomRowContainsOccurrence(BOMRow bomRow, ComponentOccurrence occurrence)
        {
            if (bomRow == null || occurrence == null)
                return false;

            var componentOccurrences = bomRow.ComponentOccurrences;
            for (int i = 1; i <= componentOccurrences.Count; i++)
            {
                if (IsSameOccurrence(componentOccurrences[i], occurrence))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Document keys are compared case-insensitively; a definition whose document key cannot be
        /// built simply does not match.
        /// </summary>
        private static bool BomRowContainsDocument(BOMRow bomRow, Document document)
        {
            if (bomRow == null || document == null)
                return false;

            string targetDocumentKey = DocumentThumbnailHelper.GetDocumentKey(document);
            var componentDefinitions = bomRow.ComponentDefinitions;
            for (int i = 1; i <= componentDefinitions.Count; i++)
            {
                string sourceDocumentKey = DocumentThumbnailHelper.GetDocumentKey(componentDefinitions[i].Document as Document);
                if (string.Equals(sourceDocumentKey, targetDocumentKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Two occurrences are treated as the same when their names and their definitions' document
        /// keys match, both ignoring case.
        /// </summary>
        private static bool IsSameOccurrence(ComponentOccurrence left, ComponentOccurrence right)
        {
            if (left == null || right == null)
                return false;

            return string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(
                       DocumentThumbnailHelper.GetDocumentKey(left.Definition.Document as Document),
                       DocumentThumbnailHelper.GetDocumentKey(right.Definition.Document as Document),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads Part Number and Description from the design tracking property set, using the
        /// per-document cache when the document key is not blank. Each value is read in its own try
        /// so a failure on one keeps the other. The result is cached even when reading failed, so a
        /// document that fails once is not retried until the cache is cleared.
        /// </summary>
        private void GetPropertiesFromDocument(Document doc, out string partNumber, out string description)
        {
            partNumber = string.Empty;
            description = string.Empty;
            if (doc == null) return;

            string docKey = DocumentThumbnailHelper.GetDocumentKey(doc);
            if (!string.IsNullOrWhiteSpace(docKey) &&
                m_designTrackingCache.TryGetValue(docKey, out var cachedValues))
            {
                partNumber = cachedValues.PartNumber;
                description = cachedValues.Description;
                return;
            }

            try
            {
                // Design Tracking set holds Part Number and Description
                PropertySet designSet = doc.PropertySets["Design Tracking Properties"];
                if (designSet != null)
                {
                    try { partNumber = (string)designSet["Part Number"].Value; } catch { }
                    try { description = (string)designSet["Description"].Value; } catch { }
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("HoverButton", "GetPropertiesFromDocument failed.", ex);
            }

            if (!string.IsNullOrWhiteSpace(docKey))
                m_designTrackingCache[docKey] = (partNumber ?? string.Empty, description ?? string.Empty);
        }

        /// <summary>
        /// Looks a property up by name across every property set of the document,
        /// case-insensitively, and returns the first match formatted as text; booleans become
        /// "True" or "False". The mass entry from the special property catalog returns null here
        /// and so adds no line. Found values and misses are cached per document and name; errors
        /// are logged rate-limited per property name and cached as misses.
        /// </summary>
        private string ReadPropertyValue(Document doc, string propertyName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(propertyName)) return null;

            if (SpecialPropertyCatalog.TryGet(propertyName, out var propertyDefinition) &&
                string.Equals(propertyDefinition.Name, "¤ Physical Mass", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string cacheKey = BuildPropertyValueCacheKey(doc, propertyName);
            if (!string.IsNullOrWhiteSpace(cacheKey) && m_propertyValueCache.TryGetValue(cacheKey, out var cachedValue))
                return string.IsNullOrWhiteSpace(cachedValue) ? null : cachedValue;

            try
            {
                foreach (PropertySet set in doc.PropertySets)
                {
                    foreach (Property prop in set)
                    {
                        if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            string formattedValue = prop.Value is bool boolValue ? (boolValue ? "True" : "False") : prop.Value?.ToString();
                            if (!string.IsNullOrWhiteSpace(cacheKey))
                                m_propertyValueCache[cacheKey] = formattedValue ?? string.Empty;

                            return formattedValue;
                        }
                    }
                }
            }
            catch (Exception ex) { PropertyToolsLog.WriteRateLimited("HoverButton", "ReadPropertyValue failed for '" + propertyName + "'.", ex, "HoverButton|ReadPropertyValue|" + propertyName); }

            if (!string.IsNullOrWhiteSpace(cacheKey))
                m_propertyValueCache[cacheKey] = string.Empty;
            return null;
        }

        /// <summary>
        /// Casts a ray from the camera through the cursor's model point into the active part or
        /// assembly and returns the nearest visible hit. In perspective the ray starts at the eye.
        /// In orthographic views it runs along the view direction, starting 10000 units back from
        /// the model point: a point at (0,0,0) with direction (0,0,-1) gives an origin at
        /// (0,0,10000). Hits are ranked by distance to that origin, so the closest resolvable
        /// entity wins; anything else returns four nulls.
        /// </summary>
        private (Document HoverDocument, Point HoverPoint, object HighlightEntity, Document HighlightDocument)
            TryResolveHoverTarget(View view, Point modelPosition)
        {
            if (view == null || modelPosition == null)
                return (null, null, null, null);

            try
            {
                Document activeDocument = CommandButton.InventorApplication.ActiveDocument;
                var assemblyDocument = activeDocument as AssemblyDocument;
                var partDocument = activeDocument as PartDocument;
                // Only part and assembly documents are probed; other documents produce no hover
                // target.
                if (assemblyDocument == null && partDocument == null)
                    return (null, null, null, null);

                SelectionPriorityEnum selectionPriority = GetSelectionPriority(activeDocument);
                Camera camera = view.Camera;
                Point rayOrigin;
                UnitVector rayDirection;
                if (camera.Perspective)
                {
                    rayOrigin = camera.Eye;
                    rayDirection = camera.Eye.VectorTo(modelPosition).AsUnitVector();
                }
                else
                {
                    var viewDirection = camera.Eye.VectorTo(camera.Target);
                    rayDirection = viewDirection.AsUnitVector();
                    rayOrigin = modelPosition.Copy();
                    var offset = rayDirection.AsVector();
                    offset.ScaleBy(-10000);
                    rayOrigin.TranslateBy(offset);
                }

                ObjectsEnumerator entities = null;
                ObjectsEnumerator points = null;
                if (assemblyDocument != null)
                {
                    assemblyDocument.ComponentDefinition.FindUsingRay(rayOrigin, rayDirection, 0.001, out entities, out points, false);
                }
                else
                {
                    partDocument.ComponentDefinition.FindUsingRay(rayOrigin, rayDirection, 0.001, out entities, out points, false);
                }

                // Entities and points are paired by index, so a missing or empty list on either
                // side means there is no usable hit.
                if (entities == null || points == null || entities.Count == 0 || points.Count == 0)
                    return (null, null, null, null);

                double bestDistance = double.MaxValue;
                Document bestDocument = null;
                Point bestPoint = null;
                object bestEntity = null;
                Document bestHighlightDocument = null;
                // Iterating to the smaller count keeps entities[i] and points[i] paired even if
                // the two lists differ in length.
                int max = Math.Min(entities.Count, points.Count);
                for (int i = 1; i <= max; i++)
                {
                    object entity = entities[i];
                    // Hits inside suppressed or hidden occurrences are skipped so hidden geometry
                    // never becomes the target.
                    if (!IsEntityVisibleForHover(entity))
                        continue;

                    var target = ResolveHoverTargetFromEntity(entity, selectionPriority, activeDocument);
                    Document document = target.Document;
                    object highlightEntity = target.HighlightEntity;
                    Document highlightDocument = target.HighlightDocument;
                    var point = points[i] as Point;
                    if (document == null || point == null)
                        continue;

                    double distance = point.DistanceTo(rayOrigin);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestDocument = document;
                        bestPoint = point;
                        bestEntity = highlightEntity;
                        bestHighlightDocument = highlightDocument;
                    }
                }

                return (bestDocument, bestPoint, bestEntity, bestHighlightDocument);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteRateLimited("HoverButton", "TryResolveHoverTarget failed.", ex, "HoverButton|TryResolveHoverTarget");
            }

            return (null, null, null, null);
        }

        /// <summary>
        /// Identifies a tooltip by document key plus the model state of the hovered occurrence,
        /// e.g. "docKey|ModelState=State1". When no document key can be built, the tooltip text
        /// takes its place, with the same model-state suffix.
        /// </summary>
        private static string BuildPinnedTooltipKey(Document document, object highlightEntity, string tooltipText)
        {
            string docKey = DocumentThumbnailHelper.GetDocumentKey(document);
            string modelStateKey = BuildHoverModelStateKey(highlightEntity);
            if (!string.IsNullOrWhiteSpace(docKey))
            {
                return string.IsNullOrWhiteSpace(modelStateKey)
                    ? docKey
                    : docKey + "|ModelState=" + modelStateKey;
            }

            return string.IsNullOrWhiteSpace(modelStateKey)
                ? (tooltipText ?? string.Empty)
                : (tooltipText ?? string.Empty) + "|ModelState=" + modelStateKey;
        }

        /// <summary>
        /// Clicking a pinned tooltip closes it: it is removed from the list, its handlers detached
        /// and the form disposed. A sender that is not in the list is left alone.
        /// </summary>
        protected override void OnPinnedTooltipClicked(object sender, EventArgs e)
        {
            if (!(sender is HoverPinnedTooltip pinned)) return;
            if (m_pinnedTooltips.Remove(pinned))
            {
                pinned.Clicked -= PinnedTooltip_Clicked;
                pinned.TooltipMouseUp -= PinnedTooltip_TooltipMouseUp;
                pinned.Dispose();
            }
        }

        /// <summary>
        /// Builds a fresh menu each time with "Done", which ends the session, plus "Clear info
        /// tooltips" only when pins exist; the previous menu is disposed first.
        /// </summary>
        protected override void ShowContextMenu()
        {
            DisposeContextMenu();
            m_contextMenu = new ContextMenuStrip();
            m_contextMenu.Closed += ContextMenu_Closed;
            m_contextMenu.Items.Add("Done", null, (_, _) => StopHover());
            if (m_pinnedTooltips.Count > 0)
                m_contextMenu.Items.Add("Clear info tooltips", null, (_, _) => ClearPinnedTooltips());
            m_contextMenu.Show(Cursor.Position);
        }

        /// <summary>
        /// Puts the hovered entity, or every occurrence grouped with it, into the highlight set of
        /// the given document, clearing the highlight when there is nothing to show. The set is
        /// left untouched when the document key matches the last one and either the entity is the
        /// same object or the occurrence group key is the same, so moving between instances of one
        /// part does not refill it.
        /// </summary>
        private void UpdateHighlight(Document highlightDocument, object highlightEntity)
        {
            try
            {
                if (highlightDocument == null || highlightEntity == null)
                {
                    ClearHighlight();
                    return;
                }

                string documentKey = DocumentThumbnailHelper.GetDocumentKey(highlightDocument);
                string occurrenceKey = highlightEntity is ComponentOccurrence hoveredOccurrence
                    ? BuildOccurrenceGroupKey(hoveredOccurrence)
                    : null;

                bool entityChanged = !(
                    string.Equals(m_lastHighlightDocumentKey, documentKey, StringComparison.OrdinalIgnoreCase) &&
                    (ReferenceEquals(m_lastHighlightEntity, highlightEntity) ||
                        (!string.IsNullOrWhiteSpace(occurrenceKey) &&
                         string.Equals(m_lastHighlightOccurrenceKey, occurrenceKey, StringComparison.OrdinalIgnoreCase)))) ||
                    m_highlightSet == null;

                if (!entityChanged)
                    return;

                // A highlight set belongs to one document, so a new document gets a new set after
                // the old one is deleted.
                if (!ReferenceEquals(m_highlightDocument, highlightDocument) || m_highlightSet == null)
                {
                    ClearHighlight();
                    m_highlightDocument = highlightDocument;
                    m_highlightSet = highlightDocument.HighlightSets.Add();
                }

                m_highlightSet.Clear();
                // CollectHighlightEntities always returns at least one item, so the single-item
                // branch below is a fallback.
                var highlightEntities = CollectHighlightEntities(highlightDocument, highlightEntity);
                if (highlightEntities.Count == 0)
                {
                    m_highlightSet.AddItem(highlightEntity);
                    return;
                }

                foreach (var entity in highlightEntities)
                    m_highlightSet.AddItem(entity);

                // The last-highlight keys are saved only after the set was filled, so a failure
                // above makes the next call try again.
                m_lastHighlightEntity = highlightEntity;
                m_lastHighlightDocumentKey = documentKey;
                m_lastHighlightOccurrenceKey = occurrenceKey;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteRateLimited("HoverButton", "UpdateHighlight failed.", ex, "HoverButton|UpdateHighlight");
            }
        }

        /// <summary>
        /// For an occurrence in an assembly, collects every visible occurrence sharing its group
        /// key: top-level ones when the hovered occurrence is top-level, leaf ones across the whole
        /// tree when it is nested. Any other entity, a blank group key, a failed search or no
        /// matches yields a list holding just the hovered entity, so the result is never empty.
        /// </summary>
        private static List<object> CollectHighlightEntities(Document highlightDocument, object highlightEntity)
        {
            var entities = new List<object>();
            if (!(highlightDocument is AssemblyDocument assemblyDocument) ||
                !(highlightEntity is ComponentOccurrence hoveredOccurrence))
            {
                entities.Add(highlightEntity);
                return entities;
            }

            string occurrenceKey = BuildOccurrenceGroupKey(hoveredOccurrence);
            if (string.IsNullOrWhiteSpace(occurrenceKey))
            {
                entities.Add(highlightEntity);
                return entities;
            }

            try
            {
                if (hoveredOccurrence.ParentOccurrence == null)
                {
                    AddMatchingTopLevelOccurrences(
                        assemblyDocument.ComponentDefinition?.Occurrences,
                        occurrenceKey,
                        entities);
                }
                else
                {
                    AddMatchingLeafOccurrences(
                        assemblyDocument.ComponentDefinition?.Occurrences,
                        occurrenceKey,
                        entities);
                }
            }
            catch { }

            if (entities.Count == 0)
                entities.Add(highlightEntity);

            return entities;
        }

        /// <summary>
        /// Checks only the assembly's direct occurrences, without descending, adding each visible
        /// one whose group key matches.
        /// </summary>
        private static void AddMatchingTopLevelOccurrences(
            ComponentOccurrences occurrences,
            string targetOccurrenceKey,
            List<object> entities)
        {
            if (occurrences == null || string.IsNullOrWhiteSpace(targetOccurrenceKey))
                return;

            for (int i = 1; i <= occurrences.Count; i++)
            {
                var occurrence = occurrences[i];
                if (occurrence == null)
                    continue;

                if (!IsOccurrenceVisibleForHover(occurrence))
                    continue;

                if (!string.Equals(BuildOccurrenceGroupKey(occurrence), targetOccurrenceKey, StringComparison.OrdinalIgnoreCase))
                    continue;

                entities.Add(occurrence);
            }
        }

        /// <summary>
        /// Entry point for the leaf search over the assembly's top-level occurrences.
        /// </summary>
        private static void AddMatchingLeafOccurrences(
            ComponentOccurrences occurrences,
            string targetOccurrenceKey,
            List<object> entities)
        {
            if (occurrences == null)
                return;

            AddMatchingLeafOccurrencesFromCollection(
                occurrences,
                targetOccurrenceKey,
                entities);
        }

        /// <summary>
        /// Descends into every visible occurrence that has sub-occurrences and adds only leaf
        /// occurrences whose group key matches; a hidden or suppressed branch is skipped with
        /// everything below it.
        /// </summary>
        private static void AddMatchingLeafOccurrencesFromCollection(
            ComponentOccurrences occurrences,
            string targetOccurrenceKey,
            List<object> entities)
        {
            if (occurrences == null || string.IsNullOrWhiteSpace(targetOccurrenceKey))
                return;

            for (int i = 1; i <= occurrences.Count; i++)
            {
                var occurrence = occurrences[i];
                if (occurrence == null)
                    continue;

                if (!IsOccurrenceVisibleForHover(occurrence))
                    continue;

                if (occurrence.SubOccurrences != null && occurrence.SubOccurrences.Count > 0)
                {
                    AddMatchingLeafOccurrencesFromEnumerator(
                        occurrence.SubOccurrences,
                        targetOccurrenceKey,
                        entities);
                    continue;
                }

                if (!string.Equals(BuildOccurrenceGroupKey(occurrence), targetOccurrenceKey, StringComparison.OrdinalIgnoreCase))
                    continue;

                entities.Add(occurrence);
            }
        }

        /// <summary>
        /// Same leaf search as above for the enumerator type returned by SubOccurrences, recursing
        /// until occurrences without children are reached.
        /// </summary>
        private static void AddMatchingLeafOccurrencesFromEnumerator(
            ComponentOccurrencesEnumerator occurrences,
            string targetOccurrenceKey,
            List<object> entities)
        {
            if (occurrences == null || string.IsNullOrWhiteSpace(targetOccurrenceKey))
                return;

            for (int i = 1; i <= occurrences.Count; i++)
            {
                var occurrence = occurrences[i];
                if (occurrence == null)
                    continue;

                if (!IsOccurrenceVisibleForHover(occurrence))
                    continue;

                if (occurrence.SubOccurrences != null && occurrence.SubOccurrences.Count > 0)
                {
                    AddMatchingLeafOccurrencesFromEnumerator(
                        occurrence.SubOccurrences,
                        targetOccurrenceKey,
                        entities);
                    continue;
                }

                if (!string.Equals(BuildOccurrenceGroupKey(occurrence), targetOccurrenceKey, StringComparison.OrdinalIgnoreCase))
                    continue;

                entities.Add(occurrence);
            }
        }

        /// <summary>
        /// Groups occurrences by the document they reference plus their model state, e.g.
        /// "docKey|ModelState=State1", or just the document key when no model state is found. Empty
        /// when the occurrence is null or its document key is blank, which callers treat as no
        /// group.
        /// </summary>
        private static string BuildOccurrenceGroupKey(ComponentOccurrence occurrence)
        {
            if (occurrence == null)
                return string.Empty;

            string documentKey = DocumentThumbnailHelper.GetDocumentKey(occurrence.Definition.Document as Document);
            if (string.IsNullOrWhiteSpace(documentKey))
                return string.Empty;

            string modelStateKey = BuildHoverModelStateKey(occurrence);
            return string.IsNullOrWhiteSpace(modelStateKey)
                ? documentKey
                : documentKey + "|ModelState=" + modelStateKey;
        }

        /// <summary>
        /// Model state of the leaf occurrence behind an entity, trimmed; empty when the entity
        /// resolves to no occurrence or no model state can be read.
        /// </summary>
        private static string BuildHoverModelStateKey(object highlightEntity)
        {
            var leafOccurrence = ResolveLeafOccurrenceFromEntity(highlightEntity);
            if (leafOccurrence == null)
                return string.Empty;

            string modelStateName = TryGetOccurrenceModelStateName(leafOccurrence);
            return string.IsNullOrWhiteSpace(modelStateName) ? string.Empty : modelStateName.Trim();
        }

        /// <summary>
        /// Tries the occurrence's ActiveModelState first, then the referenced document descriptor's
        /// ReferencedModelState, ActiveModelState and ModelStateName in that order, returning the
        /// first non-blank value.
        /// </summary>
        private static string TryGetOccurrenceModelStateName(ComponentOccurrence occurrence)
        {
            if (occurrence == null)
                return string.Empty;

            string activeModelState = TryReadStringProperty(occurrence, "ActiveModelState");
            if (!string.IsNullOrWhiteSpace(activeModelState))
                return activeModelState;

            object descriptor = TryReadProperty(occurrence, "ReferencedDocumentDescriptor");
            if (descriptor != null)
            {
                foreach (string propertyName in new[] { "ReferencedModelState", "ActiveModelState", "ModelStateName" })
                {
                    string resolved = TryReadStringProperty(descriptor, propertyName);
                    if (!string.IsNullOrWhiteSpace(resolved))
                        return resolved;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads a property by name through late-bound reflection, so a member that is absent or
        /// fails on the object yields null instead of throwing.
        /// </summary>
        private static object TryReadProperty(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            try
            {
                return target.GetType().InvokeMember(
                    propertyName,
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    target,
                    null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts the value with ToString, mapping null to an empty string.
        /// </summary>
        private static string TryReadStringProperty(object target, string propertyName)
        {
            return TryReadProperty(target, propertyName)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Clears and deletes the set, ignoring errors from a document that may already be gone;
        /// the fields are reset regardless so the next highlight starts with a new set.
        /// </summary>
        private void ClearHighlight()
        {
            try { m_highlightSet?.Clear(); m_highlightSet?.Delete(); } catch { }
            m_highlightSet = null;
            m_highlightDocument = null;
        }

        /// <summary>
        /// Reads the document's SelectionPriority late-bound and accepts either an int or the enum.
        /// A null document, a failed read or any other value type falls back to part priority.
        /// </summary>
        private static SelectionPriorityEnum GetSelectionPriority(Document document)
        {
            if (document == null)
                return SelectionPriorityEnum.kPartSelectionPriority;

            try
            {
                dynamic dynDoc = document;
                object value = dynDoc.SelectionPriority;
                if (value is int intValue)
                    return (SelectionPriorityEnum)intValue;

                if (value is SelectionPriorityEnum enumValue)
                    return enumValue;
            }
            catch { }

            return document is AssemblyDocument
                ? SelectionPriorityEnum.kPartSelectionPriority
                : SelectionPriorityEnum.kPartSelectionPriority;
        }

        /// <summary>
        /// Status bar text naming the current selection priority mode; priorities other than
        /// component and face/edge are labelled as part priority.
        /// </summary>
        private static string BuildHoverStatusText(Document document)
        {
            if (document == null)
                return "Flow Hover Active.";

            string modeLabel;
            switch (GetSelectionPriority(document))
            {
                case SelectionPriorityEnum.kComponentSelectionPriority:
                    modeLabel = "Component Priority";
                    break;
                case SelectionPriorityEnum.kEdgeAndFaceSelectionPriority:
                    modeLabel = "Face/Edge Priority";
                    break;
                default:
                    modeLabel = document is AssemblyDocument ? "Part Priority" : "Part Priority";
                    break;
            }

            return "Flow Hover Active [" + modeLabel + "].";
        }

        /// <summary>
        /// Key for the BOM cache: active document key, selection priority and what the BOM lookup
        /// matches on, i.e. the top-level occurrence's document key and name under component
        /// priority, or the hovered document key under part priority. Face/edge priority or a blank
        /// piece yields an empty key, which disables caching.
        /// </summary>
        private static string BuildBomQuantityCacheKey(
            Document activeDocument,
            Document hoverDocument,
            object highlightEntity,
            SelectionPriorityEnum selectionPriority)
        {
            string activeDocumentKey = DocumentThumbnailHelper.GetDocumentKey(activeDocument);
            string hoverDocumentKey = DocumentThumbnailHelper.GetDocumentKey(hoverDocument);
            string selectionKey = selectionPriority switch
            {
                SelectionPriorityEnum.kComponentSelectionPriority => BuildOccurrenceReferenceKey(ResolveTopLevelOccurrenceFromEntity(highlightEntity)),
                SelectionPriorityEnum.kPartSelectionPriority => hoverDocumentKey,
                _ => string.Empty
            };

            if (string.IsNullOrWhiteSpace(activeDocumentKey) || string.IsNullOrWhiteSpace(selectionKey))
                return string.Empty;

            return $"{activeDocumentKey}|{selectionPriority}|{selectionKey}";
        }

        /// <summary>
        /// Document key of the occurrence's definition plus the occurrence name, separated by "|";
        /// empty when there is no occurrence or no document key.
        /// </summary>
        private static string BuildOccurrenceReferenceKey(ComponentOccurrence occurrence)
        {
            if (occurrence == null)
                return string.Empty;

            string documentKey = DocumentThumbnailHelper.GetDocumentKey(occurrence.Definition.Document as Document);
            return string.IsNullOrWhiteSpace(documentKey) ? string.Empty : documentKey + "|" + occurrence.Name;
        }

        /// <summary>
        /// Returns true when there is no earlier query position. Otherwise it compares squared
        /// distances: a move of 5 and 6 pixels gives 61, under 64, so no query; a move of 6 and 6
        /// gives 72, so a query runs.
        /// </summary>
        private bool HasSignificantHoverMove(Point2d viewPosition)
        {
            if (viewPosition == null || !m_hasLastHoverQueryViewPosition)
                return true;

            double deltaX = viewPosition.X - m_lastHoverQueryViewX;
            double deltaY = viewPosition.Y - m_lastHoverQueryViewY;
            return (deltaX * deltaX) + (deltaY * deltaY) >= (HoverMoveThresholdPixels * HoverMoveThresholdPixels);
        }

        /// <summary>
        /// A null position clears the stored one, so the next move counts as significant.
        /// </summary>
        private void UpdateLastHoverQueryViewPosition(Point2d viewPosition)
        {
            if (viewPosition == null)
            {
                m_hasLastHoverQueryViewPosition = false;
                return;
            }

            m_lastHoverQueryViewX = viewPosition.X;
            m_lastHoverQueryViewY = viewPosition.Y;
            m_hasLastHoverQueryViewPosition = true;
        }

        /// <summary>
        /// Combines the tooltip identity with the active document's selection priority, so
        /// switching priority forces a rebuild even over the same part. Without a document key or
        /// model state the key is just the priority name; a null document gives an empty key.
        /// </summary>
        private static string BuildTooltipContentCacheKey(Document document, object highlightEntity, Document activeDocument)
        {
            if (document == null)
                return string.Empty;

            string tooltipIdentityKey = BuildPinnedTooltipKey(document, highlightEntity, null);
            string selectionPriorityKey = GetSelectionPriority(activeDocument).ToString();
            return string.IsNullOrWhiteSpace(tooltipIdentityKey)
                ? selectionPriorityKey
                : tooltipIdentityKey + "|Selection=" + selectionPriorityKey;
        }

        /// <summary>
        /// Empty when either the document key or the property name is blank, which callers read as
        /// no caching for that lookup.
        /// </summary>
        private static string BuildPropertyValueCacheKey(Document document, string propertyName)
        {
            string documentKey = DocumentThumbnailHelper.GetDocumentKey(document);
            if (string.IsNullOrWhiteSpace(documentKey) || string.IsNullOrWhiteSpace(propertyName))
                return string.Empty;

            return documentKey + "|" + propertyName;
        }

        /// <summary>
        /// Maps a ray hit to the document to describe, the entity to highlight and the document
        /// holding the highlight. Component priority prefers the top-level occurrence, face/edge
        /// priority prefers the face, assemblies then fall back to the leaf occurrence, and any
        /// file then tries a face. The last resort is the entity's own document with nothing to
        /// highlight.
        /// </summary>
        private static (Document Document, object HighlightEntity, Document HighlightDocument) ResolveHoverTargetFromEntity(
            object entity,
            SelectionPriorityEnum selectionPriority,
            Document activeDocument)
        {
            if (selectionPriority == SelectionPriorityEnum.kComponentSelectionPriority)
            {
                var hoistedOccurrence = ResolveTopLevelOccurrenceFromEntity(entity);
                if (hoistedOccurrence != null)
                    return (hoistedOccurrence.Definition.Document as Document, hoistedOccurrence, activeDocument);
            }

            if (selectionPriority == SelectionPriorityEnum.kEdgeAndFaceSelectionPriority)
            {
                var selectedFace = ResolveFaceFromEntity(entity);
                if (selectedFace != null)
                    return (ResolveDocumentFromEntity(selectedFace), selectedFace, activeDocument);
            }

            if (activeDocument is AssemblyDocument)
            {
                var occurrence = ResolveLeafOccurrenceFromEntity(entity);
                if (occurrence != null)
                    return (occurrence.Definition.Document as Document, occurrence, activeDocument);
            }

            var face = ResolveFaceFromEntity(entity);
            if (face != null)
                return (ResolveDocumentFromEntity(face), face, activeDocument);

            var document = ResolveDocumentFromEntity(entity);
            return (document, null, document);
        }

        /// <summary>
        /// Entities that do not resolve to an occurrence, such as geometry in a part document,
        /// always count as visible.
        /// </summary>
        private static bool IsEntityVisibleForHover(object entity)
        {
            var occurrence = ResolveLeafOccurrenceFromEntity(entity);
            return occurrence == null || IsOccurrenceVisibleForHover(occurrence);
        }

        /// <summary>
        /// Walks from the occurrence up through its parents and hides it if any level is suppressed
        /// or invisible. An error while walking treats the occurrence as visible.
        /// </summary>
        private static bool IsOccurrenceVisibleForHover(ComponentOccurrence occurrence)
        {
            if (occurrence == null)
                return false;

            try
            {
                ComponentOccurrence current = occurrence;
                while (current != null)
                {
                    if (current.Suppressed || !current.Visible)
                        return false;

                    current = current.ParentOccurrence;
                }
            }
            catch
            {
                return true;
            }

            return true;
        }

        /// <summary>
        /// Resolves the leaf occurrence, then follows parents up to the one directly in the
        /// assembly; if walking fails it returns the last occurrence reached.
        /// </summary>
        private static ComponentOccurrence ResolveTopLevelOccurrenceFromEntity(object entity)
        {
            var occurrence = ResolveLeafOccurrenceFromEntity(entity);
            if (occurrence == null)
                return null;

            try
            {
                while (occurrence.ParentOccurrence != null)
                    occurrence = occurrence.ParentOccurrence;
            }
            catch { }

            return occurrence;
        }

        /// <summary>
        /// Finds the innermost occurrence behind an entity by trying, in order: the entity itself,
        /// a ContainingOccurrence property read through reflection and resolved recursively, a
        /// face's or body's parent occurrence, and finally the entity's NativeObject, resolved
        /// recursively. The reference checks stop an object from resolving through itself; each
        /// stage swallows its own errors so the next stage still runs.
        /// </summary>
        private static ComponentOccurrence ResolveLeafOccurrenceFromEntity(object entity)
        {
            try
            {
                if (entity is ComponentOccurrence occurrence)
                    return occurrence;

                object containingOccurrence = entity?.GetType().InvokeMember(
                    "ContainingOccurrence",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    entity,
                    null);
                if (containingOccurrence is ComponentOccurrence occurrenceFromContainingProperty)
                    return occurrenceFromContainingProperty;

                if (containingOccurrence != null && !ReferenceEquals(containingOccurrence, entity))
                {
                    var resolvedContainingOccurrence = ResolveLeafOccurrenceFromEntity(containingOccurrence);
                    if (resolvedContainingOccurrence != null)
                        return resolvedContainingOccurrence;
                }
            }
            catch { }

            try
            {
                if (entity is Face face && face.Parent is SurfaceBody faceBody && faceBody.Parent is ComponentOccurrence faceOccurrence)
                    return faceOccurrence;
                if (entity is SurfaceBody surfaceBody && surfaceBody.Parent is ComponentOccurrence bodyOccurrence)
                    return bodyOccurrence;
            }
            catch { }

            try
            {
                // Objects without a NativeObject member make the dynamic read throw, which is
                // caught and leads to null.
                object nativeObject = ((dynamic)entity)?.NativeObject;
                if (nativeObject != null && !ReferenceEquals(nativeObject, entity))
                    return ResolveLeafOccurrenceFromEntity(nativeObject);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the entity when it is a face, otherwise the face behind its NativeObject if
        /// there is one; any other case gives null.
        /// </summary>
        private static Face ResolveFaceFromEntity(object entity)
        {
            try
            {
                if (entity is Face face)
                    return face;

                if ((object)((dynamic)entity)?.NativeObject is Face resolvedFace)
                {
                    return resolvedFace;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Resolves the document an entity belongs to: an occurrence or a body's parent occurrence
        /// gives the referenced document, a body in a definition or a definition gives that
        /// definition's document, and a face is resolved through its parent body. Anything else is
        /// retried through its NativeObject; failures return null.
        /// </summary>
        private static Document ResolveDocumentFromEntity(object entity)
        {
            try
            {
                if (entity is ComponentOccurrence directOccurrence)
                    return directOccurrence.Definition.Document as Document;

                if (entity is SurfaceBody surfaceBody)
                {
                    if (surfaceBody.Parent is ComponentOccurrence bodyOccurrence)
                        return bodyOccurrence.Definition.Document as Document;

                    if (surfaceBody.Parent is ComponentDefinition bodyDefinition)
                        return bodyDefinition.Document as Document;
                }

                if (entity is Face face && face.Parent != null)
                    return ResolveDocumentFromEntity(face.Parent);

                if (entity is ComponentDefinition componentDefinition)
                    return componentDefinition.Document as Document;

                object nativeObject = ((dynamic)entity)?.NativeObject;
                if (nativeObject != null && !ReferenceEquals(nativeObject, entity))
                    return ResolveDocumentFromEntity(nativeObject);
            }
            catch { }

            return null;
        }
    }
}
