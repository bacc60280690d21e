using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Inventor;
using Inventor.StandIn;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using Xunit;

namespace PropertyTools.Tests;

public class PanelRuleTests
{
    private static PropertyPanelPropertyDefinition Custom(int id, string name, PropertyPanelPropertyType type = PropertyPanelPropertyType.Text, int? listId = null) =>
        new() { Id = id, Name = name, DisplayName = name, IsCustom = true, Type = type, ListId = listId, SortOrder = id };

    private static PropertyPanelListDefinition List(int id, string name, params string[] values) =>
        new() { Id = id, Name = name, ListOnly = true, Values = new List<string>(values) };

    [Fact]
    public void AListPropertyOffersItsListAndALinkedListFollowsTheValueItIsLinkedTo()
    {
        PropertyPanelPropertyDefinition colour = Custom(41, "Colour");
        colour.UseLinkedLists = true;
        colour.LinkedListPropertyId = 40;
        colour.LinkedListMappings.Add(new PropertyPanelLinkedListMapping { Value = "Painted", ListId = 2 });
        colour.LinkedListMappings.Add(new PropertyPanelLinkedListMapping { Value = "Galvanized", ListId = 3 });
        using var session = new Session(beforeStart: () => Session.Configure(
            new[] { Custom(40, "Finish", listId: 1), colour },
            new[] { List(1, "Finishes", "Painted", "Galvanized"), List(2, "Paints", "Red", "Blue"), List(3, "Zinc", "Bright") }));
        session.Part("Block", properties: ("Finish", "Painted"));

        Assert.Equal(new[] { "Painted", "Galvanized" }, session.Shown("Finish").ListValues);
        Assert.Equal(new[] { "Red", "Blue" }, session.Shown("Colour").ListValues);
    }

    [Fact]
    public void NumberAndYesNoValuesAreWrittenAsNumbersAndBooleansAndAWrongNumberIsRefused()
    {
        using var session = new Session(beforeStart: () => Session.Configure(new[] { Custom(40, "Weight", PropertyPanelPropertyType.Number), Custom(41, "Welded", PropertyPanelPropertyType.YesNo) }));
        StandInPartDocument part = session.Part("Block");

        session.EditorFor("Weight").Text = 12.5.ToString();
        ((CheckBox)session.EditorFor("Welded")).Checked = true;
        session.Click("Apply");
        Assert.Equal(12.5, part.PropertySets.FindProperty("Weight").Value);
        Assert.Equal(true, part.PropertySets.FindProperty("Welded").Value);

        session.EditorFor("Weight").Text = "heavy";
        Assert.StartsWith("Flow: ", Session.WithMessageBox(() => session.Click("Apply")));
        Assert.Equal(12.5, part.PropertySets.FindProperty("Weight").Value);
    }

    [Theory]
    [InlineData(false, "")]
    [InlineData(true, "Bracket")]
    public void AReadOnlyFileIsOnlyWrittenWhenTheConfigurationAllowsIt(bool allowEditingReadOnlyFiles, string expected)
    {
        using var session = new Session(beforeStart: () => Session.Configure(allowEditingReadOnlyFiles: allowEditingReadOnlyFiles));
        StandInPartDocument part = session.Part("Block");
        File.SetAttributes(part.FullFileName, FileAttributes.ReadOnly);
        session.Click("Update");

        session.EditorFor("Description").Text = "Bracket";
        session.Click("Apply");

        Assert.Equal(expected, part.PropertySets.FindProperty("Description").Value);
        File.SetAttributes(part.FullFileName, FileAttributes.Normal);
    }

    [Theory]
    [InlineData(true, "Bracket")]
    [InlineData(false, "")]
    public void AnEditIsAppliedBeforeAnotherDocumentIsShownOnlyWhenThePanelOptionAsksForIt(bool applyAutomatically, string expected)
    {
        using var session = new Session();
        StandInPartDocument first = session.Part("First");
        StandInPartDocument second = session.Part("Second");
        session.App.Activate(first);
        if (applyAutomatically)
        {
            session.Menu("Apply properties automatically");
        }

        session.EditorFor("Description").Text = "Bracket";
        session.App.Activate(second);

        Assert.Equal(expected, first.PropertySets.FindProperty("Description").Value);
    }

    [Fact]
    public void TheMassIsFormattedInTheUnitAndPrecisionChosenOrInTheDocumentSettings()
    {
        var units = new StandInUnitsOfMeasure { MassUnits = UnitsTypeEnum.kGramMassUnits };

        Assert.Equal(471.ToString("F3") + " g", MassDisplayFormatter.Format(0.471, MassDisplayUnitOption.DocumentSettings, MassDisplayPrecisionOption.DocumentSettings, units));
        Assert.Equal(0.47.ToString("F2") + " kg", MassDisplayFormatter.Format(0.471, MassDisplayUnitOption.Kilogram, MassDisplayPrecisionOption.Two, units));
        Assert.Equal(471.ToString("F1") + " g", MassDisplayFormatter.Format(0.471, MassDisplayUnitOption.DocumentSettings, MassDisplayPrecisionOption.One, units));
        Assert.Equal(1.038.ToString("F3") + " lbmass", MassDisplayFormatter.Format(0.471, MassDisplayUnitOption.Lbmass, MassDisplayPrecisionOption.DocumentSettings, units));
    }
}
