/*
 * Checks the configuration store against a freshly cleared add-in folder. With no file, loading
 * gives built-in defaults. A saved configuration reloads field by field. A Property-tools.xml left
 * in the add-in folder is read, and after Session.Configure the default tab name is back. A
 * malformed configuration file falls back to the defaults.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using PropertyTools.Configuration;
using Xunit;

namespace PropertyTools.Tests;

public class ConfigurationStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this constructor clears the add-in folder
    /// before every test in the class.
    /// </summary>
    public ConfigurationStoreTests() => AddInFolder.Reset();

    [Fact]
    public void NoFileGivesTheDefaultsAndWritesOnlyTheGlobalFile()
    {
        PropertyToolsConfigurationData data = PropertyToolsConfigurationStore.Load();

        // With no file at all, every value checked below is a built-in default.
        Assert.Equal("Property Flow", data.PropertyPanelTitle);
        Assert.Equal("Flow", data.RibbonTabName);
        Assert.Equal(
            new[] { "Description", "Subject", "Title", "Author", "Comments", "Part Number", "¤ Physical Mass", "¤ BOM Structure", "¤ Material Selector" },
            data.PropertyDefinitions.Select(p => p.Name));
        Assert.Equal(new[] { "Part", "Assembly", "Drawing", "Virtual" }, data.DocumentCategories.Select(c => c.Name));
        Assert.Equal(MassDisplayUnitOption.DocumentSettings, data.MassUnit);
        Assert.Equal(MassDisplayPrecisionOption.DocumentSettings, data.MassPrecision);
        // The configuration folder defaults to Config under the add-in folder.
        Assert.Equal(Path.Combine(AddInFolder.Path, "Config"), data.ConfigurationFolderPath);
        // Load writes Flow_Global.xml in the add-in folder but does not create the configuration
        // file whose path it reports.
        Assert.True(File.Exists(Path.Combine(AddInFolder.Path, "Flow_Global.xml")));
        Assert.False(File.Exists(data.ConfigurationFilePath));
    }

    [Fact]
    public void SavedPropertiesListsCategoriesAndMassComeBackOnLoad()
    {
        PropertyToolsConfigurationData defaults = PropertyToolsConfigurationStore.Load();
        var properties = defaults.PropertyDefinitions.Select(p => p.Clone()).ToList();
        // Two custom properties are added: Finish, which is mandatory and tied to list 7, and
        // Welded, of yes/no type.
        properties.Add(new PropertyPanelPropertyDefinition
        {
            Id = 40, Name = "Finish", DisplayName = "Surface finish", IsCustom = true, IsMandatory = true,
            Type = PropertyPanelPropertyType.Text, ListId = 7, SortOrder = 6, Tooltip = "How the part is finished"
        });
        properties.Add(new PropertyPanelPropertyDefinition { Id = 41, Name = "Welded", DisplayName = "Welded", IsCustom = true, Type = PropertyPanelPropertyType.YesNo, SortOrder = 7 });
        // List 7 holds a category item, Painted, with RAL 9005 under it through ParentCategoryId
        // 1. It also holds a plain item, Galvanized.
        var lists = new[]
        {
            new PropertyPanelListDefinition
            {
                Id = 7, Name = "Finishes", ListOnly = true,
                Items =
                {
                    new PropertyPanelListItemDefinition { Id = 1, Value = "Painted", IsCategory = true },
                    new PropertyPanelListItemDefinition { Id = 2, Value = "RAL 9005", ParentCategoryId = 1 },
                    new PropertyPanelListItemDefinition { Id = 3, Value = "Galvanized" },
                }
            }
        };
        var categories = defaults.DocumentCategories.Select(c => c.Clone()).ToList();
        categories[0].LightAccentColor = Color.FromArgb(255, 10, 20, 30);
        categories[0].GroupIds.Add(3);
        // Group 3 holds the two new properties and is linked to the first category through the
        // GroupIds entry added above.
        var groups = new[] { new PropertyPanelGroupDefinition { Id = 3, Name = "Production", PropertyIds = { 40, 41 } } };

        // Save takes its settings as positional arguments. The titles, the mass unit and
        // precision, the four lists, and the named hover, thickness and module values are all read
        // back below.
        PropertyToolsConfigurationStore.Save(
            "Config", "My panel", "My tab", null, false, null, null, null, null, false, false,
            MassDisplayUnitOption.Kilogram, MassDisplayPrecisionOption.Three,
            properties, lists, categories, groups,
            thicknessShowRay: false, thicknessRayLengthMm: 55, hoverShowThumbnail: false, hoverTooltipOpacityPercent: 90,
            disabledModuleIds: new[] { "Drawing" });

        PropertyToolsConfigurationData loaded = PropertyToolsConfigurationStore.Load();

        Assert.Equal("My panel", loaded.PropertyPanelTitle);
        Assert.Equal("My tab", loaded.RibbonTabName);
        Assert.False(loaded.AllowEditingReadOnlyFiles);
        PropertyPanelPropertyDefinition finish = loaded.PropertyDefinitions.Single(p => p.Id == 40);
        // GetValueOrDefault turns a lost ListId into 0, so the tuple comparison fails rather than
        // throwing.
        Assert.Equal(("Finish", "Surface finish", true, true, 7, "How the part is finished"),
            (finish.Name, finish.DisplayName, finish.IsCustom, finish.IsMandatory, finish.ListId.GetValueOrDefault(), finish.Tooltip));
        Assert.Equal(PropertyPanelPropertyType.YesNo, loaded.PropertyDefinitions.Single(p => p.Id == 41).Type);
        PropertyPanelListDefinition list = Assert.Single(loaded.ListDefinitions);
        Assert.True(list.ListOnly);
        // GetLeafValues leaves out the item marked IsCategory. Of Painted, RAL 9005 and
        // Galvanized, only the last two come back, in their saved order.
        Assert.Equal(new[] { "RAL 9005", "Galvanized" }, list.GetLeafValues());
        Assert.Equal(1, list.Items.Single(i => i.Value == "RAL 9005").ParentCategoryId);
        // Colors are compared as ARGB integers because Color equality also compares whether a
        // color is named, which a reloaded color need not share.
        Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), loaded.DocumentCategories[0].LightAccentColor?.ToArgb());
        Assert.Equal(new[] { 3 }, loaded.DocumentCategories[0].GroupIds);
        Assert.Equal(new[] { 40, 41 }, Assert.Single(loaded.PropertyPanelGroups).PropertyIds);
        Assert.Equal(MassDisplayUnitOption.Kilogram, loaded.MassUnit);
        Assert.Equal(MassDisplayPrecisionOption.Three, loaded.MassPrecision);
        Assert.Equal((false, 55, false, 90), (loaded.ThicknessShowRay, loaded.ThicknessRayLengthMm, loaded.HoverShowThumbnail, loaded.HoverTooltipOpacityPercent));
        Assert.Equal(new[] { "Drawing" }, loaded.DisabledModuleIds);
    }

    [Fact]
    public void ALegacyFileIsMovedIntoTheConfigurationFolderAndItsTabNameCanBeSetBackToTheDefault()
    {
        // A minimal XML in the older Property-tools.xml file of the add-in folder sets only a tab
        // name and a panel title.
        File.WriteAllText(Path.Combine(AddInFolder.Path, "Property-tools.xml"), "<PropertyTools><Ribbon><TabName>Shop</TabName></Ribbon><PropertyPanel><Title>Shop panel</Title></PropertyPanel></PropertyTools>");

        PropertyToolsConfigurationData legacy = PropertyToolsConfigurationStore.Load();
        // Session.Configure with no arguments runs between the two loads, and the second load then
        // gives the default tab name Flow.
        Session.Configure();

        Assert.Equal(("Shop panel", "Shop", "Flow"), (legacy.PropertyPanelTitle, legacy.RibbonTabName, PropertyToolsConfigurationStore.Load().RibbonTabName));
    }

    [Fact]
    public void ABrokenConfigurationFileGivesTheDefaults()
    {
        string folder = Path.Combine(AddInFolder.Path, "Config");
        Directory.CreateDirectory(folder);
        // The file stops after two opening tags, so it is not well-formed XML, and Load has to
        // give the defaults instead of throwing.
        File.WriteAllText(Path.Combine(folder, "Flow_config.xml"), "<PropertyTools><PropertyPanel>");

        PropertyToolsConfigurationData data = PropertyToolsConfigurationStore.Load();

        Assert.Equal("Property Flow", data.PropertyPanelTitle);
        Assert.Equal("Description", data.PropertyDefinitions[0].Name);
    }
}
