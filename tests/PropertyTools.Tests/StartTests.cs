using System;
using System.Linq;
using System.Reflection;
using Inventor;
using Inventor.StandIn;
using PropertyTools.UI;
using Xunit;
using Application = System.Windows.Forms.Application;

namespace PropertyTools.Tests;

public class StartTests
{
    /// <summary>
    /// Lists the Flow tab as "panel: control" strings in panel order, then control order. Single
    /// throws if the ribbon has no Flow tab or more than one.
    /// </summary>
    private static string[] FlowTab(StandInApplication app, string ribbon) =>
        app.UserInterfaceManager.Ribbons[ribbon].RibbonTabs.Cast<StandInRibbonTab>().Single(t => t.DisplayName == "Flow").RibbonPanels
            .Cast<StandInRibbonPanel>()
            .SelectMany(panel => panel.CommandControls.Cast<StandInCommandControl>().Select(control => panel.DisplayName + ": " + control.DisplayName))
            .ToArray();

    /// <summary>
    /// Reads the non-public delegate fields of an events object. A non-null field means some
    /// handler is still subscribed.
    /// </summary>
    private static object[] Handlers(object events) =>
        events.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(field => typeof(Delegate).IsAssignableFrom(field.FieldType))
            .Select(field => field.GetValue(events))
            .Where(handler => handler != null)
            .ToArray();

    [Fact]
    public void TheAddInStartsFromItsManifestWithTheFlowTabAndLetsGoOfEveryEventOnDeactivate()
    {
        AddInFolder.Reset();
        var app = new StandInApplication();
        // Loads through the manifest rather than constructing AddInServer, so the manifest is
        // exercised too.
        ApplicationAddInServer addIn = InventorHost.HostForm.LoadAddIn(System.IO.Path.Combine(AddInFolder.Path, "PropertyTools.addin"));

        addIn.Activate(app, true);

        var expected = new[]
        {
            "General: Configuration", "General: About", "General: Donate",
            "Property: Property Panel", "Property: Property Copy", "Property: Property Paste", "Property: Hover", "Property: Thickness"
        };
        // The comparison is ordered, so every ribbon must list the same buttons in the same order.
        Assert.All(new[] { "ZeroDoc", "Part", "Assembly", "Drawing" }, ribbon => Assert.Equal(expected, FlowTab(app, ribbon)));
        Session.WithDialog<ConfigurationDialog>(() => app.CommandManager.ControlDefinitions["PropertyTools:PropertyTools:ConfigurationCmd"].Execute(), dialog => dialog.Close());
        StandInDockableWindow panel = app.UserInterfaceManager.DockableWindows.Cast<StandInDockableWindow>().Single();
        // Compares against the earlier state, so the check holds whichever visibility the panel
        // starts with.
        bool shown = panel.Visible;
        app.CommandManager.ControlDefinitions["PropertyTools:PropertyTools:PropertyPanelCmd"].Execute();
        Assert.NotEqual(shown, panel.Visible);

        addIn.Deactivate();

        Assert.Empty(Handlers(app.ApplicationEvents));
        Assert.Empty(Handlers(app.UserInterfaceManager.UserInterfaceEvents));
        // ToList is needed because disposing a form changes OpenForms during enumeration. Leftover
        // forms would also break later OpenForms lookups.
        Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList().ForEach(form => form.Dispose());
    }

    [Fact]
    public void TheOperatorsKillSwitchLeavesOnlyTheGeneralButtonsAndNoPanel()
    {
        // The flag is static, so it is restored in finally even when an assertion fails.
        string before = PropertyTools.Utilities.PostHogClient.AddonEnabledFlag;
        PropertyTools.Utilities.PostHogClient.AddonEnabledFlag = "false";
        try
        {
            AddInFolder.Reset();
            var app = new StandInApplication();
            var addIn = new AddInServer();

            addIn.Activate(app, true);

            Assert.Equal(new[] { "General: Configuration", "General: About", "General: Donate" }, FlowTab(app, "Part"));
            // With the flag off, no dockable window is created at all, not merely hidden.
            Assert.Empty(app.UserInterfaceManager.DockableWindows.Cast<StandInDockableWindow>());
            addIn.Deactivate();
        }
        finally
        {
            PropertyTools.Utilities.PostHogClient.AddonEnabledFlag = before;
        }
    }

    [Fact]
    public void ThePanelFollowsSavesAndChangesOnlyAfterTwoQuietSeconds()
    {
        using var session = new Session();
        StandInPartDocument part = session.Part("Block", properties: ("Description", "First"));
        part.PropertySets.FindProperty("Description").Value = "Second";
        // Timeline: the change at 0 ms, another at 1000 ms, a read at 2500 ms (1500 ms quiet),
        // then a read at 5000 ms (4000 ms quiet). The first read still shows "First", so each
        // change restarts the quiet period.
        Session.Wait(1000);
        part.PropertySets.FindProperty("Description").Value = "Third";
        Session.Wait(1500);
        string duringActivity = session.Shown("Description").TextValue;
        Session.Wait(2500);

        Assert.Equal(("First", "Third"), (duringActivity, session.Shown("Description").TextValue));
    }
}
