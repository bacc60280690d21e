/*
 * Builds a top-most startup window that shows the version, an optional update notice and a licence
 * summary. The constructor lays out a one-column TableLayoutPanel: a logo row, a text row and,
 * when acknowledgement is required, a row with an OK button. BuildContentText picks a headline
 * builder from the working state and adds the update service's last check result. The timer is
 * created in the constructor but only started in OnLoad, and Dispose releases it with the form.
 */
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PropertyTools.UI;

/// <summary>
/// Licence-specific startup popup.
/// Text is chosen based on <see cref="AddonWorkingState"/>.  Auto-closes after 5 seconds
/// unless acknowledgement is required.
/// </summary>
public sealed class TrialSplashScreen : Form
{
    /// <summary>
    /// Its Tick handler stops it before closing, so Close runs once from the timer.
    /// </summary>
    private readonly System.Windows.Forms.Timer m_timer;
    private readonly bool m_requiresAcknowledgement;

    internal bool RequiresAcknowledgement => m_requiresAcknowledgement;

    internal TrialSplashScreen(
        AddonWorkingState workingState,
        LicenseInfo? licenseInfo = null)
    {
        // ClientSize, the row count and the button row all read this flag, so it must be set
        // before them; the constructor sets it to false.
        m_requiresAcknowledgement = false;
        Text = $"{PropertyToolsConfigurationStore.GetRibbonTabName()} v{BuildVersionInfo.DisplayVersion} starting…";

        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        // 356 pixels tall with the button row, 310 without.
        ClientSize = new Size(560, m_requiresAcknowledgement ? 356 : 310);
        TopMost = true;

        ThemeHelper.DialogColors colors = ThemeHelper.GetDialogColors();
        bool isDarkMode = ThemeHelper.IsDialogDarkMode();

        // When no logo loads, row 0 gets zero height and the logo panel is never added, so the
        // label fills the form.
        Image? logoImage = AboutDialog.LoadLogoImage(isDarkMode);
        Color topColor    = isDarkMode ? colors.FormBackground : Color.FromArgb(232, 232, 232);
        Color bottomColor = isDarkMode ? colors.ContentBackground : Color.FromArgb(236, 236, 236);
        BackColor = topColor;

        TableLayoutPanel root = new TableLayoutPanel();
        root.Dock = DockStyle.Fill;
        root.ColumnCount = 1;
        root.RowCount = m_requiresAcknowledgement ? 3 : 2;
        root.BackColor = topColor;
        root.Padding = new Padding(0);
        root.Margin  = new Padding(0);
        // Row indices are fixed: 0 for the logo, 1 for the text, 2 for the buttons, matching the
        // Controls.Add calls below.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, logoImage != null ? 116.0f : 0.0f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
        if (m_requiresAcknowledgement)
        {
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58.0f));
        }

        Color logoBg = isDarkMode ? Color.Black : Color.White;
        Panel logoPanel = new Panel();
        logoPanel.Dock = DockStyle.Fill;
        logoPanel.BackColor = logoBg;

        if (logoImage != null)
        {
            PictureBox pictureBox = new PictureBox
            {
                Dock      = DockStyle.Fill,
                BackColor = logoBg,
                SizeMode  = PictureBoxSizeMode.Zoom,
                Image     = logoImage,
            };
            logoPanel.Controls.Add(pictureBox);
        }

        Label infoLabel = new Label();
        // The label shows the whole message built by BuildContentText, including line breaks,
        // left-aligned and vertically centred.
        infoLabel.Text      = BuildContentText(workingState, licenseInfo);
        infoLabel.Dock      = DockStyle.Fill;
        infoLabel.TextAlign = ContentAlignment.MiddleLeft;
        infoLabel.Font      = new Font("Segoe UI", 10.0f, FontStyle.Regular);
        infoLabel.ForeColor = colors.ContentForeground;
        infoLabel.BackColor = bottomColor;
        infoLabel.Padding   = new Padding(24, 0, 24, 0);

        if (logoImage != null)
            root.Controls.Add(logoPanel, 0, 0);
        root.Controls.Add(infoLabel, 0, 1);

        if (m_requiresAcknowledgement)
        {
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Fill;
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.Padding = new Padding(12, 10, 18, 10);
            buttonPanel.BackColor = topColor;

            Button okBtn = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                AutoSize = true,
                MinimumSize = new Size(92, 30),
                Margin = new Padding(0),
                AccessibleName = "Continue startup",
                AccessibleDescription = "Closes the startup splash screen and continues into Flow." };
            // The button closes the form itself as well as carrying DialogResult.OK.
            okBtn.Click += (s, e) => Close();

            ApplyThemeToButton(okBtn, colors);
            buttonPanel.Controls.Add(okBtn);
            root.Controls.Add(buttonPanel, 0, 2);
            // Enter presses OK.
            AcceptButton = okBtn;
        }

        Controls.Add(root);

        // 5000 milliseconds.
        m_timer = new System.Windows.Forms.Timer { Interval = 5000 };
        m_timer.Tick += (_, _) =>
        {
            m_timer.Stop();
            Close();
        };
    }

    /// <summary>
    /// Puts the version first, then either a blank line or an update notice, then the headline;
    /// with no update this is "Version: X", an empty line, then the headline.
    /// </summary>
    private static string BuildContentText(AddonWorkingState workingState, LicenseInfo? licenseInfo)
    {
        // Freeware shows the expired text instead when LicenseHelper reports an expired core or
        // reseller licence; any unlisted state shows "Initializing…".
        string headline = workingState switch
        {
            AddonWorkingState.Freeware => LicenseHelper.HasExpiredCoreOrResellerLicense
                ? BuildExpiredPremiumText(licenseInfo)
                : BuildFreewareText(),
            AddonWorkingState.Donation => BuildSpecialEntitlementText(licenseInfo, "Donation"),
            AddonWorkingState.Reseller => BuildSpecialEntitlementText(licenseInfo, "Reseller"),
            AddonWorkingState.Licensed => BuildLicensedText(licenseInfo),
            _ => "Initializing…"
        };

        UpdateManifestInfo? latestUpdate = UpdateManifestService.LatestAvailableUpdate;
        // The notice appears only when the last check found an update and its details are present.
        string updateLine = UpdateManifestService.LastCheckState == UpdateManifestCheckState.UpdateAvailable && latestUpdate != null
            ? "\nNew version " + latestUpdate.LatestVersion + " available.\n"
            : "\n";

        return $"Version: {BuildVersionInfo.DisplayVersion}{updateLine}\n{headline}";
    }

    private static string BuildFreewareText()
        => "Freeware mode\n\nCore Property Edit is available. Optional modules are inactive.\n\nIf you find it useful, consider donating and unlock extra features.";

    /// <summary>
    /// Lists earlier modules only when the info exists, is expired, has a ValidUntil year of at
    /// least 2001 and holds one or more modules; otherwise only the generic renewal text is
    /// returned.
    /// </summary>
    private static string BuildExpiredPremiumText(LicenseInfo? licenseInfo)
    {
        // A null Modules makes Count > 0 false, so the list used below is non-null whenever this
        // flag is true.
        bool hasLicenseinfo = licenseInfo != null && licenseInfo.IsExpired && licenseInfo.ValidUntil.Year >= 2001 && licenseInfo.Modules?.Count > 0;
        string text = "Not Valid licence\nCore Property Edit is available. Optional modules are inactive.\n";
        if (hasLicenseinfo)
        {
            string previousModules = string.Join(", ", licenseInfo!.Modules);
            text += $"Previously licensed modules: {previousModules}\n";
        }
        text += "Please contact your reseller to renew your licence.";
        return text;
    }

    /// <summary>
    /// Donation and Reseller reuse the licensed text, prefixed with the mode name and a blank line.
    /// </summary>
    private static string BuildSpecialEntitlementText(LicenseInfo? licenseInfo, string entitlementName)
    {
        string licenseDetails = BuildLicensedText(licenseInfo);
        return $"{entitlementName} mode\n\n{licenseDetails}";
    }

    /// <summary>
    /// A missing or invalid licence yields only "Licence active"; an expired one shows month, year
    /// and holder; otherwise holder, expiry, seats and modules are listed.
    /// </summary>
    private static string BuildLicensedText(LicenseInfo? licenseInfo)
    {
        if (licenseInfo is null || !licenseInfo.IsValid)
        {
            return "Licence active";
        }

        if (licenseInfo.IsExpired)
        {
            // A new DateTimeFormatInfo is culture-independent, so month names come out in English;
            // ExpiryMonth must lie in 1 to 13 or GetMonthName throws.
            string monthName = new System.Globalization.DateTimeFormatInfo().GetMonthName(licenseInfo.ExpiryMonth);

            return $"Licence expired — {monthName} {licenseInfo.ExpiryYear}\n\n" +
                   $"Licence holder: {licenseInfo.Name}\n\n" +
                   "Please contact sales to renew.";
        }

        // A default ValidUntil is shown as "No expiry".
        string validUntil = licenseInfo.ValidUntil == default(DateTime)
            ? "No expiry"
            : new System.Globalization.DateTimeFormatInfo().GetMonthName(licenseInfo.ExpiryMonth) + " " + licenseInfo.ExpiryYear;
        string modules = licenseInfo.Modules?.Count > 0
            ? string.Join(", ", licenseInfo.Modules)
            : "—";

        return $"Licence holder: {licenseInfo.Name}\n" +
               $"Valid until:  {validUntil}\n" +
               $"Max seats:   {licenseInfo.Count}\n" +
               $"Modules:     {modules}";
    }

    /// <summary>
    /// Starting here rather than in the constructor means the countdown begins only once the form
    /// loads.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!m_requiresAcknowledgement)
        {
            m_timer.Start();
        }
    }

    /// <summary>
    /// Flat style with UseVisualStyleBackColor off makes BackColor and the FlatAppearance colours
    /// take effect; dark mode uses fixed greys, light mode takes the panel colour from the theme.
    /// </summary>
    private static void ApplyThemeToButton(Button button, ThemeHelper.DialogColors colors)
    {
        if (button == null)
        {
            return;
        }

        bool isDarkMode = ThemeHelper.IsDialogDarkMode();
        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = isDarkMode ? Color.FromArgb(62, 62, 64) : colors.ButtonPanelBackground;
        button.ForeColor = colors.ContentForeground;
        button.FlatAppearance.BorderColor = isDarkMode ? Color.FromArgb(110, 110, 110) : Color.FromArgb(188, 188, 188);
        button.FlatAppearance.MouseOverBackColor = isDarkMode ? Color.FromArgb(74, 74, 76) : Color.FromArgb(232, 232, 232);
        button.FlatAppearance.MouseDownBackColor = isDarkMode ? Color.FromArgb(54, 54, 56) : Color.FromArgb(220, 220, 220);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            m_timer?.Dispose();
        base.Dispose(disposing);
    }
}
