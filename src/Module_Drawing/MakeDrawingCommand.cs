/*
 * Builds a drawing of one part or assembly as a list of steps, each with a summary, details and an
 * Apply action. Run shows the steps in a review dialog, then applies the kept ones in turn while a
 * progress screen reports each summary. The steps share state only through m_drawing and
 * m_baseView. The create step fills m_drawing; the base view step reads it and fills m_baseView;
 * the projected view and save steps read those. A dropped earlier step therefore turns the later
 * ones into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DrawingModule.UI;
using Inventor;

namespace DrawingModule
{
    internal enum DrawingProposedActionKind
    {
        CreateDrawing,
        BaseView,
        ProjectedView,
        SaveDrawing
    }

    /// <summary>
    /// Make drawing: proposes the steps that draw the active part or assembly (a new drawing, the front base view,
    /// the top and right views projected from it, saving the drawing beside the model), lets the user keep or drop
    /// each, and runs the kept ones step by step on the progress screen.
    /// </summary>
    internal sealed class MakeDrawingCommand
    {
        private readonly Inventor.Application m_inventorApp;
        private readonly Document m_model;
        /// <summary>
        /// Null until the CreateDrawing step has run, and every later step tolerates null.
        /// </summary>
        private DrawingDocument m_drawing;
        private DrawingView m_baseView;

        internal MakeDrawingCommand(Inventor.Application inventorApp, Document model)
        {
            m_inventorApp = inventorApp;
            m_model = model;
        }

        internal void Run()
        {
            IReadOnlyList<DrawingProposedAction> actions = ProposeActions();
            IReadOnlyList<DrawingProposedAction> kept;
            using (var review = new DrawingActionReviewDialog(
                "Make drawing",
                "Flow proposes these steps to draw " + m_model.DisplayName + ". Uncheck the ones to leave out.",
                actions))
            {
                // Cancelling the review returns without running any step.
                if (review.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                kept = review.SelectedActions;
            }

            // The progress screen is given the count of kept steps, and one ReportStep call
            // follows for each step.
            using (var progress = new MakeDrawingProgressScreen(kept.Count))
            {
                progress.StatusCallback = step => m_inventorApp.StatusBarText = step ?? string.Empty;
                progress.Show();
                Rectangle screen = Screen.PrimaryScreen.WorkingArea;
                // The screen is centred on the primary screen's working area after Show. For
                // example, an area of 1920 by 1040 at the origin and a 400 by 200 form give the
                // location (760, 420).
                progress.Location = new System.Drawing.Point(screen.Left + (screen.Width - progress.Width) / 2, screen.Top + (screen.Height - progress.Height) / 2);
                foreach (DrawingProposedAction action in kept)
                {
                    progress.ReportStep(action.Summary);
                    // A step with no Apply is still reported but does nothing.
                    action.Apply?.Invoke();
                }
            }
        }

        private IReadOnlyList<DrawingProposedAction> ProposeActions()
        {
            // A model that was never saved has no file name, so it gets no drawing path and no
            // save step. Otherwise bracket.ipt gives bracket.idw in the same folder.
            string drawingPath = string.IsNullOrEmpty(m_model.FullFileName) ? string.Empty : Path.ChangeExtension(m_model.FullFileName, ".idw");
            var actions = new List<DrawingProposedAction>
            {
                new DrawingProposedAction
                {
                    Kind = DrawingProposedActionKind.CreateDrawing,
                    Summary = "Create a new drawing",
                    Details = "A new drawing document with one sheet.",
                    Apply = () => m_drawing = (DrawingDocument)m_inventorApp.Documents.Add(DocumentTypeEnum.kDrawingDocumentObject)
                },
                new DrawingProposedAction
                {
                    Kind = DrawingProposedActionKind.BaseView,
                    Summary = "Place the front view of " + m_model.DisplayName,
                    Details = "The base view, at full scale, that the other views are projected from.",
                    Apply = () => m_baseView = m_drawing?.ActiveSheet.DrawingViews.AddBaseView(
                        m_model, Point2d(10, 10), 1, ViewOrientationTypeEnum.kFrontViewOrientation, DrawingViewStyleEnum.kHiddenLineRemovedDrawingViewStyle)
                },
                ProjectedView("top", 10, 25),
                ProjectedView("right", 25, 10)
            };

            if (!string.IsNullOrEmpty(drawingPath))
            {
                actions.Add(new DrawingProposedAction
                {
                    Kind = DrawingProposedActionKind.SaveDrawing,
                    Summary = "Save the drawing as " + Path.GetFileName(drawingPath),
                    Details = "Saved beside the model: " + drawingPath,
                    Apply = () => m_drawing?.SaveAs(drawingPath, false)
                });
            }

            return actions;
        }

        /// <summary>
        /// Each projected view step places its view at the given sheet point; x and y are captured
        /// for when the step runs.
        /// </summary>
        private DrawingProposedAction ProjectedView(string name, double x, double y) => new DrawingProposedAction
        {
            Kind = DrawingProposedActionKind.ProjectedView,
            Summary = "Project the " + name + " view",
            Details = "Projected from the front view; without the front view it is not made.",
            Apply = () =>
            {
                // m_baseView is set only after a drawing exists, so this null check also covers
                // m_drawing.
                if (m_baseView != null)
                {
                    m_drawing.ActiveSheet.DrawingViews.AddProjectedView(m_baseView, Point2d(x, y), DrawingViewStyleEnum.kHiddenLineRemovedDrawingViewStyle);
                }
            }
        };

        private Point2d Point2d(double x, double y) => m_inventorApp.TransientGeometry.CreatePoint2d(x, y);
    }
}
