/*
 * Measures wall thickness under the cursor during an interactive Inventor session and shows it in
 * a floating tooltip, with an optional ray drawn in the model. OnExecute toggles between
 * StartThickness, which creates interaction events and subscribes the mouse handlers, and
 * StopThickness, which detaches them and resets all hover, frozen and ray state. Each throttled
 * mouse move casts a view ray to find the nearest face (TryResolveHoverFace). It then casts a
 * second ray inward along the negated face normal through that face's body (TryGetThickness), and
 * the nearest hit distance is the thickness. A left click freezes the reading into a pinned
 * tooltip, and the next left click resumes hovering.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using Color = System.Drawing.Color;
using Point = Inventor.Point;
using View = Inventor.View;

namespace PropertyTools.Commands;

internal sealed partial class ThicknessButton : HoverTooltipBase
{
    /// <summary>
    /// Created in StartThickness and set back to null in StopThickness; StopThickness only resets
    /// session state while m_interactionEvents is non-null, and DrawRayGraphic does nothing while
    /// m_interactionGraphics is null.
    /// </summary>
    private InteractionEvents m_interactionEvents;
    private MouseEvents m_mouseEvents;
    private InteractionGraphics m_interactionGraphics;

    /// <summary>
    /// The delegates are kept in fields so StopThickness can unsubscribe the same delegate
    /// instances that StartThickness subscribed.
    /// </summary>
    private InteractionEventsSink_OnTerminateEventHandler m_terminateHandler;
    private MouseEventsSink_OnMouseClickEventHandler m_mouseClickHandler;
    private MouseEventsSink_OnMouseMoveEventHandler m_mouseMoveHandler;

    /// <summary>
    /// True from a pinning left click until ResumeThicknessAnalysis or StopThickness; while true,
    /// mouse moves only reposition pinned tooltips and no raycasting happens.
    /// </summary>
    private bool m_isFrozen;
    /// <summary>
    /// Last face and model-space hit point found by TryResolveHoverFace; OnMouseClick freezes at
    /// this stored point, not at the click position.
    /// </summary>
    private Face m_currentHoverFace;
    private Point m_currentHoverFacePoint;
    /// <summary>
    /// Frozen points are model-space positions in centimetres captured from TryGetThickness at the
    /// moment of the pinning click.
    /// </summary>
    private Point m_frozenFacePoint;
    private Point m_frozenExitPoint;
    private Point m_frozenNormalOutPoint;
    private double? m_frozenThickness;
    /// <summary>
    /// These two are set back to null whenever tooltip options change, the analysis resumes or the
    /// session stops.
    /// </summary>
    private Face m_lastTooltipFace;
    private string m_lastTooltipThicknessKey;

    // ray graphic visibility
    private bool m_showRay = true; // default on
    /// <summary>
    /// Incremented before each coordinate or colour set is created in DrawRayGraphic and never
    /// reset. Starting at 1, a draw with both lines adds node 1 and sets 2 to 5; the next draw adds
    /// node 5 and sets 6 to 9.
    /// </summary>
    private int m_graphicsId = 1;   // unique ID counter per draw session
    /// <summary>
    /// Length of the orange normal line in centimetres, the Inventor API's internal length unit;
    /// UpdateRayOptions turns 30 mm into 3.0. A value of zero or less makes TryGetThickness return
    /// no normal-out point, so that line is not drawn.
    /// </summary>
    private double m_rayLengthCm = 3.0;
    /// <summary>
    /// Copies of the points last drawn, compared by AreRayPointsUnchanged so DrawRayGraphic can
    /// skip redrawing identical graphics.
    /// </summary>
    private Point m_lastRayStartPoint;
    private Point m_lastRayEndPoint;
    private Point m_lastRayNormalOutPoint;
    /// <summary>
    /// 0.005 cm is 0.05 mm; moves smaller than this on all three points count as unchanged.
    /// </summary>
    private const double RayPointChangeToleranceCm = 0.005;

    // Mouse-move throttle to avoid blocking the UI thread on every pixel
    private DateTime m_lastRaycastTime = DateTime.MinValue;
    /// <summary>
    /// With a 90 ms interval, moves at 0, 40 and 95 ms raycast only at 0 and 95 ms, so there are at
    /// most about eleven raycasts per second.
    /// </summary>
    private static readonly TimeSpan s_raycastInterval = TimeSpan.FromMilliseconds(90);

    /// <summary>
    /// Changing the tooltip properties, the thumbnail option or the mass display options clears the
    /// per-face tooltip cache so the next tooltip is built with the new settings.
    /// </summary>
    protected override void OnUpdateTooltipPropertiesExtras(IReadOnlyList<(string Name, string Label)> properties)
    {
        m_lastTooltipFace = null;
        m_lastTooltipThicknessKey = null;
    }

    protected override void OnUpdateShowThumbnailExtras(bool showThumbnail)
    {
        m_lastTooltipFace = null;
        m_lastTooltipThicknessKey = null;
    }

    protected override void OnUpdateMassDisplayOptionsExtras(MassDisplayUnitOption massUnit, MassDisplayPrecisionOption massPrecision)
    {
        m_lastTooltipFace = null;
        m_lastTooltipThicknessKey = null;
    }

    /// <summary>
    /// Stops a running session when the document is not a supported mass document, and greys the
    /// button out for such documents; ButtonDefinition may still be null, so it is checked.
    /// </summary>
    internal void UpdateAvailability(Document document)
    {
        bool available = MassDisplayFormatter.IsSupportedMassDocument(document);

        if (!available && m_isActive)
            StopThickness();

        if (ButtonDefinition != null)
            ButtonDefinition.Enabled = available;
    }

    /// <summary>
    /// The constructor turns thumbnails off, sets 85 percent tooltip opacity and applies the themed
    /// icon.
    /// </summary>
    public ThicknessButton(string clientId) : base(
        displayName: "Thickness",
        internalName: "PropertyTools:PropertyTools:ThicknessCmd",
        commandType: CommandTypesEnum.kShapeEditCmdType,
        clientId: clientId,
        description: "Continuously evaluate thickness on hover",
        tooltip: "Thickness analysis",
        displayType: ButtonDisplayEnum.kDisplayTextInLearningMode)
    {
        m_showThumbnail = false;
        m_tooltipOpacityPercent = 85;
        RefreshAppearance();
    }

    /// <summary>
    /// Tints the embedded image with the ribbon icon colour at 16 and 32 pixels. If the resource or
    /// the button definition is missing, the icons stay unchanged.
    /// </summary>
    internal void RefreshAppearance()
    {
        Color ribbonIconColor = ThemeHelper.GetRibbonIconColor(CommandButton.InventorApplication);
        using Bitmap buttonBitmap = ThemeImageHelper.LoadResourceBitmap("Thickness.png");
        // Both bitmaps are created inside using declarations and disposed when the method returns,
        // after they are converted to picture objects.
        if (buttonBitmap == null || ButtonDefinition == null)
            return;

        using Bitmap standardBitmap = ThemeImageHelper.CreateThemedBitmap(buttonBitmap, 16, ribbonIconColor);
        using Bitmap largeBitmap = ThemeImageHelper.CreateThemedBitmap(buttonBitmap, 32, ribbonIconColor);
        ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standardBitmap);
        ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(largeBitmap);
    }

    /// <summary>
    /// The themed tooltip form is created once, on first execution, and kept across sessions.
    /// Executing while active acts as a toggle and ends the session.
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
        {
            StopThickness();
            return;
        }

        StartThickness();
    }

    /// <summary>
    /// Starts an interaction in the graphics view: the wall thickness under the cursor is shown, a click freezes it.
    /// </summary>
    private void StartThickness()
    {
        // Any failure during setup falls through to StopThickness, which detaches and nulls
        // whatever was already created.
        try
        {
            Inventor.Application application = CommandButton.InventorApplication;
            m_interactionEvents = application.CommandManager.CreateInteractionEvents();
            m_mouseEvents = m_interactionEvents.MouseEvents;
            m_interactionGraphics = m_interactionEvents.InteractionGraphics;
            // Inventor raises OnMouseMove only when MouseMoveEnabled is set, so hover measuring
            // depends on this line.
            m_mouseEvents.MouseMoveEnabled = true;
            m_terminateHandler = OnTerminate;
            m_mouseClickHandler = OnMouseClick;
            m_mouseMoveHandler = OnMouseMove;
            m_interactionEvents.OnTerminate += m_terminateHandler;
            m_mouseEvents.OnMouseClick += m_mouseClickHandler;
            m_mouseEvents.OnMouseMove += m_mouseMoveHandler;
            // Start runs after all handlers are attached, and m_isActive and the pressed state are
            // set only after Start has succeeded.
            m_interactionEvents.Start();
            m_isActive = true;
            ButtonDefinition.Pressed = true;
            application.StatusBarText = "Flow Thickness: move over a face to measure. Left-click pins, Esc exits.";
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("ThicknessButton", "StartThickness failed.", ex);
            StopThickness();
        }
    }

    /// <summary>Whether the ray is drawn and how long it is, from ThicknessAnalysis/ShowRay and RayLengthMm.</summary>
    internal void UpdateRayOptions(bool showRay, int rayLengthMm)
    {
        // Turning the ray off erases the current graphic at once; turning it on draws nothing
        // until the next mouse move.
        m_showRay = showRay;
        m_rayLengthCm = rayLengthMm / 10.0;
        if (!showRay)
            DrawRayGraphic(null, null, null);
    }

    /// <summary>
    /// Graphics are cleared before m_interactionGraphics is nulled, because DrawRayGraphic returns
    /// early once that field is null. The tooltip is hidden even when no session exists, but the
    /// state below is only reset for a live session.
    /// </summary>
    private void StopThickness()
    {
        DisposeContextMenu();
        DrawRayGraphic(null, null, null);
        m_toolTip?.HideTooltip();
        m_lastTooltipText = null;

        if (m_interactionEvents != null)
        {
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
            m_interactionGraphics = null;
            m_isActive = false;

            m_isFrozen = false;
            m_currentHoverFace = null;
            m_currentHoverFacePoint = null;
            m_frozenFacePoint = null;
            m_frozenExitPoint = null;
            m_frozenNormalOutPoint = null;
            m_frozenThickness = null;
            m_lastTooltipDocumentKey = null;
            m_lastTooltipFace = null;
            m_lastTooltipThicknessKey = null;
            // Clearing the ray cache makes sure the first draw of the next session is not skipped
            // as unchanged.
            UpdateRayGraphicCache(null, null, null);
            // The cached hover thumbnail is owned by this class, so it is disposed here along with
            // its key.
            m_currentThumbnail?.Dispose();
            m_currentThumbnail = null;
            m_currentThumbnailDocumentKey = null;
            ClearPinnedTooltips();

            try { ButtonDefinition.Pressed = false; } catch { }
        }
    }

    /// <summary>
    /// Raised when Inventor ends the interaction, for example on Esc, and routes the end of the
    /// interaction through the same cleanup as the toggle.
    /// </summary>
    private void OnTerminate()
    {
        StopThickness();
    }

    /// <summary>
    /// A right click opens the Done menu. A left click resumes when frozen, and otherwise freezes
    /// the last hover reading; other buttons are ignored.
    /// </summary>
    private void OnMouseClick(MouseButtonEnum Button, ShiftStateEnum ShiftKeys, Point ModelPosition, Point2d ViewPosition, Inventor.View View)
    {
        if (Button == MouseButtonEnum.kRightMouseButton)
        {
            ShowContextMenu();
            return;
        }

        if (Button != MouseButtonEnum.kLeftMouseButton)
            return;

        try
        {
            if (m_isFrozen)
            {
                ResumeThicknessAnalysis(ModelPosition, ViewPosition, View ?? CommandButton.InventorApplication.ActiveView);
                return;
            }

            // A click before any throttled move has resolved a face does nothing.
            if (m_currentHoverFace == null || m_currentHoverFacePoint == null)
                return;

            (double? thickness, Point facePoint, Point exitPoint, Point normalOutPoint) = TryGetThickness(m_currentHoverFace, m_currentHoverFacePoint);
            if (!thickness.HasValue || facePoint == null)
                return;

            m_isFrozen = true;
            m_frozenThickness = thickness;
            m_frozenFacePoint = facePoint;
            m_frozenExitPoint = exitPoint;
            m_frozenNormalOutPoint = normalOutPoint;

            CommandButton.InventorApplication.StatusBarText = "Flow Thickness Pinned. Left-click to resume or press Esc to exit.";

            if (m_showRay)
                DrawRayGraphic(m_frozenFacePoint, m_frozenExitPoint, m_frozenNormalOutPoint);

            // The pinned tooltip replaces the floating one, which is hidden so the value is not
            // shown twice.
            PinFrozenTooltip(View ?? CommandButton.InventorApplication.ActiveView);
            m_toolTip?.HideTooltip();
            m_lastTooltipText = null;
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("ThicknessButton", "OnMouseClick failed.", ex);
        }
    }

    /// <summary>
    /// While frozen, every move only keeps pinned tooltips attached to their model points, without
    /// throttling; otherwise raycasting is throttled by s_raycastInterval.
    /// </summary>
    private void OnMouseMove(MouseButtonEnum Button, ShiftStateEnum Shift, Point ModelPosition, Point2d ViewPosition, View View)
    {
        if (m_isFrozen)
        {
            UpdatePinnedTooltips(View ?? CommandButton.InventorApplication.ActiveView);
            return;
        }

        if (ViewPosition == null || View == null)
            return;

        DateTime now = DateTime.UtcNow;
        if (now - m_lastRaycastTime < s_raycastInterval)
            return;
        m_lastRaycastTime = now;

        Point currentModelPos;
        try
        {
            // The model position is derived from the view position through the camera, and the
            // event's ModelPosition is used only if that conversion throws.
            currentModelPos = View.Camera.ViewToModelSpace(ViewPosition);
        }
        catch
        {
            currentModelPos = ModelPosition;
        }

        UpdateTooltip(currentModelPos, ViewPosition, View);
        // Pinned tooltips are repositioned on each processed move so they follow pans and zooms.
        UpdatePinnedTooltips(View);
    }

    /// <summary>
    /// Resolves the hover face, draws the ray and shows the thickness tooltip. With no face, the
    /// ray and tooltip are cleared; with a face but no opposite hit, the ray is still drawn but the
    /// tooltip is hidden.
    /// </summary>
    private void UpdateTooltip(Point modelPosition, Point2d viewPosition, View view)
    {
        (Face hoverFace, Point facePoint) = TryResolveHoverFace(view, modelPosition);
        m_currentHoverFace = hoverFace;
        m_currentHoverFacePoint = facePoint;

        if (m_currentHoverFace == null || m_currentHoverFacePoint == null)
        {
            DrawRayGraphic(null, null, null);
            m_toolTip?.HideTooltip();
            m_lastTooltipText = null;
            return;
        }

        (double? thickness, Point facePt, Point exitPt, Point normalOutPt) = TryGetThickness(m_currentHoverFace, m_currentHoverFacePoint);

        // If TryGetThickness threw, facePt is null and the ray starts at the cursor's model
        // position with no line points, so only an empty node is added.
        if (m_showRay)
            DrawRayGraphic(facePt ?? modelPosition, exitPt, normalOutPt);

        if (!thickness.HasValue)
        {
            m_toolTip?.HideTooltip();
            m_lastTooltipText = null;
            return;
        }

        try
        {
            Document doc = GetDocumentFromFace(m_currentHoverFace);
            string docKey = DocumentThumbnailHelper.GetDocumentKey(doc);
            string thicknessStr = FormatThicknessValue(thickness.Value, doc);

            string tooltipText = BuildTooltipText(doc, thicknessStr, false);
            Image docThumbnail = GetThumbnailForCurrentDocument(doc, docKey);
            m_lastTooltipText = tooltipText;
            m_lastTooltipDocumentKey = docKey;

            // Position tooltip near cursor
            System.Drawing.Point cursorPos = Cursor.Position;
            // The tooltip is placed 20 pixels right of and below the screen cursor.
            m_toolTip?.ShowTooltip(tooltipText, cursorPos.X + 20, cursorPos.Y + 20, docThumbnail);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.WriteRateLimited("ThicknessButton", "UpdateTooltip failed.", ex, "ThicknessButton|UpdateTooltip");
        }
    }

    /// <summary>
    /// Shows the frozen value with the pinned note at the cursor; it does nothing unless frozen
    /// with a value, and formatting or display errors are ignored.
    /// </summary>
    private void UpdateFrozenTooltip()
    {
        if (!m_isFrozen || !m_frozenThickness.HasValue)
            return;

        try
        {
            Document doc = GetDocumentFromFace(m_currentHoverFace);
            string docKey = DocumentThumbnailHelper.GetDocumentKey(doc);
            string thicknessStr = FormatThicknessValue(m_frozenThickness.Value, doc);

            string tooltipText = BuildTooltipText(doc, thicknessStr, true);
            Image docThumbnail = GetThumbnailForCurrentDocument(doc, docKey);
            m_lastTooltipText = tooltipText;
            m_lastTooltipDocumentKey = docKey;

            System.Drawing.Point cursorPos = Cursor.Position;
            m_toolTip?.ShowTooltip(tooltipText, cursorPos.X + 20, cursorPos.Y + 20, docThumbnail);
        }
        catch { }
    }

    /// <summary>
    /// Keeps one thumbnail cached per document key, compared ordinally; a different key disposes
    /// the old image and reads a new one. The returned image stays owned by the cache, so callers
    /// must not dispose it. Returns null when thumbnails are off or the document is null.
    /// </summary>
    private Image GetThumbnailForCurrentDocument(Document doc, string docKey)
    {
        if (!m_showThumbnail || doc == null)
            return null;

        if (!string.Equals(m_currentThumbnailDocumentKey, docKey, StringComparison.Ordinal))
        {
            m_currentThumbnail?.Dispose();
            m_currentThumbnail = DocumentThumbnailHelper.ReadThumbnail(doc);
            m_currentThumbnailDocumentKey = docKey;
        }

        return m_currentThumbnail;
    }

    /// <summary>
    /// Creates a pinned tooltip anchored at a copy of the frozen face point. Any existing pin with
    /// the same document key is removed first, so pinning again on the same document replaces its
    /// pin instead of stacking.
    /// </summary>
    private void PinFrozenTooltip(View view)
    {
        if (!m_frozenThickness.HasValue || m_frozenFacePoint == null)
            return;

        try
        {
            Document doc = GetDocumentFromFace(m_currentHoverFace);
            string pinKey = BuildPinnedTooltipKey(doc, null);
            RemovePinnedTooltip(pinKey);

            string thicknessStr = FormatThicknessValue(m_frozenThickness.Value, doc);
            string tooltipText = BuildTooltipText(doc, thicknessStr, false);

            // Unlike the hover tooltip, each pin reads its own thumbnail instead of sharing the
            // cached one.
            Bitmap thumb = m_showThumbnail ? DocumentThumbnailHelper.ReadThumbnail(doc) : null;

            HoverPinnedTooltip pinned = new HoverPinnedTooltip(
                CommandButton.InventorApplication, m_frozenFacePoint.Copy(),
                tooltipText, thumb, m_tooltipOpacityPercent, pinKey);
            pinned.Clicked += PinnedTooltip_Clicked;
            pinned.TooltipMouseUp += PinnedTooltip_TooltipMouseUp;
            m_pinnedTooltips.Add(pinned);
            pinned.UpdatePosition(view);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("ThicknessButton", "PinFrozenTooltip failed.", ex);
        }
    }

    /// <summary>
    /// Uses the document key, or the tooltip text when the key is blank. PinFrozenTooltip passes
    /// null text, so every document without a key maps to the same pin key.
    /// </summary>
    private static string BuildPinnedTooltipKey(Document document, string tooltipText)
    {
        string docKey = DocumentThumbnailHelper.GetDocumentKey(document);
        return string.IsNullOrWhiteSpace(docKey) ? tooltipText ?? string.Empty : docKey;
    }

    /// <summary>
    /// Clears the frozen state, all pins and the ray, then re-evaluates at the given position so a
    /// tooltip appears without waiting for a mouse move; with a null view or model position it only
    /// resets.
    /// </summary>
    private void ResumeThicknessAnalysis(Point modelPosition, Point2d viewPosition, Inventor.View view)
    {
        m_isFrozen = false;
        m_frozenFacePoint = null;
        m_frozenExitPoint = null;
        m_frozenNormalOutPoint = null;
        m_frozenThickness = null;

        ClearPinnedTooltips();

        DrawRayGraphic(null, null, null);
        m_toolTip?.HideTooltip();
        m_lastTooltipText = null;
        m_lastTooltipFace = null;
        m_lastTooltipThicknessKey = null;
        UpdateRayGraphicCache(null, null, null);

        CommandButton.InventorApplication.StatusBarText = "Flow Thickness Active.";

        if (view == null || modelPosition == null)
            return;

        Point currentModelPos = modelPosition;
        if (viewPosition != null)
        {
            try { currentModelPos = view.Camera.ViewToModelSpace(viewPosition); }
            catch { currentModelPos = modelPosition; }
        }

        UpdateTooltip(currentModelPos, viewPosition, view);
    }

    protected override void OnPinnedTooltipClicked(object sender, EventArgs e)
    {
        // Clicking a pinned tooltip resumes with no position, so the next mouse move produces the
        // new reading.
        ResumeThicknessAnalysis(null, null, CommandButton.InventorApplication.ActiveView);
    }


    /// <summary>
    /// The menu is rebuilt on each right click, and its single Done item ends the whole session.
    /// </summary>
    protected override void ShowContextMenu()
    {
        DisposeContextMenu();
        m_contextMenu = new ContextMenuStrip();
        m_contextMenu.Closed += ContextMenu_Closed;
        m_contextMenu.Items.Add("Done", null, (_, _) => StopThickness());

        m_contextMenu.Show(Cursor.Position);
    }

    /// <summary>
    /// A configured property list replaces the default Description and Part Number lines, and empty
    /// values are left out. For "2.000 mm" with no list, Description "Bracket" and an empty Part
    /// Number, the result is "Thickness: 2.000 mm\nDescription: Bracket". A configured but empty
    /// list gives only the thickness line.
    /// </summary>
    private string BuildTooltipText(Document doc, string thicknessStr, bool frozen)
    {
        string lines = "Thickness: " + thicknessStr;
        if (doc != null)
        {
            if (m_tooltipProperties != null)
            {
                foreach ((string propName, string displayName) in m_tooltipProperties)
                {
                    string val = ReadPropertyValue(doc, propName);
                    if (!string.IsNullOrEmpty(val))
                    {
                        lines += "\n" + displayName + ": " + val;
                    }
                }
            }
            else
            {
                string partNumber = "";
                string description = "";
                try
                {
                    PropertySet ds = doc.PropertySets["Design Tracking Properties"];
                    partNumber = ds["Part Number"].Value?.ToString();
                    description = ds["Description"].Value?.ToString();
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.WriteRateLimited("ThicknessButton", "BuildTooltipText failed to read Design Tracking Properties.", ex, "ThicknessButton|BuildTooltipText|DesignTracking");
                }

                if (!string.IsNullOrWhiteSpace(description))
                {
                    lines += "\nDescription: " + description;
                }
                if (!string.IsNullOrWhiteSpace(partNumber))
                {
                    lines += "\nPart Number: " + partNumber;
                }
            }
        }

        if (frozen)
        {
            lines += "\n(Pinned - press Esc to exit)";
        }

        return lines;
    }

    /// <summary>
    /// Builds a view ray and returns the closest face hit and its point, or nulls when the active
    /// document is not a part or assembly or on any error.
    /// </summary>
    private (Face Face, Point Point) TryResolveHoverFace(View view, Point modelPos)
    {
        if (modelPos == null || view == null)
            return (null, null);

        try
        {
            Document activeDoc = CommandButton.InventorApplication.ActiveDocument;
            var assemblyDoc = activeDoc as AssemblyDocument;
            var partDoc = activeDoc as PartDocument;

            if (assemblyDoc == null && partDoc == null)
                return (null, null);

            Camera cam = view.Camera;
            Point rayOrigin;
            UnitVector rayDir;

            // In perspective the ray runs from the eye through the cursor's model point. In
            // orthographic views the direction is eye to target, and the origin is moved 10000 cm
            // back from the cursor point so the ray starts in front of the model.
            if (cam.Perspective)
            {
                rayOrigin = cam.Eye;
                rayDir = cam.Eye.VectorTo(modelPos).AsUnitVector();
            }
            else
            {
                Vector viewVec = cam.Eye.VectorTo(cam.Target);
                rayDir = viewVec.AsUnitVector();
                rayOrigin = modelPos.Copy();
                Vector backOff = rayDir.AsVector();
                backOff.ScaleBy(-10000);
                rayOrigin.TranslateBy(backOff);
            }

            ObjectsEnumerator entities = null;
            ObjectsEnumerator points = null;

            // FindUsingRay takes a 0.001 cm tolerance and returns parallel 1-based collections of
            // hit entities and hit points.
            if (assemblyDoc != null)
                assemblyDoc.ComponentDefinition.FindUsingRay(rayOrigin, rayDir, 0.001, out entities, out points, false);
            else if (partDoc != null)
                partDoc.ComponentDefinition.FindUsingRay(rayOrigin, rayDir, 0.001, out entities, out points, false);

            if (entities == null || points == null || entities.Count == 0 || points.Count == 0)
                return (null, null);

            double closestDistTf = double.MaxValue;
            Face closestFace = null;
            Point closestPoint = null;

            // Iterating to the smaller count keeps each entity paired with its own point; hits
            // that do not resolve to a face are skipped.
            int n = Math.Min(entities.Count, points.Count);
            for (int j = 1; j <= n; j++)
            {
                Face face = TryResolveFace(entities[j]);
                if (face == null)
                    continue;

                if (points[j] is not Point pt)
                    continue;

                // The closest hit is chosen by distance to the ray origin, so the front-most face
                // under the cursor wins.
                double d = pt.DistanceTo(rayOrigin);
                if (d < closestDistTf)
                {
                    closestDistTf = d;
                    closestFace = face;
                    closestPoint = pt;
                }
            }

            return (closestFace, closestPoint);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.WriteRateLimited("ThicknessButton", "TryResolveHoverFace failed.", ex, "ThicknessButton|TryResolveHoverFace");
            return (null, null);
        }
    }

    /// <summary>
    /// Returns the entity when it is already a Face. Otherwise reads a NativeObject member through
    /// dynamic binding and returns it if it is a Face; anything else, or a failed lookup, gives
    /// null.
    /// </summary>
    private static Face TryResolveFace(object entity)
    {
        if (entity is Face face)
            return face;

        try
        {
            dynamic dynEntity = entity;
            dynamic nativeObj = dynEntity?.NativeObject;
            return nativeObj as Face;
        }
        catch (Exception ex)
        {
            PropertyToolsLog.WriteRateLimited("ThicknessButton", "TryResolveFace failed.", ex, "ThicknessButton|TryResolveFace");
            return null;
        }
    }

    /// <summary>
    /// Scans every property set in order and returns the first property whose name matches
    /// case-insensitively. The special physical-mass entry always yields null, so it never appears
    /// as a tooltip line.
    /// </summary>
    private string ReadPropertyValue(Document doc, string propertyName)
    {
        if (doc == null || string.IsNullOrWhiteSpace(propertyName)) return null;

        if (SpecialPropertyCatalog.TryGet(propertyName, out SpecialPropertyDefinition specialDef) &&
            string.Equals(specialDef.Name, "¤ Physical Mass", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            foreach (PropertySet group in doc.PropertySets)
            {
                foreach (Property prop in group)
                {
                    if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return prop.Value is bool b ? b.ToString() : prop.Value?.ToString();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            PropertyToolsLog.WriteRateLimited("ThicknessButton", $"ReadPropertyValue failed for '{propertyName}'.", ex, $"ThicknessButton|ReadPropertyValue|{propertyName}");
        }

        return null;
    }

    /// <summary>
    /// Goes through NativeObject when the face has one, otherwise uses the face itself, and then
    /// goes from body to component definition to document. For an assembly hover this yields the
    /// document that owns the face's body, not the assembly.
    /// </summary>
    private Document GetDocumentFromFace(Face face)
    {
        if (face == null) return null;

        try
        {
            dynamic dynFace = (dynamic)face;
            dynamic nativeObj = dynFace;
            try
            {
                nativeObj = dynFace.NativeObject;
            }
            catch { }

            dynamic parentBody = nativeObj.Parent;

            dynamic compDef = parentBody.ComponentDefinition;
            Document doc = (Document)compDef.Document;

            return doc;
        }
        catch (Exception ex)
        {
            PropertyToolsLog.WriteRateLimited("ThicknessButton", "GetDocumentFromFace failed.", ex, "ThicknessButton|GetDocumentFromFace");
            return null;
        }
    }

    /// <summary>
    /// The value is in centimetres. Formatting prefers the active document's length units, then the
    /// default display length units, and finally a fixed pattern, so 0.12345 becomes "0.123 cm".
    /// </summary>
    private string FormatThicknessValue(double thicknessCm, Document faceDocument)
    {
        Document displayDocument = CommandButton.InventorApplication?.ActiveDocument ?? faceDocument;
        UnitsOfMeasure units = displayDocument?.UnitsOfMeasure ?? faceDocument?.UnitsOfMeasure;
        if (units == null)
            return $"{thicknessCm:0.###} cm";

        try
        {
            return units.GetStringFromValue(thicknessCm, units.LengthUnits);
        }
        catch (COMException ex)
        {
            PropertyToolsLog.Write("ThicknessButton", "FormatThicknessValue using document length units failed.", ex);
        }
        catch (InvalidOperationException ex)
        {
            PropertyToolsLog.Write("ThicknessButton", "FormatThicknessValue using document length units failed.", ex);
        }

        try
        {
            return units.GetStringFromValue(thicknessCm, UnitsTypeEnum.kDefaultDisplayLengthUnits);
        }
        catch (COMException ex)
        {
            PropertyToolsLog.Write("ThicknessButton", "FormatThicknessValue fallback formatting failed.", ex);
        }
        catch (InvalidOperationException ex)
        {
            PropertyToolsLog.Write("ThicknessButton", "FormatThicknessValue fallback formatting failed.", ex);
        }

        return $"{thicknessCm:0.###} cm";
    }

    /// <summary>
    /// Redraws the preview ray only when a point moved beyond tolerance. A null start point only
    /// erases the graphics. The red line runs from the face point to the opposite-wall hit and
    /// shows the measured thickness; the thinner orange line runs from the face point to the
    /// normal-out point.
    /// </summary>
    private void DrawRayGraphic(Point startPt, Point endPt, Point normalOutPt)
    {
        if (m_interactionGraphics == null) return;
        if (AreRayPointsUnchanged(startPt, endPt, normalOutPt))
            return;

        try
        {
            var clientGraphics = m_interactionGraphics.PreviewClientGraphics;
            var graphicsSets = m_interactionGraphics.GraphicsDataSets;

            // Deleting from Count down to 1 keeps the remaining 1-based indices valid while items
            // are removed.
            for (int i = clientGraphics.Count; i >= 1; i--)
            {
                try { clientGraphics[i].Delete(); } catch { }
            }
            for (int i = graphicsSets.Count; i >= 1; i--)
            {
                try { graphicsSets[i].Delete(); } catch { }
            }

            if (startPt == null)
            {
                UpdateRayGraphicCache(null, null, null);
                // The view is updated explicitly so the erased or new graphics are repainted right
                // away.
                CommandButton.InventorApplication.ActiveView.Update();
                return;
            }

            Point p = startPt;
            GraphicsNode node = clientGraphics.AddNode(m_graphicsId);

            if (endPt != null)
            {
                m_graphicsId++;
                GraphicsCoordinateSet cs = graphicsSets.CreateCoordinateSet(m_graphicsId);
                cs.Add(1, p);
                cs.Add(2, endPt);

                LineGraphics line = node.AddLineGraphics();
                line.CoordinateSet = cs;

                m_graphicsId++;
                GraphicsColorSet gcs = graphicsSets.CreateColorSet(m_graphicsId);
                gcs.Add(1, 255, 0, 0);
                line.ColorSet = gcs;

                try { line.BurnThrough = true; } catch { }
                try { line.ColorBinding = ColorBindingEnum.kOverallColor; } catch { }
                try { line.DepthPriority = 1; } catch { }
                dynamic dynLine = line;
                try { dynLine.LineWeight = 10; } catch { }
                try { dynLine.LineScale = 10.0; } catch { }
            }

            if (normalOutPt != null)
            {
                m_graphicsId++;
                GraphicsCoordinateSet cs = graphicsSets.CreateCoordinateSet(m_graphicsId);
                cs.Add(1, p);
                cs.Add(2, normalOutPt);

                LineGraphics line = node.AddLineGraphics();
                line.CoordinateSet = cs;

                m_graphicsId++;
                GraphicsColorSet gcs = graphicsSets.CreateColorSet(m_graphicsId);
                gcs.Add(1, 255, 128, 0);
                line.ColorSet = gcs;

                try { line.BurnThrough = true; } catch { }
                try { line.ColorBinding = ColorBindingEnum.kOverallColor; } catch { }
                try { line.DepthPriority = 1; } catch { }
                dynamic dynLine = line;
                try { dynLine.LineWeight = 1; } catch { }
                try { dynLine.LineScale = 1.0; } catch { }
            }

            // The cache is updated only after a successful draw; if drawing throws, the old cache
            // stays and the next call retries.
            UpdateRayGraphicCache(startPt, endPt, normalOutPt);
            CommandButton.InventorApplication.ActiveView.Update();
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("ThicknessButton", "DrawRayGraphic failed.", ex);
        }
    }

    /// <summary>
    /// True only when all three points match the cached ones within tolerance, where a null point
    /// matches only a null cached point.
    /// </summary>
    private bool AreRayPointsUnchanged(Point startPt, Point endPt, Point normalOutPt)
    {
        return ArePointsEquivalent(m_lastRayStartPoint, startPt) &&
            ArePointsEquivalent(m_lastRayEndPoint, endPt) &&
            ArePointsEquivalent(m_lastRayNormalOutPoint, normalOutPt);
    }

    /// <summary>
    /// Copies are stored so later changes to the caller's point objects cannot alter the cache.
    /// </summary>
    private void UpdateRayGraphicCache(Point startPt, Point endPt, Point normalOutPt)
    {
        m_lastRayStartPoint = CopyPointOrNull(startPt);
        m_lastRayEndPoint = CopyPointOrNull(endPt);
        m_lastRayNormalOutPoint = CopyPointOrNull(normalOutPt);
    }

    private static Point CopyPointOrNull(Point point)
    {
        return point != null ? point.Copy() : null;
    }

    /// <summary>
    /// Two nulls are equal, one null is unequal, and a failed distance call counts as unequal so
    /// the graphic is redrawn.
    /// </summary>
    private static bool ArePointsEquivalent(Point left, Point right)
    {
        if (left == null || right == null)
            return left == null && right == null;

        try
        {
            return left.DistanceTo(right) <= RayPointChangeToleranceCm;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Measures the distance from the hover point to the opposite wall of the same body along the
    /// inward normal. For a face point at z=0 on a 0.5 cm plate with normal (0,0,1), the ray starts
    /// at z=-0.01, travels along -z and hits z=-0.5, which gives a thickness of 0.5 cm. The result
    /// is null when the active document is not a part or assembly, or on error.
    /// </summary>
    private (double? Thickness, Point FacePoint, Point ExitPoint, Point NormalOutPoint) TryGetThickness(Face hoverFace, Point facePoint)
    {
        if (hoverFace == null || facePoint == null) return (null, null, null, null);

        try
        {
            Document activeDoc = CommandButton.InventorApplication.ActiveDocument;
            var assemblyDoc = activeDoc as AssemblyDocument;
            var partDoc = activeDoc as PartDocument;

            if (assemblyDoc == null && partDoc == null)
                return (null, null, null, null);

            SurfaceBody body = hoverFace.Parent;
            double[] point = { facePoint.X, facePoint.Y, facePoint.Z };
            double[] normal = new double[3];

            try
            {
                // If evaluating the normal directly at the point fails, the surface parameters at
                // the point are found first and the normal is evaluated at those parameters.
                hoverFace.Evaluator.GetNormalAtPoint(ref point, ref normal);
            }
            catch
            {
                double[] noParams = { };
                double[] noRange = { };
                double[] paramOut = new double[2];
                SolutionNatureEnum[] nature = new SolutionNatureEnum[0];
                hoverFace.Evaluator.GetParamAtPoint(ref point, ref noParams, ref noRange, ref paramOut, ref nature);
                hoverFace.Evaluator.GetNormal(ref paramOut, ref normal);
            }

            // Compute normal-out endpoint
            Point normalOutPnt = null;
            if (m_rayLengthCm > 0)
            {
                Vector nv = CommandButton.InventorApplication.TransientGeometry.CreateVector(normal[0], normal[1], normal[2]);
                normalOutPnt = facePoint.Copy();
                nv.ScaleBy(m_rayLengthCm);
                normalOutPnt.TranslateBy(nv);
            }

            // The measuring ray runs against the evaluated normal, so the result depends on that
            // normal pointing out of the material.
            Vector dirVec = CommandButton.InventorApplication.TransientGeometry.CreateVector(-normal[0], -normal[1], -normal[2]);
            UnitVector dir = dirVec.AsUnitVector();

            Point offsetStart = facePoint.Copy();
            Vector offsetVec = dirVec.Copy();
            // The ray starts 0.01 cm inside the surface so it does not immediately report the face
            // it starts on.
            offsetVec.ScaleBy(0.01);
            offsetStart.TranslateBy(offsetVec);

            ObjectsEnumerator entities = null;
            ObjectsEnumerator points = null;

            if (body != null)
            {
                body.FindUsingRay(offsetStart, dir, 0.001, out entities, out points, false);
            }

            if (entities != null && points != null && entities.Count > 0)
            {
                double minDist = double.MaxValue;
                Point closest = null;
                for (int i = 1; i <= points.Count; i++)
                {
                    var pt = points[i] as Point;
                    double d = pt.DistanceTo(facePoint);
                    // Hits within 0.0001 cm of the face point are ignored so the start face itself
                    // is not taken as the opposite wall; the distance is measured from the
                    // original face point, not from the offset start.
                    if (d > 0.0001 && d < minDist)
                    {
                        minDist = d;
                        closest = pt;
                    }
                }
                if (minDist < double.MaxValue && closest != null)
                {
                    return (minDist, facePoint, closest, normalOutPnt);
                }
            }
            // Without a hit, the face point and normal-out point are still returned so the orange
            // line can be drawn while the tooltip is hidden.
            return (null, facePoint, null, normalOutPnt);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.WriteRateLimited("ThicknessButton", "TryGetThickness failed.", ex, "ThicknessButton|TryGetThickness");
        }

        return (null, null, null, null);
    }
}
