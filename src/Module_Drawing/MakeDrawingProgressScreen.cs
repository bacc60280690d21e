/*
 * Shows a small borderless, always-on-top window with a step caption and a continuous progress
 * bar. The total step count is fixed in the constructor. Each ReportStep call moves the bar
 * forward one step, caps it at that total, and forwards the step name to an optional callback. The
 * light or dark colour scheme is read from the Windows personalization setting once, at
 * construction, and a drawn one-pixel border replaces the missing window frame.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrawingModule.UI
{
    /// <summary>
    /// Borderless, topmost progress screen shown while drawings are created. It is not shown in the
    /// taskbar. Each call to <see cref="ReportStep"/> advances the bar by one step and repaints at once.
    /// </summary>
    internal sealed class MakeDrawingProgressScreen : Form
    {
        private readonly Label m_stepLabel;
        private readonly ProgressBar m_progressBar;
        private readonly int m_totalSteps;
        private int m_currentStep;

        /// <summary>Optional callback that receives each reported step name.</summary>
        internal Action<string>? StatusCallback { get; set; }

        internal MakeDrawingProgressScreen(int totalSteps)
        {
            // Clamps the total to at least 1, so 0 or a negative count still gives a valid
            // progress bar maximum.
            m_totalSteps = Math.Max(1, totalSteps);

            FormBorderStyle = FormBorderStyle.None;
            // Manual placement means the window opens at whatever Location the caller sets.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(360, 0);

            // Create header label
            m_stepLabel = new Label
            {
                AutoSize = true,
                Dock = DockStyle.None,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Creating drawing…",
                Font = new Font(Font.FontFamily, 9f),
                Padding = new Padding(0),
                Margin = new Padding(0, 0, 0, 8)
            };

            // Create progress bar
            m_progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = m_totalSteps,
                Value = 0,
                Height = 8,
                Dock = DockStyle.Fill
            };

            // Layout
            var tableLayout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(16, 14, 16, 14),
                Margin = Padding.Empty
            };
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The bar is docked to fill its cell, so this fixed 10 px row, not the bar's Height of
            // 8, decides how tall it is drawn.
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 10f));

            tableLayout.Controls.Add(m_stepLabel, 0, 0);
            tableLayout.Controls.Add(m_progressBar, 0, 1);

            Controls.Add(tableLayout);

            // Apply theme colors
            ApplyTheme();
        }

        internal void ReportStep(string stepName)
        {
            m_stepLabel.Text = stepName;
            // Stops at the total: with totalSteps 3, a fourth call still shows 3 of 3 but updates
            // the caption to the new step name.
            m_currentStep = Math.Min(m_currentStep + 1, m_totalSteps);
            m_progressBar.Value = m_currentStep;
            Refresh(); // Force repaint to ensure progress is visible
            StatusCallback?.Invoke(stepName);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StatusCallback?.Invoke(null); // Notify owner that window is closing
                StatusCallback = null;
            }
            base.Dispose(disposing);
        }

        private void ApplyTheme()
        {
            // The theme is read only here, so a later change of the Windows setting does not
            // recolour an open screen.
            bool isDark = IsDarkMode();

            // Theme colors for light/dark mode
            BackColor = isDark ? Color.FromArgb(45, 45, 48) : Color.FromArgb(240, 240, 240);
            ForeColor = isDark ? Color.FromArgb(220, 220, 220) : Color.FromArgb(32, 32, 32);
            m_stepLabel.ForeColor = ForeColor;

            // Add subtle border for depth
            Paint += (_, pe) =>
            {
                Color borderColor = isDark ? Color.FromArgb(80, 80, 80) : Color.FromArgb(180, 180, 180);
                using (var pen = new System.Drawing.Pen(borderColor))
                {
                    // Width - 1 and Height - 1 keep the right and bottom edges of the rectangle
                    // inside the form, since the window has no frame of its own.
                    pe.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                }
            };
        }

        private static bool IsDarkMode()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    // A missing key, a missing value or a non-integer value all give null, which
                    // compares unequal to 0 and selects the light theme.
                    int? appsUseLightTheme = key?.GetValue("AppsUseLightTheme") as int?;
                    return appsUseLightTheme == 0;
                }
            }
            catch
            {
                // A registry read failure also falls back to the light theme.
                return false;
            }
        }
    }
}
