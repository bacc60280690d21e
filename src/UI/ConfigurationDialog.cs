/*
 * Holds the dialog's helpers for picking folders and logo files, opening help, showing the log
 * folder, and editing accent colours per document category with separate light and dark choices.
 * Colour editing uses several dictionaries keyed by a category's trimmed name. RebuildColourRows
 * clears and refills them along with the table rows. The select and default buttons write into
 * whichever map GetActiveSelectedColours returns, UpdateColourPreview redraws from that map, and
 * BuildCategoriesWithColours reads both maps back into cloned category definitions. A null colour
 * in a map means the theme default for that category's row index. Help opens either an https URL
 * from FlowBrandingStore or a local markdown help dialog chosen from the active tab key.
 */
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PropertyTools.UI
{
    /// <summary>
    /// Configuration dialog for PropertyTools.
    /// </summary>
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// HelpButton_Click compares against this value to choose local help, so a branding URL
        /// equal to it still opens the local help dialog.
        /// </summary>
        private const string DefaultHelpUrl = "https://docs.example/manual/";
        /// <summary>
        /// The tab keys below double as help file names in GetActiveHelpFileName, except
        /// OtherTabKey, which maps to Drawing.md.
        /// </summary>
        private const string ColourTabKey = "Colour";
        private const string GeneralTabKey = "General";
        private const string DocCategoryTabKey = "Categories";
        private const string GroupsTabKey = "Groups";
        private const string ListsTabKey = "Lists";
        private const string OtherTabKey = "Other";
        private const int PropertiesPanel1MinSize = 160;
        private const int PropertiesPanel2MinSize = 420;
        /// <summary>
        /// The default splitter distance works out to 190 pixels, 30 more than the left panel's
        /// minimum.
        /// </summary>
        private const int PropertiesSplitterDefaultDistance = PropertiesPanel1MinSize + 30;
        private const int MinimumDialogHeight = 850;
        private const string PropertiesTabKey = "Properties";

        private readonly PropertyPanelManager m_propertyPanelManager;

        private TableLayoutPanel m_colourTablePanel;
        private Label m_hideRuleNameLabel;
        private Label m_hideIfValueLabel;

        /// <summary>
        /// Colours used only when no category carries any accent colour; a null here leaves that
        /// category on its theme default.
        /// </summary>
        private Nullable<Color> m_legacyAssemblyColor;
        private Nullable<Color> m_legacyPartColor;
        private Nullable<Color> m_legacyDrawingColor;
        private Nullable<Color> m_legacyOtherColor;
        private Nullable<int> m_selectedListId;
        private Bitmap? m_arrowUpSourceImage;
        private Bitmap? m_arrowDownSourceImage;

        private const int ButtonStripHeight = 50;
        private TableLayoutPanel m_mainContentLayout;
        private readonly IReadOnlyCollection<string> m_nonLicensedModuleIds;
        private readonly bool m_disableNonLicensedModuleSettings;
        private GroupBox m_modulesGroupBox;
        private Icon? m_dialogIcon;
        private Bitmap? m_dialogIconSourceImage;
        private Nullable<int> m_selectedPropertyId;
        private bool m_ignorePropertyEvents;
        private bool m_ignoreListEvents;
        private bool m_ignoreLinkedListMappingEvents;
        private PropertyToolsConfigurationData? m_loadedConfiguration;
        private bool m_applyMessageShown;

        /// <summary>
        /// Win32 DestroyIcon, which releases a native icon handle; SetLastError lets a failure code
        /// be read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        internal bool OpenDonationDialogRequested
        {
            get;
            private set;
        }

        private void ConfigureSecondaryButton(Button button, string text, string accessibleName, string accessibleDescription)
        {
            ArgumentNullException.ThrowIfNull(button);

            // AutoSize lets the button grow to fit its text instead of keeping a fixed width.
            button.AutoSize = true;
            button.Text = text;
            button.AccessibleName = accessibleName;
            button.AccessibleDescription = accessibleDescription;
        }

        /// <summary>
        /// Sets both split containers to the default distance, clamped so each right panel keeps at
        /// least 420 pixels. For example, a width of 800 with a 4-pixel splitter gives a maximum of
        /// 376, so 190 is kept. A width of 600 gives 176, so the splitter lands at 176. A width of
        /// 580 gives 156, which is below the 160 minimum, so nothing is changed.
        /// </summary>
        private void EnsurePropertiesSplitterDistance()
        {
            var minDistance = PropertiesPanel1MinSize;
            var maxDistance = m_propertiesSplitContainer.ClientSize.Width - PropertiesPanel2MinSize - m_propertiesSplitContainer.SplitterWidth;
            if (maxDistance < minDistance)
            {
                return;
            }

            // The distance is clamped into range before the minimum sizes are assigned, so when
            // the minimums are set the current distance already satisfies both of them.
            m_propertiesSplitContainer.SplitterDistance = Math.Clamp(
                PropertiesSplitterDefaultDistance,
                minDistance,
                maxDistance);
            m_propertiesSplitContainer.Panel1MinSize = PropertiesPanel1MinSize;
            m_propertiesSplitContainer.Panel2MinSize = PropertiesPanel2MinSize;

            // The lists container is checked on its own width, so it can be skipped while the
            // properties container is still adjusted.
            var listDetailMax = m_listsSplitContainer.ClientSize.Width - PropertiesPanel2MinSize - m_listsSplitContainer.SplitterWidth;
            if (listDetailMax >= minDistance)
            {
                m_listsSplitContainer.SplitterDistance = Math.Clamp(
                    PropertiesSplitterDefaultDistance,
                    minDistance,
                    listDetailMax);
                m_listsSplitContainer.Panel1MinSize = PropertiesPanel1MinSize;
                m_listsSplitContainer.Panel2MinSize = PropertiesPanel2MinSize;
            }
        }

        private static void ConfigurePropertyEditorLabel(Label label, string text)
        {
            ArgumentNullException.ThrowIfNull(label);

            label.AutoSize = true;
            label.Text = text;
            // A top margin of 6 lowers the text within its row, and a bottom margin of 12
            // separates the row from the next editor row.
            label.Margin = new Padding(0, 6, 12, 12);
            label.Anchor = AnchorStyles.Left;
        }

        private void AboutDialogLogoAutoButton_Click(object? sender, EventArgs e)
        {
            // Restores a fixed relative path under Resources rather than an absolute one.
            m_aboutDialogLogoTextBox.Text = "Resources\\Flow.png";
        }

        private void AboutDialogLogoBrowseButton_Click(object? sender, EventArgs e)
        {
            // The starting folder is chosen in this order: the folder of the current logo path if
            // it exists, then the configuration folder if it exists, then the application base
            // directory. A relative logo path is checked against the process's current directory.
            var initialDirectory = Directory.Exists(m_configurationFolderTextBox.Text)
                ? m_configurationFolderTextBox.Text
                : AppContext.BaseDirectory;
            if (!string.IsNullOrWhiteSpace(m_aboutDialogLogoTextBox.Text))
            {
                var selectedDirectory = Path.GetDirectoryName(m_aboutDialogLogoTextBox.Text);
                if (!string.IsNullOrWhiteSpace(selectedDirectory) && Directory.Exists(selectedDirectory))
                {
                    initialDirectory = selectedDirectory;
                }
            }

            using var dialog = new OpenFileDialog
            {
                CheckFileExists = true,
                DereferenceLinks = true,
                Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|PNG files|*.png|JPEG files|*.jpg;*.jpeg|Bitmap files|*.bmp|GIF files|*.gif|All files|*.*",
                InitialDirectory = initialDirectory,
                Multiselect = false,
                Title = "Select the About dialog logo image"
            };

            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                m_aboutDialogLogoTextBox.Text = dialog.FileName;
            }
        }

        private void BrowseButton_Click(object? sender, EventArgs e)
        {
            var currentPath = m_configurationFolderTextBox.Text;
            using var folderBrowserDialog = new FolderBrowserDialog
            {
                Description = "Select the folder that stores Property-tools configuration files.",
                SelectedPath = Directory.Exists(currentPath) ? currentPath : AppContext.BaseDirectory,
                ShowNewFolderButton = true
            };

            if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
            {
                var selectedPath = folderBrowserDialog.SelectedPath;
                // The copy offer is made only when the choice really changes (compared
                // case-insensitively), the new folder exists and is empty, and the old folder
                // still exists.
                if (!string.Equals(currentPath, selectedPath, StringComparison.OrdinalIgnoreCase))
                {
                    if (Directory.Exists(selectedPath) &&
                        !Directory.EnumerateFileSystemEntries(selectedPath).Any() &&
                        Directory.Exists(currentPath))
                    {
                        var result = MessageBox.Show(
                            this,
                            "The selected folder is empty. Do you want to copy the configuration files from the current folder to the new one?",
                            "Copy Configuration",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                        if (result == DialogResult.Yes)
                        {
                            try
                            {
                                CopyDirectory(currentPath, selectedPath);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(
                                    this,
                                    "Error copying configuration: " + ex.Message,
                                    "Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                            }
                        }
                    }
                }

                // The text box takes the new path whether the copy was declined, skipped or
                // failed.
                m_configurationFolderTextBox.Text = selectedPath;
            }
        }

        /// <summary>
        /// Copies recursively and overwrites files of the same name; each subdirectory is created
        /// before its contents are copied into it.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), true);
            }

            foreach (var directory in Directory.GetDirectories(sourceDir))
            {
                var newDestDir = Path.Combine(destDir, Path.GetFileName(directory));
                Directory.CreateDirectory(newDestDir);
                CopyDirectory(directory, newDestDir);
            }
        }

        private void HelpButton_Click(object? sender, EventArgs e)
        {
            // Anything other than the default URL is an https address validated by
            // GetActiveHelpUrl and goes to the shell; the default URL instead opens the markdown
            // file for the active tab inside the app.
            var helpUrl = GetActiveHelpUrl();
            if (string.Equals(helpUrl, DefaultHelpUrl, StringComparison.Ordinal))
            {
                var helpFileName = GetActiveHelpFileName();
                using var helpDialog = new ConfigurationHelpDialog("Help: " + Path.GetFileNameWithoutExtension(helpFileName), ConfigurationHelpDialog.ReadHelpText(helpFileName), m_currentColors);
                helpDialog.ShowDialog(this);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo { FileName = helpUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failures are written only to debug output, so the user sees no error if the
                // browser cannot start.
                Debug.WriteLine($"Property-tools: could not open help URL {helpUrl}: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts a branding HelpUrl only if, after trimming, it is not blank, not "default" (any
        /// case), and an absolute URI with the https scheme. For example, an http address or a
        /// relative path falls back to the default. Any exception from loading the branding
        /// configuration also gives the default.
        /// </summary>
        private static string GetActiveHelpUrl()
        {
            try
            {
                var branding = FlowBrandingStore.Load();
                var configuredHelpUrl = branding?.HelpUrl?.Trim();
                if (!string.IsNullOrWhiteSpace(configuredHelpUrl) &&
                    !string.Equals(configuredHelpUrl, "default", StringComparison.OrdinalIgnoreCase) &&
                    Uri.TryCreate(configuredHelpUrl, UriKind.Absolute, out var uri) &&
                    string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    return configuredHelpUrl;
                }
            }
            catch
            {
                // Fall back to the built-in manual URL if the branding configuration is unavailable.
            }

            return DefaultHelpUrl;
        }

        /// <summary>
        /// Module tabs are checked first, by exact key match on Item1, and take their help name
        /// from the settings control in Item4. Built-in tabs follow, and any other key is used as
        /// it stands. Spaces are removed before adding .md.
        /// </summary>
        private string GetActiveHelpFileName()
        {
            foreach (var tab in m_moduleTabs)
            {
                if (string.Equals(tab.Item1, m_activeTabKey, StringComparison.Ordinal))
                {
                    return GetModuleHelpFileName(tab.Item4, tab.Item1);
                }
            }

            var pageName = m_activeTabKey switch
            {
                GeneralTabKey => GeneralTabKey,
                ColourTabKey => ColourTabKey,
                PropertiesTabKey => PropertiesTabKey,
                ListsTabKey => ListsTabKey,
                DocCategoryTabKey => DocCategoryTabKey,
                GroupsTabKey => GroupsTabKey,
                OtherTabKey => "Drawing",
                _ => m_activeTabKey
            };

            return pageName.Replace(" ", string.Empty, StringComparison.Ordinal) + ".md";
        }

        /// <summary>
        /// The first namespace segment of the control's type is used only for the ILogicModule
        /// check. The file name otherwise comes from the tab key with any "::" suffix dropped, so
        /// "My Module::Extra" gives "MyModule.md". A control whose type is named
        /// AutoSizeSettingsPage always gets AutoSize.md.
        /// </summary>
        private static string GetModuleHelpFileName(Control? settingsControl, string tabKey)
        {
            var rootNamespace = settingsControl?.GetType().Namespace?.Split('.').FirstOrDefault();
            var moduleName = rootNamespace ?? tabKey;
            if (string.Equals(moduleName, "ILogicModule", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(tabKey, "iLogic", StringComparison.OrdinalIgnoreCase))
            {
                return "iLogicRules.md";
            }

            var currentTabKey = tabKey;
            var separatorIndex = currentTabKey.IndexOf("::", StringComparison.Ordinal);
            if (separatorIndex >= 0)
            {
                currentTabKey = currentTabKey.Substring(0, separatorIndex);
            }

            if (settingsControl?.GetType().Name == "AutoSizeSettingsPage")
            {
                return "AutoSize.md";
            }

            return currentTabKey.Replace(" ", string.Empty, StringComparison.Ordinal) + ".md";
        }

        private void UpdateLogFolderLinkLabel()
        {
            var enabled = m_enableLoggingCheckBox.Checked;
            m_logFolderLinkLabel.Visible = enabled;
            // The label text is refreshed only while logging is enabled; when hidden it keeps its
            // last text.
            if (enabled)
            {
                var folder = Path.GetDirectoryName(PropertyToolsLog.LogFilePath) ?? string.Empty;
                m_logFolderLinkLabel.Text = "Log folder: " + folder;
            }
        }

        private void LogFolderLinkLabel_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                var folder = Path.GetDirectoryName(PropertyToolsLog.LogFilePath) ?? string.Empty;
                // Explorer is started only for an existing folder; otherwise the click does
                // nothing.
                if (Directory.Exists(folder))
                {
                    Process.Start("explorer.exe", folder);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Property-tools: could not open log folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Every colour dictionary and table row is cleared before anything else, so a null or
        /// empty list leaves an empty table with no stale keys. Each category's trimmed name (empty
        /// if null) becomes its key. Two categories with the same trimmed name share one key, and
        /// the later category's controls replace the earlier ones in the lookups.
        /// </summary>
        private void RebuildColourRows(IReadOnlyList<DocumentCategoryDefinition>? categories)
        {
            m_colourPreviewBorderPanels.Clear();
            m_colourPreviewPanels.Clear();
            m_colourDefaultButtons.Clear();
            m_colourValueLabels.Clear();
            m_selectedColours.Clear();
            m_selectedDarkColours.Clear();
            m_colourKeyIndex.Clear();
            m_colourTablePanel.Controls.Clear();
            m_colourTablePanel.RowStyles.Clear();
            m_colourTablePanel.RowCount = 0;

            if (categories == null || categories.Count == 0)
            {
                return;
            }

            for (var i = 0; i < categories.Count; i++)
            {
                var cat = categories[i];
                var key = (cat.Name ?? string.Empty).Trim();
                // Populate selected colours: prefer explicit light/dark fields,
                // fall back to the legacy AccentColor so existing configs load correctly.
                m_selectedColours[key] = cat.LightAccentColor ?? cat.AccentColor;
                m_selectedDarkColours[key] = cat.DarkAccentColor ?? cat.AccentColor;
                // The row position becomes the index that GetDefaultColour uses to pick a theme
                // default, so reordering categories changes their defaults.
                m_colourKeyIndex[key] = i;
                AddColourRow(
                    m_colourTablePanel,
                    i,
                    cat.Name,
                    key,
                    "Selects the accent colour for '" + cat.Name + "' documents.");
            }

            // Legacy colours are inferred only when no category has any of the three colour fields
            // set; if even one category is coloured, the others stay on theme defaults.
            var allUncoloured = categories.All(c => c.AccentColor == null && c.LightAccentColor == null && c.DarkAccentColor == null);
            if (allUncoloured)
            {
                foreach (var cat in categories)
                {
                    var key = (cat.Name ?? string.Empty).Trim();
                    var legacyColor = InferLegacyColorForCategory(cat);
                    // A null legacy colour leaves the entry null, which means theme default.
                    if (legacyColor.HasValue)
                    {
                        m_selectedColours[key] = legacyColor;
                        m_selectedDarkColours[key] = legacyColor;
                    }
                }
            }

            // Theme colours are applied to the new rows only once the window handle exists; before
            // that the rows are left as created.
            if (IsHandleCreated)
            {
                ApplyThemeToControl(m_colourTablePanel);
            }

            UpdateColourPreviews();
        }

        /// <summary>
        /// Clones each category from the category control so those definitions are not changed,
        /// then fills in both colours from the maps; a key missing from a map gives null.
        /// </summary>
        private IReadOnlyList<DocumentCategoryDefinition> BuildCategoriesWithColours()
        {
            var baseCategories = m_docCategoryControl.GetCategories();
            var result = new List<DocumentCategoryDefinition>(baseCategories.Count);
            foreach (var cat in baseCategories)
            {
                var updated = cat.Clone();
                var key = (cat.Name ?? string.Empty).Trim();
                m_selectedColours.TryGetValue(key, out var lightColor);
                m_selectedDarkColours.TryGetValue(key, out var darkColor);
                // Store both light and dark colours explicitly.
                updated.LightAccentColor = lightColor;
                updated.DarkAccentColor = darkColor;
                // Keep legacy AccentColor in sync only when both are the same (no light/dark distinction needed);
                // otherwise clear it so only the explicit values are used.
                updated.AccentColor = lightColor == darkColor ? lightColor : null;
                result.Add(updated);
            }

            return result;
        }

        /// <summary>
        /// Only the first rule whose SourceType is "File extension" (any case) decides. Its
        /// lowercased value selects the matching legacy field, and a null or unmatched value gives
        /// m_legacyOtherColor. A category with no rules, or no such rule, also gets
        /// m_legacyOtherColor.
        /// </summary>
        private Nullable<Color> InferLegacyColorForCategory(DocumentCategoryDefinition cat)
        {
            if (cat.Rules == null || cat.Rules.Count == 0)
            {
                return m_legacyOtherColor;
            }

            foreach (var rule in cat.Rules)
            {
                if (!string.Equals(rule.SourceType, "File extension", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return rule.Value?.ToLowerInvariant() switch
                {
                    "iam" => m_legacyAssemblyColor,
                    "ipt" => m_legacyPartColor,
                    "idw/dwg" => m_legacyDrawingColor,
                    _ => m_legacyOtherColor
                };
            }

            return m_legacyOtherColor;
        }

        /// <summary>
        /// Adds one five-column row: name, preview swatch, select button, default button and value
        /// text. Both buttons carry the colour key in Tag so the shared click handlers know which
        /// entry to change. A blank display name or key throws, so a category whose name is blank
        /// fails here.
        /// </summary>
        private void AddColourRow(
            TableLayoutPanel layout,
            int rowIndex,
            string displayName,
            string colourKey,
            string selectDescription)
        {
            ArgumentNullException.ThrowIfNull(layout);
            ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
            ArgumentException.ThrowIfNullOrWhiteSpace(colourKey);

            var label = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Text = displayName,
                Margin = new Padding(0, 6, 12, 6)
            };

            // The outer panel's 1-pixel padding shows its back colour as a border around the
            // docked inner preview.
            var previewBorderPanel = new Panel
            {
                Size = new Size(62, 28),
                Margin = new Padding(0, 0, 12, 0),
                Padding = new Padding(1)
            };

            var previewPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            previewBorderPanel.Controls.Add(previewPanel);

            var selectButton = new Button
            {
                AutoSize = true,
                Text = "Select colour...",
                Margin = new Padding(0, 0, 8, 0),
                Tag = colourKey,
                AccessibleName = "Select " + displayName + " colour",
                AccessibleDescription = selectDescription
            };
            selectButton.Click += SelectColourButton_Click;

            var defaultButton = new Button
            {
                AutoSize = true,
                Text = "Use theme default",
                Margin = new Padding(0, 0, 12, 0),
                Tag = colourKey,
                AccessibleName = "Use theme default for " + displayName,
                AccessibleDescription = "Restores the default theme colour for " + displayName + "."
            };
            defaultButton.Click += DefaultColourButton_Click;

            var valueLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 0, 6)
            };

            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(label, 0, rowIndex);
            layout.Controls.Add(previewBorderPanel, 1, rowIndex);
            layout.Controls.Add(selectButton, 2, rowIndex);
            layout.Controls.Add(defaultButton, 3, rowIndex);
            layout.Controls.Add(valueLabel, 4, rowIndex);

            m_colourPreviewBorderPanels[colourKey] = previewBorderPanel;
            m_colourPreviewPanels[colourKey] = previewPanel;
            m_colourDefaultButtons[colourKey] = defaultButton;
            m_colourValueLabels[colourKey] = valueLabel;

            // Existing selections are kept; only a key with no entry is seeded with null, meaning
            // theme default.
            if (!m_selectedColours.ContainsKey(colourKey))
            {
                m_selectedColours[colourKey] = null;
            }
        }

        private void DefaultColourButton_Click(object? sender, EventArgs e)
        {
            if (sender is not Button button || button.Tag is not string colourKey)
            {
                return;
            }

            // Setting the entry to null, rather than removing it, still makes the row fall back to
            // the theme default.
            GetActiveSelectedColours()[colourKey] = null;
            UpdateColourPreview(colourKey);
        }

        private void ResetAllColoursButton_Click(object? sender, EventArgs e)
        {
            // Only the map for the current light or dark mode is cleared; the other mode's choices
            // are kept.
            foreach (var colourKey in m_colourPreviewPanels.Keys)
            {
                GetActiveSelectedColours()[colourKey] = null;
            }

            UpdateColourPreviews();
        }

        private Color GetDefaultColour(string colourKey)
        {
            // An unknown key falls back to index 0 and so gets the first category's default
            // colour.
            var index = m_colourKeyIndex.TryGetValue(colourKey, out var idx) ? idx : 0;
            var isDark = IsDarkColourModeSelected();
            return ThemeHelper.GetCategoryDefaultColor(index, isDark);
        }

        private Color GetSelectedOrDefaultColour(string colourKey)
        {
            var colours = GetActiveSelectedColours();
            return colours.TryGetValue(colourKey, out var selected) && selected.HasValue
                ? selected.Value
                : GetDefaultColour(colourKey);
        }

        private bool IsDarkColourModeSelected()
        {
            // Index 1 of the mode combo box means dark; any other index, including -1 for no
            // selection, counts as light.
            return m_colourModeComboBox.SelectedIndex == 1;
        }

        /// <summary>
        /// On a background with brightness of 0.5 or more the plain border colour is used.
        /// Otherwise the border is moved 45% toward the surface colour. For example, a border of
        /// 100 and a surface of 40 per channel gives 100 × 0.55 + 40 × 0.45 = 73.
        /// </summary>
        private Color GetTabOutlineColor()
        {
            if (m_currentColors.Background.GetBrightness() >= 0.5f)
            {
                return m_currentColors.Border;
            }

            return Blend(m_currentColors.Border, m_currentColors.SurfaceBackground, 0.45f);
        }

        private void SelectColourButton_Click(object? sender, EventArgs e)
        {
            if (sender is not Button button || button.Tag is not string colourKey)
            {
                return;
            }

            using var colorDialog = new ColorDialog
            {
                AllowFullOpen = true,
                FullOpen = true,
                Color = GetSelectedOrDefaultColour(colourKey)
            };

            if (colorDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            GetActiveSelectedColours()[colourKey] = colorDialog.Color;
            UpdateColourPreview(colourKey);
        }

        /// <summary>
        /// The default button is enabled only when the active map holds a non-null colour for the
        /// key. The label shows the mode and whether the colour is chosen or the default, as in
        /// "Dark selected: #1E90FF". When the key is missing, TryGetValue leaves explicitColour
        /// null, which gives the default wording.
        /// </summary>
        private void UpdateColourPreview(string colourKey)
        {
            var selected = GetSelectedOrDefaultColour(colourKey);
            var selectedColours = GetActiveSelectedColours();
            var modeName = IsDarkColourModeSelected() ? "Dark" : "Light";

            // The colour-row dictionaries are indexed directly here, so the key must have been
            // registered by AddColourRow.
            m_colourPreviewBorderPanels[colourKey].BackColor = m_currentColors.Border;
            m_colourPreviewPanels[colourKey].BackColor = selected;
            m_colourDefaultButtons[colourKey].Enabled = selectedColours.TryGetValue(colourKey, out var explicitColour) && explicitColour.HasValue;
            m_colourValueLabels[colourKey].Text = explicitColour.HasValue
                ? $"{modeName} selected: #{selected.R:X2}{selected.G:X2}{selected.B:X2}"
                : $"{modeName} default: #{selected.R:X2}{selected.G:X2}{selected.B:X2}";
            m_colourValueLabels[colourKey].ForeColor = m_currentColors.LabelText;
            m_colourValueLabels[colourKey].BackColor = m_currentColors.SurfaceBackground;
        }

        private void UpdateColourPreviews()
        {
            foreach (var colourKey in m_colourPreviewPanels.Keys)
            {
                UpdateColourPreview(colourKey);
            }
        }

        /// <summary>
        /// Mixes each RGB channel linearly, with amount clamped to 0–1: 0 returns first and 1
        /// returns second. For example, 200 and 100 at 0.25 give 175. The result is always fully
        /// opaque because FromArgb is given only three channels.
        /// </summary>
        private static Color Blend(Color first, Color second, double amount)
        {
            var safeAmount = Math.Clamp(amount, 0d, 1d);
            return Color.FromArgb(
                (int)Math.Round(first.R * (1d - safeAmount) + second.R * safeAmount),
                (int)Math.Round(first.G * (1d - safeAmount) + second.G * safeAmount),
                (int)Math.Round(first.B * (1d - safeAmount) + second.B * safeAmount));
        }
    }
}
