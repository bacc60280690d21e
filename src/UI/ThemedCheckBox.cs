/*
 * Paints a checkbox entirely by itself: a filled square with a border and, when checked, an
 * anti-aliased tick. Its colours come from FlatAppearance and fall back to ForeColor and
 * BackColor. Mouse, check and enabled events only record state and invalidate, and OnPaint works
 * out every colour from that state on each repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PropertyTools.UI;

/// <summary>
/// Owner-drawn checkbox with a 16×16 glyph.
/// The default sizing policy is AutoSize=false with a 20×20 control size.
/// </summary>
internal sealed class ThemedCheckBox : CheckBox
{
    private const int GlyphSize = 16;
    private bool _hovered;

    public ThemedCheckBox()
    {
        // UserPaint hands all drawing to OnPaint; the other two flags skip background erasing and
        // buffer the frame to avoid flicker.
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true);

        AutoSize = false;
        FlatStyle = FlatStyle.Flat;
        Size = new Size(20, 20);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        // OnPaint is the only reader of the hover flag, so each change must be followed by
        // Invalidate to appear.
        _hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        Invalidate();
        base.OnCheckedChanged(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);

        // Centres the glyph vertically, 2 pixels from the left edge; at a height of 20 the box is
        // (2, 2, 16, 16).
        int glyphTop = (Height - GlyphSize) / 2;
        Rectangle box = new Rectangle(2, glyphTop, GlyphSize, GlyphSize);

        Color border = FlatAppearance.BorderColor != Color.Empty
            ? FlatAppearance.BorderColor
            : ForeColor;

        // Checked takes precedence over hover, and the hover fill applies only when the control is
        // enabled and a mouse-over colour is set.
        Color fill;
        if (Checked)
        {
            fill = FlatAppearance.CheckedBackColor != Color.Empty
                ? FlatAppearance.CheckedBackColor
                : border;
        }
        else if (_hovered && Enabled && FlatAppearance.MouseOverBackColor != Color.Empty)
        {
            fill = FlatAppearance.MouseOverBackColor;
        }
        else
        {
            fill = BackColor;
        }

        // Disabled state overrides any fill with BackColor and halves the border alpha, so an
        // opaque 255 becomes 127.
        if (!Enabled)
        {
            fill = BackColor;
            border = Color.FromArgb(border.A / 2, border);
        }

        using (SolidBrush brush = new SolidBrush(fill))
        {
            graphics.FillRectangle(brush, box);
        }

        using (Pen pen = new Pen(border))
        {
            // One pixel comes off each size because DrawRectangle outlines width+1 pixels, which
            // keeps the border inside the filled box.
            graphics.DrawRectangle(pen, new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1));
        }

        if (Checked)
        {
            Color tickColor = Luminance(fill) > 127
                ? Color.FromArgb(30, 30, 30)
                : Color.White;

            if (!Enabled)
                tickColor = Color.FromArgb(160, tickColor);

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen tickPen = new Pen(tickColor, 2.0f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // For the (2, 2) box the tick runs through (5, 9), (9, 14) and (15, 5).
                graphics.DrawLines(
                    tickPen,
                    new[]
                    {
                        new Point(box.X + 3, box.Y + 8 - 1),
                        new Point(box.X + 8 - 1, box.Y + GlyphSize - 4),
                        new Point(box.X + GlyphSize - 3, box.Y + 3)
                    });
            }
        }

        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(graphics, ClientRectangle);
    }

    /// <summary>
    /// Weighted brightness from 0 to 255: white gives 255, so the tick is dark; pure blue gives
    /// 29070/1000 = 29, so the tick is white.
    /// </summary>
    private static int Luminance(Color c) => (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
}
