/*
 * Shows a checklist of property/value pairs with a "Select all" box and reports which rows the
 * user kept ticked. The constructor builds the themed layout and fills the list with every row
 * checked. SelectAll_CheckedChanged and List_ItemCheck keep the master box and the rows in step,
 * and m_suspendListSync stops each handler's own updates from re-entering the other. When the
 * dialog closes with OK, OnFormClosing copies the checked row positions into SelectedIndices,
 * which callers read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    /// <summary>
    /// Small auxiliary dialog for the property-panel right-click → Paste action:
    /// a checklist of "property = value" pairs read from the in-memory
    /// clipboard, letting the user untick individual properties before applying.
    /// Theme-aware (light/dark).
    /// </summary>
    internal sealed class PropertiesPasteDialog : Form
    {
        private readonly IReadOnlyList<PropertyPanelPropertyValue> m_properties;
        private readonly CheckedListBox m_list;
        private readonly CheckBox m_selectAll;
        /// <summary>
        /// Set while one handler changes the other control in code. Without it, the select-all loop
        /// would fire ItemCheck for each row, and each of those events would rewrite m_selectAll in
        /// turn.
        /// </summary>
        private bool m_suspendListSync;

        /// <summary>Indices (into the original <c>properties</c> argument) of the checked items, valid after DialogResult.OK.</summary>
        internal IReadOnlyList<int> SelectedIndices { get; private set; } = Array.Empty<int>();

        internal PropertiesPasteDialog(IReadOnlyList<PropertyPanelPropertyValue> properties, string sourceFileName, int targetCount)
        {
            // A null argument becomes an empty list, so the dialog shows no rows and
            // SelectedIndices stays empty.
            m_properties = properties ?? Array.Empty<PropertyPanelPropertyValue>();

            Text = "Property Paste";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 480);
            MinimumSize = new Size(360, 320);

            var theme = DialogTheme.Get(AddInServer.InventorApp);
            BackColor = theme.FormBackground;
            ForeColor = theme.ContentForeground;
            TrySetDialogIcon("PropertyPaste.png", theme);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12), BackColor = theme.FormBackground };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // For example, a source name of "a" and a target count of 3 give the header text:
            // Properties from "a" → 3 target components. A blank name falls back to the generic
            // text.
            string sourcePart = string.IsNullOrWhiteSpace(sourceFileName) ? "Properties to paste" : $"Properties from \"{sourceFileName}\"";
            // Only a count of exactly 1 takes the singular form, so 0 reads "0 target components".
            string targetPart = targetCount == 1 ? "1 target component" : $"{targetCount} target components";
            var header = new Label
            {
                Text = sourcePart + "    →    " + targetPart,
                AutoSize = true,
                ForeColor = theme.ContentForeground,
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8),
            };
            layout.Controls.Add(header, 0, 0);

            // Starts checked to match the rows, which are all added checked below.
            m_selectAll = new CheckBox
            {
                Text = "Select all",
                AutoSize = true,
                Checked = true,
                ForeColor = theme.ContentForeground,
                BackColor = theme.FormBackground,
                Margin = new Padding(0, 0, 0, 6),
            };
            m_selectAll.CheckedChanged += SelectAll_CheckedChanged;
            layout.Controls.Add(m_selectAll, 0, 1);

            m_list = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                IntegralHeight = false,
                BackColor = theme.ContentBackground,
                ForeColor = theme.ContentForeground,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 10),
            };
            // Rows are added one per property in the same order, so row i is properties[i]. This
            // is what lets CheckedIndices serve as indices into the constructor's argument.
            foreach (var property in m_properties)
            {
                // Null and empty values both show as "(empty)".
                string valueText = string.IsNullOrEmpty(property.TextValue) ? "(empty)" : property.TextValue;
                m_list.Items.Add(property.DisplayName + "  =  " + valueText, true);
            }
            m_list.ItemCheck += List_ItemCheck;
            layout.Controls.Add(m_list, 0, 2);

            var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Margin = new Padding(0), BackColor = theme.FormBackground };
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, Padding = new Padding(8, 2, 8, 2), ForeColor = theme.ButtonForeground, BackColor = theme.ButtonBackground };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, Padding = new Padding(8, 2, 8, 2), ForeColor = theme.ButtonForeground, BackColor = theme.ButtonBackground };
            if (theme.IsDarkMode)
            {
                okButton.FlatStyle = FlatStyle.Flat;
                okButton.FlatAppearance.BorderColor = theme.ButtonBorder;
                cancelButton.FlatStyle = FlatStyle.Flat;
                cancelButton.FlatAppearance.BorderColor = theme.ButtonBorder;
            }
            // The row flows right to left, so Cancel, added first, sits at the far right and OK
            // sits to its left.
            buttonRow.Controls.Add(cancelButton);
            buttonRow.Controls.Add(okButton);
            layout.Controls.Add(buttonRow, 0, 3);

            Controls.Add(layout);
            // Enter and Esc close the dialog with OK or Cancel, and both paths pass through
            // OnFormClosing.
            AcceptButton = okButton;
            CancelButton = cancelButton;

            FormClosing += OnFormClosing;
        }

        private void SelectAll_CheckedChanged(object sender, EventArgs e)
        {
            if (m_suspendListSync) return;
            m_suspendListSync = true;
            try
            {
                // Each SetItemChecked call raises ItemCheck, which returns early because the flag
                // is set, so m_selectAll is not recomputed mid-loop.
                bool state = m_selectAll.Checked;
                for (int i = 0; i < m_list.Items.Count; i++)
                {
                    m_list.SetItemChecked(i, state);
                }
            }
            finally
            {
                m_suspendListSync = false;
            }
        }

        private void List_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (m_suspendListSync) return;
            // ItemCheck fires before the CheckedItems collection updates, so
            // compute the prospective checked count from the event args.
            int count = m_list.CheckedItems.Count;
            // Example: with 5 rows and 4 checked, ticking the unchecked row gives a count of
            // 4+1=5, which equals Items.Count, so Select all becomes checked. Unticking any row
            // instead drops the count below 5 and clears it.
            bool wasChecked = m_list.GetItemChecked(e.Index);
            bool willBeChecked = e.NewValue == CheckState.Checked;
            if (wasChecked && !willBeChecked) count--;
            else if (!wasChecked && willBeChecked) count++;

            m_suspendListSync = true;
            try
            {
                // The change raises CheckedChanged, which returns early under the flag, so
                // clearing Select all here leaves the other rows' checks alone. The Items.Count >
                // 0 test keeps an empty list from counting as fully selected.
                m_selectAll.Checked = count == m_list.Items.Count && m_list.Items.Count > 0;
            }
            finally
            {
                m_suspendListSync = false;
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Any result other than OK leaves SelectedIndices as the empty array it started with.
            if (DialogResult != DialogResult.OK) return;
            // Copies the checked positions into a new list, so SelectedIndices holds a snapshot of
            // the rows ticked at close.
            var selected = new List<int>(m_list.CheckedIndices.Count);
            foreach (int index in m_list.CheckedIndices)
            {
                selected.Add(index);
            }
            SelectedIndices = selected;
        }

        /// <summary>
        /// Themes the dialog's title-bar icon for dark mode. Swallows any
        /// failure — a missing icon must not block the paste action.
        /// </summary>
        private void TrySetDialogIcon(string resourceFileName, DialogTheme theme)
        {
            try
            {
                using var source = ThemeImageHelper.LoadResourceBitmap(resourceFileName);
                // With no resource bitmap, the form keeps its default icon.
                if (source == null) return;
                // Light grey on dark themes and dark grey on light ones keep the glyph visible
                // against the title bar.
                var iconColor = theme.IsDarkMode ? Color.FromArgb(220, 220, 220) : Color.FromArgb(60, 60, 60);
                // Renders the source as a 16-pixel glyph in the chosen colour.
                using var themed = ThemeImageHelper.CreateThemedBitmap(source, 16, iconColor, false);
                var handle = themed.GetHicon();
                Icon = Icon.FromHandle(handle);
            }
            catch
            {
                // The dialog still works without a themed icon.
            }
        }
    }
}
