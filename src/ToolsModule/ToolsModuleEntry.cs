/*
 * Hosts the Tools module: two assembly ribbon buttons that each open a non-modal dialog, the
 * AutoSize entry points, and a settings tab. One ToolsModuleConfiguration is shared by all of
 * them. Initialize loads it from an XML file in the host's configuration folder and subscribes to
 * document saving; SaveConfiguration writes a new one and swaps it in. AutoSize calls pass
 * Configuration.AutoSize to AutoSizeService. Dispose removes the save subscription and closes the
 * last dialog.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using Inventor;
using PropertyTools.Modules;
using ToolsModule.UI;

namespace ToolsModule;

/// <summary>
/// The Tools module: Create independent and Replace with selected in assemblies, AutoSize for the expression picker,
/// and the module's settings, kept as <see cref="ToolsModuleConfiguration"/> in the configuration folder.
/// </summary>
public sealed class ToolsModuleEntry : IPropertyToolsModule, IAutoSizeCapable
{
    private const string SettingsFileName = "ToolsModuleConfiguration.xml";
    /// <summary>
    /// One serializer instance serves both the settings file and the settings page's working copy.
    /// </summary>
    private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(ToolsModuleConfiguration));

    private IModuleHost _host;
    /// <summary>
    /// Null before the first dialog; after that it holds the last one shown, which is disposed once
    /// it closes.
    /// </summary>
    private Form _openDialog;

    public string ModuleId => "Tools";
    public string DisplayName => "Tools";
    /// <summary>
    /// Replaced as a whole by Initialize and SaveConfiguration, and readers take the current
    /// instance each time they are called.
    /// </summary>
    internal ToolsModuleConfiguration Configuration { get; private set; } = new ToolsModuleConfiguration();
    private string SettingsPath => Path.Combine(_host.GetConfigDirectory(), SettingsFileName);

    public void Initialize(IModuleHost host)
    {
        _host = host;
        Configuration = LoadConfiguration();
        _host.DocumentSaving += OnDocumentSaving;
    }

    public IReadOnlyList<ModuleButtonDescriptor> GetRibbonButtons() => new[]
    {
        AssemblyButton("Tools:CreateIndependent", "Create Independent", "Copies a first-level component to a new file and places the copy instead.",
            "CreateIndependent.png", assembly => new CreateIndependentDialog(_host.InventorApp, assembly, Log, Configuration.CreateIndependent)),
        AssemblyButton("Tools:ReplaceWithSelected", "Replace with Selected", "Replaces a first-level component with another component of the assembly.",
            "ReplaceSelected.png", assembly => new ReplaceWithSelectedDialog(_host.InventorApp, assembly, Log))
    };

    public Control CreateSettingsPage() => new SettingsPage(this);

    public (bool Active, bool Auto) GetAutoSizeInfo(Document document) =>
        (AutoSizeService.IsAvailable(document, Configuration.AutoSize), AutoSizeService.IsActivated(document, Configuration.AutoSize));

    public Bitmap GetAutoSizeSmallIcon()
    {
        string path = Path.Combine(_host.GetModuleDirectory(ModuleId), "AutoSize.png");
        return File.Exists(path) ? new Bitmap(path) : null;
    }

    public void RunAutoSize(Document document) => AutoSizeService.Run(document, Configuration.AutoSize);

    public void DeactivateAutoSize(Document document) => AutoSizeService.Deactivate(document, Configuration.AutoSize);

    public void Dispose()
    {
        if (_host != null)
        {
            _host.DocumentSaving -= OnDocumentSaving;
        }

        _openDialog?.Close();
    }

    internal void SaveConfiguration(ToolsModuleConfiguration configuration)
    {
        // The folder is created first so that the first save succeeds; File.Create then truncates
        // any older file.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        using (FileStream stream = File.Create(SettingsPath))
        {
            _serializer.Serialize(stream, configuration);
        }

        // Configuration is swapped only after the file is written, so a failed write leaves the
        // running settings as they were.
        Configuration = configuration;
    }

    private ToolsModuleConfiguration LoadConfiguration()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                using FileStream stream = File.OpenRead(SettingsPath);
                return (ToolsModuleConfiguration)_serializer.Deserialize(stream);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // XmlSerializer reports malformed XML as InvalidOperationException, so a damaged file
            // also lands here; it is logged, and the defaults are returned.
            _host.Log("Tools settings could not be read; the defaults apply.", ex);
        }

        return new ToolsModuleConfiguration();
    }

    private ModuleButtonDescriptor AssemblyButton(string internalName, string label, string tooltip, string icon, Func<AssemblyDocument, Form> createDialog) => new ModuleButtonDescriptor
    {
        InternalName = internalName,
        Label = label,
        Tooltip = tooltip,
        IconFilePath = Path.Combine(_host.GetModuleDirectory(ModuleId), icon),
        Execute = () => ShowDialog(createDialog),
        ShouldEnable = document => (document ?? _host.InventorApp.ActiveDocument) is AssemblyDocument,
        RibbonPanelName = "Tools",
        RibbonPanelInternalName = "Tools:Panel",
        PlaceInEnvironmentTabs = true,
        EnvironmentTabFilter = DocumentTabFilter.Assembly
    };

    // The dialogs stay non-modal so that the user can pick in the assembly while they are open; one at a time.
    private void ShowDialog(Func<AssemblyDocument, Form> createDialog)
    {
        // While a dialog is still open, another click only brings it to the front.
        if (_openDialog is { IsDisposed: false })
        {
            _openDialog.Activate();
            return;
        }

        // The active document is checked again here because it may have changed since the button
        // was enabled.
        if (_host.InventorApp.ActiveDocument is not AssemblyDocument assembly)
        {
            return;
        }

        _openDialog = createDialog(assembly);
        // Disposing the dialog on close lets the IsDisposed check above create a fresh dialog on
        // the next click.
        _openDialog.FormClosed += (sender, e) => ((Form)sender).Dispose();
        _openDialog.Show();
    }

    /// <summary>
    /// Runs whenever the host raises DocumentSaving. AutoSize runs only where ShouldUpdateOnSave
    /// agrees under the current options.
    /// </summary>
    private void OnDocumentSaving(object sender, DocumentSavingEventArgs e)
    {
        if (AutoSizeService.ShouldUpdateOnSave(e.Document, Configuration.AutoSize))
        {
            AutoSizeService.Run(e.Document, Configuration.AutoSize);
        }
    }

    private void Log(string message) => _host.Log(message);

    /// <summary>The Tools tab of the configuration dialog: the settings, edited on a copy that OK or Apply saves.</summary>
    private sealed class SettingsPage : UserControl, IModuleSettingsPage
    {
        private readonly ToolsModuleEntry _module;
        private readonly ToolsModuleConfiguration _edited;

        static SettingsPage()
        {
            // Marks each options section as expandable, so the PropertyGrid shows its members as a
            // nested list instead of a single text value.
            foreach (Type section in new[] { typeof(AutoSizeOptions), typeof(CreateIndependentOptions), typeof(ExportPngOptions), typeof(PlaceFromTabsOptions), typeof(MassToCustomPropertyOptions) })
            {
                TypeDescriptor.AddAttributes(section, new TypeConverterAttribute(typeof(ExpandableObjectConverter)));
            }
        }

        internal SettingsPage(ToolsModuleEntry module)
        {
            _module = module;
            // The serialize and deserialize round trip gives a deep copy. Edits in the grid reach
            // the live configuration only when Save passes the copy to SaveConfiguration.
            using (var copy = new MemoryStream())
            {
                _serializer.Serialize(copy, module.Configuration);
                copy.Position = 0;
                _edited = (ToolsModuleConfiguration)_serializer.Deserialize(copy);
            }

            Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = _edited, ToolbarVisible = false });
        }

        public void Save() => _module.SaveConfiguration(_edited);
    }
}
