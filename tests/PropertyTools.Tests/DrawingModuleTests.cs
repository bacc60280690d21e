/*
 * Runs the Drawing module's MakeDrawing command through its review dialog and checks the drawing
 * that results. The helper answers the review by ticking each action unless its text starts with a
 * dropped prefix, then clicks Apply and returns the document then active.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor.StandIn;
using Xunit;

namespace PropertyTools.Tests;

public class DrawingModuleTests
{
    // Makes a drawing of the active part, keeping the review's actions except the ones named.
    private static StandInDrawingDocument MakeDrawing(Session session, params string[] dropped)
    {
        Session.WithDialog<Form>(
            () => session.App.CommandManager.ControlDefinitions["Drawing:MakeDrawing"].Execute(),
            review =>
            {
                CheckedListBox actions = Session.All<CheckedListBox>(review).Single();
                for (int index = 0; index < actions.Items.Count; index++)
                {
                    // An action is unticked when its text begins, by ordinal comparison, with any
                    // dropped prefix. With none given, every action stays ticked.
                    actions.SetItemChecked(index, !dropped.Any(text => actions.Items[index].ToString().StartsWith(text, System.StringComparison.Ordinal)));
                }

                Session.All<Button>(review).Single(b => b.Text == "Apply").PerformClick();
            },
            form => form.GetType().Name == "DrawingActionReviewDialog");
        // The cast fails the test if the active document is not a drawing.
        return (StandInDrawingDocument)session.App.ActiveDocument;
    }

    [Fact]
    public void MakeDrawingGivesADrawingBesideThePartWithItsFrontTopAndRightViews()
    {
        using var session = new Session();
        session.LoadModule("Drawing");
        StandInPartDocument part = session.Part("Block");

        StandInDrawingDocument drawing = MakeDrawing(session);

        // The drawing takes the part's name with .idw, in the session folder, and is saved there.
        Assert.Equal(Path.Combine(session.Folder, "Block.idw"), drawing.FullFileName);
        // Sheets is indexed from 1, as in Inventor. The views come in the order front, top, right,
        // each pointing to Block.ipt.
        Assert.Equal(new[] { "Front:Block.ipt", "Top:Block.ipt", "Right:Block.ipt" },
            drawing.Sheets[1].DrawingViews.Cast<StandInDrawingView>().Select(v => v.Orientation + ":" + Path.GetFileName(v.Model.FullFileName)));
        Assert.True(File.Exists(drawing.FullFileName));
    }

    [Fact]
    public void OnlyTheKeptActionsRun()
    {
        using var session = new Session();
        session.LoadModule("Drawing");
        session.Part("Block");

        StandInDrawingDocument drawing = MakeDrawing(session, "Place the front view", "Save the drawing");

        // Dropping the front view and the save leaves no view at all on the sheet. The unsaved
        // drawing then has an empty file name and no file on disk.
        Assert.Equal(0, drawing.Sheets[1].DrawingViews.Count);
        Assert.Equal(string.Empty, drawing.FullFileName);
        Assert.False(File.Exists(Path.Combine(session.Folder, "Block.idw")));
    }
}
