/*
 * Points the tests at the folder that holds the PropertyTools assembly and clears it before a
 * test: the three settings XML files, the Config folder, every licence file and the add-in's
 * registry key are removed, so the next load starts from defaults. Parallel test runs are switched
 * off for the assembly because every test shares this folder and key.
 */
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PropertyTools.Tests;

/// <summary>
/// The add-in folder is where PropertyTools.dll lies (here the test output); each test starts it without settings.
/// </summary>
internal static class AddInFolder
{
    internal static string Path => System.IO.Path.GetDirectoryName(typeof(PropertyTools.Configuration.PropertyToolsConfigurationStore).Assembly.Location)!;

    internal static void Reset()
    {
        foreach (string name in new[] { "Flow_Global.xml", "Flow_Brand.xml", "Property-tools.xml" })
        {
            File.Delete(System.IO.Path.Combine(Path, name));
        }

        string config = System.IO.Path.Combine(Path, "Config");
        if (Directory.Exists(config))
        {
            Directory.Delete(config, recursive: true);
        }

        foreach (string licence in Directory.GetFiles(Path, "*.lic"))
        {
            File.Delete(licence);
        }

        // With false as the second argument, a missing key raises no exception, just as
        // File.Delete above does nothing for a missing file.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Autodesk\InventorConfig\PropertyExtensions", false);
    }
}
