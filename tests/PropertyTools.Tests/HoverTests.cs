using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor;
using Application = System.Windows.Forms.Application;
using Inventor.StandIn;
using PropertyTools.Commands;
using PropertyTools.Configuration;
using PropertyTools.UI;
using Xunit;

namespace PropertyTools.Tests;

public class HoverTests
{
    private static string PasteAndReadReport(Session session)
    {
        string report = null;
        // The outer WithDialog waits for the form named PasteReportDialog, which appears once OK
        // is clicked in the paste dialog opened by the inner one.
        Session.WithDialog<Form>(
            () => Session.WithDialog<PropertiesPasteDialog>(() => session.Button("PropertyPasteCmd").Execute(), dialog => Session.All<Button>(dialog).First(b => b.Text == "OK").PerformClick()),
            dialog =>
            {
                report = Session.All<RichTextBox>(dialog).Single().Text;
                dialog.Close();
            },
            form => form.GetType().Name == "PasteReportDialog");
        return report;
    }

    [Fact]
    public void PropertiesCopiedFromAPartArePastedOntoTwoSelectedComponents()
    {
        using var session = new Session();
        StandInPartDocument source = session.Part("Source", properties: new (string, object)[] { ("Description", "Bracket"), ("Author", "Ada") });
        session.Button("PropertyCopyCmd").Execute();
        StandInPartDocument first = session.Part("First");
        StandInPartDocument second = session.Part("Second");
        StandInAssemblyDocument assembly = session.Assembly(null, first, second);
        // Every occurrence is selected, so the paste targets both parts.
        foreach (ComponentOccurrence occurrence in assembly.ComponentDefinition.Occurrences)
        {
            assembly.SelectSet.Select(occurrence);
        }

        string report = PasteAndReadReport(session);

        Assert.All(new[] { first, second }, part => Assert.Equal(("Bracket", "Ada"), (part.PropertySets.FindProperty("Description").Value, part.PropertySets.FindProperty("Author").Value)));
        // Each report line names the property, its value in brackets and the target files joined
        // by commas.
        Assert.Contains("Description (Bracket) → First.ipt, Second.ipt", report);
        Assert.Contains("Author (Ada) → First.ipt, Second.ipt", report);
    }

    [Fact]
    public void PropertiesCopiedFromOneComponentArePastedOntoAnotherOfTheSameAssembly()
    {
        using var session = new Session();
        StandInPartDocument second = session.Part("Second");
        StandInAssemblyDocument assembly = session.Assembly(null, session.Part("First", properties: ("Description", "Bracket")), second);
        // With the panel set to Selected and occurrence 1 selected, copy takes its values from
        // First, as the check on Second shows.
        Session.All<RadioButton>(session.Panel).Single(r => r.Text == "Selected").Checked = true;
        // Occurrences are indexed from 1, as in Inventor, so 1 is First and 2 is Second.
        assembly.SelectSet.Select(assembly.ComponentDefinition.Occurrences[1]);
        session.Button("PropertyCopyCmd").Execute();

        assembly.SelectSet.Clear();
        assembly.SelectSet.Select(assembly.ComponentDefinition.Occurrences[2]);
        PasteAndReadReport(session);

        Assert.Equal("Bracket", second.PropertySets.FindProperty("Description").Value);
    }

    [Fact]
    public void AMouseMoveOverABlockShowsItsPropertiesInTheTooltip()
    {
        using var session = new Session(licensed: true);
        StandInPartDocument part = session.Part("Block", properties: new (string, object)[] { ("Part Number", "BLK-100"), ("Description", "Machined block") });
        StandInAssemblyDocument assembly = session.Assembly(null, part);

        session.Button("HoverCmd").Execute();
        // The move lands at x 50, 25 pixels short of the view height, the same point used by every
        // hover and thickness test here.
        session.App.CommandManager.ActiveInteraction.MouseEvents.RaiseMouseMove(session.App.ActiveView, 50, session.App.ActiveView.HeightPixels - 25);

        // Single requires exactly one visible tooltip form.
        Form tooltip = Application.OpenForms.OfType<ThemedTooltipForm>().Single(f => f.Visible);
        Assert.Contains("Part Number: BLK-100", tooltip.Text);
        Assert.Contains("Description: Machined block", tooltip.Text);
    }

    [Fact]
    public void HoverAndThicknessAnswerForTheFrontBlockOfTwoStackedBlocks()
    {
        using var session = new Session(licensed: true);
        StandInPartDocument upper = session.Part("Upper", 10, 5, 3, properties: ("Part Number", "UP-1"));
        StandInAssemblyDocument assembly = session.Assembly(null, session.Part("Lower", properties: ("Part Number", "LOW-1")));
        // Upper, 10 × 5 × 3, is added with offset (0, 0, 5). The hover names UP-1 and the ray
        // measures 3 as 30 mm, so both answer for Upper rather than Lower.
        assembly.ComponentDefinition.Occurrences.Add(upper, 0, 0, 5);
        StandInView view = session.App.ActiveView;

        session.Button("HoverCmd").Execute();
        session.App.CommandManager.ActiveInteraction.MouseEvents.RaiseMouseMove(view, 50, view.HeightPixels - 25);
        string hovered = Application.OpenForms.OfType<ThemedTooltipForm>().Single(f => f.Visible).Text;
        // Hover is stopped before Thickness starts, so the second mouse move reaches the thickness
        // interaction only.
        session.App.CommandManager.StopActiveCommand();
        session.Button("ThicknessCmd").Execute();
        session.App.CommandManager.ActiveInteraction.MouseEvents.RaiseMouseMove(view, 50, view.HeightPixels - 25);
        string measured = Application.OpenForms.OfType<ThemedTooltipForm>().Single(f => f.Visible).Text;

        Assert.Contains("Part Number: UP-1", hovered);
        Assert.Contains("Thickness: " + 30.ToString("F3") + " mm", measured);
    }

    [Fact]
    public void HoverSwitchedOffEndsItsInteractionAndSwitchedOnAgainShowsTooltipsUntilEsc()
    {
        using var session = new Session(licensed: true);
        session.Assembly(null, session.Part("Block", properties: ("Part Number", "BLK-100")));
        StandInButtonDefinition hover = session.Button("HoverCmd");
        // The second Execute switches hover off, and the check below records that no interaction
        // is left active.
        hover.Execute();
        hover.Execute();
        bool endedByOff = session.App.CommandManager.ActiveInteraction == null;

        hover.Execute();
        session.App.CommandManager.ActiveInteraction.MouseEvents.RaiseMouseMove(session.App.ActiveView, 50, session.App.ActiveView.HeightPixels - 25);
        bool shown = Application.OpenForms.OfType<ThemedTooltipForm>().Any(f => f.Visible && f.Text.Contains("BLK-100"));
        session.App.CommandManager.StopActiveCommand();

        // After StopActiveCommand ends the third run, the hover button no longer shows as pressed.
        Assert.Equal((true, true, false), (endedByOff, shown, hover.Pressed));
    }

    [Fact]
    public void ARayThroughAnActivePartOf12MillimetresMeasures12MillimetresAndNamesThePart()
    {
        using var session = new Session(licensed: true);
        session.Part("Block", 10, 5, 1.2, properties: ("Part Number", "BLK-100"));

        session.Button("ThicknessCmd").Execute();
        session.App.CommandManager.ActiveInteraction.MouseEvents.RaiseMouseMove(session.App.ActiveView, 50, session.App.ActiveView.HeightPixels - 25);

        Form tooltip = Application.OpenForms.OfType<ThemedTooltipForm>().Single(f => f.Visible);
        // The part's 1.2 thickness shows as 12 mm, ten times the given size, with three decimals
        // in the current culture.
        Assert.Contains("Thickness: " + 12.ToString("F3") + " mm", tooltip.Text);
        Assert.Contains("BLK-100", tooltip.Text);
    }

    [Fact]
    public void CopyLeavesOutReadOnlyAndMissingPropertiesAndPasteRefusesHiddenPropertiesAndReadOnlyFiles()
    {
        // Coating is hidden where Description is Purchased, Batch is read-only, Finish is on no
        // part, and read-only files may not be edited.
        using var session = new Session(beforeStart: () => Session.Configure(
            new[]
            {
                new PropertyPanelPropertyDefinition { Id = 40, Name = "Coating", DisplayName = "Coating", IsCustom = true, SortOrder = 40, HideIfPropertyName = "Description", HideIfValue = "Purchased" },
                new PropertyPanelPropertyDefinition { Id = 41, Name = "Batch", DisplayName = "Batch", IsCustom = true, IsReadOnly = true, SortOrder = 41 },
                new PropertyPanelPropertyDefinition { Id = 42, Name = "Finish", DisplayName = "Finish", IsCustom = true, SortOrder = 42 },
            },
            allowEditingReadOnlyFiles: false));
        // Source carries Coating and Batch but no Finish.
        session.Part("Source", properties: new (string, object)[] { ("Coating", "Zinc"), ("Batch", "7") });
        session.Button("PropertyCopyCmd").Execute();
        StandInPartDocument bought = session.Part("Bought", properties: new (string, object)[] { ("Description", "Purchased"), ("Coating", "None") });
        StandInPartDocument locked = session.Part("Locked", properties: new (string, object)[] { ("Coating", "None") });
        File.SetAttributes(locked.FullFileName, FileAttributes.ReadOnly);
        StandInAssemblyDocument assembly = session.Assembly(null, bought, locked);
        foreach (ComponentOccurrence occurrence in assembly.ComponentDefinition.Occurrences)
        {
            assembly.SelectSet.Select(occurrence);
        }

        string report = PasteAndReadReport(session);
        // The attribute is cleared before the assertions, so a failing check leaves no read-only
        // file behind; File.Delete refuses read-only files.
        File.SetAttributes(locked.FullFileName, FileAttributes.Normal);

        // Batch is read-only and Finish is missing on Source, so neither appears anywhere in the
        // report.
        Assert.DoesNotContain("Batch", report);
        Assert.DoesNotContain("Finish", report);
        Assert.Equal("None", bought.PropertySets.FindProperty("Coating").Value);
        Assert.Equal("None", locked.PropertySets.FindProperty("Coating").Value);
        // Bought's Description of Purchased hides Coating there, and Locked is skipped as a
        // read-only file, so both keep None.
        Assert.Contains("Skipped (not in target category)" + System.Environment.NewLine + "  • Coating → Bought.ipt", report);
        Assert.Contains("Skipped (read-only on target)", report);
        Assert.Contains("  • Coating → Locked.ipt", report);
    }

    [Fact]
    public void HoverAndThicknessStayDisabledInFreeware()
    {
        using var session = new Session();
        session.Assembly(null, session.Part("Block"));

        // Both commands are executed anyway, and in freeware they stay disabled and start no
        // interaction.
        session.Button("HoverCmd").Execute();
        session.Button("ThicknessCmd").Execute();

        Assert.False(session.Button("HoverCmd").Enabled);
        Assert.False(session.Button("ThicknessCmd").Enabled);
        Assert.Null(session.App.CommandManager.ActiveInteraction);
    }
}
