// Stand-in for Inventor's user interface: control definitions, ribbons with tabs, panels and buttons, dockable
// windows and the user-interface events. The host window draws what is here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Inventor.StandIn
{
    public sealed class StandInUserInterfaceManager : UserInterfaceManager
    {
        public StandInRibbons Ribbons { get; } = new StandInRibbons();
        public StandInDockableWindows DockableWindows { get; } = new StandInDockableWindows();
        public StandInUserInterfaceEvents UserInterfaceEvents { get; } = new StandInUserInterfaceEvents();

        Ribbons UserInterfaceManager.Ribbons => Ribbons;
        DockableWindows UserInterfaceManager.DockableWindows => DockableWindows;
        UserInterfaceEvents UserInterfaceManager.UserInterfaceEvents => UserInterfaceEvents;
    }

    public sealed class StandInUserInterfaceEvents : UserInterfaceEvents
    {
        public event UserInterfaceEventsSink_OnEnvironmentChangeEventHandler OnEnvironmentChange;
        public event UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler OnResetRibbonInterface;

        public void RaiseResetRibbonInterface() => OnResetRibbonInterface?.Invoke(new StandInNameValueMap());

        internal void RaiseEnvironmentChange(Environment environment)
        {
            OnEnvironmentChange?.Invoke(environment, EnvironmentStateEnum.kActivateEnvironmentState, EventTimingEnum.kBefore, new StandInNameValueMap(), out _);
            OnEnvironmentChange?.Invoke(environment, EnvironmentStateEnum.kActivateEnvironmentState, EventTimingEnum.kAfter, new StandInNameValueMap(), out _);
        }
    }

    public sealed class StandInControlDefinitions : ControlDefinitions
    {
        private readonly List<StandInButtonDefinition> m_definitions = new List<StandInButtonDefinition>();

        /// <summary>
        /// Only an internal name is looked up here, case-sensitively; Inventor's
        /// ControlDefinitions.Item also takes a 1-based integer index.
        /// </summary>
        public StandInButtonDefinition this[string internalName] =>
            m_definitions.FirstOrDefault(d => d.InternalName == internalName) ?? throw new ArgumentException($"No control definition '{internalName}'.");

        /// <summary>
        /// Classification, ClientId and ButtonDisplay are dropped here, though Inventor uses them
        /// for the command type, the owning add-in and how the button's text is shown.
        /// </summary>
        public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, object ClientId = null, string DescriptionText = "", string ToolTipText = "", object StandardIcon = null, object LargeIcon = null, ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kDisplayTextInLearningMode)
        {
            if (m_definitions.Any(d => d.InternalName == InternalName))
            {
                throw new ArgumentException($"A control definition named '{InternalName}' already exists.");
            }

            var definition = new StandInButtonDefinition(this, DisplayName, InternalName, DescriptionText, ToolTipText) { StandardIcon = StandardIcon, LargeIcon = LargeIcon };
            m_definitions.Add(definition);
            return definition;
        }

        public IEnumerator GetEnumerator() => m_definitions.GetEnumerator();

        internal void Remove(StandInButtonDefinition definition) => m_definitions.Remove(definition);
    }

    public sealed class StandInButtonDefinition : ButtonDefinition
    {
        private readonly StandInControlDefinitions m_owner;

        internal StandInButtonDefinition(StandInControlDefinitions owner, string displayName, string internalName, string description, string tooltip)
        {
            m_owner = owner;
            DisplayName = displayName;
            InternalName = internalName;
            DescriptionText = description;
            ToolTipText = tooltip;
        }

        public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;

        public string DisplayName { get; }
        public string InternalName { get; }
        public string DescriptionText { get; }
        public string ToolTipText { get; }
        public bool Enabled { get; set; } = true;
        public bool Pressed { get; set; }
        public object StandardIcon { get; set; }
        public object LargeIcon { get; set; }
        public bool IsDeleted { get; private set; }

        public void Delete()
        {
            IsDeleted = true;
            m_owner.Remove(this);
        }

        /// <summary>A click on the button: runs its command when it is enabled.</summary>
        public void Execute()
        {
            if (Enabled && !IsDeleted)
            {
                OnExecute?.Invoke(new StandInNameValueMap());
            }
        }
    }

    /// <summary>The ribbons of the environments, each with the native tabs the add-in places buttons beside.</summary>
    public sealed class StandInRibbons : Ribbons
    {
        /// <summary>
        /// Each ribbon here has only one or two native tabs, where Inventor's ribbons hold many
        /// more; its Part ribbon, for one, also has Sketch, Inspect and View tabs.
        /// </summary>
        private readonly Dictionary<string, StandInRibbon> m_ribbons = new Dictionary<string, StandInRibbon>(StringComparer.OrdinalIgnoreCase)
        {
            ["ZeroDoc"] = new StandInRibbon("ZeroDoc", ("id_TabGetStarted", "Get Started")),
            ["Part"] = new StandInRibbon("Part", ("id_TabModel", "3D Model"), ("id_TabSheetMetal", "Sheet Metal")),
            ["Assembly"] = new StandInRibbon("Assembly", ("id_TabAssemble", "Assemble")),
            ["Drawing"] = new StandInRibbon("Drawing", ("id_TabPlaceViews", "Place Views")),
            ["Presentation"] = new StandInRibbon("Presentation", ("id_TabPresentation", "Presentation"))
        };

        /// <summary>
        /// A name not listed throws KeyNotFoundException and an integer index throws
        /// InvalidCastException here, while Inventor also accepts a 1-based integer.
        /// </summary>
        public StandInRibbon this[object Index] => m_ribbons[(string)Index];

        Ribbon Ribbons.this[object Index] => this[Index];

        public IEnumerator GetEnumerator() => m_ribbons.Values.GetEnumerator();

        /// <summary>The ribbon Inventor shows for a kind of document.</summary>
        public StandInRibbon ForDocument(DocumentTypeEnum documentType) => documentType switch
        {
            DocumentTypeEnum.kPartDocumentObject => m_ribbons["Part"],
            DocumentTypeEnum.kAssemblyDocumentObject => m_ribbons["Assembly"],
            DocumentTypeEnum.kDrawingDocumentObject => m_ribbons["Drawing"],
            _ => m_ribbons["ZeroDoc"]
        };
    }

    public sealed class StandInRibbon : Ribbon
    {
        internal StandInRibbon(string name, params (string InternalName, string DisplayName)[] nativeTabs)
        {
            Name = name;
            foreach ((string internalName, string displayName) in nativeTabs)
            {
                RibbonTabs.Add(displayName, internalName, string.Empty);
            }
        }

        public string Name { get; }
        public StandInRibbonTabs RibbonTabs { get; } = new StandInRibbonTabs();
        RibbonTabs Ribbon.RibbonTabs => RibbonTabs;
    }

    public sealed class StandInRibbonTabs : RibbonTabs
    {
        private readonly List<StandInRibbonTab> m_tabs = new List<StandInRibbonTab>();

        public int Count => m_tabs.Count;

        /// <summary>
        /// Contextual and ClientId are ignored here, so every tab stays shown, whereas Inventor
        /// shows a contextual tab only in its context.
        /// </summary>
        public RibbonTab Add(string DisplayName, string InternalName, string ClientId, string TargetTabInternalName = "", bool InsertBeforeTargetTab = false, bool Contextual = false)
        {
            if (m_tabs.Any(t => t.InternalName == InternalName))
            {
                throw new ArgumentException($"Ribbon tab '{InternalName}' already exists.");
            }

            var tab = new StandInRibbonTab(this, DisplayName, InternalName);
            m_tabs.Insert(InsertIndex(m_tabs, TargetTabInternalName, InsertBeforeTargetTab, t => t.InternalName), tab);
            return tab;
        }

        public IEnumerator GetEnumerator() => m_tabs.ToList().GetEnumerator();

        internal void Remove(StandInRibbonTab tab) => m_tabs.Remove(tab);

        internal static int InsertIndex<T>(List<T> items, string target, bool before, Func<T, string> name)
        {
            int index = string.IsNullOrEmpty(target) ? -1 : items.FindIndex(item => name(item) == target);
            return index < 0 ? items.Count : before ? index : index + 1;
        }
    }

    public sealed class StandInRibbonTab : RibbonTab
    {
        private readonly StandInRibbonTabs m_owner;

        internal StandInRibbonTab(StandInRibbonTabs owner, string displayName, string internalName)
        {
            m_owner = owner;
            DisplayName = displayName;
            InternalName = internalName;
        }

        public string DisplayName { get; }
        public string InternalName { get; }
        public StandInRibbonPanels RibbonPanels { get; } = new StandInRibbonPanels();
        RibbonPanels RibbonTab.RibbonPanels => RibbonPanels;

        public void Delete() => m_owner.Remove(this);
    }

    public sealed class StandInRibbonPanels : RibbonPanels
    {
        private readonly List<StandInRibbonPanel> m_panels = new List<StandInRibbonPanel>();

        public int Count => m_panels.Count;

        public RibbonPanel this[object Index] => Index is int i
            ? m_panels[i - 1]
            : m_panels.FirstOrDefault(p => p.InternalName == (string)Index) ?? throw new ArgumentException($"Ribbon panel '{Index}' not found.");

        public RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false)
        {
            if (m_panels.Any(p => p.InternalName == InternalName))
            {
                throw new ArgumentException($"Ribbon panel '{InternalName}' already exists.");
            }

            var panel = new StandInRibbonPanel(this, DisplayName, InternalName);
            m_panels.Insert(StandInRibbonTabs.InsertIndex(m_panels, TargetPanelInternalName, InsertBeforeTargetPanel, p => p.InternalName), panel);
            return panel;
        }

        public IEnumerator GetEnumerator() => m_panels.ToList().GetEnumerator();

        internal void Remove(StandInRibbonPanel panel) => m_panels.Remove(panel);
    }

    public sealed class StandInRibbonPanel : RibbonPanel
    {
        private readonly StandInRibbonPanels m_owner;

        internal StandInRibbonPanel(StandInRibbonPanels owner, string displayName, string internalName)
        {
            m_owner = owner;
            DisplayName = displayName;
            InternalName = internalName;
        }

        public string DisplayName { get; }
        public string InternalName { get; }
        public StandInCommandControls CommandControls { get; } = new StandInCommandControls();
        CommandControls RibbonPanel.CommandControls => CommandControls;

        public void Delete() => m_owner.Remove(this);
    }

    public sealed class StandInCommandControls : CommandControls
    {
        private readonly List<StandInCommandControl> m_controls = new List<StandInCommandControl>();

        public int Count => m_controls.Count;

        public CommandControl this[object Index] => Index is int i
            ? m_controls[i - 1]
            : m_controls.FirstOrDefault(c => c.InternalName == (string)Index) ?? throw new ArgumentException($"Command control '{Index}' not found.");

        /// <summary>
        /// ShowText is ignored here and the host always puts the name on the button; Inventor
        /// leaves the text off when ShowText is false.
        /// </summary>
        public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true, string TargetControlInternalName = "", bool InsertBeforeTargetControl = false)
        {
            var control = new StandInCommandControl(this, (StandInButtonDefinition)ButtonDefinition) { UseLargeIcon = UseLargeIcon };
            m_controls.Insert(StandInRibbonTabs.InsertIndex(m_controls, TargetControlInternalName, InsertBeforeTargetControl, c => c.InternalName), control);
            return control;
        }

        public IEnumerator GetEnumerator() => m_controls.Where(c => !c.Definition.IsDeleted).ToList().GetEnumerator();

        internal void Remove(StandInCommandControl control) => m_controls.Remove(control);
    }

    public sealed class StandInCommandControl : CommandControl
    {
        private readonly StandInCommandControls m_owner;

        internal StandInCommandControl(StandInCommandControls owner, StandInButtonDefinition definition)
        {
            m_owner = owner;
            Definition = definition;
        }

        public StandInButtonDefinition Definition { get; }
        public string InternalName => Definition.InternalName;
        public string DisplayName => Definition.DisplayName;
        public bool UseLargeIcon { get; set; }
        public ControlDefinition ControlDefinition => Definition;
        public ControlDefinition DisplayedControl => Definition;
        public CommandControls ChildControls { get; } = new StandInCommandControls();

        public void Delete() => m_owner.Remove(this);
    }

    public sealed class StandInDockableWindows : DockableWindows
    {
        private readonly List<StandInDockableWindow> m_windows = new List<StandInDockableWindow>();

        /// <summary>Raised when an add-in adds a window, for the host to show it.</summary>
        public event EventHandler<StandInDockableWindow> WindowAdded;

        public DockableWindow this[object Index] =>
            m_windows.FirstOrDefault(w => w.InternalName == (string)Index) ?? throw new ArgumentException($"Dockable window '{Index}' not found.");

        public DockableWindow Add(string ClientId, string InternalName, string Title)
        {
            var window = new StandInDockableWindow(InternalName, Title);
            m_windows.Add(window);
            WindowAdded?.Invoke(this, window);
            return window;
        }

        public IEnumerator GetEnumerator() => m_windows.GetEnumerator();
    }

    /// <summary>A dockable window: it holds the add-in's control, which the host places in its side area.</summary>
    public sealed class StandInDockableWindow : DockableWindow
    {
        private bool m_visible = true;

        internal StandInDockableWindow(string internalName, string title)
        {
            InternalName = internalName;
            Title = title;
            Caption = title;
        }

        public event EventHandler Changed;

        public string InternalName { get; }
        public string Title { get; set; }
        public string Caption { get; set; }
        public Control Child { get; private set; }
        public bool UserClosed { get; private set; }
        /// <summary>
        /// Both are fixed here, at false and docked right, whereas in Inventor they follow where
        /// the user has placed and sized the window.
        /// </summary>
        public bool IsCustomized => false;
        public DockingStateEnum DockingState => DockingStateEnum.kDockRight;
        public int Left => Child?.Left ?? 0;
        public int Top => Child?.Top ?? 0;
        public int Width => Child?.Width ?? 0;
        public int Height => Child?.Height ?? 0;

        public bool Visible
        {
            get => m_visible;
            set
            {
                m_visible = value;
                if (value)
                {
                    UserClosed = false;
                }

                if (Child != null)
                {
                    Child.Visible = value;
                }

                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void AddChild(IntPtr HWND)
        {
            // Control.FromHandle finds only Windows Forms controls of this process, so any other
            // handle throws here; Inventor accepts the handle of any window.
            Child = Control.FromHandle(HWND) ?? throw new ArgumentException("The handle is not a window of this process.");
            Child.Visible = m_visible;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void SetMinimumSize(int Height, int Width)
        {
            if (Child != null)
            {
                Child.MinimumSize = new System.Drawing.Size(Width, Height);
            }
        }

        /// <summary>The close box of the window: hides it as the user's choice.</summary>
        public void Close()
        {
            UserClosed = true;
            Visible = false;
            UserClosed = true;
        }
    }
}
