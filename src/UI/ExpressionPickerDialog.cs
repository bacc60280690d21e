/*
 * Shows a tool window with two alphabetized lists of property entries, standard and custom, and
 * passes the chosen entry's name to a caller-supplied insert callback. Entering one list clears
 * the other's selection, so the Insert button, Enter and double-click act on whichever list holds
 * the selection. A caller-supplied probe decides whether an AutoSize button is visible and how it
 * is colored. Clicking that button runs a deactivate or refresh callback and then probes again.
 * RefreshContent refills both lists and keeps the selected positions. PositionRelativeToPanel
 * places the window beside a panel's screen rectangle. Most callback and probe failures are logged
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed class ExpressionPickerDialog : Form
    {
        private readonly ListBox m_standardListBox;
        private readonly ListBox m_customListBox;
        private readonly Button m_insertButton;
        private readonly Button m_cancelButton;
        private readonly Button m_autoSizeButton;
        private readonly Panel m_buttonRow;
        private readonly Action<string> m_insertCallback;
        /// <summary>
        /// The probe may be null; when it is null or returns null, the AutoSize button stays
        /// hidden.
        /// </summary>
        private readonly Func<AutoSizeInfo?>? m_autoSizeProbe;
        /// <summary>
        /// Invoked by the AutoSize button when the probe reports it inactive; the deactivate
        /// callback below is used when it is active.
        /// </summary>
        private readonly Action? m_refreshCallback;
        private readonly Action? m_deactivateCallback;
        private readonly PanelColors m_colors;
        /// <summary>
        /// Created on first use by EnsureToolTip and disposed explicitly in Dispose, because it is
        /// not attached to any container.
        /// </summary>
        private ToolTip? m_toolTip;
        /// <summary>
        /// Background for the active AutoSize state; its hover and pressed shades are derived from
        /// it with ControlPaint.
        /// </summary>
        private static readonly Color s_autoSizeActiveColor = Color.FromArgb(60, 170, 80);

        public ExpressionPickerDialog(
            string propertyDisplayName,
            IReadOnlyList<PropertyEntry> standardProperties,
            IReadOnlyList<PropertyEntry> customProperties,
            Action<string> insertCallback,
            Func<AutoSizeInfo?>? autoSizeProbe,
            PanelColors colors,
            Action? refreshCallback = null,
            Action? deactivateCallback = null)
        {
            // Only the insert callback and colors are required; null property lists are accepted
            // because PopulateListBox skips them.
            ArgumentNullException.ThrowIfNull(insertCallback);
            ArgumentNullException.ThrowIfNull(colors);

            m_insertCallback = insertCallback;
            m_autoSizeProbe = autoSizeProbe;
            m_colors = colors;
            m_refreshCallback = refreshCallback;
            m_deactivateCallback = deactivateCallback;

            Text = "Edit expression";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            TopMost = false;
            // Manual start position keeps the Location set by PositionRelativeToPanel from being
            // replaced by default placement.
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = false;
            MaximizeBox = false;
            // KeyPreview lets OnKeyDown see Escape even while a list box has focus.
            KeyPreview = true;
            MinimumSize = new Size(280, 260);
            ClientSize = new Size(360, 480);
            Font = new Font("Segoe UI", 8.5F);
            BackColor = colors.SurfaceBackground;
            ForeColor = colors.ForegroundText;

            // Six rows: description, header, standard list, header, custom list and buttons; the
            // two list rows split the leftover height 50/50.
            var container = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(8),
                BackColor = colors.SurfaceBackground,
            };
            container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            container.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            container.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            container.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var descriptionLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
                Text = string.IsNullOrWhiteSpace(propertyDisplayName)
                    ? "Insert a property reference into the expression."
                    : "Editing: " + propertyDisplayName,
                ForeColor = colors.ForegroundText,
            };
            container.Controls.Add(descriptionLabel, 0, 0);

            container.Controls.Add(CreateSectionHeader("Standard properties", colors), 0, 1);
            m_standardListBox = CreateListBox(colors);
            PopulateListBox(m_standardListBox, standardProperties);
            container.Controls.Add(m_standardListBox, 0, 2);

            container.Controls.Add(CreateSectionHeader("Custom properties", colors), 0, 3);
            m_customListBox = CreateListBox(colors);
            PopulateListBox(m_customListBox, customProperties);
            container.Controls.Add(m_customListBox, 0, 4);

            var rowPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 32,
                BackColor = colors.SurfaceBackground,
                Margin = new Padding(0, 6, 0, 0),
            };
            // The buttons inside this panel are positioned by hand in LayoutButtonRow, so the
            // SizeChanged handler below must re-place them on each resize.
            m_buttonRow = rowPanel;

            m_cancelButton = CreateDialogButton("Close", colors);
            m_cancelButton.Click += (_, _) => Close();

            m_insertButton = CreateDialogButton("Insert", colors);
            m_insertButton.Click += InsertButton_Click;

            m_autoSizeButton = CreateDialogButton("AutoSize", colors);
            m_autoSizeButton.AccessibleName = "AutoSize";
            m_autoSizeButton.Width = 96;
            m_autoSizeButton.ImageAlign = ContentAlignment.MiddleLeft;
            m_autoSizeButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            // Stays hidden until RefreshAutoSizeButton sees a probe result with Enabled set.
            m_autoSizeButton.Visible = false;
            m_autoSizeButton.Click += AutoSizeButton_Click;

            m_buttonRow.Controls.Add(m_autoSizeButton);
            m_buttonRow.Controls.Add(m_insertButton);
            m_buttonRow.Controls.Add(m_cancelButton);
            m_buttonRow.SizeChanged += (_, _) => LayoutButtonRow();

            container.Controls.Add(rowPanel, 0, 5);

            Controls.Add(container);

            // Enter triggers Insert and Escape triggers Close; inserting does not close the
            // dialog, so several names can be inserted in a row.
            AcceptButton = m_insertButton;
            CancelButton = m_cancelButton;

            m_standardListBox.DoubleClick += (_, _) => InsertSelected(m_standardListBox);
            m_customListBox.DoubleClick += (_, _) => InsertSelected(m_customListBox);
            // Keeps at most one list selected when focus moves between them; InsertButton_Click
            // relies on this to decide which list to read.
            m_standardListBox.Enter += (_, _) => m_customListBox.ClearSelected();
            m_customListBox.Enter += (_, _) => m_standardListBox.ClearSelected();

            // Preselects the first entry of the standard list, or failing that of the custom list,
            // so Enter inserts something at once.
            if (m_standardListBox.Items.Count > 0)
                m_standardListBox.SelectedIndex = 0;
            else if (m_customListBox.Items.Count > 0)
                m_customListBox.SelectedIndex = 0;

            RefreshAutoSizeButton();
        }

        /// <summary>
        /// Selection is restored by position, not by name: with index 3 selected and a new list of
        /// 5 entries, entry 3 is reselected whatever it now holds; if the new list has only 3
        /// entries, nothing is selected.
        /// </summary>
        public void RefreshContent(
            IReadOnlyList<PropertyEntry> standardProperties,
            IReadOnlyList<PropertyEntry> customProperties)
        {
            // Returns early after disposal so a call made after the window closes does not touch
            // disposed list boxes.
            if (IsDisposed)
                return;

            int standardIndex = m_standardListBox.SelectedIndex;
            int customIndex = m_customListBox.SelectedIndex;

            // Suspends redraw across the clear and refill so the list is not painted empty in
            // between.
            m_standardListBox.BeginUpdate();
            m_standardListBox.Items.Clear();
            PopulateListBox(m_standardListBox, standardProperties);
            m_standardListBox.EndUpdate();
            if (standardIndex >= 0 && standardIndex < m_standardListBox.Items.Count)
                m_standardListBox.SelectedIndex = standardIndex;

            m_customListBox.BeginUpdate();
            m_customListBox.Items.Clear();
            PopulateListBox(m_customListBox, customProperties);
            m_customListBox.EndUpdate();
            if (customIndex >= 0 && customIndex < m_customListBox.Items.Count)
                m_customListBox.SelectedIndex = customIndex;

            RefreshAutoSizeButton();
        }

        /// <summary>
        /// Height follows the panel, clamped between MinimumSize.Height and the working-area height
        /// minus 16; a 200 px panel gives 260, and a 900 px panel in a 1040 px work area gives 900.
        /// </summary>
        public void PositionRelativeToPanel(Rectangle panelScreenBounds)
        {
            var screen = Screen.FromRectangle(panelScreenBounds);
            var workingArea = screen.WorkingArea;

            int desiredHeight = Math.Max(
                MinimumSize.Height,
                Math.Min(panelScreenBounds.Height, workingArea.Height - 16));
            Height = desiredHeight;

            // Prefers the right side if it has the dialog width plus 16 px free, then the left
            // side, else centers; with a work area from 0 to 1920, panel right edge 1500 and width
            // 360, spaceRight is 420 ≥ 376 and x becomes 1508.
            int spaceLeft = panelScreenBounds.Left - workingArea.Left;
            int spaceRight = workingArea.Right - panelScreenBounds.Right;

            int x;
            if (spaceRight >= Width + 16)
            {
                x = panelScreenBounds.Right + 8;
            }
            else if (spaceLeft >= Width + 16)
            {
                x = panelScreenBounds.Left - Width - 8;
            }
            else
            {
                x = workingArea.Left + Math.Max(0, (workingArea.Width - Width) / 2);
            }

            const int dialogMargin = 8;
            int centeredX = workingArea.Left + (workingArea.Width - Width) / 2;
            if (x > panelScreenBounds.Right + dialogMargin
                && centeredX > panelScreenBounds.Right + dialogMargin)
            {
                x = Math.Min(x, centeredX);
            }
            else if (x + Width < panelScreenBounds.Left - dialogMargin
                     && centeredX + Width < panelScreenBounds.Left - dialogMargin)
            {
                x = Math.Max(x, centeredX);
            }

            // Top aligns with the panel's top before clamping.
            int y = panelScreenBounds.Top;

            // Clamps the window inside the working area, 8 px from the top and bottom and 4 px
            // from the sides; a panel top of 900 in a work area ending at 1040 with height 480
            // gives y = 552.
            y = Math.Max(
                workingArea.Top + dialogMargin,
                Math.Min(y, workingArea.Bottom - Height - dialogMargin));
            x = Math.Max(
                workingArea.Left + 4,
                Math.Min(x, workingArea.Right - Width - 4));

            Location = new Point(x, y);
        }

        private static Label CreateSectionHeader(string text, PanelColors colors)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = colors.ForegroundText,
                Margin = new Padding(0, 4, 0, 2),
            };
        }

        /// <summary>
        /// IntegralHeight false lets the list fill its table row exactly instead of snapping to
        /// whole item heights.
        /// </summary>
        private static ListBox CreateListBox(PanelColors colors)
        {
            return new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = colors.TextBoxBackground,
                ForeColor = colors.TextBoxForeground,
                Font = new Font("Segoe UI", 8.5F),
                Margin = new Padding(0, 0, 0, 4),
            };
        }

        private Button CreateDialogButton(string text, PanelColors colors)
        {
            var button = new Button
            {
                Text = text,
                Size = new Size(72, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = colors.ButtonBackground,
                ForeColor = colors.ButtonForeground,
            };
            button.FlatAppearance.BorderColor = colors.ButtonBorder;
            return button;
        }

        /// <summary>
        /// Appends without clearing, so RefreshContent clears first; blank names are dropped and
        /// the rest are sorted case-insensitively, so "beta", "Alpha" and "" list as Alpha, beta.
        /// The entries themselves are stored, and their ToString supplies the shown text.
        /// </summary>
        private static void PopulateListBox(ListBox listBox, IReadOnlyList<PropertyEntry>? entries)
        {
            if (entries == null)
                return;

            listBox.BeginUpdate();
            try
            {
                foreach (var entry in entries.Where(e => !string.IsNullOrWhiteSpace(e.Name))
                                             .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                {
                    listBox.Items.Add(entry);
                }
            }
            finally
            {
                // EndUpdate in finally keeps redraw from staying suspended if enumerating the
                // entries throws.
                listBox.EndUpdate();
            }
        }

        /// <summary>
        /// Close sits at the right edge, Insert 6 px to its left and AutoSize at the left edge, all
        /// centered on the Close button's height; in a 344 by 32 row, Close lands at (272, 3) and
        /// Insert at (194, 3).
        /// </summary>
        private void LayoutButtonRow()
        {
            int totalWidth = m_buttonRow.ClientSize.Width;
            int y = (m_buttonRow.ClientSize.Height - m_cancelButton.Height) / 2;

            m_cancelButton.Location = new Point(totalWidth - m_cancelButton.Width, y);
            m_insertButton.Location = new Point(m_cancelButton.Left - m_insertButton.Width - 6, y);
            m_autoSizeButton.Location = new Point(0, y);
        }

        /// <summary>
        /// A probe that throws is logged and treated as no result, which hides the button.
        /// </summary>
        private void RefreshAutoSizeButton()
        {
            AutoSizeInfo? info = null;
            try
            {
                info = m_autoSizeProbe?.Invoke();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ExpressionPickerDialog", "AutoSize probe failed.", ex);
            }

            bool enabled = info.HasValue && info.Value.Enabled;
            m_autoSizeButton.Visible = enabled;
            if (!enabled)
                return;

            // The bitmap becomes the window icon and a clone of it becomes the button image; the
            // image is replaced only when none exists or the size differs, so a new bitmap of the
            // same size keeps the earlier image.
            if (info!.Value.Icon is Bitmap bitmap && !IsDisposed)
            {
                try
                {
                    Icon = Icon.FromHandle(bitmap.GetHicon());
                }
                catch
                {
                    // Keep the inherited icon if the bitmap cannot be
                    // converted to a window icon.
                }
                if (m_autoSizeButton.Image == null || m_autoSizeButton.Image.Size != bitmap.Size)
                {
                    // The previous image is a clone owned by this dialog, so it is disposed before
                    // being replaced; the caller's bitmap is never assigned directly.
                    m_autoSizeButton.Image?.Dispose();
                    m_autoSizeButton.Image = (Bitmap)bitmap.Clone();
                }
            }

            // Active uses the green palette and a tooltip offering deactivation; inactive falls
            // back to the theme's button colors.
            bool active = info.Value.Active;
            if (active)
            {
                m_autoSizeButton.BackColor = s_autoSizeActiveColor;
                m_autoSizeButton.ForeColor = Color.White;
                m_autoSizeButton.FlatAppearance.MouseOverBackColor =
                    ControlPaint.Light(s_autoSizeActiveColor, 0.3F);
                m_autoSizeButton.FlatAppearance.MouseDownBackColor =
                    ControlPaint.Dark(s_autoSizeActiveColor, 0.1F);
                var tip = EnsureToolTip();
                tip.SetToolTip(
                    m_autoSizeButton,
                    "AutoSize is active on this document. Click to deactivate AutoSize.");
            }
            else
            {
                m_autoSizeButton.BackColor = m_colors.ButtonBackground;
                m_autoSizeButton.ForeColor = m_colors.ButtonForeground;
                m_autoSizeButton.FlatAppearance.MouseOverBackColor = m_colors.ButtonHoverBackground;
                m_autoSizeButton.FlatAppearance.MouseDownBackColor = m_colors.ButtonPressedBackground;
                var tip = EnsureToolTip();
                tip.SetToolTip(
                    m_autoSizeButton,
                    "AutoSize is not active on this document.");
            }

            // Re-places the buttons, since the AutoSize button may have just become visible
            // without the row resizing.
            LayoutButtonRow();
        }

        /// <summary>
        /// ShowAlways shows the tip even when the dialog is not the active window; AutoPopDelay is
        /// 5000 ms.
        /// </summary>
        private ToolTip EnsureToolTip()
        {
            if (m_toolTip == null)
            {
                m_toolTip = new ToolTip
                {
                    ShowAlways = true,
                    AutoPopDelay = 5000,
                };
            }
            return m_toolTip;
        }

        /// <summary>
        /// Probes again instead of using the button's colors; a probe that throws counts as
        /// inactive, so the refresh path runs. Either callback may be null, and the button is
        /// redrawn from a fresh probe afterwards.
        /// </summary>
        private void AutoSizeButton_Click(object? sender, EventArgs e)
        {
            AutoSizeInfo? info = null;
            try
            {
                info = m_autoSizeProbe?.Invoke();
            }
            catch
            {
                // Treat unknown state as inactive so we activate rather than
                // unconditionally deactivating.
            }

            bool active = info.HasValue && info.Value.Active;
            if (active)
            {
                try
                {
                    m_deactivateCallback?.Invoke();
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("ExpressionPickerDialog", "AutoSize deactivate callback failed.", ex);
                }
            }
            else
            {
                try
                {
                    m_refreshCallback?.Invoke();
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("ExpressionPickerDialog", "AutoSize refresh callback failed.", ex);
                }
            }

            RefreshAutoSizeButton();
        }

        /// <summary>
        /// When both lists have a selection, the standard list wins.
        /// </summary>
        private void InsertButton_Click(object? sender, EventArgs e)
        {
            var selectedListBox =
                m_standardListBox.SelectedItem != null ? m_standardListBox : m_customListBox;
            InsertSelected(selectedListBox);
        }

        /// <summary>
        /// Ignores an empty selection or a blank name; callback exceptions are logged so the dialog
        /// stays open and usable.
        /// </summary>
        private void InsertSelected(ListBox listBox)
        {
            if (listBox?.SelectedItem is not PropertyEntry entry || string.IsNullOrWhiteSpace(entry.Name))
                return;

            try
            {
                m_insertCallback(entry.Name);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ExpressionPickerDialog", "Insert callback failed.", ex);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LayoutButtonRow();
        }

        /// <summary>
        /// Escape closes the dialog even when the key reaches the form rather than the Cancel
        /// button.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
                Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_toolTip?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Enabled controls the AutoSize button's visibility, Active its colors, tooltip and click
        /// action, and Icon its image and the window icon.
        /// </summary>
        internal readonly record struct AutoSizeInfo(
            bool Enabled,
            bool Active,
            Bitmap? Icon = null);

        /// <summary>
        /// ToString gives the list text: Name "Width" with Value "12\r\nmm" shows as "Width   (12
        /// mm)", and a value longer than 40 characters is cut to 40 plus "...".
        /// </summary>
        internal readonly record struct PropertyEntry(string Name, string? Value)
        {
            public override string ToString()
            {
                return string.IsNullOrEmpty(Value) ? Name : Name + "   (" + Truncate(Value, 40) + ")";
            }

            private static string Truncate(string? text, int maxLength)
            {
                if (string.IsNullOrEmpty(text))
                    return string.Empty;

                // Line breaks become spaces, one per character, so the value stays on a single
                // list line.
                var single = text.Replace('\r', ' ').Replace('\n', ' ');
                return single.Length <= maxLength ? single : single.Substring(0, maxLength) + "...";
            }
        }
    }
}
