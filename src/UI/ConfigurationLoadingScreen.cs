/*
 * Shows a borderless, topmost window centred on screen, with a status label above a thin progress
 * bar, while setup work runs. The bar starts in marquee mode. A caller that knows the step count
 * calls SetTotalSteps first and then ReportStep once per step to change the label and advance the
 * bar. Each report calls Refresh, so the window repaints at once. Colours follow the dialog
 * dark-mode check, and because the form has no frame, a one-pixel border is drawn on every paint.
 */
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI;

/// <summary>
/// Lightweight startup indicator shown while the configuration dialog is being constructed.
/// </summary>
internal sealed class ConfigurationLoadingScreen : Form
{
    private readonly Label m_stepLabel;
    private readonly ProgressBar m_progressBar;

    internal ConfigurationLoadingScreen()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        // The form sizes itself to its content but is never narrower than 360 pixels, and the zero
        // minimum height places no limit on height.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size(360, 0);

        m_stepLabel = new Label
        {
            AutoSize = true,
            Dock = DockStyle.None,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Loading configuration…",
            Font = new Font(Font.FontFamily, 9f),
            Padding = new Padding(0),
            Margin = new Padding(0, 0, 0, 8),
        };

        // Minimum, Maximum and Step have no visible effect while the style is Marquee, and
        // SetTotalSteps replaces them when it switches modes.
        m_progressBar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25,
            Minimum = 0,
            Maximum = 1,
            Step = 1,
            Height = 6,
            Dock = DockStyle.Fill,
        };

        var panel = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(16, 14, 16, 14),
            Margin = Padding.Empty,
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The label row sizes to its text, while the bar row is a fixed 8 pixels that the filled
        // progress bar occupies.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
        panel.Controls.Add(m_stepLabel, 0, 0);
        panel.Controls.Add(m_progressBar, 0, 1);

        Controls.Add(panel);

        ApplyTheme();
    }

    /// <summary>
    /// Switches the progress bar to determinate mode and resets it for the given number of steps.
    /// </summary>
    internal void SetTotalSteps(int total)
    {
        // A zero or negative total is ignored, so the bar stays in whatever mode it already had.
        if (total <= 0)
        {
            return;
        }
        m_progressBar.Style = ProgressBarStyle.Continuous;
        m_progressBar.Minimum = 0;
        m_progressBar.Maximum = total;
        m_progressBar.Value = 0;
    }

    /// <summary>
    /// Updates the current-step label and advances the progress bar if in determinate mode.
    /// </summary>
    internal void ReportStep(string stepName)
    {
        m_stepLabel.Text = stepName;
        // For example, after SetTotalSteps(4), four calls move Value from 0 to 4, and a fifth call
        // only changes the label because Value already equals Maximum. In marquee mode only the
        // label changes.
        if (m_progressBar.Style == ProgressBarStyle.Continuous &&
            m_progressBar.Value < m_progressBar.Maximum)
        {
            m_progressBar.Value++;
        }
        Refresh();
    }

    private void ApplyTheme()
    {
        bool isDark = ThemeHelper.IsDialogDarkMode();
        BackColor = isDark ? Color.FromArgb(45, 45, 48) : Color.FromArgb(240, 240, 240);
        ForeColor = isDark ? Color.FromArgb(220, 220, 220) : Color.FromArgb(32, 32, 32);
        m_stepLabel.ForeColor = ForeColor;
        // isDark is captured when the handler is added, so the border colour matches the theme
        // check made in the constructor.
        Paint += (_, pe) =>
        {
            Color borderColor = isDark ? Color.FromArgb(80, 80, 80) : Color.FromArgb(180, 180, 180);
            using var pen = new Pen(borderColor);
            // Width - 1 and Height - 1 keep the right and bottom edges inside the form, because
            // DrawRectangle with a one-pixel pen covers one pixel more than the given size.
            pe.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };
    }
}
