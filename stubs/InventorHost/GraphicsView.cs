// Stand-in for Inventor's graphics window: the boxes of the active document seen from above. It passes the mouse
// to the running interaction and otherwise selects the occurrence clicked.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Inventor.StandIn;
using MouseButtonEnum = Inventor.MouseButtonEnum;

namespace InventorHost
{
    internal sealed class GraphicsView : Panel
    {
        private const float PixelScale = (float)StandInView.PixelsPerCentimetre;
        private readonly StandInApplication m_application;

        internal GraphicsView(StandInApplication application)
        {
            m_application = application;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(236, 240, 244);
        }

        private StandInView View
        {
            get
            {
                StandInView view = m_application.ActiveView;
                System.Drawing.Point origin = PointToScreen(System.Drawing.Point.Empty);
                view.Left = origin.X;
                view.Top = origin.Y;
                view.HeightPixels = ClientSize.Height;
                return view;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            m_application.CommandManager.ActiveInteraction?.MouseEvents.RaiseMouseMove(View, e.X, e.Y);
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Focus();
            StandInInteractionEvents interaction = m_application.CommandManager.ActiveInteraction;
            MouseButtonEnum button = e.Button == MouseButtons.Right ? MouseButtonEnum.kRightMouseButton : MouseButtonEnum.kLeftMouseButton;
            if (interaction != null)
            {
                interaction.MouseEvents.RaiseMouseClick(View, button, e.X, e.Y);
                return;
            }

            if (m_application.ActiveDocument is StandInAssemblyDocument assembly)
            {
                Inventor.Point model = View.ViewToModelSpace(new StandInPoint2d(e.X, e.Y));
                // Inventor picks along the view ray in three dimensions, but here a click is
                // tested only against each body's X and Y extents. LastOrDefault takes the
                // matching occurrence listed last, which is the one OnPaint draws on top. A click
                // on empty space with Ctrl up clears the selection.
                StandInOccurrence hit = assembly.ComponentDefinition.Occurrences.Cast<StandInOccurrence>()
                    .LastOrDefault(o => o.Bodies.Any(b => model.X >= b.Offset[0] && model.X <= b.Offset[0] + b.Size[0] && model.Y >= b.Offset[1] && model.Y <= b.Offset[1] + b.Size[1]));
                if ((ModifierKeys & Keys.Control) == 0)
                {
                    assembly.SelectSet.Clear();
                }

                if (hit != null)
                {
                    assembly.SelectSet.Select(hit);
                }
            }

            Invalidate();
        }

        /// <summary>
        /// Unlike Inventor's shaded 3D view, this paints each body as a flat rectangle at a fixed
        /// pixel scale, without consulting the camera, and then overlays the preview lines of any
        /// running interaction.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            StandInDocument document = m_application.ActiveDocument;
            float height = ClientSize.Height;
            switch (document)
            {
                case StandInPartDocument part:
                    DrawBox(e.Graphics, part.ComponentDefinition.Body, part.DisplayName, false, false, height);
                    break;
                case StandInAssemblyDocument assembly:
                    foreach (StandInOccurrence occurrence in assembly.ComponentDefinition.Occurrences)
                    {
                        bool selected = assembly.SelectSet.Cast<object>().Contains(occurrence);
                        bool highlighted = assembly.HighlightSets.IsHighlighted(occurrence);
                        foreach (StandInBody body in occurrence.Bodies)
                        {
                            DrawBox(e.Graphics, body, occurrence.Name, selected, highlighted, height);
                        }
                    }

                    break;
                case StandInDrawingDocument drawing:
                    DrawSheet(e.Graphics, drawing);
                    break;
            }

            DrawInteractionGraphics(e.Graphics, height);
        }

        private static void DrawBox(Graphics graphics, StandInBody body, string label, bool selected, bool highlighted, float height)
        {
            var bounds = new RectangleF((float)body.Offset[0] * PixelScale, height - (float)(body.Offset[1] + body.Size[1]) * PixelScale, (float)body.Size[0] * PixelScale, (float)body.Size[1] * PixelScale);
            using var fill = new SolidBrush(highlighted ? Color.FromArgb(255, 200, 120) : Color.FromArgb(176, 196, 222));
            graphics.FillRectangle(fill, bounds);
            using var pen = new Pen(selected ? Color.DodgerBlue : Color.SlateGray, selected ? 3 : 1);
            graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            graphics.DrawString(label, SystemFonts.DefaultFont, Brushes.Black, bounds.X + 3, bounds.Y + 3);
        }

        private static void DrawSheet(Graphics graphics, StandInDrawingDocument drawing)
        {
            graphics.FillRectangle(Brushes.White, 20, 20, 594, 420);
            graphics.DrawRectangle(Pens.Black, 20, 20, 594, 420);
            // Only the active sheet's views are drawn. Each one is a fixed 120 by 80 pixel frame
            // labelled with its name, orientation and model, not projected geometry, and a missing
            // sheet yields an empty loop.
            foreach (StandInDrawingView view in (System.Collections.IEnumerable)drawing.ActiveSheet?.DrawingViews ?? Array.Empty<object>())
            {
                var bounds = new RectangleF(20 + (float)view.X * PixelScale, 20 + (float)view.Y * PixelScale, 120, 80);
                graphics.DrawRectangle(Pens.DarkBlue, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                graphics.DrawString($"{view.Name} ({view.Orientation})\n{view.Model.DisplayName}", SystemFonts.DefaultFont, Brushes.DarkBlue, bounds.X + 3, bounds.Y + 3);
            }
        }

        private void DrawInteractionGraphics(Graphics graphics, float height)
        {
            StandInInteractionEvents interaction = m_application.CommandManager.ActiveInteraction;
            if (interaction == null)
            {
                return;
            }

            foreach (StandInGraphicsNode node in interaction.InteractionGraphics.PreviewClientGraphics)
            {
                foreach (StandInLineGraphics line in node.Lines)
                {
                    Inventor.Point[] points = ((StandInCoordinateSet)line.CoordinateSet)?.Points.Values.ToArray() ?? Array.Empty<Inventor.Point>();
                    using var pen = new Pen(Color.OrangeRed, 2);
                    for (int i = 1; i < points.Length; i++)
                    {
                        graphics.DrawLine(pen, (float)points[i - 1].X * PixelScale, height - (float)points[i - 1].Y * PixelScale, (float)points[i].X * PixelScale, height - (float)points[i].Y * PixelScale);
                    }
                }
            }
        }
    }
}
