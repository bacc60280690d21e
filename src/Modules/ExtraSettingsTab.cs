using System.Windows.Forms;

namespace PropertyTools.Modules;

/// <summary>
/// A single tab to add to the settings dialog.
/// </summary>
public sealed class ExtraSettingsTab
{
    /// <summary>
    /// Nothing is validated here; each argument is stored as given.
    /// </summary>
    public ExtraSettingsTab(string displayLabel, Control settingsPage, string? helpFileName = null)
    {
        DisplayLabel = displayLabel;
        SettingsPage = settingsPage;
        HelpFileName = helpFileName;
    }

    /// <summary>Tab header text.</summary>
    public string DisplayLabel { get; }

    /// <summary>Control shown as the tab page.</summary>
    public Control SettingsPage { get; }

    /// <summary>
    /// Optional; stays null when no help file name is passed.
    /// </summary>
    public string? HelpFileName { get; }
}
