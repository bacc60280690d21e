/*
 * Ribbon command that opens the configuration dialog. The constructor stores the panel manager,
 * the module lists, the licensing options and a save callback, replacing each null list with an
 * empty array. ExecuteInternal shows a loading screen while the dialog is constructed and mirrors
 * every progress step to Inventor's status bar. It then shows the dialog modally and runs the save
 * callback only when the dialog closes with OK. Any exception along the way is logged and shown in
 * a message box rather than propagated. ExecuteInternal is internal, so other code can open the
 * dialog on a chosen tab.
 */
using System;
using System.Collections.Generic;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.UI;
using PropertyTools.Utilities;
using WinForms = System.Windows.Forms;

#nullable enable

namespace PropertyTools.Commands
{
    /// <summary>
    /// Represents the configuration ribbon button command.
    /// </summary>
    internal sealed class ConfigurationButton : CommandButton
    {
        private readonly PropertyPanelManager m_propertyPanelManager;
        private readonly IReadOnlyList<IPropertyToolsModule> m_modules;
        private readonly IReadOnlyList<ModuleMetadata> m_allModuleInfos;
        /// <summary>
        /// Passed straight through to the dialog together with m_disableNonLicensedModuleSettings;
        /// this class does not interpret either value.
        /// </summary>
        private readonly IReadOnlyCollection<string> m_nonLicensedModuleIds;
        private readonly bool m_disableNonLicensedModuleSettings;
        /// <summary>
        /// Invoked only when the dialog returns OK. It may be null, in which case saving triggers
        /// nothing here.
        /// </summary>
        private readonly Action? m_onConfigSaved;

        public ConfigurationButton(
            string clientId,
            PropertyPanelManager propertyPanelManager,
            IReadOnlyList<IPropertyToolsModule>? modules = null,
            IReadOnlyList<ModuleMetadata>? allModuleInfos = null,
            IReadOnlyCollection<string>? nonLicensedModuleIds = null,
            bool disableNonLicensedModuleSettings = false,
            Action? onConfigSaved = null)
            : base(
                "Configuration",
                "PropertyTools:PropertyTools:ConfigurationCmd",
                CommandTypesEnum.kQueryOnlyCmdType,
                clientId,
                $"Edit {PropertyToolsConfigurationStore.GetRibbonTabName()} configuration",
                $"{PropertyToolsConfigurationStore.GetRibbonTabName()} Configuration",
                ButtonDisplayEnum.kDisplayTextInLearningMode)
        {
            m_propertyPanelManager = propertyPanelManager;
            // Replacing null with empty arrays means the dialog and the step count never receive a
            // null list.
            m_modules = modules ?? Array.Empty<IPropertyToolsModule>();
            m_allModuleInfos = allModuleInfos ?? Array.Empty<ModuleMetadata>();
            m_nonLicensedModuleIds = nonLicensedModuleIds ?? Array.Empty<string>();
            m_disableNonLicensedModuleSettings = disableNonLicensedModuleSettings;
            m_onConfigSaved = onConfigSaved;
            RefreshAppearance();
        }

        internal void RefreshAppearance()
        {
            System.Drawing.Color ribbonColor = ThemeHelper.GetRibbonIconColor(InventorApplication);

            using var sourceBitmap = ThemeImageHelper.LoadResourceBitmap("Config.png");
            if (sourceBitmap is null || ButtonDefinition is null)
            {
                return;
            }

            using var standardBitmap = ThemeImageHelper.CreateThemedBitmap(sourceBitmap, 16, ribbonColor);
            using var largeBitmap = ThemeImageHelper.CreateThemedBitmap(sourceBitmap, 32, ribbonColor);

            ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standardBitmap);
            ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(largeBitmap);
        }

        protected override void OnExecute(NameValueMap context)
        {
            ExecuteInternal();
        }

        /// <summary>
        /// A null or empty initialTabKey opens the dialog on its default tab.
        /// </summary>
        internal void ExecuteInternal(string? initialTabKey = null)
        {
            try
            {
                PropertyToolsLog.Write("ConfigurationButton", "Opening configuration dialog.");
                ConfigurationDialog configDialog;

                // The loading screen is disposed as soon as the dialog has been constructed,
                // before the dialog is shown.
                using (var loadingScreen = new ConfigurationLoadingScreen())
                {
                    loadingScreen.Show();
                    // Refresh paints the screen immediately, because the dialog construction that
                    // follows runs synchronously on the same thread.
                    loadingScreen.Refresh();

                    // The total is six fixed steps, plus one per module, plus two. For example,
                    // three modules give 6 + 3 + 2 = 11 steps.
                    int totalSteps = 6 + (m_modules?.Count ?? 0) + 2;
                    loadingScreen.SetTotalSteps(totalSteps);

                    configDialog = new ConfigurationDialog(
                        m_propertyPanelManager,
                        m_modules,
                        m_allModuleInfos,
                        nonLicensedModuleIds: m_nonLicensedModuleIds,
                        disableNonLicensedModuleSettings: m_disableNonLicensedModuleSettings,
                        progressCallback: step =>
                    {
                        loadingScreen.ReportStep(step);

                        try
                        {
                            // A null step clears the status bar text. Any failure to set the text
                            // is swallowed so that progress reporting cannot abort dialog
                            // construction.
                            InventorApplication!.StatusBarText = step ?? string.Empty;
                        }
                        catch
                        {
                        }
                    });

                }

                try
                {
                    // Clears the text left by the last progress step. Errors are ignored for the
                    // same reason as above.
                    InventorApplication!.StatusBarText = string.Empty;
                }
                catch
                {
                }

                // The dialog is disposed after its result has been handled.
                using (configDialog)
                {
                    if (!string.IsNullOrEmpty(initialTabKey))
                    {
                        // This is called before ShowDialog so the dialog opens already on the
                        // requested tab.
                        configDialog.ShowTab(initialTabKey);
                    }

                    WinForms.DialogResult result = configDialog.ShowDialog();
                    // The donation dialog opens after the configuration dialog has closed,
                    // whatever result it returned.
                    if (configDialog.OpenDonationDialogRequested)
                    {
                        AboutDialog.ShowDonationDialog();
                    }

                    PropertyToolsLog.Write("ConfigurationButton", $"Configuration dialog closed with result '{result}'.");

                    if (result == WinForms.DialogResult.OK)
                    {
                        // Cancel or any other result skips the callback.
                        m_onConfigSaved?.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch covers loading-screen, construction and dialog failures. The user
                // sees the exception message and Inventor keeps running.
                PropertyToolsLog.Write("ConfigurationButton", "Opening configuration dialog failed.", ex);
                WinForms.MessageBox.Show(
                    $"Opening the configuration dialog failed:\n{ex.Message}",
                    "Flow",
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error);
            }
        }
    }
}
