using System;
using System.IO;
using System.Linq;
using Inventor;
using Inventor.StandIn;
using PropertyTools.UI;
using Xunit;
using Xunit.Abstractions;

namespace PropertyTools.Tests;

public class Explore
{
    private readonly ITestOutputHelper m_out;
    public Explore(ITestOutputHelper output) { m_out = output; }

    [Fact]
    public void Run()
    {
        AddInFolder.Reset();
        var app = new StandInApplication();
        var addIn = new AddInServer();
        addIn.Activate(app, true);
        PropertyTools.Utilities.PropertyToolsLog.ApplyConfiguration(new PropertyTools.Configuration.PropertyToolsConfigurationData { LoggingEnabled = true });
        File.WriteAllText(PropertyTools.Utilities.PropertyToolsLog.LogFilePath, "");
        var part = app.Documents.Add(DocumentTypeEnum.kPartDocumentObject);
        var window = (StandInDockableWindow)app.UserInterfaceManager.DockableWindows["PropertyTools:PropertyTools:PropertyPanel"];
        var control = (PropertyPanelControl)window.Child;
        Console.Error.WriteLine("target=" + control.LoadedValues.TargetFileName + " props=" + string.Join(",", control.LoadedValues.DefinedProperties.Select(p => p.Name + "=" + p.TextValue)));
        Console.Error.WriteLine(File.ReadAllText(PropertyTools.Utilities.PropertyToolsLog.LogFilePath).Split('\n').Reverse().Take(60).Reverse().Aggregate("", (a,b)=>a+"\n"+b));
    }
}
