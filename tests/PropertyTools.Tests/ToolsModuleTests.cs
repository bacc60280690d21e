using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor;
using Inventor.StandIn;
using PropertyTools.Modules;
using Xunit;
using Application = System.Windows.Forms.Application;

namespace PropertyTools.Tests;

public class ToolsModuleTests
{
    /// <summary>
    /// Top-level occurrences only; sub-occurrences are not included.
    /// </summary>
    private static StandInOccurrence[] Occurrences(StandInAssemblyDocument assembly) => assembly.ComponentDefinition.Occurrences.Cast<StandInOccurrence>().ToArray();

    // Runs a Tools button; its dialog stays open (non-modal) for the test to fill in.
    private static Form Open(Session session, string button, string dialogTypeName)
    {
        session.App.CommandManager.ControlDefinitions[button].Execute();
        // Pumping lets the dialog show before the lookup. The Visible filter skips hidden forms
        // left from earlier runs.
        Session.Pump();
        return Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == dialogTypeName && f.Visible);
    }

    /// <summary>
    /// Controls are located by AccessibleName. First takes the earliest match in Session.All order.
    /// </summary>
    private static Control Named(Control root, string accessibleName) => Session.All<Control>(root).First(c => c.AccessibleName == accessibleName);

    /// <summary>
    /// Replaces the whole settings file, holding only the AutoSize section. It must run before the
    /// module loads, which is why it is passed as beforeStart.
    /// </summary>
    private static void WriteSettings(string autoSizeXml)
    {
        Directory.CreateDirectory(Path.Combine(AddInFolder.Path, "Config"));
        File.WriteAllText(Path.Combine(AddInFolder.Path, "Config", "ToolsModuleConfiguration.xml"), $"<ToolsModuleConfiguration><AutoSize>{autoSizeXml}</AutoSize></ToolsModuleConfiguration>");
    }

    [Fact]
    public void CreateIndependentSavesTheCopyPlacesItAndCopiesTheDrawingOntoIt()
    {
        using var session = new Session();
        session.LoadModule("Tools");
        StandInPartDocument block = session.Part("Block");
        var drawing = (StandInDrawingDocument)session.App.Documents.Add(DocumentTypeEnum.kDrawingDocumentObject);
        drawing.ActiveSheet.DrawingViews.Add(block, null, "Front", 10, 10);
        // The drawing sits beside the part under the same base name; the copy is expected as
        // Block-2.idw next to it.
        drawing.SaveAs(Path.Combine(session.Folder, "Block.idw"), false);
        StandInAssemblyDocument assembly = session.Assembly("Frame", block);
        assembly.SelectSet.Select(Occurrences(assembly)[0]);

        Form dialog = Open(session, "Tools:CreateIndependent", "CreateIndependentDialog");
        Named(dialog, "New file name without extension").Text = "Block-2";
        ((Button)Named(dialog, "Create independent")).PerformClick();

        string copy = Path.Combine(session.Folder, "Block-2.ipt");
        Assert.True(File.Exists(copy));
        // Single shows the occurrence was repointed, not added alongside.
        Assert.Equal(copy, Occurrences(assembly).Single().ReferencedDocument.FullFileName);
        var copiedDrawing = (StandInDrawingDocument)session.App.Documents.Open(Path.Combine(session.Folder, "Block-2.idw"), false);
        Assert.Equal(copy, copiedDrawing.Sheets[1].DrawingViews[1].Model.FullFileName);
        // The saved file text must name the copy as well, not just the loaded model.
        Assert.Contains("file=\"Block-2.ipt\"", File.ReadAllText(copiedDrawing.FullFileName));
    }

    [Fact]
    public void ReplaceWithSelectedLeavesNoOccurrenceOfTheReplacedFile()
    {
        using var session = new Session();
        session.LoadModule("Tools");
        StandInPartDocument block = session.Part("Block");
        StandInPartDocument plate = session.Part("Plate", 8, 8, 0.5);
        // Block appears twice, so "Replace all occurrences" must swap the unselected one too.
        StandInAssemblyDocument assembly = session.Assembly("Frame", block, block, plate);
        assembly.SelectSet.Select(Occurrences(assembly)[0]);
        // Answers the pick prompt with the plate occurrence.
        session.App.CommandManager.PickHandler = (filter, prompt) => Occurrences(assembly).Single(o => o.ReferencedDocument == plate);

        Form dialog = Open(session, "Tools:ReplaceWithSelected", "ReplaceWithSelectedDialog");
        ((Button)Named(dialog, "Pick source component")).PerformClick();
        ((CheckBox)Named(dialog, "Replace all occurrences")).Checked = true;
        // The confirmation dialog is found by type name and accepted.
        Session.WithDialog<Form>(() => ((Button)Named(dialog, "Replace selected")).PerformClick(), confirm => confirm.AcceptButton.PerformClick(), form => form.GetType().Name == "ReplaceConfirmationDialog");

        Assert.All(Occurrences(assembly), occurrence => Assert.Same(plate, occurrence.ReferencedDocument));
        Assert.False(dialog.Visible);
    }

    [Fact]
    public void AutoSizeWritesTheBlockSizeAndDeactivateRemovesIt()
    {
        using var session = new Session();
        var autoSize = (IAutoSizeCapable)session.LoadModule("Tools");
        StandInPartDocument part = session.Part("Block", 10, 5, 1.2);
        // Yields null when the property is absent.
        string Read(string name) => (string)part.PropertySets.FindProperty(name)?.Value;

        autoSize.RunAutoSize(part);
        // Each size is written ×10 as a string: 10 → "100", 5 → "50", 1.2 → "12".
        Assert.Equal(("100", "50", "12", true), (Read("AutoSizeX"), Read("AutoSizeY"), Read("AutoSizeZ"), part.PropertySets.FindProperty("AutoSizeActivated").Value));
        Assert.Equal((true, true), autoSize.GetAutoSizeInfo(part));

        autoSize.DeactivateAutoSize(part);
        // Deactivation deletes the size properties but keeps AutoSizeActivated, set to false.
        Assert.Equal((null, null, null, false), (Read("AutoSizeX"), Read("AutoSizeY"), Read("AutoSizeZ"), part.PropertySets.FindProperty("AutoSizeActivated").Value));
    }

    [Fact]
    public void CreateIndependentRefusesANameThatExistsAndACancelledPickLeavesNothingToCopy()
    {
        using var session = new Session();
        session.LoadModule("Tools");
        StandInPartDocument block = session.Part("Block");
        session.Part("Taken");
        StandInAssemblyDocument assembly = session.Assembly("Frame", block);
        // A null pick result acts as a cancelled pick.
        session.App.CommandManager.PickHandler = (filter, prompt) => null;

        Form dialog = Open(session, "Tools:CreateIndependent", "CreateIndependentDialog");
        var ok = (Button)Named(dialog, "Create independent");
        string withoutPick = Session.WithMessageBox(ok.PerformClick);
        session.App.CommandManager.PickHandler = (filter, prompt) => Occurrences(assembly)[0];
        ((Button)Named(dialog, "Pick original component")).PerformClick();
        // "Taken" already exists in the folder as a part, so this name must clash.
        Named(dialog, "New file name without extension").Text = "Taken";
        string clash = Session.WithMessageBox(ok.PerformClick);

        Assert.Equal("Create independent: Select an original component first.", withoutPick);
        Assert.Equal("Create independent: Could not create independent component:\nA file with the new name already exists.", clash);
        // Neither refused attempt may replace the original.
        Assert.Same(block, Occurrences(assembly).Single().ReferencedDocument);
    }

    [Fact]
    public void CreateIndependentLeavesOutASelectedSubComponentNamedAsAFirstLevelOne()
    {
        using var session = new Session();
        session.LoadModule("Tools");
        StandInPartDocument block = session.Part("Block");
        StandInAssemblyDocument sub = session.Assembly("Sub", block);
        StandInAssemblyDocument assembly = session.Assembly("Frame", block);
        assembly.ComponentDefinition.Occurrences.Add(sub, 20);
        // The array index is zero-based, but SubOccurrences is one-based as in the Inventor API.
        // This picks the block inside Sub.
        var nested = (StandInOccurrence)Occurrences(assembly)[1].SubOccurrences[1];
        assembly.SelectSet.Select(nested);

        Form dialog = Open(session, "Tools:CreateIndependent", "CreateIndependentDialog");

        // The nested occurrence shares its name with the first-level one. The empty field shows it
        // was not matched by name.
        Assert.Equal((nested.Name, ""), (Occurrences(assembly)[0].Name, Named(dialog, "Original file").Text));
    }

    [Theory]
    [InlineData("Off", false, false)]
    [InlineData("OnDirtySaveOnly", true, false)]
    [InlineData("OnEverySave", true, true)]
    public void AutoSizeFollowsTheSaveModeOnSave(string mode, bool updatesAChangedPart, bool updatesAnUnchangedPart)
    {
        using var session = new Session(beforeStart: () => WriteSettings($"<UpdateOnSaveMode>{mode}</UpdateOnSaveMode>"));
        var autoSize = (IAutoSizeCapable)session.LoadModule("Tools");
        StandInPartDocument part = session.Part("Block", 10, 5, 1.2);
        autoSize.RunAutoSize(part);
        part.Save();

        part.ComponentDefinition.SetSize(20, 5, 1.2);
        part.Save();
        bool changedUpdated = (string)part.PropertySets.FindProperty("AutoSizeX").Value == "200";
        part.ComponentDefinition.SetSize(30, 5, 1.2);
        // Clearing Dirty makes this save count as unchanged. Only OnEverySave should then write 30
        // → "300".
        part.Dirty = false;
        part.Save();
        bool unchangedUpdated = (string)part.PropertySets.FindProperty("AutoSizeX").Value == "300";

        Assert.Equal((updatesAChangedPart, updatesAnUnchangedPart), (changedUpdated, unchangedUpdated));
    }
}
