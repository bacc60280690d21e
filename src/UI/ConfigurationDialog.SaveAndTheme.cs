/*
 * Saves the dialog's settings and themes its controls. SaveConfiguration validates the text
 * fields, commits pending property edits, gathers categories, definitions, lists and groups, and
 * then calls HasPendingMainConfigurationChanges against m_loadedConfiguration. That comparison
 * chooses between a full store save, a logging-only save, or reusing the loaded data. The result
 * is pushed to the log and the panel manager and becomes the new m_loadedConfiguration, before
 * module pages save and the ribbon refreshes. ApplyTheme fills m_currentColors, which the control,
 * button and icon theming methods all read, so it must run before them. ShowTab switches pages and
 * module panels by the key that ConfigureTabButton stores in each tab button's Tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.Properties;
using PropertyTools.Utilities;
using Timer = System.Windows.Forms.Timer;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// With closeDialog true the dialog closes with DialogResult.OK after a successful save;
        /// with false it stays open. Each validation failure shows a warning and returns before
        /// anything is gathered or written.
        /// </summary>
        private void SaveConfiguration(bool closeDialog)
        {
            // Values are trimmed once here, and these trimmed strings are both compared with the
            // loaded configuration and passed to the store.
            string configurationFolderPath = m_configurationFolderTextBox.Text.Trim();
            string propertyPanelTitle = m_propertyPanelTitleTextBox.Text.Trim();
            string tabName = m_tabNameTextBox.Text.Trim();
            string? aboutDialogLogoPath = m_aboutDialogLogoTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(configurationFolderPath))
            {
                MessageBox.Show("Please select a configuration folder.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(tabName))
            {
                MessageBox.Show("Please enter a tab name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(propertyPanelTitle))
            {
                MessageBox.Show("Please enter a property panel name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Pending property editor edits are committed before the definitions are built below.
            // A false result stops the save with nothing written, and the commit's own saved
            // message is suppressed.
            if (!TryCommitPropertyEdits(showSavedMessage: false))
                return;

            // The combo boxes hold display names, so the selected item is turned back into a
            // string and parsed into the option values that are compared and saved.
            MassDisplayUnitOption massUnit = MassDisplayOptions.ParseUnitDisplayName(Convert.ToString(m_massUnitComboBox.SelectedItem));
            MassDisplayPrecisionOption massPrecision = MassDisplayOptions.ParsePrecisionDisplayName(Convert.ToString(m_massPrecisionComboBox.SelectedItem));

            // Zero is accepted, as the message says. For example "0" and "250" pass, while "-5"
            // fails the range check and "12.5" fails int.TryParse.
            if (!int.TryParse(m_thicknessRayLengthTextBox.Text.Trim(), out int thicknessRayLengthMm) || thicknessRayLengthMm < 0)
            {
                MessageBox.Show(
                    this,
                    "Please enter 0 or a positive integer for the orange attack ray length.",
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The accepted range is inclusive, so "75" and "100" pass and "74" or "101" are
            // rejected. The thickness opacity below follows the same rule.
            if (!int.TryParse(m_hoverTooltipOpacityTextBox.Text.Trim(), out int hoverTooltipOpacityPercent)
                || hoverTooltipOpacityPercent < 75 || hoverTooltipOpacityPercent > 100)
            {
                MessageBox.Show(
                    this,
                    $"Please enter a whole number from {75} to {100} for Hover tooltip opacity.",
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (!int.TryParse(m_thicknessTooltipOpacityTextBox.Text.Trim(), out int thicknessTooltipOpacityPercent)
                || thicknessTooltipOpacityPercent < 75 || thicknessTooltipOpacityPercent > 100)
            {
                MessageBox.Show(
                    this,
                    $"Please enter a whole number from {75} to {100} for Thickness tooltip opacity.",
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Only the five exception types caught below are reported to the user. Any other
            // exception leaves this method.
            try
            {
                // Ordinal comparison keeps module ids case-sensitive, which matches the ordinal
                // set comparison used when detecting changes.
                HashSet<string> disabledModuleIds = new HashSet<string>(StringComparer.Ordinal);

                foreach (KeyValuePair<string, CheckBox> pair in m_moduleEnabledCheckBoxes)
                {
                    string moduleId = pair.Key;

                    // Modules that are not licensed are skipped, so an unchecked box for such a
                    // module never adds its id to the disabled set.
                    if (IsNonLicensedModule(moduleId))
                        continue;

                    CheckBox checkBox = pair.Value;

                    if (!checkBox.Checked)
                        disabledModuleIds.Add(moduleId);
                }

                // Each collection is built once and used for both the change check and the save,
                // so the two always see the same snapshot.
                IReadOnlyList<DocumentCategoryDefinition> categories = BuildCategoriesWithColours();
                IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions = BuildPropertyDefinitionsForSave();
                IReadOnlyList<PropertyPanelListDefinition> listDefinitions = BuildListDefinitionsForSave();
                IReadOnlyList<PropertyPanelGroupDefinition> propertyGroups = m_docCategoryControl.GetGroups();
                // With no TooltipGroupOption selected, the fallback has a null id and the name
                // "Default properties". This matches the "Default properties" fallback used when
                // comparing group names with the loaded configuration.
                TooltipGroupOption? hoverGroupOption = m_hoverPropertyGroupComboBox.SelectedItem as TooltipGroupOption
                    ?? new TooltipGroupOption(null, "Default properties", "Default properties");
                TooltipGroupOption? thicknessGroupOption = m_thicknessTooltipGroupComboBox.SelectedItem as TooltipGroupOption
                    ?? new TooltipGroupOption(null, "Default properties", "Default properties");
                // Both selections are resolved against the groups currently held by the category
                // control before they are compared and saved.
                hoverGroupOption = ResolveTooltipGroupOption(propertyGroups, hoverGroupOption);
                thicknessGroupOption = ResolveTooltipGroupOption(propertyGroups, thicknessGroupOption);

                // Logging is left out of this check; it is compared separately below as a global
                // setting.
                bool hasConfigurationChanges = HasPendingMainConfigurationChanges(
                    configurationFolderPath,
                    propertyPanelTitle,
                    tabName,
                    aboutDialogLogoPath,
                    categories,
                    propertyDefinitions,
                    listDefinitions,
                    propertyGroups,
                    disabledModuleIds,
                    massUnit,
                    massPrecision,
                    thicknessRayLengthMm,
                    hoverTooltipOpacityPercent,
                    thicknessTooltipOpacityPercent,
                    hoverGroupOption,
                    thicknessGroupOption);

                // A missing loaded configuration counts as a change, as does a logging checkbox
                // that differs from the loaded value.
                bool hasGlobalSettingChanges =
                    m_loadedConfiguration is null
                    || m_loadedConfiguration.LoggingEnabled != m_enableLoggingCheckBox.Checked;

                // This flag has no control in this dialog. It is carried over from the loaded
                // configuration, or false when none is loaded, so a full save keeps it.
                bool showDebugPropertyPanelGroups = m_loadedConfiguration?.ShowDebugPropertyPanelGroups ?? false;
                // Main changes lead to a full Save with every value. Only a logging change leads
                // to SaveGlobalSettings with just the folder and the flag. No change reuses the
                // loaded data. For example, toggling only logging gives hasConfigurationChanges
                // false and hasGlobalSettingChanges true, so SaveGlobalSettings runs.
                PropertyToolsConfigurationData savedConfiguration = (!hasConfigurationChanges)
                    ? (hasGlobalSettingChanges
                        ? PropertyToolsConfigurationStore.SaveGlobalSettings(
                            configurationFolderPath,
                            m_enableLoggingCheckBox.Checked)
                        : (m_loadedConfiguration ?? PropertyToolsConfigurationStore.Load()))
                    : PropertyToolsConfigurationStore.Save(
                        configurationFolderPath,
                        propertyPanelTitle,
                        tabName,
                        aboutDialogLogoPath,
                        m_enableLoggingCheckBox.Checked,
                        m_legacyOtherColor,
                        m_legacyAssemblyColor,
                        m_legacyPartColor,
                        m_legacyDrawingColor,
                        showDebugPropertyPanelGroups,
                        m_allowEditingReadOnlyCheckBox.Checked,
                        massUnit,
                        massPrecision,
                        propertyDefinitions,
                        listDefinitions,
                        categories,
                        propertyGroups,
                        m_thicknessShowRayCheckBox.Checked,
                        thicknessRayLengthMm,
                        m_hoverShowThumbnailCheckBox.Checked,
                        hoverTooltipOpacityPercent,
                        hoverGroupOption.GroupName,
                        hoverGroupOption.GroupId,
                        m_thicknessShowThumbnailCheckBox.Checked,
                        thicknessTooltipOpacityPercent,
                        thicknessGroupOption.GroupName,
                        thicknessGroupOption.GroupId,
                        disabledModuleIds);

                // The log and the panel manager receive the configuration the store returned, not
                // the raw dialog values.
                PropertyToolsLog.ApplyConfiguration(savedConfiguration);
                m_propertyPanelManager.ApplyConfiguration(savedConfiguration);

                // The saved result becomes the baseline for the next comparison. A second apply
                // with no further edits therefore takes the reuse branch.
                m_loadedConfiguration = savedConfiguration;

                // Colour rows are rebuilt from the saved categories, so the colour tab shows what
                // was actually stored.
                RebuildColourRows(savedConfiguration.DocumentCategories);
                UpdateColourPreviews();

                // Module settings pages save on every apply, whether or not the main change check
                // found anything.
                foreach ((string key, Button button, Panel panel, Control content) in m_moduleTabs)
                {
                    if (content is IModuleSettingsPage settingsPage)
                        settingsPage.Save();
                }

                // Ribbon refresh errors are caught inside the call and only written to debug
                // output, so they never stop the dialog from closing.
                TryRefreshRibbonAfterConfigurationSave();

                if (closeDialog)
                {
                    // When closing, the reminder appears the first time, or whenever this save
                    // changed main or global settings.
                    if (!m_applyMessageShown || hasConfigurationChanges || hasGlobalSettingChanges)
                    {
                        m_applyMessageShown = true;
                        MessageBox.Show(
                            this,
                            $"Configuration applied.\n"
                            + $"Remember to use save button before applying changes in property edits, List edits, Document category edits, group edits etc.\n"
                            + $"Some changes may require Inventor restart to apply.",
                            "Flow",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }

                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                // Applying without closing shows the reminder only once per dialog instance,
                // because m_applyMessageShown stays true afterwards.
                if (!m_applyMessageShown)
                {
                    m_applyMessageShown = true;
                    MessageBox.Show(
                        this,
                        "Configuration applied.\n"
                        + "Remember to use save button before applying changes in property edits, List edits, Document category edits, group edits etc.\n"
                        + "Some changes may require Inventor restart to apply.",
                        "Flow",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (ArgumentException ex)
            {
                // Argument errors are shown as warnings, while the I/O, access, operation and XML
                // errors below are shown as errors. These boxes are shown without an owner window.
                MessageBox.Show(ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (IOException ex)
            {
                MessageBox.Show(ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (XmlException ex)
            {
                MessageBox.Show(ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true when no configuration is loaded or when any compared value differs from it.
        /// Folder and logo paths compare case-insensitively, while the title, tab name and group
        /// names compare ordinally. Loaded strings are trimmed first, so a loaded title of "Props "
        /// equals "Props". A null loaded string never equals a non-null value, not even an empty
        /// one, so it counts as a change.
        /// </summary>
        private bool HasPendingMainConfigurationChanges(
            string configurationFolderPath,
            string propertyPanelTitle,
            string tabName,
            string? aboutDialogLogoPath,
            IReadOnlyList<DocumentCategoryDefinition> categories,
            IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions,
            IReadOnlyList<PropertyPanelListDefinition> listDefinitions,
            IReadOnlyList<PropertyPanelGroupDefinition> propertyGroups,
            IReadOnlyCollection<string> disabledModuleIds,
            MassDisplayUnitOption massUnit,
            MassDisplayPrecisionOption massPrecision,
            int thicknessRayLengthMm,
            int hoverTooltipOpacityPercent,
            int thicknessTooltipOpacityPercent,
            TooltipGroupOption hoverPropertyGroup,
            TooltipGroupOption thicknessTooltipGroup)
        {
            if (m_loadedConfiguration is null)
                return true;

            // The legacy colours are compared from the dialog's fields, which the full save also
            // passes through unchanged. Group ids compare directly, while a null group name on
            // either side is read as "Default properties". As a result, a null loaded name and the
            // default option's name are equal.
            return !(string.Equals(m_loadedConfiguration.ConfigurationFolderPath?.Trim(), configurationFolderPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(m_loadedConfiguration.PropertyPanelTitle?.Trim(), propertyPanelTitle, StringComparison.Ordinal)
                && string.Equals(m_loadedConfiguration.RibbonTabName?.Trim(), tabName, StringComparison.Ordinal)
                && string.Equals(m_loadedConfiguration.AboutDialogLogoPath?.Trim(), aboutDialogLogoPath, StringComparison.OrdinalIgnoreCase)
                && Nullable.Equals(m_loadedConfiguration.OtherColor, m_legacyOtherColor)
                && Nullable.Equals(m_loadedConfiguration.AssemblyColor, m_legacyAssemblyColor)
                && Nullable.Equals(m_loadedConfiguration.PartColor, m_legacyPartColor)
                && Nullable.Equals(m_loadedConfiguration.DrawingColor, m_legacyDrawingColor)
                && m_loadedConfiguration.AllowEditingReadOnlyFiles == m_allowEditingReadOnlyCheckBox.Checked
                && m_loadedConfiguration.MassUnit == massUnit
                && m_loadedConfiguration.MassPrecision == massPrecision
                && ArePropertyDefinitionsEqual(m_loadedConfiguration.PropertyDefinitions, propertyDefinitions)
                && AreListDefinitionsEqual(m_loadedConfiguration.ListDefinitions, listDefinitions)
                && AreDocumentCategoriesEqual(m_loadedConfiguration.DocumentCategories, categories)
                && ArePropertyGroupsEqual(m_loadedConfiguration.PropertyPanelGroups, propertyGroups)
                && m_loadedConfiguration.HoverShowThumbnail == m_hoverShowThumbnailCheckBox.Checked
                && m_loadedConfiguration.HoverTooltipOpacityPercent == hoverTooltipOpacityPercent
                && (m_loadedConfiguration.HoverPropertyGroupId == hoverPropertyGroup?.GroupId)
                && string.Equals(m_loadedConfiguration.HoverPropertyGroup ?? "Default properties", hoverPropertyGroup?.GroupName ?? "Default properties", StringComparison.Ordinal)
                && m_loadedConfiguration.ThicknessShowRay == m_thicknessShowRayCheckBox.Checked
                && m_loadedConfiguration.ThicknessRayLengthMm == thicknessRayLengthMm
                && m_loadedConfiguration.ThicknessShowThumbnail == m_thicknessShowThumbnailCheckBox.Checked
                && m_loadedConfiguration.ThicknessTooltipOpacityPercent == thicknessTooltipOpacityPercent
                && (m_loadedConfiguration.ThicknessPropertyGroupId == thicknessTooltipGroup?.GroupId)
                && string.Equals(m_loadedConfiguration.ThicknessPropertyGroup ?? "Default properties", thicknessTooltipGroup?.GroupName ?? "Default properties", StringComparison.Ordinal)
                && AreStringSetsEqual(m_loadedConfiguration.DisabledModuleIds, disabledModuleIds));
        }

        /// <summary>
        /// A ribbon refresh that throws COMException or InvalidOperationException is only logged to
        /// debug output. Other exception types are not caught here.
        /// </summary>
        private void TryRefreshRibbonAfterConfigurationSave()
        {
            try
            {
                RibbonSetup.RefreshRibbonUI(AddInServer.InventorApp, AddInServer.AddInCLSID);
            }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                Debug.WriteLine("Property-tools ribbon refresh failed after configuration save: " + exception.Message);
            }
            catch (InvalidOperationException exception)
            {
                Debug.WriteLine("Property-tools ribbon refresh failed after configuration save: " + exception.Message);
            }
        }

        /// <summary>
        /// A header panel taller than 34 pixels means the tab buttons wrapped onto more rows. The
        /// client height and the minimum height grow by the excess so the content area keeps its
        /// space. For example, a 64 px header adds 30 px to both.
        /// </summary>
        private void AdjustDialogHeightForWrappedTabs()
        {
            if (m_tabHeaderPanel.Height <= 34)
                return;

            int heightIncrease = m_tabHeaderPanel.Height - 34;
            ClientSize = new Size(
                ClientSize.Width,
                ClientSize.Height + heightIncrease);
            MinimumSize = new Size(
                MinimumSize.Width,
                MinimumSize.Height + heightIncrease);
        }

        // Applies the current Flow panel theme and refreshes every tab/control color derived from it.
        private void ApplyTheme()
        {
            // Colours are refreshed only when the host application is available. Otherwise the
            // existing m_currentColors are reused.
            if (AddInServer.InventorApp is not null)
            {
                m_currentColors = Utilities.ThemeHelper.GetPanelColors(AddInServer.InventorApp);
            }

            BackColor = m_currentColors.Background;
            ForeColor = m_currentColors.ForegroundText;

            // The recursive pass runs first. The specific panels, tab pages and list view below
            // then overwrite the colours it chose by ancestry.
            ApplyThemeToControl(this);

            m_tabHeaderPanel.BackColor = m_currentColors.Background;
            // The body border uses the tab outline colour rather than a background, so it reads as
            // a frame around the content panel.
            m_tabBodyBorderPanel.BackColor = GetTabOutlineColor();

            m_tabContentPanel.BackColor = m_currentColors.SurfaceBackground;
            m_generalTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_colourTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_propertiesTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_listsTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_docCategoryTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_propertyEditorGroupBox.BackColor = m_currentColors.SurfaceBackground;
            m_propertyEditorGroupBox.ForeColor = m_currentColors.ForegroundText;

            m_linkedListMappingsListView.BackColor = m_currentColors.TextBoxBackground;
            m_linkedListMappingsListView.ForeColor = m_currentColors.TextBoxForeground;

            // These helpers read m_currentColors, so they must run after the colours are refreshed
            // above.
            UpdateTabButtonAppearance();
            UpdateColourPreviews();
            UpdateDialogIcon();

            // The info label is set last so it uses ForegroundText on the surface background,
            // instead of the LabelText colour the generic pass gave it.
            m_themeModeInfoLabel.BackColor = m_currentColors.SurfaceBackground;
            m_themeModeInfoLabel.ForeColor = m_currentColors.ForegroundText;
        }
        // Keeps the top-left info label in line with the current licence state.
        private void UpdateThemeModeInfoLabel()
        {
            // An expired core or reseller licence overrides the working-state text. The click hint
            // is offered only for Freeware or Donation states without an expired licence.
            PropertyTools.Utilities.AddonWorkingState workingState = PropertyTools.Utilities.LicenseHelper.CurrentWorkingState;
            bool expiredPremium = PropertyTools.Utilities.LicenseHelper.HasExpiredCoreOrResellerLicense;
            bool showClickHint = (workingState == PropertyTools.Utilities.AddonWorkingState.Freeware
                || workingState == PropertyTools.Utilities.AddonWorkingState.Donation)
                && !expiredPremium;

            if (expiredPremium)
            {
                m_themeModeInfoLabel.Text = Resources.ConfigurationDialog_ExpiredPremiumThemeInfoText;
            }
            else
            {
                m_themeModeInfoLabel.Text = workingState switch
                {
                    PropertyTools.Utilities.AddonWorkingState.Freeware => Resources.ConfigurationDialog_FreewareThemeInfoText,
                    PropertyTools.Utilities.AddonWorkingState.Donation => Resources.ConfigurationDialog_DonationThemeInfoText,
                    _ => Resources.ConfigurationDialog_LicensedThemeInfoText,
                };
            }

            m_themeModeInfoLabel.Cursor = showClickHint ? Cursors.Hand : Cursors.Default;
            // The click hint flag is stored in Tag, where ThemeModeInfoLabel_Click reads it back.
            m_themeModeInfoLabel.Tag = showClickHint;

            // The hover and thickness panel is re-gated every time the licence text is refreshed.
            UpdateHoverThicknessLicenceGate();
        }

        // Hover highlighting & Thickness attack rays are licence-gated — disable the panel when not allowed.
        private void UpdateHoverThicknessLicenceGate()
        {
            // Setting Enabled on the layout also disables every child control inside it.
            bool allowed = PropertyTools.Utilities.LicenseHelper.AllowsHoverAndThickness;
            m_otherLayout.Enabled = allowed;
        }

        private void ThemeModeInfoLabel_Click(object? sender, EventArgs e)
        {
            // Only a Tag holding true acts. A null, non-bool or false Tag makes the click do
            // nothing.
            if (m_themeModeInfoLabel.Tag is not bool showClickHint || !showClickHint)
                return;

            // The dialog closes with Cancel, so nothing is saved by this path. The caller can read
            // the request flag after the dialog closes.
            OpenDonationDialogRequested = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Gives a button the flat themed look with border, hover and pressed colours, all from
        /// m_currentColors.
        /// </summary>
        private void ApplyThemeToButton(Button button)
        {
            ArgumentNullException.ThrowIfNull(button);

            button.BackColor = m_currentColors.ButtonBackground;
            button.ForeColor = m_currentColors.ButtonForeground;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = m_currentColors.ButtonBorder;
            button.FlatAppearance.MouseOverBackColor = m_currentColors.ButtonHoverBackground;
            button.FlatAppearance.MouseDownBackColor = m_currentColors.ButtonPressedBackground;
        }

        /// <summary>
        /// Walks every descendant depth-first, colouring each child and then recursing into it.
        /// LinkLabel must stay before Label because it derives from Label; otherwise links would
        /// lose their link colours. Buttons other than the tab buttons are left untouched.
        /// </summary>
        private void ApplyThemeToControl(Control control)
        {
            ArgumentNullException.ThrowIfNull(control);

            foreach (Control childControl in control.Controls)
            {
                switch (childControl)
                {
                    case Button button:
                    {
                        // Module tab buttons are found through the button element of each
                        // m_moduleTabs entry.
                        if (button == m_generalTabButton
                            || button == m_colourTabButton
                            || button == m_propertiesTabButton
                            || button == m_listsTabButton
                            || button == m_docCategoryTabButton
                            || button == m_groupsTabButton
                            || m_moduleTabs.Exists(moduleTab => moduleTab.Item2 == button))
                        {
                            ApplyThemeToButton(button);
                        }

                        break;
                    }

                    case CheckBox checkBox:
                        // Controls inside a tab page or the content panel get the surface colour;
                        // controls elsewhere get the dialog background.
                        checkBox.BackColor = IsTabContentControl(checkBox.Parent)
                            ? m_currentColors.SurfaceBackground
                            : m_currentColors.Background;
                        checkBox.ForeColor = m_currentColors.ForegroundText;
                        break;

                    case ComboBox comboBox:
                        comboBox.BackColor = m_currentColors.TextBoxBackground;
                        comboBox.ForeColor = m_currentColors.TextBoxForeground;
                        break;

                    case LinkLabel linkLabel:
                    {
                        Color linkBackground = IsTabContentControl(linkLabel.Parent)
                            ? m_currentColors.SurfaceBackground
                            : m_currentColors.Background;
                        linkLabel.BackColor = linkBackground;

                        // GetBrightness returns the HSL lightness from 0 to 1. Backgrounds darker
                        // than 0.5 get a light blue link, and lighter ones get a dark blue link.
                        // The same colour is used for normal, active and visited links.
                        Color linkColor = linkBackground.GetBrightness() < 0.5f
                            ? Color.FromArgb(140, 180, 255)
                            : Color.FromArgb(0, 102, 204);

                        linkLabel.LinkColor = linkColor;
                        linkLabel.ActiveLinkColor = linkColor;
                        linkLabel.VisitedLinkColor = linkColor;
                        linkLabel.ForeColor = m_currentColors.LabelText;
                        break;
                    }

                    case Label label:
                        label.BackColor = IsTabContentControl(label.Parent)
                            ? m_currentColors.SurfaceBackground
                            : m_currentColors.Background;
                        label.ForeColor = m_currentColors.LabelText;
                        break;

                    case TextBox textBox:
                        textBox.BackColor = m_currentColors.TextBoxBackground;
                        textBox.ForeColor = m_currentColors.TextBoxForeground;
                        textBox.BorderStyle = BorderStyle.FixedSingle;
                        break;

                    case ListBox listBox:
                        listBox.BackColor = m_currentColors.TextBoxBackground;
                        listBox.ForeColor = m_currentColors.TextBoxForeground;
                        listBox.BorderStyle = BorderStyle.FixedSingle;
                        break;

                    default:
                        // The default case tests the control itself rather than its parent, so a
                        // tab page or the content panel is given the surface colour directly.
                        childControl.BackColor = IsTabContentControl(childControl)
                            ? m_currentColors.SurfaceBackground
                            : m_currentColors.Background;
                        childControl.ForeColor = m_currentColors.ForegroundText;
                        break;
                }

                // Recursion follows the styling of each child, so containers are coloured before
                // their contents.
                ApplyThemeToControl(childControl);
            }
        }

        /// <summary>
        /// The tab key becomes both the visible text and the Tag that TabButton_Click passes to
        /// ShowTab. Each call adds another Click handler, so a button should be configured only
        /// once.
        /// </summary>
        private void ConfigureTabButton(Button button, string tabKey)
        {
            ArgumentNullException.ThrowIfNull(button);
            ArgumentException.ThrowIfNullOrWhiteSpace(tabKey);

            button.AutoSize = true;
            button.MinimumSize = new Size(108, 30);
            button.Margin = new Padding(0, 0, 6, 0);
            button.Padding = new Padding(12, 0, 12, 0);
            button.Text = tabKey;
            button.Tag = tabKey;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.Click += TabButton_Click;
        }

        private bool IsTabContentControl(Control? control)
        {
            // The search starts at the control itself and climbs through its parents. A control is
            // tab content if any ancestor is one of the listed pages or the content panel.
            for (Control? current = control; current is not null; current = current.Parent)
            {
                if (current == m_generalTabPage
                    || current == m_colourTabPage
                    || current == m_propertiesTabPage
                    || current == m_listsTabPage
                    || current == m_docCategoryTabPage
                    || current == m_otherTabPage
                    || current == m_tabContentPanel)
                {
                    return true;
                }
            }

            return false;
        }

        internal void ShowTab(string tabKey)
        {
            // The active key is stored before the pages switch, so the appearance update at the
            // end sees the new tab.
            m_activeTabKey = tabKey;

            // Document category and group tabs share DocCategoryControl; refresh its properties and display mode.
            if (string.Equals(tabKey, DocCategoryTabKey, StringComparison.Ordinal)
                || string.Equals(tabKey, GroupsTabKey, StringComparison.Ordinal))
            {
                // The category control is given the current property definitions each time its
                // page is shown, so it reflects edits made on the properties tab.
                m_docCategoryControl.SetAvailableProperties(m_propertyDefinitions);
                m_docCategoryControl.SetDisplayMode(string.Equals(tabKey, GroupsTabKey, StringComparison.Ordinal)
                    ? DocCategoryControl.DisplayMode.GroupsOnly
                    : DocCategoryControl.DisplayMode.CategoriesOnly);
            }

            // These Visible assignments are what switch between sibling tab pages or tab roots.
            m_generalTabPage.Visible = string.Equals(tabKey, GeneralTabKey, StringComparison.Ordinal);
            // Exactly one fixed page becomes visible for a known fixed key, and none does for a
            // module key.
            m_colourTabPage.Visible = string.Equals(tabKey, ColourTabKey, StringComparison.Ordinal);
            m_propertiesTabPage.Visible = string.Equals(tabKey, PropertiesTabKey, StringComparison.Ordinal);
            m_listsTabPage.Visible = string.Equals(tabKey, ListsTabKey, StringComparison.Ordinal);
            m_docCategoryTabPage.Visible = string.Equals(tabKey, DocCategoryTabKey, StringComparison.Ordinal)
                || string.Equals(tabKey, GroupsTabKey, StringComparison.Ordinal);

            // The visible page is brought to the top of the z-order so it sits above its hidden
            // siblings.
            if (m_generalTabPage.Visible)
            {
                m_generalTabPage.BringToFront();
            }

            if (m_colourTabPage.Visible)
            {
                m_colourTabPage.BringToFront();
            }

            if (m_propertiesTabPage.Visible)
            {
                m_propertiesTabPage.BringToFront();
            }

            if (m_listsTabPage.Visible)
            {
                m_listsTabPage.BringToFront();
            }

            if (m_docCategoryTabPage.Visible)
            {
                m_docCategoryTabPage.BringToFront();
            }

            // Only the module panel whose key matches is shown. A key that matches nothing hides
            // every module panel.
            foreach ((string key, Button button, Panel panel, Control content) in m_moduleTabs)
            {
                panel.Visible = string.Equals(tabKey, key, StringComparison.Ordinal);
                if (panel.Visible)
                    panel.BringToFront();
            }

            UpdateTabButtonAppearance();
        }

        private void TabButton_Click(object? sender, EventArgs e)
        {
            // Clicks from senders that are not buttons, or that have no string Tag, are ignored.
            if (sender is Button button && button.Tag is string tabKey)
            {
                ShowTab(tabKey);
            }
        }

        private void UpdateDialogIcon()
        {
            // The source image is loaded once and cached. If it cannot be loaded, the current icon
            // is kept unchanged.
            m_dialogIconSourceImage ??= Utilities.ThemeImageHelper.LoadResourceBitmap("Config.png");

            if (m_dialogIconSourceImage is null)
            {
                return;
            }

            using Bitmap iconBitmap = Utilities.ThemeImageHelper.CreateThemedBitmap(
                m_dialogIconSourceImage,
                16,
                m_currentColors.LabelText,
                forceOpaque: false);

            // GetHicon creates an unmanaged icon handle that must be freed with DestroyIcon.
            // Icon.FromHandle does not take ownership, so it is cloned into an independent icon
            // before the handle is destroyed in the finally block.
            nint iconHandle = iconBitmap.GetHicon();
            Icon? newDialogIcon = null;

            try
            {
                newDialogIcon = (Icon)Icon.FromHandle(iconHandle).Clone();
            }
            finally
            {
                DestroyIcon(iconHandle);
            }

            // The old icon is disposed only after the form points at the new one, so the form
            // never holds a disposed icon.
            Icon? previousDialogIcon = m_dialogIcon;
            m_dialogIcon = newDialogIcon;
            Icon = m_dialogIcon;
            previousDialogIcon?.Dispose();
        }
    }
}
