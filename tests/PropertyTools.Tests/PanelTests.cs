using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor;
using Inventor.StandIn;
using Microsoft.Win32;
using PropertyTools.Configuration;
using PropertyTools.UI;
using Xunit;

namespace PropertyTools.Tests;

public class PanelTests
{
    [Fact]
    public void AnOpenedPartShowsItsConfiguredProperties()
    {
        using var session = new Session();
        session.Part("Block", properties: ("Part Number", "BLK-100"));

        Assert.Equal("Block.ipt", session.Panel.LoadedValues.TargetFileName);
        Assert.Equal("Part", session.Panel.LoadedValues.DocumentCategory);
        Assert.Equal("BLK-100", session.Shown("Part Number").TextValue);
        Assert.NotNull(session.Panel.LoadedValues.Thumbnail);
    }

    [Fact]
    public void AnAppliedValueIsWrittenToTheDocumentAndShownAfterAReload()
    {
        using var session = new Session();
        StandInDocument part = session.Part("Block");

        session.EditorFor("Description").Text = "Bracket";
        session.Click("Apply");
        part.Save();
        session.Reopen(part);

        Assert.Equal("Bracket", session.App.ActiveDocument.PropertySets.FindProperty("Description").Value);
        Assert.Equal("Bracket", session.Shown("Description").TextValue);
    }

    [Fact]
    public void TwoSelectedOccurrencesShowTheCommonValueAndVariesWhereTheyDiffer()
    {
        using var session = new Session();
        StandInPartDocument first = session.Part("First", properties: new (string, object)[] { ("Part Number", "P-1"), ("Author", "Ada") });
        StandInPartDocument second = session.Part("Second", properties: new (string, object)[] { ("Part Number", "P-2"), ("Author", "Ada") });
        var assembly = (StandInAssemblyDocument)session.App.Documents.Add(DocumentTypeEnum.kAssemblyDocumentObject);
        assembly.SelectSet.Select(assembly.ComponentDefinition.Occurrences.Add(first));
        assembly.SelectSet.Select(assembly.ComponentDefinition.Occurrences.Add(second, 12));

        session.Menu("Enable multi-select component editing");
        All<RadioButton>(session).Single(r => r.Text == "Selected").Checked = true;

        Assert.Equal("*varies*", session.Shown("Part Number").TextValue);
        Assert.Equal("Ada", session.Shown("Author").TextValue);
    }

    [Fact]
    public void SelectedScopeFollowsTheSelectionAfterAPlainStart()
    {
        using var session = new Session();
        StandInAssemblyDocument assembly = session.Assembly(null, session.Part("A", properties: ("Part Number", "P-A")), session.Part("B", properties: ("Part Number", "P-B")));
        All<RadioButton>(session).Single(r => r.Text == "Selected").Checked = true;

        assembly.SelectSet.Select(assembly.ComponentDefinition.Occurrences[1]);
        Session.Wait(1000);
        string first = session.Shown("Part Number").TextValue;
        assembly.SelectSet.Clear();
        assembly.SelectSet.Select(assembly.ComponentDefinition.Occurrences[2]);
        Session.Wait(1000);

        Assert.Equal(("P-A", "P-B"), (first, session.Shown("Part Number").TextValue));
    }

    [Fact]
    public void AComponentShowsNoMassRatherThanTheCachedMassOfAnother()
    {
        using var session = new Session();
        StandInAssemblyDocument assembly = session.Assembly(null, session.Part("A", 4, 4, 1), session.Part("B", 8, 4, 2));
        All<RadioButton>(session).Single(r => r.Text == "Selected").Checked = true;
        assembly.SelectSet.Select(assembly.ComponentDefinition.Occurrences[2]);
        session.Click("⟳");
        string massOfB = session.Shown("¤ Physical Mass").TextValue;

        assembly.SelectSet.Clear();
        assembly.SelectSet.Select(assembly.ComponentDefinition.Occurrences[1]);
        Session.Set(assembly.PropertySets, "Description", "Changed");
        session.Click("Update");

        Assert.NotEqual(string.Empty, massOfB);
        Assert.Equal(string.Empty, session.Shown("¤ Physical Mass").TextValue);
    }

    [Fact]
    public void ATitleTypedOnADrawingIsApplied()
    {
        using var session = new Session();
        StandInDocument drawing = session.App.Documents.Add(DocumentTypeEnum.kDrawingDocumentObject);

        session.EditorFor("Title").Text = "Layout";
        session.Click("Apply");

        Assert.Equal("Layout", drawing.PropertySets.FindProperty("Title").Value);
    }

    [Fact]
    public void TextTypedAfterAnApplyOutlastsTheRefreshThatTheApplyCauses()
    {
        using var session = new Session();
        StandInPartDocument part = session.Part("Block");
        session.EditorFor("Description").Text = "Bracket";
        session.Click("Apply");

        session.EditorFor("Title").Text = "Layout";
        Session.Wait(3000);
        string kept = session.EditorFor("Title").Text;
        session.Click("Apply");

        Assert.Equal(("Layout", "Layout"), (kept, part.PropertySets.FindProperty("Title").Value));
    }

    [Fact]
    public void UpdateMassShowsTheNewMassInTheConfiguredUnitAndPrecision()
    {
        using var session = new Session(beforeStart: () => Session.Configure(massUnit: MassDisplayUnitOption.Gram, massPrecision: MassDisplayPrecisionOption.One));
        StandInPartDocument part = session.Part("Block", 10, 5, 1.2, "Steel");
        Assert.Equal(471.0.ToString("F1") + " g", session.Shown("¤ Physical Mass").TextValue);

        part.ComponentDefinition.SetSize(10, 5, 2.4);
        session.Click("Update");
        session.Click("⟳");

        Assert.Equal(942.0.ToString("F1") + " g", session.Shown("¤ Physical Mass").TextValue);
    }

    [Fact]
    public void TheExternalILogicRuleRunsOnTheDocument()
    {
        string rule = Path.Combine(Path.GetTempPath(), "Prop-tools", "iLogic", "ExternalRule.iLogicVb");
        Directory.CreateDirectory(Path.GetDirectoryName(rule));
        File.WriteAllText(rule, "MessageBox.Show(\"Hello\")");
        using var session = new Session(beforeStart: () => Session.Configure(showDebugGroups: true));
        StandInPartDocument part = session.Part("Block");

        session.Click("Ext iLogic test");

        var iLogic = (StandInILogicAutomation)session.App.ApplicationAddIns.get_ItemById(StandInApplicationAddIns.ILogicClientId).Automation;
        Assert.Equal((part, rule), Assert.Single(iLogic.RunRules));
    }

    [Fact]
    public void PanelOptionsComeBackOnTheNextStart()
    {
        using (var session = new Session())
        {
            session.Menu("Apply properties automatically");
            session.Menu("Small thumbnail");
        }

        using var next = new Session(reset: false);
        Assert.True(next.Panel.ApplyPropertiesAutomatically);
        Assert.True(next.Panel.PreviewSize < 200);
    }

    [Fact]
    public void ConfigurePropertiesOpensTheConfigurationOnItsPropertiesTab()
    {
        using var session = new Session();
        string activeTab = null;

        Session.WithDialog<ConfigurationDialog>(
            () => session.Menu("Configure Properties..."),
            dialog =>
            {
                activeTab = (string)typeof(ConfigurationDialog).GetField("m_activeTabKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(dialog);
                dialog.Close();
            });

        Assert.Equal("Properties", activeTab);
    }

    [Fact]
    public void TheExpressionPickerInsertsAPropertyReferenceThatTheApplyEvaluatesAndAClearedFormulaKeepsItsValue()
    {
        using var session = new Session();
        StandInPartDocument part = session.Part("Block", properties: new (string, object)[] { ("Part Number", "P-7"), ("Author", "Ada") });
        ((StandInProperty)part.PropertySets.FindProperty("Description")).Expression = "=<Part Number>-";
        session.Click("Update");
        ExpressionPickerDialog picker = ShowFormula(session, "Description");
        ListBox standard = Session.All<ListBox>(picker).First();
        standard.SelectedItem = standard.Items.Cast<ExpressionPickerDialog.PropertyEntry>().First(entry => entry.Name == "Author");
        Session.All<Button>(picker).First(b => b.Text == "Insert").PerformClick();
        session.Click("Apply");
        string evaluated = (string)part.PropertySets.FindProperty("Description").Value;

        ShowFormula(session, "Description").Close();
        session.EditorFor("Description").Text = string.Empty;
        session.Click("Apply");

        Assert.Equal(("P-7-Ada", "P-7-Ada", ""), (evaluated, part.PropertySets.FindProperty("Description").Value, ((StandInProperty)part.PropertySets.FindProperty("Description")).Expression));
    }

    /// <summary>Clicks the formula sign of a row, which shows its formula and opens the picker.</summary>
    private static ExpressionPickerDialog ShowFormula(Session session, string displayName)
    {
        Label label = All<Label>(session).First(l => l.Text == displayName && l.Visible);
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(label.Controls.OfType<PictureBox>().First(), new object[] { EventArgs.Empty });
        return System.Windows.Forms.Application.OpenForms.OfType<ExpressionPickerDialog>().Single(f => f.Visible);
    }

    private static System.Collections.Generic.IEnumerable<T> All<T>(Session session) where T : Control => Session.All<T>(session.Panel);
}
