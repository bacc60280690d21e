/*
 * Provides the shared tooltip machinery for command buttons that show property tooltips on hover
 * and can keep copies of them pinned in the view. Subclasses supply the context menu and the
 * reaction to a pinned-tooltip click. The base routes a right-button mouse-up from either the
 * hover form or any pinned tooltip to ShowContextMenu, and routes pinned left-clicks to
 * OnPinnedTooltipClicked. The settings methods store new values, clear the cached tooltip text and
 * then call a virtual hook so subclasses can react. Pinned tooltips are repositioned only when a
 * subclass calls UpdatePinnedTooltips, and their event handlers are unhooked before each one is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.UI;
using PropertyTools.Utilities;

namespace PropertyTools.Commands;

/// <summary>
/// Shared hover-tooltip lifecycle and context-menu flow for command-bar buttons that
/// present rich property tooltips on mouse-enter with optional thumbnail preview.
/// </summary>
internal abstract class HoverTooltipBase : CommandButton
{
    #region Non-public fields

    /// <summary>
    /// Every removal path unsubscribes PinnedTooltip_Clicked and PinnedTooltip_TooltipMouseUp and
    /// then disposes the entry.
    /// </summary>
    protected readonly List<HoverPinnedTooltip> m_pinnedTooltips = new();
    /// <summary>
    /// Set back to null by ContextMenu_Closed or DisposeContextMenu, so a non-null value means a
    /// menu is still open or not yet torn down.
    /// </summary>
    protected ContextMenuStrip m_contextMenu;
    protected ThemedTooltipForm? m_toolTip;
    protected Bitmap? m_currentThumbnail;
    /// <summary>
    /// Paired with m_currentThumbnail; both are reset together when thumbnails are turned off.
    /// </summary>
    protected string m_currentThumbnailDocumentKey;
    /// <summary>
    /// Set to null by all three settings updaters, so any cached tooltip text is dropped after a
    /// setting changes.
    /// </summary>
    protected string m_lastTooltipText;
    protected string? m_lastTooltipDocumentKey;
    protected bool m_isActive;
    protected bool m_showThumbnail;
    protected int m_tooltipOpacityPercent;
    protected MassDisplayUnitOption m_massUnit = MassDisplayUnitOption.DocumentSettings;
    protected MassDisplayPrecisionOption m_massPrecision = MassDisplayPrecisionOption.DocumentSettings;
    protected IReadOnlyList<(string Name, string Label)>? m_tooltipProperties;

    #endregion

    #region Construction

    protected HoverTooltipBase(string displayName, string internalName, CommandTypesEnum commandType, string clientId, string description, string tooltip, System.Drawing.Icon standardIcon, System.Drawing.Icon largeIcon, ButtonDisplayEnum displayType)
        : base(displayName, internalName, commandType, clientId, description, tooltip, standardIcon, largeIcon, displayType)
    {
    }

    protected HoverTooltipBase(string displayName, string internalName, CommandTypesEnum commandType, string clientId, string description, string tooltip, ButtonDisplayEnum displayType)
        : base(displayName, internalName, commandType, clientId, description, tooltip, displayType)
    {
    }

    #endregion

    #region Non-public events / abstract members

    protected abstract void ShowContextMenu();

    protected abstract void OnPinnedTooltipClicked(object? sender, EventArgs e);

    #endregion

    #region Protected helpers (lifecycle / context menu)

    protected void UpdatePinnedTooltips(Inventor.View view)
    {
        // Each pinned tooltip swallows its own exceptions, so one failed projection does not stop
        // the rest of the loop.
        if (view == null || m_pinnedTooltips.Count == 0)
            return;

        foreach (HoverPinnedTooltip pinned in m_pinnedTooltips)
        {
            pinned.UpdatePosition(view);
        }
    }

    protected void ClearPinnedTooltips()
    {
        foreach (HoverPinnedTooltip pinned in m_pinnedTooltips)
        {
            pinned.Clicked -= PinnedTooltip_Clicked;
            pinned.TooltipMouseUp -= PinnedTooltip_TooltipMouseUp;
            pinned.Dispose();
        }

        // Cleared only after every entry has been unhooked and disposed; clearing first would
        // leave the loop with nothing to release.
        m_pinnedTooltips.Clear();
    }

    protected void RemovePinnedTooltip(string uniqueKey)
    {
        if (string.IsNullOrWhiteSpace(uniqueKey))
            return;

        // Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
        // Every entry whose key matches, ignoring case, is removed, not just the first one.
        for (int i = m_pinnedTooltips.Count - 1; i >= 0; --i)
        {
            HoverPinnedTooltip pinned = m_pinnedTooltips[i];
            if (!string.Equals(pinned.UniqueKey, uniqueKey, StringComparison.OrdinalIgnoreCase))
                continue;

            m_pinnedTooltips.RemoveAt(i);
            pinned.Clicked -= PinnedTooltip_Clicked;
            pinned.TooltipMouseUp -= PinnedTooltip_TooltipMouseUp;
            pinned.Dispose();
        }
    }

    protected void ToolTip_TooltipMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
            return;

        ShowContextMenu();
    }

    protected void PinnedTooltip_TooltipMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
            return;

        ShowContextMenu();
    }

    protected void PinnedTooltip_Clicked(object? sender, EventArgs e)
    {
        OnPinnedTooltipClicked(sender, e);
    }

    protected void ContextMenu_Closed(object? sender, ToolStripDropDownClosedEventArgs e)
    {
        // Only the menu currently held is released; a Closed event from a menu that has already
        // been replaced leaves the newer menu in place.
        if (ReferenceEquals(sender, m_contextMenu))
        {
            m_contextMenu.Closed -= ContextMenu_Closed;
            m_contextMenu = null;
        }
    }

    protected void DisposeContextMenu()
    {
        if (m_contextMenu == null)
            return;

        m_contextMenu.Closed -= ContextMenu_Closed;
        m_contextMenu.Dispose();
        m_contextMenu = null;
    }

    #endregion

    #region Public settings API (shared)

    internal void UpdateTooltipProperties(IReadOnlyList<(string Name, string Label)>? properties)
    {
        m_tooltipProperties = properties;
        m_lastTooltipText = null;
        OnUpdateTooltipPropertiesExtras(properties);
    }

    internal void UpdateShowThumbnail(bool showThumbnail)
    {
        m_showThumbnail = showThumbnail;

        if (!showThumbnail)
        {
            // Turning thumbnails off frees the cached bitmap and forgets which document it
            // belonged to, so turning them back on cannot reuse a stale image.
            m_currentThumbnail?.Dispose();
            m_currentThumbnail = null;
            m_currentThumbnailDocumentKey = null;
        }

        m_lastTooltipText = null;
        OnUpdateShowThumbnailExtras(showThumbnail);
    }

    internal void UpdateTooltipOpacity(int opacityPercent)
    {
        // Opacity is limited to 75 to 100, so 50 becomes 75 and 120 becomes 100. The same clamped
        // value goes to the hover form and to each pinned tooltip.
        m_tooltipOpacityPercent = Math.Clamp(opacityPercent, 75, 100);
        m_toolTip?.UpdateOpacity(m_tooltipOpacityPercent);
        foreach (HoverPinnedTooltip pinned in m_pinnedTooltips)
        {
            pinned.UpdateOpacity(m_tooltipOpacityPercent);
        }
    }

    internal void UpdateMassDisplayOptions(MassDisplayUnitOption massUnit, MassDisplayPrecisionOption massPrecision)
    {
        m_massUnit = massUnit;
        m_massPrecision = massPrecision;
        m_lastTooltipText = null;
        OnUpdateMassDisplayOptionsExtras(massUnit, massPrecision);
    }

    #endregion

    #region Subclass extension hooks

    protected virtual void OnUpdateShowThumbnailExtras(bool showThumbnail)
    {
    }

    protected virtual void OnUpdateMassDisplayOptionsExtras(MassDisplayUnitOption massUnit, MassDisplayPrecisionOption massPrecision)
    {
    }

    protected virtual void OnUpdateTooltipPropertiesExtras(IReadOnlyList<(string Name, string Label)>? properties)
    {
    }

    #endregion
}
