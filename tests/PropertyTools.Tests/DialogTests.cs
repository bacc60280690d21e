using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor.StandIn;
using PropertyTools.Configuration;
using PropertyTools.UI;
using PropertyTools.Utilities;
using Xunit;

namespace PropertyTools.Tests;

public class DialogTests
{
    /// <summary>
    /// Searches every descendant button and clicks the first visible, enabled one whose text
    /// matches. A hidden or disabled button with the same label is passed over. First throws when
    /// nothing matches, and that fails the test.
    /// </summary>
    private static void Press(Control root, string text) =>
        Session.All<Button>(root).First(b => b.Text == text && b.Visible && b.Enabled).PerformClick();

    [Fact]
    public void TheConfigurationDialogSavesAChangedListAndANewCategoryThatTheStoreLoadsBack()
    {
        // Runs before the session starts, so the add-in starts with one custom property whose
        // ListId 1 points at the list-only "Finish" list, which holds just "Paint".
        using var session = new Session(beforeStart: () => Session.Configure(
            new[] { new PropertyPanelPropertyDefinition { Id = 40, Name = "Finish", DisplayName = "Finish", IsCustom = true, ListId = 1, SortOrder = 40 } },
            new[] { new PropertyPanelListDefinition { Id = 1, Name = "Finish", ListOnly = true, Values = { "Paint" } } }));
        session.Part("Block");

        Session.WithDialog<ConfigurationDialog>(() => session.Button("ConfigurationCmd").Execute(), dialog =>
        {
            // The OK button sits two parents below the strip that holds the dialog's buttons.
            Control buttonStrip = Session.All<Button>(dialog).First(b => b.Text == "OK").Parent.Parent;
            // The single table layout must end at or above the top of the button strip, so the two
            // never overlap.
            Assert.True(dialog.Controls.OfType<TableLayoutPanel>().Single().Bottom <= buttonStrip.Top);
            Press(dialog, "Lists");
            // Picks the visible list box whose first entry is "Finish" and selects that entry, so
            // the added value goes into that list.
            ListBox lists = Session.All<ListBox>(dialog).First(l => l.Visible && l.Items.Count > 0 && l.GetItemText(l.Items[0]) == "Finish");
            lists.SelectedIndex = 0;
            // The last argument makes the handler act only on the form titled "Add List Values",
            // not on some other form that opens.
            Session.WithDialog<Form>(() => Press(dialog, "+ (add)"), input =>
            {
                Session.All<TextBox>(input).Single().Text = "Zinc";
                Press(input, "OK");
            }, form => form.Text == "Add List Values");
            Press(dialog, "Save list");

            Press(dialog, "Categories");
            Press(dialog, "+ (add category)");
            Session.All<TextBox>(dialog).First(t => t.Visible && t.Text == "New Category").Text = "Castings";
            Press(dialog, "Save");
            // Pressing OK applies the configuration and shows a message box. WithMessageBox
            // returns that box's text for the assertion.
            Assert.StartsWith("Flow: Configuration applied.", Session.WithMessageBox(() => Press(dialog, "OK")));
        });

        // Reloading from the store shows that the change was saved. The panel check on the last
        // line shows it reached the live display too.
        PropertyToolsConfigurationData saved = PropertyToolsConfigurationStore.Load();
        Assert.Equal(new[] { "Paint", "Zinc" }, saved.ListDefinitions.Single(l => l.Name == "Finish").GetLeafValues());
        Assert.Contains(saved.DocumentCategories, c => c.Name == "Castings");
        Assert.Equal(new[] { "Paint", "Zinc" }, session.Shown("Finish").ListValues);
    }

    [Fact]
    public void GramAndTwoDecimalsChosenOnTheGeneralTabAreShownByThePanelAtOnce()
    {
        using var session = new Session();
        StandInPartDocument part = session.Part("Block", 10, 5, 1.2, "Steel");
        Session.Set(part.PropertySets, "Description", "Changed");
        session.Click("Update");

        Session.WithDialog<ConfigurationDialog>(() => session.Button("ConfigurationCmd").Execute(), dialog =>
        {
            // Both combo boxes are found by their accessible names, so the test does not depend on
            // their position in the layout.
            ComboBox unit = Session.All<ComboBox>(dialog).Single(c => c.AccessibleName == "Mass unit" && c.Visible && c.Enabled);
            unit.SelectedItem = "gram";
            Session.All<ComboBox>(dialog).Single(c => c.AccessibleName == "Mass decimals" && c.Visible).SelectedItem = "2";
            Session.WithMessageBox(() => Press(dialog, "OK"));
        });

        // The expected text uses the same F2 format, so it follows the current culture's decimal
        // separator, for example "471.00 g".
        Assert.Equal(471.0.ToString("F2") + " g", session.Shown("¤ Physical Mass").TextValue);
    }

    [Fact]
    public void TheToolsTabShowsItsOwnHelp()
    {
        // The session is licensed and the Tools module is loaded, so the Tools tab and its own
        // Help button exist.
        using var session = new Session(licensed: true);
        session.LoadModule("Tools");
        string help = null;

        Session.WithDialog<ConfigurationDialog>(() => session.Button("ConfigurationCmd").Execute(), dialog =>
        {
            Press(dialog, "Tools");
            Session.WithDialog<ConfigurationHelpDialog>(() => Press(dialog, "Help"), helpDialog =>
            {
                help = Session.All<RichTextBox>(helpDialog).Single().Text;
                helpDialog.Close();
            });
            dialog.Close();
        });

        Assert.StartsWith("Tools", help);
        Assert.Contains("AutoSize", help);
    }

    [Fact]
    public void TheAboutDialogShowsAValidManifestFromALocalFileAndRefusesAnExpiredOne()
    {
        string manifest = Path.Combine(Path.GetTempPath(), "flow-manifest.json");
        // The brand file is written before the session starts. It points the update manifest URL
        // at a local file URI.
        using var session = new Session(beforeStart: () => File.WriteAllText(
            Path.Combine(AddInFolder.Path, "Flow_Brand.xml"),
            $"<FlowBrand><UpdateManifestUrl>{new Uri(manifest)}</UpdateManifestUrl></FlowBrand>"));
        // Writes the manifest with the given expiry, opens About, presses "Check for updates" and
        // joins the text of every control on the "Flow updates" form. It then closes that form and
        // the About dialog that is still open.
        string CheckForUpdates(string expires)
        {
            File.WriteAllText(manifest, "{\"latestVersion\":\"99.1\",\"releaseDate\":\"2026-11-01\",\"expires\":\"" + expires + "\",\"message\":\"Faster panel\",\"downloadSiteUrl\":\"https://example.invalid/flow\"}");
            string text = null;
            Session.WithDialog<Form>(
                () => Session.WithDialog<AboutDialog>(() => session.Button("AboutCmd").Execute(), about => Press(about, "Check for updates")),
                updates =>
                {
                    text = string.Join("\n", Session.All<Control>(updates).Select(c => c.Text));
                    updates.Close();
                    // The handler only has the updates form, so the About dialog is found among
                    // the application's open forms and closed as well.
                    Application.OpenForms.OfType<AboutDialog>().Single().Close();
                },
                form => form.Text == "Flow updates");
            return text;
        }

        // One manifest expires thirty days from now and the other expired yesterday. The expired
        // one must be refused and must not show version 99.1 at all.
        string valid = CheckForUpdates(DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd"));
        string expired = CheckForUpdates(DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd"));

        Assert.Contains("Version 99.1 is available.", valid);
        Assert.Contains("Message:  Faster panel", valid);
        Assert.Contains("Download: https://example.invalid/flow", valid);
        Assert.Contains("The update manifest expired on", expired);
        Assert.DoesNotContain("99.1", expired);
    }

    [Fact]
    public void TheAboutDialogOpensWithoutTheBrandedLogoWhenItIsNoImage()
    {
        string logo = Path.Combine(Path.GetTempPath(), "flow-logo.png");
        // The logo path points at a text file, so loading the image fails. The dialog must still
        // become visible.
        File.WriteAllText(logo, "not an image");
        using var session = new Session(beforeStart: () => File.WriteAllText(Path.Combine(AddInFolder.Path, "Flow_Brand.xml"), $"<FlowBrand><Logo>{logo}</Logo></FlowBrand>"));
        bool shown = false;

        Session.WithDialog<AboutDialog>(() => session.Button("AboutCmd").Execute(), about =>
        {
            shown = about.Visible;
            about.Close();
        });

        Assert.True(shown);
    }

    [Fact]
    public void TheDonationButtonOpensTheDonationDialog()
    {
        using var session = new Session();
        string title = null;

        // The donation command opens an AboutDialog instance, and its title is compared with the
        // donation title resource.
        Session.WithDialog<AboutDialog>(() => session.Button("DonateCmd").Execute(), dialog =>
        {
            title = dialog.Text;
            dialog.Close();
        });

        Assert.Equal(PropertyTools.Properties.Resources.DonationDialog_Title, title);
    }

    [Fact]
    public void TheSplashShowsFreewareWhenNoLicenceIsFound()
    {
        using var session = new Session();

        // Last takes the splash screen opened most recently, which belongs to this session.
        TrialSplashScreen splash = Application.OpenForms.OfType<TrialSplashScreen>().Last();

        Assert.Contains("Freeware mode", string.Join("\n", Session.All<Control>(splash).Select(c => c.Text)));
    }

    [Fact]
    public async System.Threading.Tasks.Task TheUpdateCheckComparesVersionsRefusesWhatItCannotReadAndLinksTheBrandedDownload()
    {
        var build = new Version(2026, 1);
        // Compares each manifest with build 2026.1 and Inventor "2026". Here 2025.9 is lower than
        // the build, 2026.1 is equal to it, and 2026.2 is higher but asks for Inventor 2027. Text
        // that is not JSON cannot be read at all.
        string Check(string json, string inventor = "2026") => UpdateManifestService.Validate(json, build, inventor, DateTime.UtcNow).StatusMessage;

        Assert.Equal("Property-tools is newer than latest official version", Check("{\"latestVersion\":\"2025.9\"}"));
        Assert.Equal("Up to date (2026.1).", Check("{\"latestVersion\":\"2026.1\"}"));
        Assert.Equal("Version 2026.2 needs Inventor 2027 or newer.", Check("{\"latestVersion\":\"2026.2\",\"minInventorVersion\":\"2027\"}"));
        Assert.Equal("The update manifest names no valid latest version.", Check("{\"message\":\"hello\"}"));
        Assert.StartsWith("The update manifest could not be read", Check("<html>"));

        string manifest = Path.Combine(Path.GetTempPath(), "flow-manifest.json");
        File.WriteAllText(manifest, "{\"latestVersion\":\"99.0\",\"downloadSiteUrl\":\"https://one.invalid\",\"downloadSiteUrl2\":\"https://two.invalid\"}");
        AddInFolder.Reset();
        // DownloadUrl 2 picks the manifest's downloadSiteUrl2, so the active download URL becomes
        // the second site. The UpdateAvailable state follows because 99.0 is above the build.
        File.WriteAllText(Path.Combine(AddInFolder.Path, "Flow_Brand.xml"), $"<FlowBrand><DownloadUrl>2</DownloadUrl><UpdateManifestUrl>{manifest}</UpdateManifestUrl></FlowBrand>");
        await UpdateManifestService.RefreshNowAsync("2026");
        Assert.Equal((UpdateManifestCheckState.UpdateAvailable, "https://two.invalid"), (UpdateManifestService.LastCheckState, UpdateManifestService.GetActiveDownloadUrl()));
    }

    [Fact]
    public void TestCategoryNamesTheFirstCategoryWhoseRulesAllMatchTheActiveDocument()
    {
        DocumentCategoryDefinition Category(int id, string name, params DocumentCategoryRule[] rules) =>
            new() { Id = id, Name = name, SortOrder = id, Rules = rules.ToList() };
        using var session = new Session(beforeStart: () => Session.Configure(categories: new[]
        {
            Category(1, "Bought", new DocumentCategoryRule { Id = 1, SourceType = "File extension", Operator = "Is", Value = "ipt" }, new DocumentCategoryRule { Id = 2, SourceType = "Property", PropertyName = "Vendor", Operator = "Is", Value = "ACME" }),
            Category(2, "Drawings", new DocumentCategoryRule { Id = 1, SourceType = "File extension", Operator = "Is", Value = "idw/dwg" }),
            Category(3, "Made", new DocumentCategoryRule { Id = 1, SourceType = "File extension", Operator = "Is not", Value = "iam" }),
        }));
        // The part has extension ipt and Vendor "Other". "Bought" fails its Vendor rule and
        // "Drawings" fails on the extension. "Made" matches because ipt is not iam, so it is the
        // first category whose rules all hold.
        session.Part("Block", properties: ("Vendor", "Other"));
        string message = null;

        Session.WithDialog<ConfigurationDialog>(() => session.Button("ConfigurationCmd").Execute(), dialog =>
        {
            Press(dialog, "Categories");
            message = Session.WithMessageBox(() => Press(dialog, "Test Category"));
            dialog.Close();
        });

        Assert.Equal("Test Category: The active document matches category: 'Made'.", message);
    }
}
