/*
 * Builds a modal WinForms dialog that shows one of two kinds of content. About mode shows
 * markdown, then version and licence sections, and adds an update-check button; Donation mode
 * shows only donation markdown. Markdown comes from files looked up in the configuration folder
 * and then beside the add-in, with built-in fallback text. MarkdownRenderer reports each link's
 * character range back through a callback, and the mouse handlers use those ranges to hover-colour
 * and open links. Any rebuild of the text must reset the stored ranges and the hover index
 * together. The update button refreshes the manifest service, rebuilds the text and shows a second
 * modal summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Properties;
using PropertyTools.Utilities;

namespace PropertyTools.UI;

internal sealed class AboutDialog : Form
{
    /// <summary>
    /// Chooses which content, title, icon and buttons the dialog gets. It is fixed for the dialog's
    /// lifetime.
    /// </summary>
    private enum ContentMode { About, Donation }

    private readonly ContentMode m_contentMode;
    private readonly RichTextBox m_contentTextBox;
    /// <summary>
    /// Configured and added to the layout only in About mode. In Donation mode it is created but
    /// never shown.
    /// </summary>
    private readonly Button m_checkForUpdatesButton;
    // Tuples of (start, length, url)
    private readonly List<(int Start, int Length, string Url)> m_markdownLinks = new();
    /// <summary>
    /// Index into m_markdownLinks of the link currently drawn in the hover colour, or -1 when none
    /// is.
    /// </summary>
    private int m_hoveredMarkdownLinkIndex = -1;

    /// <summary>
    /// Public entry point, which always opens in About mode.
    /// </summary>
    public AboutDialog() : this(ContentMode.About)
    {
    }

    /// <summary>
    /// Private so Donation mode can only be reached through ShowDonationDialog. Both controls must
    /// exist before InitializeComponents, because that method configures them and renders content
    /// into the text box.
    /// </summary>
    private AboutDialog(ContentMode contentMode)
    {
        m_contentMode = contentMode;
        m_contentTextBox = new RichTextBox();
        m_checkForUpdatesButton = new Button();
        InitializeComponents();
    }

    /// <summary>
    /// Shows the donation variant modally. The using disposes the form once ShowDialog returns.
    /// </summary>
    internal static void ShowDonationDialog(IWin32Window? owner = null)
    {
        using var dialog = new AboutDialog(ContentMode.Donation);

        // Without an owner the dialog is shown unparented. With one it is modal to and centred on
        // that window.
        if (owner is null)
        {
            dialog.ShowDialog();
            return;
        }

        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Builds a three-row layout: banner, content and buttons. It renders the initial content after
    /// the text box handlers are attached.
    /// </summary>
    private void InitializeComponents()
    {
        Text = GetDialogTitle();
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(940, 620);
        MinimumSize = new Size(760, 520);

        // The colour set and the dark-mode flag are read once here. Dark mode forces the banner
        // and button panel to black instead of the theme colours.
        var baseColors = ThemeHelper.GetDialogColors();
        var isDarkMode = ThemeHelper.IsDialogDarkMode();
        var buttonPanelBackground = isDarkMode ? Color.Black : baseColors.ButtonPanelBackground;
        var logoImage = LoadLogoImage(isDarkMode);

        BackColor = baseColors.FormBackground;
        TrySetDialogIcon();

        var rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        // The banner row is 182 px only when a logo loaded. Otherwise it collapses to 0 so the
        // content starts at the top.
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, logoImage is not null ? 182F : 0F));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));

        var bannerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = isDarkMode ? Color.Black : baseColors.ContentBackground,
            Padding = new Padding(0)
        };

        if (logoImage is not null)
        {
            var bannerPictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = isDarkMode ? Color.Black : baseColors.ContentBackground,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = logoImage
            };

            bannerPanel.Controls.Add(bannerPictureBox);
        }

        var contentHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = baseColors.ContentBackground,
            Padding = new Padding(18, 18, 18, 10)
        };

        m_contentTextBox.ReadOnly = true;
        m_contentTextBox.BorderStyle = BorderStyle.None;
        m_contentTextBox.BackColor = baseColors.ContentBackground;
        m_contentTextBox.ForeColor = baseColors.ContentForeground;
        m_contentTextBox.Font = new Font("Segoe UI", 10F);
        m_contentTextBox.Dock = DockStyle.Fill;
        m_contentTextBox.ScrollBars = RichTextBoxScrollBars.Vertical;
        // DetectUrls covers bare URLs through LinkClicked. Markdown-style links are instead
        // tracked in m_markdownLinks and handled by the mouse handlers below.
        m_contentTextBox.DetectUrls = true;
        m_contentTextBox.LinkClicked += ContentTextBox_LinkClicked;
        m_contentTextBox.MouseLeave += ContentTextBox_MouseLeave;
        m_contentTextBox.MouseMove += ContentTextBox_MouseMove;
        m_contentTextBox.MouseUp += ContentTextBox_MouseUp;
        // Runs after the handlers are attached and before the text box is parented. Content is
        // therefore present as soon as the form is shown.
        SetContentText();

        contentHost.Controls.Add(m_contentTextBox);

        // RightToLeft flow makes the first button added (OK) sit at the far right. Buttons added
        // later go to its left.
        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 18, 10),
            BackColor = buttonPanelBackground
        };

        var okButton = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            MinimumSize = new Size(92, 30),
            Margin = new Padding(0),
            AccessibleName = "Close About dialog",
            AccessibleDescription = "Closes the About dialog."
        };

        ApplyThemeToButton(okButton, baseColors);
        buttonPanel.Controls.Add(okButton);

        if (m_contentMode == ContentMode.About)
        {
            m_checkForUpdatesButton.Text = "Check for updates";
            m_checkForUpdatesButton.AutoSize = true;
            m_checkForUpdatesButton.MinimumSize = new Size(140, 30);
            // The 8 px right margin separates this button from the OK button to its right.
            m_checkForUpdatesButton.Margin = new Padding(0, 0, 8, 0);
            m_checkForUpdatesButton.AccessibleName = "Check for updates";
            m_checkForUpdatesButton.AccessibleDescription = "Downloads the signed update manifest and refreshes the version information.";
            m_checkForUpdatesButton.Click += CheckForUpdatesButton_Click;
            ApplyThemeToButton(m_checkForUpdatesButton, baseColors);
            buttonPanel.Controls.Add(m_checkForUpdatesButton);
        }

        // The banner panel is added only with a logo. Without one, row 0 stays empty at zero
        // height.
        if (logoImage is not null)
        {
            rootLayout.Controls.Add(bannerPanel, 0, 0);
        }

        rootLayout.Controls.Add(contentHost, 0, 1);
        rootLayout.Controls.Add(buttonPanel, 0, 2);
        Controls.Add(rootLayout);

        // OK serves as both accept and cancel button, so Enter and Esc both close the dialog.
        AcceptButton = okButton;
        CancelButton = okButton;
    }

    /// <summary>
    /// Called from the update handler before and after the refresh completes, so each call re-reads
    /// the service's current status.
    /// </summary>
    private void RefreshContentText()
    {
        SetContentText();
    }

    /// <summary>
    /// Rebuilds all text from scratch. The link ranges and hover index are reset together with the
    /// text, because the old offsets would point into the cleared content. Markdown is appended
    /// first and the plain sections after it, so the recorded link offsets stay valid.
    /// </summary>
    private void SetContentText()
    {
        m_contentTextBox.Clear();
        m_markdownLinks.Clear();
        m_hoveredMarkdownLinkIndex = -1;
        if (m_contentMode == ContentMode.Donation)
        {
            AppendMarkdownContent(m_contentTextBox, LoadDonationMarkdown());
        }
        else
        {
            AppendMarkdownContent(m_contentTextBox, LoadAboutMarkdown());
            AppendPlainTextContent(m_contentTextBox, BuildVersionSection() + BuildLicenseSection());
        }
        // Collapses the selection to the start, so the view opens at the top with nothing
        // highlighted.
        m_contentTextBox.Select(0, 0);
        m_contentTextBox.SelectionLength = 0;
    }

    /// <summary>
    /// Donation mode uses a resource string. About mode composes "About ", the ribbon tab name, "
    /// v" and the display version.
    /// </summary>
    private string GetDialogTitle()
    {
        return m_contentMode == ContentMode.Donation
            ? Resources.DonationDialog_Title
            : "About " + PropertyToolsConfigurationStore.GetRibbonTabName() + " v" + BuildVersionInfo.DisplayVersion;
    }

    /// <summary>
    /// Tries the logo path from the configuration first, then the theme-specific branding logo. A
    /// configured path that fails to load falls through to branding. A branding path that fails
    /// returns null, and the banner row is then collapsed.
    /// </summary>
    internal static Image? LoadLogoImage(bool isDarkMode)
    {
        var configuredLogoPath = ResolveConfiguredLogoPath();
        if (!string.IsNullOrWhiteSpace(configuredLogoPath) && TryLoadConfiguredLogo(configuredLogoPath) is Image configuredLogo)
        {
            return configuredLogo;
        }

        var branding = FlowBrandingStore.Load();
        var brandingPath = FlowBrandingStore.ResolveToAbsolutePath(isDarkMode ? branding.LogoDarkPath : branding.LogoLightPath);
        if (!string.IsNullOrWhiteSpace(brandingPath))
        {
            return TryLoadConfiguredLogo(brandingPath);
        }

        return null;
    }

    /// <summary>
    /// Resolves the configured logo setting to a file path. A rooted value is returned unchanged. A
    /// relative value is used under the configuration folder only if the file exists there;
    /// otherwise it is combined with the add-in directory without an existence check. For example,
    /// "logo.png" with no such file in the configuration folder becomes "logo.png" in the add-in
    /// folder. Read or parse failures are logged and give an empty string.
    /// </summary>
    private static string ResolveConfiguredLogoPath()
    {
        try
        {
            var configuration = PropertyToolsConfigurationStore.Load();
            if (string.IsNullOrWhiteSpace(configuration.AboutDialogLogoPath))
            {
                return string.Empty;
            }

            var configuredPath = configuration.AboutDialogLogoPath.Trim();
            if (Path.IsPathRooted(configuredPath))
            {
                return configuredPath;
            }

            if (!string.IsNullOrWhiteSpace(configuration.ConfigurationFolderPath))
            {
                var mirroredPath = Path.Combine(configuration.ConfigurationFolderPath, configuredPath);
                if (File.Exists(mirroredPath))
                {
                    return mirroredPath;
                }
            }

            return Path.Combine(GetAddInDirectory(), configuredPath);
        }
        catch (IOException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog logo configuration read failed.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog logo configuration read failed.", exception);
        }
        catch (System.Xml.XmlException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog logo configuration read failed.", exception);
        }
        catch (InvalidOperationException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog logo configuration read failed.", exception);
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses the directory of the executing assembly. It falls back to the app base directory when
    /// GetDirectoryName returns null.
    /// </summary>
    private static string GetAddInDirectory()
    {
        var location = Assembly.GetExecutingAssembly().Location;
        return Path.GetDirectoryName(location) ?? AppContext.BaseDirectory;
    }

    /// <summary>
    /// FileShare.ReadWrite lets the file open even if another process holds it for writing. The
    /// pixels are copied into a new Bitmap, because an Image from FromStream depends on its stream,
    /// and the stream is disposed when this method returns.
    /// </summary>
    private static Image LoadAndCropLogo(string candidateFile)
    {
        using var stream = new FileStream(candidateFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var loaded = Image.FromStream(stream);
        using var bitmap = new Bitmap(loaded);
        return CropDarkBorder(bitmap);
    }

    /// <summary>
    /// Returns null rather than throwing. A missing file is logged as not found, and load errors
    /// are logged. GDI+ reports unreadable or unsupported image data as ArgumentException or
    /// OutOfMemoryException, which is why both are caught.
    /// </summary>
    private static Image? TryLoadConfiguredLogo(string configuredLogoPath)
    {
        if (!File.Exists(configuredLogoPath))
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog configured logo file was not found: " + configuredLogoPath);
            return null;
        }

        try
        {
            return LoadAndCropLogo(configuredLogoPath);
        }
        catch (IOException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog configured logo load failed.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog configured logo load failed.", exception);
        }
        catch (ArgumentException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog configured logo load failed.", exception);
        }
        catch (OutOfMemoryException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog configured logo load failed.", exception);
        }

        return null;
    }

    /// <summary>
    /// Finds the bounding box of all pixels that are not near-black, then crops to it with a 12 px
    /// margin clamped to the image edges. Example: a 100x50 image whose lit pixels span x 20..79
    /// and y 10..39 gives LTRB (8, 0, 92, 50), a crop of 84x50. The top clamps at 0 and the bottom
    /// at the height.
    /// </summary>
    private static Image CropDarkBorder(Bitmap source)
    {
        var minX = source.Width;
        var minY = source.Height;
        var maxX = -1;
        var maxY = -1;

        for (var y = 0; y < source.Height; y++)
        {
            for (var x = 0; x < source.Width; x++)
            {
                // Treat any pixel with meaningful light content (not purely black) as part of the layout
                var pixel = source.GetPixel(x, y);
                // A pixel counts as dark only when all three channels are at or below 28. Alpha is
                // not checked.
                var isDark = pixel.R <= 28 && pixel.G <= 28 && pixel.B <= 28;
                if (isDark)
                {
                    continue;
                }

                if (x < minX)
                {
                    minX = x;
                }

                if (y < minY)
                {
                    minY = y;
                }

                if (x > maxX)
                {
                    maxX = x;
                }

                if (y > maxY)
                {
                    maxY = y;
                }
            }
        }

        // If nothing was found (all black) just clone it
        if (maxX < minX || maxY < minY)
        {
            return (Image)source.Clone();
        }

        // Small padding so corners are not clipped
        var pad = 12;
        var cropRect = Rectangle.FromLTRB(
            Math.Max(0, minX - pad),
            Math.Max(0, minY - pad),
            Math.Min(source.Width, maxX + pad + 1),
            Math.Min(source.Height, maxY + pad + 1));

        // FromLTRB's right and bottom are exclusive, hence the +1 on the max coordinates.
        return source.Clone(cropRect, source.PixelFormat);
    }

    /// <summary>
    /// Draws a 1200x360 banner on a new bitmap that the caller owns and must dispose. The brushes,
    /// fonts and pen are disposed by the usings when the method returns.
    /// </summary>
    internal static Image CreateFallbackBannerImage()
    {
        var bitmap = new Bitmap(1200, 360);
        using var graphics = Graphics.FromImage(bitmap);
        using var background = new SolidBrush(Color.FromArgb(7, 5, 3));
        using var gold = new SolidBrush(Color.FromArgb(248, 184, 26));
        using var text = new SolidBrush(Color.WhiteSmoke);
        using var titleFont = new Font("Segoe UI", 70, FontStyle.Bold, GraphicsUnit.Pixel);
        using var smallFont = new Font("Segoe UI", 28, FontStyle.Bold, GraphicsUnit.Pixel);
        // A 34 px pen with square caps, so the ends of the polyline drawn below are squared off.
        using var train = new Pen(Color.WhiteSmoke, 34)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Square,
            EndCap = System.Drawing.Drawing2D.LineCap.Square
        };

        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        graphics.FillRectangle(background, 0, 0, bitmap.Width, bitmap.Height);

        var leftGold = new[]
        {
            new Point(180, 72),
            new Point(180, 286),
            new Point(240, 286),
            new Point(240, 150),
            new Point(430, 286),
            new Point(430, 228)
        };
        graphics.FillPolygon(gold, leftGold);

        var rightGold = new[]
        {
            new Point(1020, 72),
            new Point(1020, 286),
            new Point(960, 286),
            new Point(960, 150),
            new Point(720, 286),
            new Point(720, 228)
        };
        graphics.FillPolygon(gold, rightGold);

        graphics.DrawLines(train, new[]
        {
            new Point(500, 218),
            new Point(500, 136),
            new Point(630, 86),
            new Point(760, 162)
        });

        graphics.DrawString("PROPERTY-TOOLS", titleFont, text, 78F, 250F);
        graphics.DrawString("Inventor Add-in", smallFont, gold, 486F, 28F);

        return bitmap;
    }

    /// <summary>
    /// Matches markdown links of the form [text](target): group 1 is the link text with no ']',
    /// group 2 is the target with no ')'. It is static and compiled, so it is built once and
    /// shared.
    /// </summary>
    private static readonly Regex s_markdownLinkRegex = new(
        @"\[([^\]]+)\]\(([^\)]+)\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Loads the about markdown, or built-in fallback text when no file resolves. The donation text
    /// is appended only in the Freeware or Donation working state, and never in Freeware when a
    /// core or reseller licence has expired. Other states return the about text alone.
    /// </summary>
    private static string LoadAboutMarkdown()
    {
        var markdownPath = ResolveAboutMarkdownPath();
        var markdown = !string.IsNullOrWhiteSpace(markdownPath) && File.Exists(markdownPath)
            ? File.ReadAllText(markdownPath)
            : "# Property-tools\n\nProperty-tools for Autodesk Inventor.\n\n- Ribbon tab: Property-tools\n- Panel: Property Panel";

        var workingState = LicenseHelper.CurrentWorkingState;

        if (workingState is not (AddonWorkingState.Freeware or AddonWorkingState.Donation))
            return markdown;

        if (workingState == AddonWorkingState.Freeware && LicenseHelper.HasExpiredCoreOrResellerLicense)
            return markdown;

        // LoadDonationMarkdown always returns text, falling back when the file is absent. The
        // whitespace check therefore only matters for a donation file that is blank. The two parts
        // are joined by one blank line.
        var donation = LoadDonationMarkdown();
        return string.IsNullOrWhiteSpace(donation)
            ? markdown
            : markdown.TrimEnd() + Environment.NewLine + Environment.NewLine
                + donation.TrimStart();
    }

    /// <summary>
    /// Uses a Donation.md resolved by ResolveResourceMarkdownPath, or short fallback text when none
    /// exists.
    /// </summary>
    private static string LoadDonationMarkdown()
    {
        var donationPath = ResolveResourceMarkdownPath("Donation.md");
        return !string.IsNullOrWhiteSpace(donationPath) && File.Exists(donationPath)
            ? File.ReadAllText(donationPath)
            : "# Support Property-tools\n\nProperty-tools is donationware.";
    }

    /// <summary>
    /// Delegates the lookup to AboutMarkdownResolver, passing File.Exists as the existence test.
    /// </summary>
    private static string ResolveAboutMarkdownPath()
    {
        var addInDirectory = GetAddInDirectory();
        var configurationDirectory = GetConfigurationDirectory();
        return AboutMarkdownResolver.ResolveMarkdownPath(
            addInDirectory,
            configurationDirectory,
            File.Exists);
    }

    /// <summary>
    /// Returns the first existing candidate: the configuration folder copy, then Resources under
    /// the add-in directory. It returns an empty string if neither exists. A blank configuration
    /// folder turns the first candidate into an empty string, which is skipped.
    /// </summary>
    private static string ResolveResourceMarkdownPath(string fileName)
    {
        var addInDirectory = GetAddInDirectory();
        var configurationDirectory = GetConfigurationDirectory();
        var candidatePaths = new[]
        {
            string.IsNullOrWhiteSpace(configurationDirectory) ? string.Empty : Path.Combine(configurationDirectory, fileName),
            Path.Combine(addInDirectory, "Resources", fileName)
        };

        foreach (var candidatePath in candidatePaths)
        {
            if (!string.IsNullOrWhiteSpace(candidatePath) && File.Exists(candidatePath))
            {
                return candidatePath;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the trimmed configuration folder, or an empty string when it is unset or the
    /// configuration can't be read. Read failures are logged, not thrown.
    /// </summary>
    private static string GetConfigurationDirectory()
    {
        try
        {
            return PropertyToolsConfigurationStore.Load().ConfigurationFolderPath?.Trim() ?? string.Empty;
        }
        catch (IOException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog markdown configuration read failed.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog markdown configuration read failed.", exception);
        }
        catch (System.Xml.XmlException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog markdown configuration read failed.", exception);
        }
        catch (InvalidOperationException exception)
        {
            PropertyToolsLog.Write("AboutDialog", "About dialog markdown configuration read failed.", exception);
        }

        return string.Empty;
    }

    /// <summary>
    /// Starts with two blank lines and a rule so it sits apart from the markdown above. The
    /// latest-release lines appear only once the update service holds a LatestAvailableUpdate.
    /// </summary>
    private static string BuildVersionSection()
    {
        var builder = new StringBuilder();

        builder.AppendLine();
        builder.AppendLine();
        builder.AppendLine("──────────────────────────────────────────────");
        builder.AppendLine("Version");
        builder.AppendLine();
        builder.AppendLine($"• Version:      {BuildVersionInfo.DisplayVersion}");
        builder.AppendLine($"• Update:       {NormalizeTelemetryUiText(UpdateManifestService.LastStatusMessage)}");

        var latestInfo = UpdateManifestService.LatestAvailableUpdate;
        if (latestInfo is not null)
        {
            builder.AppendLine();
            builder.AppendLine($"• Latest:       {latestInfo.LatestVersion}");
            builder.AppendLine($"• Released:     {latestInfo.ReleaseDate:yyyy-MM-dd}");
            builder.AppendLine($"• Message:      {NormalizeTelemetryUiText(latestInfo.Message)}");
            builder.AppendLine($"• Download:     {UpdateManifestService.GetActiveDownloadUrl()}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Turns a possibly multi-line value into one line. "\r\n" is replaced first so a CRLF pair
    /// becomes one space, not two. Example: "a\r\nb\n" becomes "a b". Null or blank input gives an
    /// empty string.
    /// </summary>
    private static string NormalizeInlineText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\n', ' ').Replace('\r', ' ').Trim();
    }

    /// <summary>
    /// Shortens the product name inside service messages. The longer phrase is replaced first,
    /// because after the bare-name replacement it would no longer match. Both replacements ignore
    /// case.
    /// </summary>
    private static string NormalizeTelemetryUiText(string? value)
    {
        var normalized = NormalizeInlineText(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        return normalized
            .Replace("Property-tools is newer than latest official version", "Flow is newer than the latest official version", StringComparison.OrdinalIgnoreCase)
            .Replace("Property-tools", "Flow", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Handles URLs found by DetectUrls. It is static so the update dialog's text box can share it.
    /// </summary>
    private static void ContentTextBox_LinkClicked(object? sender, LinkClickedEventArgs? e)
    {
        if (string.IsNullOrWhiteSpace(e?.LinkText))
        {
            return;
        }

        OpenLink(e.LinkText);
    }

    /// <summary>
    /// Hands the text to the shell, which opens it with the registered handler. Any failure is
    /// logged and swallowed so a bad link can't crash the host.
    /// </summary>
    private static void OpenLink(string linkText)
    {
        try
        {
            var startInfo = new ProcessStartInfo(linkText)
            {
                UseShellExecute = true
            };

            Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            PropertyToolsLog.Write("AboutDialog", "Could not open link from About dialog.", exception);
        }
    }

    /// <summary>
    /// An async void event handler, so every exception must be caught here. The button stays
    /// disabled while a check runs, so a second click can't start another. The text is refreshed
    /// right after the request starts and again once it finishes. The summary dialog appears only
    /// on success; on failure the text is refreshed with whatever status the service then holds.
    /// </summary>
    private async void CheckForUpdatesButton_Click(object? sender, EventArgs e)
    {
        try
        {
            m_checkForUpdatesButton.Enabled = false;
            // Sends the host application's display version, or an empty string when no host
            // application object is available.
            var refreshTask = UpdateManifestService.RefreshNowAsync(AddInServer.InventorApp?.SoftwareVersion.DisplayVersion ?? string.Empty);
            RefreshContentText();

            await refreshTask;

            RefreshContentText();
            ShowUpdateDialog(this);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("AboutDialog", "Manual update check failed.", ex);
            RefreshContentText();
        }
        finally
        {
            // Re-enables the button on every path, including a failed check.
            m_checkForUpdatesButton.Enabled = true;
        }
    }

    /// <summary>
    /// Same data as BuildVersionSection, without the rule or heading. TrimEnd drops the final line
    /// break so the text box ends on the last line.
    /// </summary>
    private static string BuildUpdateDialogText()
    {
        var builder = new StringBuilder();

        builder.AppendLine($"Update: {NormalizeTelemetryUiText(UpdateManifestService.LastStatusMessage)}");

        var latestInfo = UpdateManifestService.LatestAvailableUpdate;
        if (latestInfo is not null)
        {
            builder.AppendLine();
            builder.AppendLine($"Latest:   {latestInfo.LatestVersion}");
            builder.AppendLine($"Released: {latestInfo.ReleaseDate:yyyy-MM-dd}");
            builder.AppendLine($"Message:  {NormalizeTelemetryUiText(latestInfo.Message)}");
            builder.AppendLine($"Download: {UpdateManifestService.GetActiveDownloadUrl()}");
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds a fixed-size modal summary owned by the About dialog. Its text is built once when the
    /// dialog opens and is not refreshed. The using disposes the form after it closes.
    /// </summary>
    private static void ShowUpdateDialog(IWin32Window owner)
    {
        var baseColors = ThemeHelper.GetDialogColors();

        using var dialog = new Form
        {
            Text = "Flow updates",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(640, 260),
            MinimumSize = new Size(520, 220),
            BackColor = baseColors.FormBackground
        };

        var rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));

        var contentHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = baseColors.ContentBackground,
            Padding = new Padding(18)
        };

        var contentTextBox = new RichTextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = baseColors.ContentBackground,
            ForeColor = baseColors.ContentForeground,
            Font = new Font("Segoe UI", 10F),
            Dock = DockStyle.Fill,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            DetectUrls = true,
            Text = BuildUpdateDialogText()
        };
        // Shares the static URL handler, so detected links open the same way as in the About
        // dialog.
        contentTextBox.LinkClicked += ContentTextBox_LinkClicked;

        contentHost.Controls.Add(contentTextBox);

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 18, 10),
            BackColor = baseColors.ButtonPanelBackground
        };

        var okButton = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            MinimumSize = new Size(92, 30),
            Margin = new Padding(0),
            AccessibleName = "Close update dialog",
            AccessibleDescription = "Closes the Property-tools updates dialog."
        };

        ApplyThemeToButton(okButton, baseColors);
        buttonPanel.Controls.Add(okButton);

        rootLayout.Controls.Add(contentHost, 0, 0);
        rootLayout.Controls.Add(buttonPanel, 0, 1);
        dialog.Controls.Add(rootLayout);

        dialog.AcceptButton = okButton;
        dialog.CancelButton = okButton;
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Flat style with UseVisualStyleBackColor off is needed for BackColor and the FlatAppearance
    /// colours to take effect. Dark mode is re-read on each call rather than taken from colors.
    /// </summary>
    private static void ApplyThemeToButton(Button button, ThemeHelper.DialogColors colors)
    {
        if (button is null)
        {
            return;
        }

        var isDarkMode = ThemeHelper.IsDialogDarkMode();

        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = isDarkMode ? Color.FromArgb(62, 62, 64) : colors.ButtonPanelBackground;
        button.ForeColor = colors.ContentForeground;
        button.FlatAppearance.BorderColor = isDarkMode ? Color.FromArgb(110, 110, 110) : Color.FromArgb(188, 188, 188);
        button.FlatAppearance.MouseOverBackColor = isDarkMode ? Color.FromArgb(74, 74, 76) : Color.FromArgb(232, 232, 232);
        button.FlatAppearance.MouseDownBackColor = isDarkMode ? Color.FromArgb(54, 54, 56) : Color.FromArgb(220, 220, 220);
    }

    /// <summary>
    /// Flattens markdown to plain text. Links become "text (target)", for example "[Docs](docs.md)"
    /// becomes "Docs (docs.md)". Lines starting with # become a heading with a blank line after it,
    /// and one before it unless it comes first. Lines starting with "- " or "* " become "• "
    /// bullets. Backticks are stripped outside code fences. Fence lines are dropped and lines
    /// between them are kept as they are. The result is trimmed.
    /// </summary>
    private static string ConvertMarkdownToPlainText(string markdown)
    {
        var normalized = s_markdownLinkRegex.Replace(markdown, "$1 ($2)");
        var lines = normalized.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var builder = new StringBuilder();
        var inCodeBlock = false;

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();

            // Any line starting with three backticks toggles the fence state, so an unmatched
            // fence keeps every following line verbatim.
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                inCodeBlock = !inCodeBlock;
                continue;
            }

            if (inCodeBlock)
            {
                builder.AppendLine(line);
                continue;
            }

            if (line.StartsWith("#", StringComparison.Ordinal))
            {
                var heading = line.TrimStart('#', ' ');
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }

                builder.AppendLine(heading);
                builder.AppendLine();
                continue;
            }

            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                builder.Append("• ");
                builder.AppendLine(line[2..]);
                continue;
            }

            builder.AppendLine(line.Replace("`", string.Empty, StringComparison.Ordinal));
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Instance method because the renderer's link callback records into m_markdownLinks. Links are
    /// first drawn in the non-hover colour, and the hover logic later recolours them through the
    /// recorded ranges. Null or blank input is skipped.
    /// </summary>
    private void AppendMarkdownContent(RichTextBox textBox, string markdown)
    {
        if (textBox is null || string.IsNullOrWhiteSpace(markdown))
        {
            return;
        }

        var baseColors = ThemeHelper.GetDialogColors();
        var palette = new MarkdownRenderer.MarkdownPalette(
            baseColors.ContentBackground,
            baseColors.ContentForeground,
            baseColors.ButtonPanelBackground,
            GetMarkdownLinkColor(false));

        MarkdownRenderer.Render(
            textBox,
            markdown,
            palette,
            (start, length, url) => m_markdownLinks.Add((start, length, url)),
            supportsItalics: true,
            renderMarkupLinks: true);
    }

    /// <summary>
    /// Appends unparsed text in the content colours, so the bullet and rule characters of the
    /// version and licence sections appear exactly as written.
    /// </summary>
    private static void AppendPlainTextContent(RichTextBox textBox, string text)
    {
        if (textBox is null || string.IsNullOrEmpty(text))
        {
            return;
        }

        var baseColors = ThemeHelper.GetDialogColors();
        using var font = new Font("Segoe UI", 10F);
        MarkdownRenderer.AppendStyledText(textBox, text, font, baseColors.ContentForeground, baseColors.ContentBackground);
    }

    /// <summary>
    /// Recolours on link entry and exit and switches the cursor to a hand over a markdown link.
    /// UpdateMarkdownLinkHover does nothing when the hovered index has not changed, so frequent
    /// moves are cheap.
    /// </summary>
    private void ContentTextBox_MouseMove(object? sender, MouseEventArgs e)
    {
        var hoveredLinkIndex = GetMarkdownLinkIndexAt(e.Location);
        UpdateMarkdownLinkHover(hoveredLinkIndex);
        m_contentTextBox.Cursor = hoveredLinkIndex >= 0 ? Cursors.Hand : Cursors.IBeam;
    }

    private void ContentTextBox_MouseLeave(object? sender, EventArgs e)
    {
        UpdateMarkdownLinkHover(-1);
        m_contentTextBox.Cursor = Cursors.IBeam;
    }

    /// <summary>
    /// Opens markdown links on left-button release, found by hit-testing the recorded ranges. URLs
    /// found by DetectUrls go through LinkClicked instead.
    /// </summary>
    private void ContentTextBox_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (!TryGetMarkdownLinkAt(e.Location, out var linkUrl))
        {
            return;
        }

        OpenLink(linkUrl);
    }

    /// <summary>
    /// On false, linkUrl is null despite its non-nullable type, so callers must check the return
    /// value first.
    /// </summary>
    private bool TryGetMarkdownLinkAt(Point location, out string linkUrl)
    {
        var linkIndex = GetMarkdownLinkIndexAt(location);
        if (linkIndex >= 0)
        {
            linkUrl = m_markdownLinks[linkIndex].Url;
            return true;
        }

        linkUrl = null!;
        return false;
    }

    /// <summary>
    /// Maps the point to the nearest character, then does a linear scan for the first range
    /// containing it, with the end exclusive. Example: a link at Start 10 with Length 5 covers
    /// characters 10 to 14.
    /// </summary>
    private int GetMarkdownLinkIndexAt(Point location)
    {
        var charIndex = m_contentTextBox.GetCharIndexFromPosition(location);
        for (var index = 0; index < m_markdownLinks.Count; index++)
        {
            var link = m_markdownLinks[index];
            if (charIndex >= link.Start && charIndex < link.Start + link.Length)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Restores the previously hovered link to the normal colour before colouring the new one, so
    /// at most one link shows the hover colour. Passing -1 only clears.
    /// </summary>
    private void UpdateMarkdownLinkHover(int markdownLinkIndex)
    {
        if (markdownLinkIndex == m_hoveredMarkdownLinkIndex)
        {
            return;
        }

        if (m_hoveredMarkdownLinkIndex >= 0)
        {
            ApplyMarkdownLinkAppearance(m_hoveredMarkdownLinkIndex, false);
        }

        if (markdownLinkIndex >= 0)
        {
            ApplyMarkdownLinkAppearance(markdownLinkIndex, true);
        }

        m_hoveredMarkdownLinkIndex = markdownLinkIndex;
    }

    /// <summary>
    /// The bounds check guards against an index that no longer fits the list. Colour is applied by
    /// selecting the range, so the user's caret and selection are saved first and restored
    /// afterwards.
    /// </summary>
    private void ApplyMarkdownLinkAppearance(int markdownLinkIndex, bool isHovered)
    {
        if (markdownLinkIndex < 0 || markdownLinkIndex >= m_markdownLinks.Count)
        {
            return;
        }

        var link = m_markdownLinks[markdownLinkIndex];
        var oldStart = m_contentTextBox.SelectionStart;
        var oldLength = m_contentTextBox.SelectionLength;

        m_contentTextBox.Select(link.Start, link.Length);
        m_contentTextBox.SelectionColor = GetMarkdownLinkColor(isHovered);

        // Restore the selection so this feels like a read-only inline link.
        m_contentTextBox.Select(oldStart, oldLength);
    }

    /// <summary>
    /// Hover uses the system hot-track colour. Otherwise a lighter blue is used on dark themes and
    /// a darker blue on light themes.
    /// </summary>
    private static Color GetMarkdownLinkColor(bool isHovered)
    {
        if (isHovered)
        {
            return SystemColors.HotTrack;
        }

        return ThemeHelper.IsDialogDarkMode()
            ? Color.FromArgb(122, 193, 255)
            : Color.FromArgb(0, 102, 204);
    }

    /// <summary>
    /// Describes the licence in one of three branches: no valid licence, which prints the
    /// diagnostic lines indented; valid but expired; or active.
    /// </summary>
    private static string BuildLicenseSection()
    {
        var license = LicenseHelper.LastLoadedLicense;
        var builder = new System.Text.StringBuilder();
        builder.AppendLine();
        builder.AppendLine();
        builder.AppendLine("──────────────────────────────────────────────");
        builder.AppendLine("Licence");
        builder.AppendLine();

        // Maps the working state to a label by enum name. Licensed reads "Licence active", and any
        // unlisted state shows its enum name.
        var mode = LicenseHelper.CurrentWorkingState.ToString() switch
        {
            nameof(AddonWorkingState.Freeware) => "Freeware",
            nameof(AddonWorkingState.Donation) => "Donation",
            nameof(AddonWorkingState.Reseller) => "Reseller",
            nameof(AddonWorkingState.Licensed) => "Licence active",
            _ => LicenseHelper.CurrentWorkingState.ToString()
        };
        builder.AppendLine($"• Working state: {mode}");
        builder.AppendLine();

        if (!license.IsValid)
        {
            builder.AppendLine("• Status:       Freeware — no active licence");
            // Each line of the diagnostic message is left-trimmed and indented two spaces so it
            // sits under the status bullet.
            foreach (var line in LicenseHelper.LastDiagnosticMessage.Split('\n'))
                builder.AppendLine($"  {line.TrimStart()}");
        }
        else if (license.IsExpired)
        {
            builder.AppendLine("• Status:       Not Valid — Freeware mode active");
            builder.AppendLine($"• Licence holder: {license.Customer}");
            // The expiry line is printed only when the year is 2001 or later.
            if (license.ValidUntil.Year >= 2001)
                builder.AppendLine($"• Expired:      {license.ValidUntil:dd MMMM yyyy}");
            builder.AppendLine($"• Max seats:    {license.MaxSeats}");
            builder.AppendLine($"• Licence ID:   {license.LicenseId}");
        }
        else
        {
            builder.AppendLine("• Status:       Active");
            builder.AppendLine($"• Licence holder: {license.Customer}");
            // DateTime.MinValue is shown as "No expiry". Any other value is formatted as a long
            // date.
            builder.AppendLine($"{(license.ValidUntil == DateTime.MinValue ? "• Valid until:  No expiry" : $"• Valid until:  {license.ValidUntil:dd MMMM yyyy}")}");
            builder.AppendLine($"• Max seats:    {license.MaxSeats}");
            if (license.Modules?.Count > 0)
                builder.AppendLine($"• Modules:      {string.Join(", ", license.Modules)}");
            builder.AppendLine($"• Licence ID:   {license.LicenseId}");
            builder.AppendLine($"• Signer:       {license.SignerId} ({license.KeyId})");
        }

        builder.AppendLine();
        // The check compares ordinally with the exact string "false", so other casings do not
        // trigger this block. Reason and contact lines appear only when non-blank.
        if (PostHogClient.AddonEnabledFlag == "false")
        {
            builder.AppendLine("• addon_enabled = false (add-in disabled by operator)");
            if (!string.IsNullOrWhiteSpace(PostHogClient.KillSwitchReason))
                builder.AppendLine($"• Reason:        {PostHogClient.KillSwitchReason}");
            if (!string.IsNullOrWhiteSpace(PostHogClient.KillSwitchContact))
                builder.AppendLine($"• Contact:       {PostHogClient.KillSwitchContact}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Loads the PNG for the current mode and tints it for the theme as a 16 px bitmap. The form
    /// icon is created from that bitmap's icon handle. Any failure is swallowed, and the form keeps
    /// its default icon.
    /// </summary>
    private void TrySetDialogIcon()
    {
        try
        {
            var fileName = m_contentMode == ContentMode.Donation ? "coffee.png" : "About.png";
            var tint = ThemeHelper.IsDialogDarkMode() ? Color.FromArgb(220, 220, 220) : Color.FromArgb(60, 60, 60);
            using var loaded = ThemeImageHelper.LoadResourceBitmap(fileName);
            if (loaded is null) return;
            using var bmp = ThemeImageHelper.CreateThemedBitmap(loaded, 16, tint, false);
            var hIcon = bmp.GetHicon();
            Icon = Icon.FromHandle(hIcon);
        }
        catch
        {
            // ignore – system will use default icon
        }
    }
}
