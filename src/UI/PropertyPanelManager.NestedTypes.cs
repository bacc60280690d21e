/*
 * Formats a paste report as rich text for a dialog and holds the small nested types the property
 * panel uses: target and multi-select records, a shell file-info struct for interop, and a picture
 * converter. PopulateText writes the report sections in a fixed order. It calls AppendSkipSection
 * for the skip lists, and AppendHeader and AppendBold for the formatted runs. Both formatting
 * helpers select the text they just appended, set its font, then reset the caret font, so later
 * plain text stays unstyled.
 */
using Inventor;
using PropertyTools.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Environment = System.Environment;
using PropertyTools;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        #region Paste report dialog

        private sealed partial class PasteReportDialog : Form
        {
            /// <summary>
            /// Sections go in this order: Written, the two skip lists, then Errors, and an empty
            /// list adds nothing. Layout is suspended so the many appends and selections are not
            /// laid out one by one.
            /// </summary>
            private void PopulateText(RichTextBox rtb)
            {
                rtb.SuspendLayout();

                // When all four lists are empty, one sentence is written. ResumeLayout is called
                // here because the early return skips the one at the end.
                if (m_report.Written.Count == 0 &&
                    m_report.SkippedCategory.Count == 0 &&
                    m_report.SkippedReadOnly.Count == 0 &&
                    m_report.Errors.Count == 0)
                {
                    rtb.AppendText("No properties were pasted.");
                    rtb.ResumeLayout();
                    return;
                }

                // Written — one line per (property, value).
                if (m_report.Written.Count > 0)
                {
                    AppendHeader(rtb, "Written");

                    // The key is the pair of display name and value, so one property pasted with
                    // two values gives two lines. For example, Part Number "A" written to y.ipt
                    // and x.ipt gives "• Part Number (A) → x.ipt, y.ipt". Grouping compares names
                    // with case, while sorting ignores case.
                    var writeGroups = m_report.Written
                        .GroupBy(w => (w.PropertyDisplayName, w.Value))
                        .OrderBy(g => g.Key.PropertyDisplayName, StringComparer.OrdinalIgnoreCase);

                    foreach (var group in writeGroups)
                    {
                        rtb.AppendText("  • " + group.Key.PropertyDisplayName +
                                       " (" + group.Key.Value + ") → ");

                        // The flag puts a comma only between file names, never before the first.
                        bool first = true;
                        foreach (var entry in group.OrderBy(g => g.FileName, StringComparer.OrdinalIgnoreCase))
                        {
                            if (!first) rtb.AppendText(", ");
                            AppendBold(rtb, entry.FileName);
                            first = false;
                        }
                        rtb.AppendText(Environment.NewLine);
                    }
                    // A blank line keeps this section apart from the next heading.
                    rtb.AppendText(Environment.NewLine);
                }

                AppendSkipSection(rtb, "Skipped (not in target category)", m_report.SkippedCategory);
                AppendSkipSection(rtb, "Skipped (read-only on target)", m_report.SkippedReadOnly);

                // Errors are not grouped or sorted. Each entry gets its own line, in list order,
                // with its message.
                if (m_report.Errors.Count > 0)
                {
                    AppendHeader(rtb, "Errors");
                    foreach (var entry in m_report.Errors)
                    {
                        rtb.AppendText("  • " + entry.PropertyDisplayName + " on ");
                        AppendBold(rtb, entry.FileName);
                        rtb.AppendText(": " + entry.Message + Environment.NewLine);
                    }
                }

                // This collapses the selection left by the formatting calls and puts the caret at
                // the start, so no text shows as selected.
                rtb.SelectionStart = 0;
                rtb.SelectionLength = 0;
                rtb.ResumeLayout();
            }

            /// <summary>
            /// Both skip lists are written the same way, grouped by display name only, with no
            /// value in the key. Groups are sorted without case and file names are comma-joined in
            /// bold.
            /// </summary>
            private static void AppendSkipSection(RichTextBox rtb, string heading, List<PasteSkipEntry> entries)
            {
                if (entries.Count == 0) return;

                AppendHeader(rtb, heading);

                var groups = entries
                    .GroupBy(e => e.PropertyDisplayName)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

                foreach (var group in groups)
                {
                    rtb.AppendText("  • " + group.Key + " → ");
                    bool first = true;
                    foreach (var entry in group.OrderBy(g => g.FileName, StringComparer.OrdinalIgnoreCase))
                    {
                        if (!first) rtb.AppendText(", ");
                        AppendBold(rtb, entry.FileName);
                        first = false;
                    }
                    rtb.AppendText(Environment.NewLine);
                }
                rtb.AppendText(Environment.NewLine);
            }

            private static void AppendHeader(RichTextBox rtb, string text)
            {
                // The length is taken before appending, so the selection covers just the heading
                // text and not the newline after it.
                int start = rtb.TextLength;
                rtb.AppendText(text + Environment.NewLine);
                rtb.Select(start, text.Length);
                var boldFont = new Font(rtb.Font, FontStyle.Bold | FontStyle.Underline);
                {
                    rtb.SelectionFont = boldFont;
                    // An empty selection at the end is given the control's own font again. Without
                    // this, text appended later would carry on bold and underlined.
                    rtb.Select(rtb.TextLength, 0);
                    rtb.SelectionFont = rtb.Font;
                }
            }

            private static void AppendBold(RichTextBox rtb, string text)
            {
                // This works like AppendHeader but adds no newline and applies bold only, so the
                // caller can keep writing on the same line.
                int start = rtb.TextLength;
                rtb.AppendText(text);
                rtb.Select(start, text.Length);
                var boldFont = new Font(rtb.Font, FontStyle.Bold);
                {
                    rtb.SelectionFont = boldFont;
                    rtb.Select(rtb.TextLength, 0);
                    rtb.SelectionFont = rtb.Font;
                }
            }
        }

        #endregion

        #region Target context

        /// <summary>
        /// Describes a single push/edit target: which Inventor document the
        /// property lives on (<see cref="Document"/>), whether the write is
        /// allowed at all (<see cref="CanEdit"/>, with <see cref="DisplayName"/>
        /// for messages), and the identity key of the target
        /// (<see cref="TargetKey"/>).
        /// </summary>
        private sealed record PropertyTargetContext(
            Inventor.Document Document,
            string DisplayName,
            bool CanEdit,
            string TargetKey,
            ModelStateInfo ModelStateInfo,
            // Virtual properties have no Inventor target; IsVirtual marks
            // such a context explicitly instead of relying on the Document.
            bool IsVirtual = false,
            // The virtual definition for file-kind virtuals; null otherwise.
            object VirtualDefinition = null);

        /// <summary>
        /// Holds multi-select metadata for the current property grid.
        /// </summary>
        private sealed record MultiSelectInfo(
            IReadOnlyList<Document> Documents,
            string SummaryLabel,
            IReadOnlyList<string> FileNames,
            IReadOnlyList<object> VirtualDefinitions = null);

        #endregion

        #region Win32 icon helper

        /// <summary>
        /// The layout and character set follow the Win32 SHFILEINFO structure. The string fields
        /// are fixed at 260 and 80 characters so the marshalled size matches.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct ShFileInfo
        {
            /// <summary>
            /// nint sizes the icon handle to the process, 32 or 64 bits.
            /// </summary>
            public nint hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        #endregion

        #region Helper classes

        /// <summary>
        /// Used to convert a stdole.IPicture (e.g. thumbnail data returned by
        /// the Inventor API) to a System.Drawing.Image, which can be displayed
        /// anywhere in .NET. Only the static GetPictureFromIPicture of AxHost
        /// is used.
        /// </summary>
        private class AxHostConverter : AxHost
        {
            /// <summary>
            /// The constructor is private and passes an empty CLSID string. Nothing here creates an
            /// instance; only the static Convert is used.
            /// </summary>
            private AxHostConverter() : base(string.Empty) { }

            /// <summary>
            /// GetPictureFromIPicture is a protected static member of AxHost, so it can only be
            /// reached from a subclass. That is the only reason this type derives from AxHost.
            /// </summary>
            public static Image Convert(object ipic)
            {
                return AxHost.GetPictureFromIPicture(ipic);
            }
        }

        #endregion
    }
}
