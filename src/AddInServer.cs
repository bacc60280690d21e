/*
 * Hosts the add-in inside Inventor. Activate loads configuration and licence state, builds the
 * buttons, property panel and module loader, creates two WinForms timers, subscribes to
 * application and user-interface events and builds the ribbon. Deactivate removes those
 * subscriptions and disposes the panel, the timers and the loader. New, open and activate events
 * call RequestPanelRefresh directly. Save and change events are batched by
 * QueueDocumentActivityRefresh until two seconds pass with no further activity. Every panel
 * refresh also restarts a 300 ms timer that later updates module button states, and a nested
 * counter object tallies these events and is written to the log at shutdown.
 */
using Inventor;
using PropertyTools.Commands;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.UI;
using PropertyTools.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace PropertyTools
{
    [GuidAttribute("FF39A4D0-5E2D-4DC0-8032-97D5CF0B6D69")]
    public partial class AddInServer : ApplicationAddInServer
    {
        /// <summary>
        /// Each event source and each handler delegate is kept in a field, so Deactivate can remove
        /// exactly the delegate instances that Activate added and then clear them.
        /// </summary>
        private ApplicationEvents m_applicationEvents;
        private ApplicationEventsSink_OnActivateDocumentEventHandler m_activateDocumentHandler;
        private ApplicationEventsSink_OnDocumentChangeEventHandler m_documentChangeHandler;
        private ApplicationEventsSink_OnApplicationOptionChangeEventHandler m_applicationOptionChangeHandler;
        private ApplicationEventsSink_OnNewDocumentEventHandler m_newDocumentHandler;
        private ApplicationEventsSink_OnOpenDocumentEventHandler m_openDocumentHandler;
        private ApplicationEventsSink_OnReadyEventHandler m_readyHandler;
        private ApplicationEventsSink_OnSaveDocumentEventHandler m_saveDocumentHandler;
        private UserInterfaceEvents m_uiEvents;
        private UserInterfaceEventsSink_OnEnvironmentChangeEventHandler m_environmentChangeHandler;
        private UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler m_resetRibbonHandler;
        private AboutButton m_aboutButton;
        private DonationButton m_donationButton;
        private ConfigurationButton m_configurationButton;
        private PropertyPanelManager m_propertyPanelManager;
        private ModuleLoader m_moduleLoader;
        private HoverButton m_hoverButton;
        private ThicknessButton m_thicknessButton;
        private PropertyCopyButton m_propertyCopyButton;
        private PropertyPasteButton m_propertyPasteButton;
        /// <summary>
        /// Debounce timer. ScheduleDeferredModuleButtonRefresh restarts it on every panel refresh,
        /// and its tick stops it again, so module button states update once, 300 ms after the last
        /// request.
        /// </summary>
        private System.Windows.Forms.Timer m_deferredModuleButtonRefreshTimer;
        /// <summary>
        /// Quiet-period timer for save and change events. Its interval equals
        /// s_documentActivityQuietPeriod, and its tick also checks the elapsed time before
        /// refreshing.
        /// </summary>
        private System.Windows.Forms.Timer m_documentActivityRefreshTimer;
        /// <summary>
        /// The document passed by the last refresh request. The deferred tick uses it only when
        /// Inventor reports no active document.
        /// </summary>
        private _Document m_deferredModuleButtonDocumentHint;
        /// <summary>
        /// The document from the latest batched save or change event that carried one. A null event
        /// document keeps the earlier hint.
        /// </summary>
        private _Document m_documentActivityDocumentHint;
        /// <summary>
        /// False only when the feature flag equals "false", ignoring case. In that case the panel
        /// and its four related buttons go to the ribbon as null, and the dockable window and
        /// polling are never started.
        /// </summary>
        private bool m_isFeatureAccessEnabled;
        /// <summary>
        /// Set by QueueDocumentActivityRefresh and cleared by the quiet-period tick. The tick also
        /// uses it to stop a timer that has nothing to do.
        /// </summary>
        private bool m_documentActivityRefreshPending;
        private DateTime m_lastDocumentActivityUtc;
        /// <summary>
        /// Save and change events batched since the last deferred refresh. They are handed to the
        /// counters and reset to zero when the batch is flushed.
        /// </summary>
        private int m_pendingSaveActivityCount;
        private int m_pendingDocumentChangeActivityCount;
        /// <summary>
        /// Keys have the form "new:&lt;name&gt;" or "open:&lt;name&gt;" and are compared ignoring
        /// case. A key is added on the before-event of a tracked transition and removed on its
        /// after-event.
        /// </summary>
        private readonly HashSet<string> m_trackedDocumentTransitions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly PerformanceInvestigationState m_performanceInvestigationState = new PerformanceInvestigationState();
        /// <summary>
        /// Set in Activate and released and set to null in Deactivate. Static, so any code in the
        /// add-in can reach the application between those two calls.
        /// </summary>
        internal static Inventor.Application InventorApp { get; private set; }
        /// <summary>
        /// The GuidAttribute value in braced, upper-case form, for example
        /// "{FF39A4D0-5E2D-4DC0-8032-97D5CF0B6D69}". Every button is created with it.
        /// </summary>
        internal static string AddInCLSID { get; private set; }

        /// <summary>
        /// Inventor's start of the add-in: the licence, the buttons, the property panel, the modules, the timers,
        /// the event hooks and the ribbon.
        /// </summary>
        public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
        {
            try
            {
                // The application reference is stored first, because
                // CommandButton.InventorApplication, the version lookup and every object built
                // below read it.
                InventorApp = addInSiteObject.Application;
                AddInCLSID = typeof(AddInServer).GUID.ToString("B").ToUpperInvariant();
                CommandButton.InventorApplication = InventorApp;
                // Logging is configured before the first log write, so that even the Activate
                // entry follows the saved settings.
                InitializeLoggingConfiguration();
                PropertyToolsLog.Write(nameof(AddInServer), $"Activate; firstTime={firstTime}");

                // Modules and the licence are looked up next to the add-in assembly. When no
                // directory can be derived from its location, the application base directory is
                // used.
                string addInDirectory = System.IO.Path.GetDirectoryName(typeof(AddInServer).Assembly.Location) ?? AppContext.BaseDirectory;
                PropertyToolsConfigurationData configuration = PropertyToolsConfigurationStore.Load();
                // The release year goes to LicenseHelper before the licence is loaded and
                // evaluated. It is 0 when the version cannot be read.
                LicenseHelper.SetInventorReleaseYear(ReadInventorReleaseYear());
                LicenseInfo license = LicenseHelper.LoadLicense(addInDirectory, configuration.ConfigurationFolderPath);
                AddonWorkingState workingState = LicenseHelper.DetermineWorkingState(license);
                // The module list allowed by the licence. It is passed to the module loader below,
                // together with the modules disabled in configuration.
                IReadOnlyList<string> licensedModules = LicenseHelper.GetEffectiveModulesForRuntime(license);
                new TrialSplashScreen(workingState, license).Show();
                // Feature access stays on for any flag value except "false". For example, an empty
                // or unset flag still enables the panel.
                m_isFeatureAccessEnabled = !string.Equals(PostHogClient.AddonEnabledFlag, "false", StringComparison.OrdinalIgnoreCase);

                m_hoverButton = new HoverButton(AddInCLSID);
                m_thicknessButton = new ThicknessButton(AddInCLSID);
                // The panel manager receives the hover and thickness buttons. The copy and paste
                // buttons receive the panel manager only after it has the loaded configuration
                // applied.
                m_propertyPanelManager = new PropertyPanelManager(InventorApp, AddInCLSID, m_hoverButton, m_thicknessButton);
                m_propertyPanelManager.ApplyConfiguration(configuration);
                m_propertyCopyButton = new PropertyCopyButton(AddInCLSID, m_propertyPanelManager);
                m_propertyPasteButton = new PropertyPasteButton(AddInCLSID, m_propertyPanelManager);

                m_moduleLoader = new ModuleLoader(InventorApp, AddInCLSID);
                // Modules are discovered in the "Modules" subfolder of the add-in directory. This
                // must happen before the configuration button and the ribbon are built, because
                // both read the loader's module lists.
                m_moduleLoader.DiscoverAndLoad(System.IO.Path.Combine(addInDirectory, "Modules"), configuration.DisabledModuleIds, licensedModules, true);

                // Saving the configuration calls ReloadModuleButtons. That rebuilds module
                // buttons, ribbon entries and expression-picker probes from the new settings.
                m_configurationButton = new ConfigurationButton(
                    AddInCLSID,
                    m_propertyPanelManager,
                    m_moduleLoader.SettingsModules,
                    m_moduleLoader.AllDiscoveredModules,
                    m_moduleLoader.NonLicensedModuleIds,
                    disableNonLicensedModuleSettings: true,
                    onConfigSaved: ReloadModuleButtons);
                m_aboutButton = new AboutButton(AddInCLSID);
                // Pattern combinators bind tighter than &&. The button is therefore created when
                // the state is Freeware or Donation and no expired core or reseller licence
                // exists. Otherwise it stays null and the ribbon gets null.
                if (workingState is AddonWorkingState.Freeware or AddonWorkingState.Donation && !LicenseHelper.HasExpiredCoreOrResellerLicense)
                    m_donationButton = new DonationButton(AddInCLSID);

                // WinForms timers raise Tick through the message loop of the creating thread, so
                // the tick handlers run on the UI thread alongside the Inventor event handlers.
                m_deferredModuleButtonRefreshTimer = new System.Windows.Forms.Timer { Interval = 300 };
                m_deferredModuleButtonRefreshTimer.Tick += DeferredModuleButtonRefreshTimer_Tick;
                // The 2-second quiet period becomes a 2000 ms interval.
                m_documentActivityRefreshTimer = new System.Windows.Forms.Timer { Interval = (int)s_documentActivityQuietPeriod.TotalMilliseconds };
                m_documentActivityRefreshTimer.Tick += DocumentActivityRefreshTimer_Tick;

                // Handlers are stored in fields before subscribing, so the same instances can be
                // detached in Deactivate.
                m_applicationEvents = InventorApp.ApplicationEvents;
                m_newDocumentHandler = ApplicationEvents_OnNewDocument;
                m_openDocumentHandler = ApplicationEvents_OnOpenDocument;
                m_activateDocumentHandler = ApplicationEvents_OnActivateDocument;
                m_readyHandler = ApplicationEvents_OnReady;
                m_saveDocumentHandler = ApplicationEvents_OnSaveDocument;
                m_documentChangeHandler = ApplicationEvents_OnDocumentChange;
                m_applicationOptionChangeHandler = ApplicationEvents_OnApplicationOptionChange;
                m_applicationEvents.OnNewDocument += m_newDocumentHandler;
                m_applicationEvents.OnOpenDocument += m_openDocumentHandler;
                m_applicationEvents.OnActivateDocument += m_activateDocumentHandler;
                m_applicationEvents.OnReady += m_readyHandler;
                m_applicationEvents.OnSaveDocument += m_saveDocumentHandler;
                m_applicationEvents.OnDocumentChange += m_documentChangeHandler;
                m_applicationEvents.OnApplicationOptionChange += m_applicationOptionChangeHandler;
                m_uiEvents = InventorApp.UserInterfaceManager.UserInterfaceEvents;
                m_environmentChangeHandler = UserInterfaceEvents_OnEnvironmentChange;
                m_resetRibbonHandler = OnResetRibbonInterface;
                m_uiEvents.OnEnvironmentChange += m_environmentChangeHandler;
                m_uiEvents.OnResetRibbonInterface += m_resetRibbonHandler;

                // The ribbon is built after all objects exist. Features that are switched off are
                // passed as null.
                RibbonSetup.CreateRibbonUI(InventorApp, m_configurationButton, m_aboutButton, m_donationButton,
                    m_isFeatureAccessEnabled ? m_propertyPanelManager : null,
                    m_isFeatureAccessEnabled ? m_hoverButton : null,
                    m_isFeatureAccessEnabled ? m_thicknessButton : null,
                    m_isFeatureAccessEnabled ? m_propertyCopyButton : null,
                    m_isFeatureAccessEnabled ? m_propertyPasteButton : null,
                    AddInCLSID, m_moduleLoader.ModuleButtons);
                // Probes are wired after module discovery, because the auto-size probe looks for a
                // loaded module that supports auto-size.
                WireExpressionPickerProbes();
                // Gives module buttons a state for whatever document is active at start-up, before
                // any document event arrives.
                m_moduleLoader.UpdateButtonStates(InventorApp.ActiveDocument);
                UpdateHoverAndThicknessAvailability();
                if (m_isFeatureAccessEnabled)
                {
                    m_propertyPanelManager.EnsureDockableWindowCreated();
                    m_propertyPanelManager.StartPollingTimer();
                }
            }
            catch (Exception ex)
            {
                // A failure ends activation at that step. Fields already set remain set, and
                // Deactivate checks each of them for null.
                PropertyToolsLog.WriteAlways(nameof(AddInServer), "Activation failed.", ex);
                MessageBox.Show("Property-tools could not start:\n" + ex.Message, "Property-tools Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // The release year of the running Inventor ("2025.2" gives 2025); 0 when it cannot be read.
        private static int ReadInventorReleaseYear()
        {
            try
            {
                string version = InventorApp.SoftwareVersion?.DisplayVersion ?? string.Empty;
                // Skips leading non-digits and takes the first run of digits. For example,
                // "Autodesk Inventor 2025.2" gives "2025".
                string digits = new string(version.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
                // The 1000 lower bound rejects short runs. For example, "25.1" gives 25, which
                // yields 0.
                return int.TryParse(digits, out int year) && year >= 1000 ? year : 0;
            }
            catch (COMException ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Reading the Inventor version failed.", ex);
                return 0;
            }
        }

        // Refreshes the panel once documents have been saved or changed and then left alone for the quiet period.
        private void DocumentActivityRefreshTimer_Tick(object sender, EventArgs e)
        {
            // A tick with nothing pending stops the timer, so it does not keep firing idly.
            if (!m_documentActivityRefreshPending)
            {
                m_documentActivityRefreshTimer?.Stop();
                return;
            }

            // Example: a save at t=0 and a change at t=1.5 s restart the timer, so it ticks at
            // about t=3.5 s. Elapsed time is then 2.0 s, which is not below the period, so the
            // refresh runs. An early tick returns and waits for the next interval.
            if (DateTime.UtcNow - m_lastDocumentActivityUtc < s_documentActivityQuietPeriod)
                return;

            m_documentActivityRefreshTimer?.Stop();
            m_documentActivityRefreshPending = false;
            // The hint and counters are taken and cleared before the refresh, so events arriving
            // during it start a new batch.
            _Document documentHint = m_documentActivityDocumentHint;
            m_documentActivityDocumentHint = null;
            m_performanceInvestigationState.RecordDeferredDocumentActivityRefresh(m_pendingSaveActivityCount, m_pendingDocumentChangeActivityCount);
            m_pendingSaveActivityCount = 0;
            m_pendingDocumentChangeActivityCount = 0;
            // One refresh covers the whole batch, without a theme repaint or selection reset.
            RequestPanelRefresh(EventTimingEnum.kAfter, false, false, documentHint);
        }

        public void Deactivate()
        {
            try
            {
                // The counter summary is written first, while every counter still holds its value.
                PropertyToolsLog.Write(nameof(AddInServer), m_performanceInvestigationState.BuildSummary());
                // Each handler is detached only if present, and then set to null. A second call,
                // or a call after a partial Activate, therefore does nothing further.
                if (m_applicationEvents != null)
                {
                    if (m_newDocumentHandler != null)
                    {
                        m_applicationEvents.OnNewDocument -= m_newDocumentHandler;
                        m_newDocumentHandler = null;
                    }
                    if (m_openDocumentHandler != null)
                    {
                        m_applicationEvents.OnOpenDocument -= m_openDocumentHandler;
                        m_openDocumentHandler = null;
                    }
                    if (m_activateDocumentHandler != null)
                    {
                        m_applicationEvents.OnActivateDocument -= m_activateDocumentHandler;
                        m_activateDocumentHandler = null;
                    }
                    if (m_readyHandler != null)
                    {
                        m_applicationEvents.OnReady -= m_readyHandler;
                        m_readyHandler = null;
                    }
                    if (m_saveDocumentHandler != null)
                    {
                        m_applicationEvents.OnSaveDocument -= m_saveDocumentHandler;
                        m_saveDocumentHandler = null;
                    }
                    if (m_documentChangeHandler != null)
                    {
                        m_applicationEvents.OnDocumentChange -= m_documentChangeHandler;
                        m_documentChangeHandler = null;
                    }
                    if (m_applicationOptionChangeHandler != null)
                    {
                        m_applicationEvents.OnApplicationOptionChange -= m_applicationOptionChangeHandler;
                        m_applicationOptionChangeHandler = null;
                    }
                    m_applicationEvents = null;
                }

                if (m_uiEvents != null)
                {
                    if (m_environmentChangeHandler != null)
                    {
                        m_uiEvents.OnEnvironmentChange -= m_environmentChangeHandler;
                        m_environmentChangeHandler = null;
                    }
                    if (m_resetRibbonHandler != null)
                    {
                        m_uiEvents.OnResetRibbonInterface -= m_resetRibbonHandler;
                        m_resetRibbonHandler = null;
                    }
                    m_uiEvents = null;
                }

                m_propertyPanelManager?.Dispose();
                m_propertyPanelManager = null;
                // The timer is stopped and its Tick detached before disposal, so no tick reaches
                // handlers whose fields are cleared here.
                if (m_deferredModuleButtonRefreshTimer != null)
                {
                    m_deferredModuleButtonRefreshTimer.Stop();
                    m_deferredModuleButtonRefreshTimer.Tick -= DeferredModuleButtonRefreshTimer_Tick;
                    m_deferredModuleButtonRefreshTimer.Dispose();
                    m_deferredModuleButtonRefreshTimer = null;
                }
                if (m_documentActivityRefreshTimer != null)
                {
                    m_documentActivityRefreshTimer.Stop();
                    m_documentActivityRefreshTimer.Tick -= DocumentActivityRefreshTimer_Tick;
                    m_documentActivityRefreshTimer.Dispose();
                    m_documentActivityRefreshTimer = null;
                }
                m_moduleLoader?.Dispose();
                m_moduleLoader = null;

                m_configurationButton = null;
                m_aboutButton = null;
                m_donationButton = null;

                // ReleaseComObject drops this runtime-callable wrapper's reference to the Inventor
                // application. The forced collection and wait for finalizers let other wrappers
                // still held by the add-in be finalized before unload.
                Marshal.ReleaseComObject(InventorApp);
                InventorApp = null;

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Deactivation failed.", ex);
                Debug.WriteLine($"Property-tools deactivation failed: {ex}");
            }
        }

        public void ExecuteCommand(int commandID)
        {
        }

        /// <summary>
        /// No automation object is offered to other clients.
        /// </summary>
        public object Automation => null;

        /// <summary>
        /// Inventor raises this when its ribbon is reset. The ribbon is rebuilt with the same
        /// arguments as in Activate, then button states and appearances are reapplied and the panel
        /// refreshes with the theme applied.
        /// </summary>
        private void OnResetRibbonInterface(NameValueMap context)
        {
            try
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Ribbon reset requested.");
                RibbonSetup.CreateRibbonUI(InventorApp, m_configurationButton, m_aboutButton, m_donationButton,
                    m_isFeatureAccessEnabled ? m_propertyPanelManager : null,
                    m_isFeatureAccessEnabled ? m_hoverButton : null,
                    m_isFeatureAccessEnabled ? m_thicknessButton : null,
                    m_isFeatureAccessEnabled ? m_propertyCopyButton : null,
                    m_isFeatureAccessEnabled ? m_propertyPasteButton : null,
                    AddInCLSID, m_moduleLoader.ModuleButtons);
                m_moduleLoader?.UpdateButtonStates(InventorApp.ActiveDocument);
                m_configurationButton?.RefreshAppearance();
                m_aboutButton?.RefreshAppearance();
                m_donationButton?.RefreshAppearance();
                m_propertyPanelManager?.RefreshToggleButtonAppearance();
                m_propertyPanelManager?.RequestRefresh(true, false);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Ribbon reset failed.", ex);
                MessageBox.Show("Property-tools ribbon reset failed:\n" + ex.Message, "Property-tools Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only after-events do anything; every before-event returns at once. Button appearances
        /// are repainted only when applyTheme is true and the panel is not suspended, while the
        /// panel refresh and the deferred module button update always run.
        /// </summary>
        private void RequestPanelRefresh(EventTimingEnum beforeOrAfter, bool applyTheme, bool resetSelection, _Document documentHint = null)
        {
            if (beforeOrAfter != EventTimingEnum.kAfter)
                return;

            var stopwatch = Stopwatch.StartNew();
            try
            {
                m_performanceInvestigationState.RecordRefreshRequest(applyTheme, resetSelection);
                PropertyToolsLog.Write(nameof(AddInServer),
                    $"RequestPanelRefresh applyTheme={applyTheme}; resetSelection={resetSelection}");

                // When no panel manager exists, the ?? false treats refresh as not suspended, so
                // the buttons are still repainted.
                if (applyTheme && !(m_propertyPanelManager?.IsRefreshSuspended ?? false))
                {
                    m_configurationButton?.RefreshAppearance();
                    m_aboutButton?.RefreshAppearance();
                    m_hoverButton?.RefreshAppearance();
                    m_thicknessButton?.RefreshAppearance();
                    m_propertyCopyButton?.RefreshAppearance();
                    m_propertyPasteButton?.RefreshAppearance();
                    m_moduleLoader?.RefreshButtonAppearance();
                    m_propertyPanelManager?.RefreshToggleButtonAppearance();
                }
                m_propertyPanelManager?.RequestRefresh(applyTheme, resetSelection);
                ScheduleDeferredModuleButtonRefresh(documentHint);
                long totalElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                PropertyToolsLog.Write(nameof(AddInServer),
                    $"RequestPanelRefresh timing: total={totalElapsedMilliseconds}ms; applyTheme={applyTheme}; resetSelection={resetSelection}");
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Panel refresh request failed.", ex);
                Debug.WriteLine($"Property-tools panel refresh failed: {ex}");
            }
        }

        /// <summary>
        /// Stop followed by Start restarts the 300 ms countdown. For example, three requests 100 ms
        /// apart produce one tick, 300 ms after the third. The latest hint, even null, replaces the
        /// earlier one.
        /// </summary>
        private void ScheduleDeferredModuleButtonRefresh(_Document documentHint)
        {
            if (m_deferredModuleButtonRefreshTimer == null)
                return;

            m_deferredModuleButtonDocumentHint = documentHint;
            m_deferredModuleButtonRefreshTimer.Stop();
            m_deferredModuleButtonRefreshTimer.Start();
        }

        /// <summary>
        /// Without the timer, before Activate creates it or after Deactivate disposes it, the
        /// refresh happens immediately instead of being batched.
        /// </summary>
        private void QueueDocumentActivityRefresh(_Document documentHint, bool isSaveEvent)
        {
            if (m_documentActivityRefreshTimer == null)
            {
                RequestPanelRefresh(EventTimingEnum.kAfter, false, false, documentHint);
                return;
            }

            // A null event document keeps the earlier hint rather than erasing it.
            m_documentActivityDocumentHint = documentHint ?? m_documentActivityDocumentHint;
            m_documentActivityRefreshPending = true;
            m_lastDocumentActivityUtc = DateTime.UtcNow;

            if (isSaveEvent)
                m_pendingSaveActivityCount++;
            else
                m_pendingDocumentChangeActivityCount++;

            // Restarting the timer pushes the next tick a full interval past the latest event.
            m_documentActivityRefreshTimer.Stop();
            m_documentActivityRefreshTimer.Start();
        }

        /// <summary>
        /// Shared by the timer interval and the elapsed-time check in its tick.
        /// </summary>
        private static readonly TimeSpan s_documentActivityQuietPeriod = TimeSpan.FromSeconds(2);

        private void DeferredModuleButtonRefreshTimer_Tick(object sender, EventArgs e)
        {
            // Guards against a tick that was already queued when Deactivate cleared the field.
            if (m_deferredModuleButtonRefreshTimer == null)
                return;

            // Stopping first makes each scheduling produce a single update.
            m_deferredModuleButtonRefreshTimer.Stop();
            try
            {
                // The active document is preferred. The stored hint is used only when Inventor
                // reports none.
                m_moduleLoader?.UpdateButtonStates(InventorApp?.ActiveDocument ?? m_deferredModuleButtonDocumentHint);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Scheduled module button refresh failed.", ex);
            }
        }

        /// <summary>
        /// Runs after the configuration is saved. Modules may have been enabled or disabled, so
        /// buttons, their state, the ribbon entries and the auto-size probes are all rebuilt in
        /// that order.
        /// </summary>
        private void ReloadModuleButtons()
        {
            m_moduleLoader.ReloadButtons();
            m_moduleLoader.RefreshButtonAppearance();
            m_moduleLoader.UpdateButtonStates(InventorApp?.ActiveDocument);
            RibbonSetup.RefreshRibbonUI(InventorApp, AddInCLSID, m_moduleLoader.ModuleButtons);
            WireExpressionPickerProbes();
        }

        private void ApplicationEvents_OnNewDocument(_Document documentObject, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            // New documents have no name hint, so the transition key comes from the document's
            // file name or display name.
            bool isTracked = ShouldTrackDocumentTransition(beforeOrAfter, documentObject, null, true);
            if (isTracked)
            {
                // The before-event records the key and the after-event removes it, so an
                // after-event is tracked even if the document is not active by then.
                UpdateTrackedDocumentTransition(beforeOrAfter, documentObject, null, true);
                m_propertyPanelManager?.NotifyDocumentOpen(beforeOrAfter);
            }

            // After-events for a document that is not the active one are counted and dropped. For
            // example, a document opened in the background does not refresh the panel.
            if (beforeOrAfter == EventTimingEnum.kAfter && !ShouldRefreshForOpenedDocument(documentObject))
            {
                m_performanceInvestigationState.RecordSkippedNonActiveOpenDocumentRefresh(true);
                return;
            }

            // Untracked before-events are not logged.
            if (isTracked || beforeOrAfter == EventTimingEnum.kAfter)
                PropertyToolsLog.Write(nameof(AddInServer), $"OnNewDocument {beforeOrAfter}; document={GetDocumentDisplayName(documentObject)}");

            // Selection is reset because a different document's properties will show.
            // Before-events reach RequestPanelRefresh but stop there.
            RequestPanelRefresh(beforeOrAfter, false, true, documentObject);
        }

        private void ApplicationEvents_OnOpenDocument(_Document documentObject, string fullDocumentName, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            // For open events the full document name is the key hint and is also used to match the
            // active document before the object is usable.
            bool isTracked = ShouldTrackDocumentTransition(beforeOrAfter, documentObject, fullDocumentName, false);
            if (isTracked)
            {
                UpdateTrackedDocumentTransition(beforeOrAfter, documentObject, fullDocumentName, false);
                m_propertyPanelManager?.NotifyDocumentOpen(beforeOrAfter);
            }

            if (beforeOrAfter == EventTimingEnum.kAfter && !ShouldRefreshForOpenedDocument(documentObject))
            {
                m_performanceInvestigationState.RecordSkippedNonActiveOpenDocumentRefresh(false);
                return;
            }

            if (isTracked || beforeOrAfter == EventTimingEnum.kAfter)
                PropertyToolsLog.Write(nameof(AddInServer),
                    $"OnOpenDocument {beforeOrAfter}; document={GetDocumentDisplayName(documentObject)}; fullDocumentName={fullDocumentName ?? string.Empty}");

            RequestPanelRefresh(beforeOrAfter, false, true, documentObject);
        }

        private void ApplicationEvents_OnActivateDocument(_Document documentObject, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            PropertyToolsLog.Write(nameof(AddInServer), $"OnActivateDocument {beforeOrAfter}; document={GetDocumentDisplayName(documentObject)}");
            // The licence reminder check runs on both the before-event and the after-event.
            TrialNagService.CheckAndNag();
            // On the after-event, module and hover/thickness buttons update at once, in addition
            // to the deferred update. A failure here is logged, so the panel refresh below still
            // runs.
            if (beforeOrAfter == EventTimingEnum.kAfter)
            {
                try
                {
                    m_moduleLoader?.UpdateButtonStates(documentObject ?? InventorApp?.ActiveDocument);
                    UpdateHoverAndThicknessAvailability();
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write(nameof(AddInServer), "Immediate module button-state update on document activation failed.", ex);
                }
            }
            RequestPanelRefresh(beforeOrAfter, false, true, documentObject);
        }

        private void ApplicationEvents_OnSaveDocument(_Document documentObject, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            if (beforeOrAfter == EventTimingEnum.kBefore)
            {
                // Modules are told about a pending save only when the event object is a full
                // Document.
                if (documentObject is Document document)
                    m_moduleLoader?.RaiseDocumentSaving(document);
            }
            else if (beforeOrAfter == EventTimingEnum.kAfter)
            {
                m_performanceInvestigationState.RecordSaveEvent();
                // Saves do not refresh at once. They join the quiet-period batch.
                QueueDocumentActivityRefresh(documentObject, true);
            }
        }

        private void ApplicationEvents_OnDocumentChange(_Document documentObject, EventTimingEnum beforeOrAfter, CommandTypesEnum reasonsForChange, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            if (beforeOrAfter == EventTimingEnum.kAfter)
            {
                m_performanceInvestigationState.RecordDocumentChangeEvent();
                // The panel hears of each change immediately, while its full refresh waits for the
                // quiet period.
                m_propertyPanelManager?.NotifyDocumentChanged(documentObject);
                QueueDocumentActivityRefresh(documentObject, false);
            }
        }

        private void ApplicationEvents_OnApplicationOptionChange(EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            // An option change may alter the theme, so button appearances are repainted. No
            // document hint is passed, so the deferred update relies on the active document alone.
            RequestPanelRefresh(beforeOrAfter, true, false, null);
        }

        private void ApplicationEvents_OnReady(EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            if (beforeOrAfter != EventTimingEnum.kAfter)
                return;

            PropertyToolsLog.Write(nameof(AddInServer), "OnReady kAfter received.");
            m_configurationButton?.RefreshAppearance();
            m_aboutButton?.RefreshAppearance();
            if (m_propertyPanelManager != null)
            {
                m_propertyPanelManager.RefreshToggleButtonAppearance();
                m_propertyPanelManager.NotifyApplicationReady(beforeOrAfter);
                // Asking the panel to configure properties opens the configuration button's
                // command with "Properties".
                m_propertyPanelManager.ConfigurePropertiesRequested += (s, e) =>
                {
                    m_configurationButton?.ExecuteInternal("Properties");
                };
            }
            m_moduleLoader?.UpdateButtonStates(null);
        }

        private void UserInterfaceEvents_OnEnvironmentChange(Inventor.Environment environment, EnvironmentStateEnum environmentState, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            // Only the after-event of an environment becoming active is handled. Leaving an
            // environment, or any before-event, is ignored.
            if (beforeOrAfter != EventTimingEnum.kAfter || environmentState != EnvironmentStateEnum.kActivateEnvironmentState)
                return;

            m_propertyPanelManager?.EnsureDockableWindowCreated();
            UpdateHoverAndThicknessAvailability();
        }

        /// <summary>
        /// Returns the full file name, or the display name when that is blank, as for an unsaved
        /// document. Null gives "(null)".
        /// </summary>
        private static string GetDocumentDisplayName(_Document documentObject)
        {
            if (documentObject == null)
                return "(null)";

            try
            {
                return string.IsNullOrWhiteSpace(documentObject.FullFileName) ? documentObject.DisplayName : documentObject.FullFileName;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Document display name lookup failed.", ex);
                return documentObject.DisplayName;
            }
        }

        /// <summary>
        /// Returns null both when no document is active and when the lookup throws.
        /// </summary>
        private _Document TryGetActiveDocumentSafe()
        {
            try
            {
                return InventorApp?.ActiveDocument;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Active document lookup failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// True when either document is unknown, when both are the same object, or when both have
        /// the same non-blank file name ignoring case. A failed comparison is logged and gives
        /// false.
        /// </summary>
        private bool ShouldRefreshForOpenedDocument(_Document documentObject)
        {
            _Document activeDocument = TryGetActiveDocumentSafe();
            if (documentObject == null || activeDocument == null)
                return true;

            if (ReferenceEquals(activeDocument, documentObject))
                return true;

            try
            {
                if (!string.IsNullOrWhiteSpace(activeDocument.FullFileName)
                    && !string.IsNullOrWhiteSpace(documentObject.FullFileName)
                    && string.Equals(activeDocument.FullFileName, documentObject.FullFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Open-document active-document comparison failed.", ex);
            }

            return false;
        }

        /// <summary>
        /// On an after-event, the transition counts as tracked if its before-event recorded the key
        /// or the document matches the active one. On a before-event, a known document is matched
        /// against the active document, including when none is active. Without an object, the name
        /// hint is compared to the active file name instead.
        /// </summary>
        private bool ShouldTrackDocumentTransition(EventTimingEnum beforeOrAfter, _Document documentObject, string documentNameHint, bool isNewDocument)
        {
            string transitionKey = BuildTrackedDocumentTransitionKey(documentObject, documentNameHint, isNewDocument);
            if (beforeOrAfter == EventTimingEnum.kAfter)
                return (!string.IsNullOrWhiteSpace(transitionKey) && m_trackedDocumentTransitions.Contains(transitionKey))
                    || ShouldRefreshForOpenedDocument(documentObject);

            if (documentObject != null && ShouldRefreshForOpenedDocument(documentObject))
                return true;

            return IsActiveDocumentMatch(documentNameHint);
        }

        private void UpdateTrackedDocumentTransition(EventTimingEnum beforeOrAfter, _Document documentObject, string documentNameHint, bool isNewDocument)
        {
            string transitionKey = BuildTrackedDocumentTransitionKey(documentObject, documentNameHint, isNewDocument);
            // An empty key, when neither a name hint nor a usable document exists, is never
            // stored. Adding an existing key does nothing.
            if (string.IsNullOrWhiteSpace(transitionKey))
                return;

            if (beforeOrAfter == EventTimingEnum.kBefore)
                m_trackedDocumentTransitions.Add(transitionKey);
            else
                m_trackedDocumentTransitions.Remove(transitionKey);
        }

        /// <summary>
        /// False for a blank hint, no active document, a blank active file name or a failed lookup.
        /// Otherwise the hint must equal the active full file name, ignoring case.
        /// </summary>
        private bool IsActiveDocumentMatch(string documentNameHint)
        {
            if (string.IsNullOrWhiteSpace(documentNameHint))
                return false;

            _Document activeDocument = TryGetActiveDocumentSafe();
            if (activeDocument == null)
                return false;

            try
            {
                return !string.IsNullOrWhiteSpace(activeDocument.FullFileName)
                    && string.Equals(activeDocument.FullFileName, documentNameHint, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Active-document comparison for transition tracking failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Example: an open event with hint " Part1.ipt " gives "open:Part1.ipt". A document with
        /// no usable name gives an empty key.
        /// </summary>
        private static string BuildTrackedDocumentTransitionKey(_Document documentObject, string documentNameHint, bool isNewDocument)
        {
            string documentKind = isNewDocument ? "new" : "open";
            string documentKey = GetTrackedDocumentKey(documentObject, documentNameHint);
            return string.IsNullOrWhiteSpace(documentKey)
                ? string.Empty
                : documentKind + ":" + documentKey;
        }

        /// <summary>
        /// Lookup order is the trimmed name hint, then the full file name, then the display name,
        /// and finally an empty string. Each lookup that fails is logged and the next one is tried.
        /// </summary>
        private static string GetTrackedDocumentKey(_Document documentObject, string documentNameHint)
        {
            if (!string.IsNullOrWhiteSpace(documentNameHint))
                return documentNameHint.Trim();

            if (documentObject == null)
                return string.Empty;

            try
            {
                if (!string.IsNullOrWhiteSpace(documentObject.FullFileName))
                    return documentObject.FullFileName;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Tracked-document key lookup failed.", ex);
            }

            try
            {
                return documentObject.DisplayName ?? string.Empty;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Tracked-document display-name lookup failed.", ex);
                return string.Empty;
            }
        }

        private void UpdateHoverAndThicknessAvailability()
        {
            // If the lookup fails the document stays null, and each button decides its
            // availability for no document.
            Document activeDocument = null;
            try
            {
                activeDocument = InventorApp?.ActiveDocument;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Active document lookup for Hover/Thickness availability failed.", ex);
            }

            m_hoverButton?.UpdateAvailability(activeDocument);
            m_thicknessButton?.UpdateAvailability(activeDocument);
            m_propertyCopyButton?.UpdateAvailability(activeDocument);
            m_propertyPasteButton?.UpdateAvailability(activeDocument);
            // The licence check runs after UpdateAvailability, so it overrides any enabling done
            // there for hover and thickness. Copy and paste are not affected.
            if (!LicenseHelper.AllowsHoverAndThickness)
            {
                if (m_hoverButton?.ButtonDefinition != null) m_hoverButton.ButtonDefinition.Enabled = false;
                if (m_thicknessButton?.ButtonDefinition != null) m_thicknessButton.ButtonDefinition.Enabled = false;
            }
        }

        /// <summary>
        /// Only the four listed exception types are absorbed. Any other exception reaches the catch
        /// in Activate and stops start-up. Messages go to debug output because the log is not
        /// configured yet.
        /// </summary>
        private static void InitializeLoggingConfiguration()
        {
            try
            {
                PropertyToolsLog.ApplyConfiguration(PropertyToolsConfigurationStore.Load());
            }
            catch (InvalidOperationException ex)
            {
                Debug.WriteLine("Property-tools logging configuration read failed: " + ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                Debug.WriteLine("Property-tools logging configuration read failed: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Debug.WriteLine("Property-tools logging configuration read failed: " + ex.Message);
            }
            catch (XmlException ex)
            {
                Debug.WriteLine("Property-tools logging configuration read failed: " + ex.Message);
            }
        }

        private static string TryGetPostHogUserName()
        {
            try
            {
                dynamic generalOptions = InventorApp.GeneralOptions;
                dynamic user = generalOptions?.UserName;
                string userName = user?.ToString() ?? string.Empty;
                return userName;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Could not read Inventor user name for PostHog telemetry.", ex);
                return string.Empty;
            }
        }

        private void WireExpressionPickerProbes()
        {
            // The probe resolves the main window handle on each call. It returns null when the
            // handle is zero or cannot be read.
            m_propertyPanelManager.SetInventorMainWindowProbe(() =>
            {
                try
                {
                    IntPtr mainHwnd = InventorApp.MainFrameHWND;
                    return mainHwnd == IntPtr.Zero ? null : new NativeWindowWrapper(mainHwnd);
                }
                catch { return null; }
            });

            // The non-generic cast lets OfType pick the first module implementing
            // IAutoSizeCapable, whatever the element type of Modules.
            IAutoSizeCapable autoSizeModule = ((System.Collections.IEnumerable)m_moduleLoader.Modules).OfType<IAutoSizeCapable>().FirstOrDefault();

            if (autoSizeModule == null)
            {
                // With no auto-size module, all four probes are cleared with null.
                m_propertyPanelManager.SetAutoSizeProbes(null, null, null, null);
                return;
            }

            // The four probes are: read the auto-size state, run auto-size, deactivate it, and
            // report whether it is both active and automatic. Each reads the active document when
            // called, not when wired, and returns null or false when there is none or the call
            // fails.
            m_propertyPanelManager.SetAutoSizeProbes(
                () =>
                {
                    try
                    {
                        Document doc = InventorApp?.ActiveDocument;
                        if (doc == null) return null;
                        var (active, autoObj) = autoSizeModule.GetAutoSizeInfo(doc);
                        // The small icon is fetched only while auto-size is active.
                        System.Drawing.Bitmap smallIcon = active ? autoSizeModule.GetAutoSizeSmallIcon() : null;
                        return new PropertyTools.UI.ExpressionPickerDialog.AutoSizeInfo(active, autoObj, smallIcon);
                    }
                    catch { return null; }
                },
                () =>
                {
                    try { Document doc = InventorApp?.ActiveDocument; if (doc != null) { autoSizeModule.RunAutoSize(doc); } }
                    catch (Exception ex) { PropertyToolsLog.Write(nameof(AddInServer), "RunAutoSize from expression picker failed.", ex); }
                },
                () =>
                {
                    try { Document doc = InventorApp?.ActiveDocument; if (doc != null) { autoSizeModule.DeactivateAutoSize(doc); } }
                    catch (Exception ex) { PropertyToolsLog.Write(nameof(AddInServer), "DeactivateAutoSize from expression picker failed.", ex); }
                },
                () =>
                {
                    try
                    {
                        Document doc = InventorApp?.ActiveDocument;
                        if (doc == null) return false;
                        var (active, auto) = autoSizeModule.GetAutoSizeInfo(doc);
                        return active && auto;
                    }
                    catch { return false; }
                });
        }

        /// <summary>
        /// Wraps a raw window handle so WinForms APIs that take an IWin32Window owner can use it.
        /// </summary>
        private sealed class NativeWindowWrapper : System.Windows.Forms.IWin32Window
        {
            public NativeWindowWrapper(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }

        /// <summary>
        /// Counters for the add-in's lifetime. The uptime stopwatch starts when the add-in object
        /// is constructed, and the counters are only read by BuildSummary in Deactivate.
        /// </summary>
        private sealed class PerformanceInvestigationState
        {
            private readonly Stopwatch m_lifetime = Stopwatch.StartNew();
            private int m_saveEventCount;
            private int m_documentChangeEventCount;
            private int m_refreshRequestCount;
            private int m_themeRefreshRequestCount;
            private int m_resetSelectionRefreshRequestCount;
            private int m_deferredDocumentActivityRefreshCount;
            private int m_suppressedSaveRefreshCount;
            private int m_suppressedDocumentChangeRefreshCount;
            private int m_skippedNonActiveOpenDocumentRefreshCount;
            private int m_skippedNonActiveNewDocumentRefreshCount;

            internal void RecordSaveEvent()
            {
                m_saveEventCount++;
            }

            internal void RecordDocumentChangeEvent()
            {
                m_documentChangeEventCount++;
            }

            internal void RecordRefreshRequest(bool applyTheme, bool resetSelection)
            {
                m_refreshRequestCount++;
                if (applyTheme)
                    m_themeRefreshRequestCount++;
                if (resetSelection)
                    m_resetSelectionRefreshRequestCount++;
            }

            /// <summary>
            /// Each flushed batch counts as one deferred refresh, and its batched events count as
            /// suppressed refreshes. For example, 3 saves and 5 changes before a quiet period add
            /// 1, 3 and 5.
            /// </summary>
            internal void RecordDeferredDocumentActivityRefresh(int saveEventCount, int documentChangeEventCount)
            {
                m_deferredDocumentActivityRefreshCount++;
                m_suppressedSaveRefreshCount += saveEventCount;
                m_suppressedDocumentChangeRefreshCount += documentChangeEventCount;
            }

            internal void RecordSkippedNonActiveOpenDocumentRefresh(bool isNewDocument)
            {
                if (isNewDocument)
                    m_skippedNonActiveNewDocumentRefreshCount++;
                else
                    m_skippedNonActiveOpenDocumentRefreshCount++;
            }

            /// <summary>
            /// Builds a single log line of "name=value" pairs separated by semicolons, with the
            /// uptime first.
            /// </summary>
            internal string BuildSummary()
            {
                var builder = new System.Text.StringBuilder();
                builder.Append("Phase 1 counters. ");
                builder.Append("uptime=");
                builder.Append(m_lifetime.Elapsed);
                builder.Append("; saveEvents=");
                builder.Append(m_saveEventCount);
                builder.Append("; documentChangeEvents=");
                builder.Append(m_documentChangeEventCount);
                builder.Append("; panelRefreshRequests=");
                builder.Append(m_refreshRequestCount);
                builder.Append("; themeRefreshRequests=");
                builder.Append(m_themeRefreshRequestCount);
                builder.Append("; resetSelectionRefreshRequests=");
                builder.Append(m_resetSelectionRefreshRequestCount);
                builder.Append("; deferredDocumentActivityRefreshes=");
                builder.Append(m_deferredDocumentActivityRefreshCount);
                builder.Append("; suppressedSaveRefreshRequests=");
                builder.Append(m_suppressedSaveRefreshCount);
                builder.Append("; suppressedDocumentChangeRefreshRequests=");
                builder.Append(m_suppressedDocumentChangeRefreshCount);
                builder.Append("; skippedNonActiveOpenDocumentRefreshes=");
                builder.Append(m_skippedNonActiveOpenDocumentRefreshCount);
                builder.Append("; skippedNonActiveNewDocumentRefreshes=");
                builder.Append(m_skippedNonActiveNewDocumentRefreshCount);
                return builder.ToString();
            }
        }
    }
}
