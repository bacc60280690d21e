// Stand-in for the Inventor application: documents, events, the user interface, commands and options, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Inventor.StandIn
{
    public sealed class StandInApplication : Application, ApplicationAddInSite
    {
        public StandInApplication()
        {
            Documents = new StandInDocuments(this);
            ApplicationEvents = new StandInApplicationEvents();
            UserInterfaceManager = new StandInUserInterfaceManager();
            CommandManager = new StandInCommandManager(this);
            ApplicationAddIns = new StandInApplicationAddIns(this);
        }

        public Application Application => this;
        public StandInDocuments Documents { get; }
        public StandInApplicationEvents ApplicationEvents { get; }
        public StandInUserInterfaceManager UserInterfaceManager { get; }
        public StandInCommandManager CommandManager { get; }
        public StandInApplicationAddIns ApplicationAddIns { get; }
        public StandInAssetLibraries AssetLibraries { get; } = new StandInAssetLibraries();
        public StandInView ActiveView { get; } = new StandInView();
        public StandInGeneralOptions GeneralOptions { get; } = new StandInGeneralOptions();
        public StandInSoftwareVersion SoftwareVersion { get; } = new StandInSoftwareVersion();
        public StandInThemeManager ThemeManager { get; } = new StandInThemeManager();
        public TransientGeometry TransientGeometry { get; } = new StandInTransientGeometry();
        public TransientObjects TransientObjects { get; } = new StandInTransientObjects();
        public IntPtr MainFrameHWND { get; set; }
        public string StatusBarText { get; set; } = string.Empty;

        /// <summary>The document shown in the graphics view, or null when none is open.</summary>
        public StandInDocument ActiveDocument { get; private set; }

        /// <summary>The document being edited: the active one, as the stand-in has no edit-in-place.</summary>
        public StandInDocument ActiveEditDocument => ActiveDocument;

        /// <summary>Raised after the active document changed, for the host window.</summary>
        public event EventHandler ActiveDocumentChanged;

        Document Application.ActiveDocument => ActiveDocument;
        View Application.ActiveView => ActiveView;
        ApplicationAddIns Application.ApplicationAddIns => ApplicationAddIns;
        ApplicationEvents Application.ApplicationEvents => ApplicationEvents;
        AssetLibraries Application.AssetLibraries => AssetLibraries;
        CommandManager Application.CommandManager => CommandManager;
        Documents Application.Documents => Documents;
        GeneralOptions Application.GeneralOptions => GeneralOptions;
        SoftwareVersion Application.SoftwareVersion => SoftwareVersion;
        ThemeManager Application.ThemeManager => ThemeManager;
        UserInterfaceManager Application.UserInterfaceManager => UserInterfaceManager;

        /// <summary>Inventor's file dialog, shown here as the Windows Forms one.</summary>
        public void CreateFileDialog(out FileDialog Dialog) => Dialog = new StandInFileDialog();

        /// <summary>Makes a document the active one, raising the activation and environment events.</summary>
        public void Activate(StandInDocument document)
        {
            if (ReferenceEquals(ActiveDocument, document))
            {
                return;
            }

            if (document != null)
            {
                ApplicationEvents.RaiseActivateDocument(document, EventTimingEnum.kBefore);
            }

            ActiveDocument = document;
            ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
            if (document != null)
            {
                ApplicationEvents.RaiseActivateDocument(document, EventTimingEnum.kAfter);
            }

            UserInterfaceManager.UserInterfaceEvents.RaiseEnvironmentChange(new StandInEnvironment(document?.DocumentType ?? DocumentTypeEnum.kNoDocument));
        }

        /// <summary>Switches between Inventor's light and dark theme, as the application options do.</summary>
        public void SetTheme(string themeName)
        {
            ThemeManager.ActiveTheme = new StandInTheme(themeName);
            ApplicationEvents.RaiseApplicationOptionChange();
        }

        internal void OnDocumentClosed(StandInDocument document)
        {
            if (ReferenceEquals(ActiveDocument, document))
            {
                StandInDocument next = null;
                foreach (StandInDocument candidate in Documents)
                {
                    if (candidate.Visible)
                    {
                        next = candidate;
                    }
                }

                ActiveDocument = null;
                Activate(next);
            }
        }
    }

    public sealed class StandInApplicationEvents : ApplicationEvents
    {
        public event ApplicationEventsSink_OnNewDocumentEventHandler OnNewDocument;
        public event ApplicationEventsSink_OnOpenDocumentEventHandler OnOpenDocument;
        public event ApplicationEventsSink_OnActivateDocumentEventHandler OnActivateDocument;
        public event ApplicationEventsSink_OnReadyEventHandler OnReady;
        public event ApplicationEventsSink_OnSaveDocumentEventHandler OnSaveDocument;
        public event ApplicationEventsSink_OnDocumentChangeEventHandler OnDocumentChange;
        public event ApplicationEventsSink_OnApplicationOptionChangeEventHandler OnApplicationOptionChange;

        private static readonly NameValueMap s_context = new StandInNameValueMap();

        public void RaiseReady() => OnReady?.Invoke(EventTimingEnum.kAfter, s_context, out _);

        public void RaiseApplicationOptionChange()
        {
            OnApplicationOptionChange?.Invoke(EventTimingEnum.kBefore, s_context, out _);
            OnApplicationOptionChange?.Invoke(EventTimingEnum.kAfter, s_context, out _);
        }

        internal void RaiseNewDocument(_Document document, EventTimingEnum timing) => OnNewDocument?.Invoke(document, timing, s_context, out _);

        internal void RaiseOpenDocument(_Document document, string fullDocumentName, EventTimingEnum timing) => OnOpenDocument?.Invoke(document, fullDocumentName, timing, s_context, out _);

        internal void RaiseActivateDocument(_Document document, EventTimingEnum timing) => OnActivateDocument?.Invoke(document, timing, s_context, out _);

        /// <summary>
        /// The handling code that handlers return is dropped here, as in every raise method of this
        /// class, so a kBefore handler cannot cancel the save as it can in Inventor.
        /// </summary>
        internal void RaiseSaveDocument(_Document document, EventTimingEnum timing) => OnSaveDocument?.Invoke(document, timing, s_context, out _);

        internal void RaiseDocumentChange(_Document document, CommandTypesEnum reason)
        {
            OnDocumentChange?.Invoke(document, EventTimingEnum.kBefore, reason, s_context, out _);
            OnDocumentChange?.Invoke(document, EventTimingEnum.kAfter, reason, s_context, out _);
        }
    }

    public sealed class StandInNameValueMap : NameValueMap
    {
    }

    public sealed class StandInEnvironment : Environment
    {
        internal StandInEnvironment(DocumentTypeEnum documentType)
        {
            InternalName = documentType switch
            {
                DocumentTypeEnum.kPartDocumentObject => "PMxPartEnvironment",
                DocumentTypeEnum.kAssemblyDocumentObject => "AMxAssemblyEnvironment",
                DocumentTypeEnum.kDrawingDocumentObject => "DLxDrawingEnvironment",
                _ => "ZeroDocEnvironment"
            };
        }

        public string InternalName { get; }
    }

    public sealed class StandInGeneralOptions : GeneralOptions
    {
        public string UserName { get; set; } = System.Environment.UserName;
    }

    public sealed class StandInSoftwareVersion : SoftwareVersion
    {
        /// <summary>
        /// A fixed, settable value in this stub, while Inventor reports the running release and
        /// does not let it be set.
        /// </summary>
        public string DisplayVersion { get; set; } = "2026";
    }

    public sealed class StandInThemeManager : ThemeManager
    {
        public Theme ActiveTheme { get; internal set; } = new StandInTheme("LightTheme");
    }

    public sealed class StandInTheme : Theme
    {
        internal StandInTheme(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>The add-ins loaded beside this one: iLogic, whose rules the stand-in only records.</summary>
    public sealed class StandInApplicationAddIns : ApplicationAddIns
    {
        public const string ILogicClientId = "{3BDD8D79-2179-4B11-8A5A-257B1C0263AC}";
        private readonly List<StandInApplicationAddIn> m_addIns;

        internal StandInApplicationAddIns(StandInApplication application)
        {
            m_addIns = new List<StandInApplicationAddIn> { new StandInApplicationAddIn(ILogicClientId, "iLogic", new StandInILogicAutomation(application)) };
        }

        /// <summary>
        /// An unknown client id gives null in this stub, while Inventor throws.
        /// </summary>
        public ApplicationAddIn get_ItemById(string ClientId) =>
            m_addIns.Find(a => string.Equals(a.ClassIdString, ClientId, StringComparison.OrdinalIgnoreCase));

        public IEnumerator GetEnumerator() => m_addIns.GetEnumerator();
    }

    public sealed class StandInApplicationAddIn : ApplicationAddIn
    {
        internal StandInApplicationAddIn(string classId, string displayName, object automation)
        {
            ClassIdString = classId;
            DisplayName = displayName;
            Automation = automation;
        }

        public string ClassIdString { get; }
        public string DisplayName { get; }
        /// <summary>
        /// Always true in this stub, while Inventor reports whether the add-in is actually loaded.
        /// </summary>
        public bool Activated => true;
        public object Automation { get; }
    }

    /// <summary>iLogic's automation object: running an external rule records the rule and the document.</summary>
    public sealed class StandInILogicAutomation
    {
        private readonly StandInApplication m_application;

        internal StandInILogicAutomation(StandInApplication application)
        {
            m_application = application;
        }

        public List<(Document Document, string RulePath)> RunRules { get; } = new List<(Document, string)>();

        public void RunExternalRule(Document document, string rulePath)
        {
            if (!File.Exists(rulePath))
            {
                throw new FileNotFoundException("External rule not found.", rulePath);
            }

            RunRules.Add((document, rulePath));
            m_application.StatusBarText = $"iLogic: ran '{Path.GetFileName(rulePath)}' on {document.DisplayName}.";
        }
    }

    /// <summary>
    /// CreateColor ignores Opacity in this stub, while Inventor's colour keeps it.
    /// </summary>
    public sealed class StandInTransientObjects : TransientObjects
    {
        /// <summary>A colour, here a System.Drawing one, as the add-in's callers read it.</summary>
        public object CreateColor(byte Red, byte Green, byte Blue, object Opacity = null) => System.Drawing.Color.FromArgb(Red, Green, Blue);
    }

    /// <summary>The save dialog; with CancelError set, a cancel throws as Inventor's does.</summary>
    public sealed class StandInFileDialog : FileDialog
    {
        public string DialogTitle { get; set; }
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        public bool CancelError { get; set; }

        public void ShowSave()
        {
            using (var dialog = new System.Windows.Forms.SaveFileDialog { Title = DialogTitle, Filter = Filter, InitialDirectory = InitialDirectory, FileName = FileName })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    FileName = dialog.FileName;
                }
                else if (CancelError)
                {
                    throw new System.Runtime.InteropServices.COMException("The user cancelled the dialog.");
                }
                else
                {
                    FileName = string.Empty;
                }
            }
        }
    }
}
