/*
 * Wraps one tooltip window that stays pinned to a point in model space and re-places it in screen
 * coordinates whenever UpdatePosition is called with the current view. The constructor subscribes
 * to the form's click and mouse-up events and stores the anchor, text, key and thumbnail, but
 * shows nothing until the first UpdatePosition. Both form events are re-raised with this instance
 * as sender, so owners can tell which pinned tooltip fired. The instance owns the thumbnail bitmap
 * and disposes it together with the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Utilities;

namespace PropertyTools.Commands;

/// <summary>
/// One hover-style tooltip kept visible at a fixed model-space anchor (pinned from <see cref="HoverTooltipBase"/>).
/// </summary>
internal sealed class HoverPinnedTooltip : IDisposable
{
    /// <summary>
    /// Created in the constructor and disposed only in Dispose; no method replaces it.
    /// </summary>
    private readonly ThemedTooltipForm m_tooltipForm;
    /// <summary>
    /// Owned by this instance: Dispose disposes it, so a caller must not keep using the bitmap it
    /// passed in after disposal.
    /// </summary>
    private readonly Bitmap m_thumbnail;

    internal HoverPinnedTooltip(Inventor.Application inventorApplication, Inventor.Point modelPoint, string text, Bitmap thumbnail, int opacityPercent, string uniqueKey)
    {
        m_tooltipForm = new ThemedTooltipForm(inventorApplication);
        m_tooltipForm.UpdateOpacity(opacityPercent);
        m_tooltipForm.TooltipClicked += TooltipForm_TooltipClicked;
        m_tooltipForm.TooltipMouseUp += TooltipForm_TooltipMouseUp;
        ModelPoint = modelPoint;
        Text = text ?? string.Empty;
        UniqueKey = uniqueKey ?? string.Empty;
        m_thumbnail = thumbnail;
    }

    internal event EventHandler? Clicked;
    internal event MouseEventHandler? TooltipMouseUp;

    internal Inventor.Point ModelPoint { get; }

    internal string Text { get; }

    internal string UniqueKey { get; }

    internal void UpdateOpacity(int opacityPercent) => m_tooltipForm.UpdateOpacity(opacityPercent);

    internal void UpdatePosition(Inventor.View view)
    {
        // A blank Text makes this a no-op, so a pinned tooltip built with null or empty text is
        // never shown.
        if (view == null || ModelPoint == null || string.IsNullOrWhiteSpace(Text))
            return;

        try
        {
            // The projected point is offset by the view frame's left/top plus 16 pixels. For
            // example, p2 = (100.4, 50.6) with a frame at (200, 120) gives left = 200 + 100 + 16 =
            // 316 and top = 120 + 51 + 16 = 187.
            Point2d p2 = view.Camera.ModelToViewSpace(ModelPoint);
            ViewFrame vf = view.ViewFrame;
            int left = vf.Left + (int)Math.Round(p2.X) + 16;
            int top = vf.Top + (int)Math.Round(p2.Y) + 16;
            m_tooltipForm.ShowTooltip(Text, left, top, m_thumbnail);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unsubscribes before hiding and disposing, so no Clicked or TooltipMouseUp is forwarded while
    /// the form is being torn down.
    /// </summary>
    public void Dispose()
    {
        m_tooltipForm.TooltipClicked -= TooltipForm_TooltipClicked;
        m_tooltipForm.TooltipMouseUp -= TooltipForm_TooltipMouseUp;
        m_tooltipForm.HideTooltip();
        m_tooltipForm.Dispose();
        m_thumbnail?.Dispose();
    }

    private void TooltipForm_TooltipClicked(object? sender, EventArgs e) => Clicked?.Invoke(this, EventArgs.Empty);

    private void TooltipForm_TooltipMouseUp(object? sender, MouseEventArgs e) => TooltipMouseUp?.Invoke(this, e);
}
