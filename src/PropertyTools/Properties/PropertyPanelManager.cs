using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.UI;
using PropertyTools.Utilities;
using File = System.IO.File;
using Path = System.IO.Path;

namespace PropertyTools.UI
{
    /// <summary>
    /// Manages the Properties panel lifecycle and provides the command handler (entry point).
    /// </summary>
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        private static MultiSelectInfo? TryResolveMultiSelectInfo(Inventor.SelectSet selectSet)
        {
            var docs = new System.Collections.Generic.List<Inventor.Document>();
            var contexts = new System.Collections.Generic.List<object?>(); // parallel: each doc may carry a per-selection proxy
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                int count = selectSet.Count;
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        var item = selectSet[i];
                        var occ = TryResolveOccurrenceFromSelection(item);
                        if (occ != null)
                        {
                            // A virtual-component occurrence yields its virtual definition (and a
                            // deduped pseudo key); any other occurrence yields its document with
                            // a null proxy while still being included in the multi-document set.
                            var virtualDef = TryGetVirtualDefinition(occ);
                            if (virtualDef != null)
                            {
                                var defName = virtualDef.DisplayName ?? TryReadStringProperty(occ, "Name") ?? i.ToString();
                                var key = "Virtual|" + defName;
                                if (seen.Add(key))
                                {
                                    var parentDoc = virtualDef.Document as Inventor.Document;
                                    if (parentDoc != null)
                                    {
                                        docs.Add(parentDoc);
                                        contexts.Add(virtualDef);
                                    }
                                }
                                continue;
                            }

                            var doc = GetDocumentFromOccurrence(occ);
                            if (doc != null)
                            {
                                // Dedupe on the full FileName when set, else
                                // fall back to DisplayName — matches
                                // GetDocumentKey.
                                var key = string.IsNullOrWhiteSpace(doc.FullFileName)
                                    ? doc.DisplayName
                                    : doc.FullFileName;
                                if (seen.Add(key))
                                {
                                    docs.Add(doc);
                                    contexts.Add(null); // model occurrence: no virtual proxy
                                }
                            }
                            continue;
                        }

                        var documentSelection = TryResolveDocumentFromSelection(item);
                        if (documentSelection != null)
                        {
                            var key = string.IsNullOrWhiteSpace(documentSelection.FullFileName)
                                ? documentSelection.DisplayName
                                : documentSelection.FullFileName;
                            if (seen.Add(key))
                            {
                                docs.Add(documentSelection);
                                contexts.Add(null); // not an occurrence: no virtual proxy
                            }
                        }
                    }
                    catch (COMException)
                    {
                        // Skip items that throw
                    }
                    catch (InvalidCastException)
                    {
                        // Skip non-compatible items
                    }
                }
            }
            catch (COMException ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveMultiSelectInfo failed while iterating SelectSet.", ex);
            }

            if (docs.Count < 2) return null;

            // Summary label: counts parts, assemblies and virtual
            // components separately; the name list shows file names
            // for documents and a "(virtual)" suffix for virtuals.
            int modelCount = 0, assyCount = 0, virtualCount = 0;
            var names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < docs.Count; i++)
            {
                var d = docs[i];
                bool isVirtual = contexts[i] != null;
                if (isVirtual)
                {
                    virtualCount++;
                    // Label shows a friendly "(virtual)" suffix
                    // rather than the raw document filename —
                    // virtuals derive their name from the
                    // parent's virtual-component store, which
                    // the doc filename can mislead about.
                    var virtualName = (contexts[i] as VirtualComponentDefinition)?.DisplayName
                        ?? TryReadStringProperty(contexts[i], "DisplayName")
                        ?? "virtual";
                    names.Add(virtualName + " (virtual)");
                    continue;
                }
                if (d.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject) assyCount++;
                else modelCount++;
                var display = string.IsNullOrWhiteSpace(d.FullFileName)
                    ? d.DisplayName
                    : System.IO.Path.GetFileName(d.FullFileName);
                names.Add(display);
            }

            // Return a null per-document context list when no selected
            // document resolved to a virtual occurrence — the dominant case — so
            // the controller's null fast-path stays intact.
            IReadOnlyList<object?>? perTargetContexts = contexts.Any(c => c != null) ? contexts : null;
            string label = BuildMultiSelectSummaryLabel(modelCount, assyCount, virtualCount);
            return new MultiSelectInfo(docs, label, names, perTargetContexts);
        }

        private static string BuildMultiSelectSummaryLabel(int partCount, int assyCount, int virtualCount = 0)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (partCount > 0)
                parts.Add(partCount == 1 ? "1 part" : $"{partCount} parts");
            if (assyCount > 0)
                parts.Add(assyCount == 1 ? "1 assy" : $"{assyCount} assys");
            if (virtualCount > 0)
                parts.Add(virtualCount == 1 ? "1 virtual" : $"{virtualCount} virtual");
            return string.Join(", ", parts);
        }

        private static Inventor.ComponentOccurrence? TryResolveOccurrenceFromSelection(object selectedItem, int depth = 0)
        {
            const int maxDepth = 10;
            if (selectedItem == null || depth > maxDepth) return null;

            if (selectedItem is Inventor.ComponentOccurrence occurrence)
                return occurrence;

            if (selectedItem is Inventor.DrawingCurveSegment curveSegment)
                return TryResolveOccurrenceFromSelection(curveSegment.Parent, depth + 1);

            if (selectedItem is Inventor.DrawingCurve drawingCurve)
            {
                try
                {
                    var modelGeometry = drawingCurve.ModelGeometry;
                    if (modelGeometry != null && !ReferenceEquals(modelGeometry, selectedItem))
                    {
                        var resolved = TryResolveOccurrenceFromSelection(modelGeometry, depth + 1);
                        if (resolved != null)
                            return resolved;
                    }
                }
                catch
                {
                    // Ignore and continue through generic fallback probes.
                }
            }

            foreach (var memberName in new[]
                     {
                         "ContainingOccurrence",
                         "Occurrence",
                         "ComponentOccurrence",
                         "NativeOccurrence",
                         "NativeObject"
                     })
            {
                try
                {
                    var candidate = selectedItem.GetType().InvokeMember(
                        memberName,
                        BindingFlags.GetProperty,
                        null,
                        selectedItem,
                        null);

                    if (candidate == null || ReferenceEquals(candidate, selectedItem))
                        continue;

                    var resolved = TryResolveOccurrenceFromSelection(candidate, depth + 1);
                    if (resolved != null)
                        return resolved;
                }
                catch
                {
                    // Probe and move on. Different Inventor selection proxies expose different wrappers.
                }
            }

            return null;
        }

        private static PropertyTargetContext CreateTargetContext(Document document)
        {
            var modelState = DetectModelStateInfo(document);
            return new PropertyTargetContext(
                document,
                GetDocumentDisplayName(document),
                supportsCustomPropertyWrites: true,
                BuildTargetKey(document, modelState),
                modelState,
                false,
                null);
        }

        private static string BuildTargetKey(Document? document, ModelStateInfo modelStateInfo, string? selectionKey = null)
        {
            var docKey = GetDocumentKey(document);
            if (document == null)
                return docKey;

            if (modelStateInfo == null || modelStateInfo.Scope == ModelStateScope.None)
            {
                return string.IsNullOrWhiteSpace(selectionKey)
                    ? docKey
                    : $"{docKey}|Selection={selectionKey}";
            }

            var modelStateNames = modelStateInfo.ModelStateNames == null || modelStateInfo.ModelStateNames.Length == 0
                ? string.Empty
                : string.Join("|", modelStateInfo.ModelStateNames.Where(name => !string.IsNullOrWhiteSpace(name)));
            var key = $"{docKey}|ModelStateScope={modelStateInfo.Scope}|ModelStates={modelStateNames}";
            return string.IsNullOrWhiteSpace(selectionKey)
                ? key
                : $"{key}|Selection={selectionKey}";
        }

        private static string GetDocumentFilePath(Document? document)
        {
            if (document == null)
                return string.Empty;

            if (string.IsNullOrWhiteSpace(document.FullFileName))
                return string.Empty;

            return document.FullFileName;
        }

        private static string GetDocumentKey(Document? document)
        {
            if (document == null)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(document.FullFileName))
                return document.FullFileName;

            return document.DisplayName;
        }

        private static string GetDocumentDisplayName(Document? document)
        {
            if (document == null)
                return "(Not available)";

            if (!string.IsNullOrWhiteSpace(document.FullFileName))
                return Path.GetFileName(document.FullFileName);

            return document.DisplayName;
        }

        private static string BuildOccurrenceSelectionKey(ComponentOccurrence? occurrence, ModelStateInfo? modelStateInfo)
        {
            if (occurrence == null)
                return string.Empty;

            var parts = new System.Collections.Generic.List<string>();
            var occurrenceName = TryReadStringProperty(occurrence, "Name");
            if (!string.IsNullOrWhiteSpace(occurrenceName))
                parts.Add($"Occurrence={occurrenceName}");

            if (modelStateInfo?.ModelStateNames != null && modelStateInfo.ModelStateNames.Length > 0)
            {
                var modelStateScope = string.Join("|", modelStateInfo.ModelStateNames.Where(name => !string.IsNullOrWhiteSpace(name)));
                if (!string.IsNullOrWhiteSpace(modelStateScope))
                    parts.Add($"OccurrenceModelStates={modelStateScope}");
            }

            return string.Join("|", parts);
        }

        private static string BuildDisplayName(string baseName, ModelStateInfo modelState, PropertyEditScope scope)
        {
            if (string.IsNullOrWhiteSpace(baseName) || modelState.Scope == ModelStateScope.None)
                return baseName;

            var scopeLabel = scope == PropertyEditScope.SelectedComponent ? " (All MS)" : " (MS)";
            return baseName + scopeLabel;
        }

        private Document? TryGetActiveDocumentSafe()
        {
            try
            {
                return m_inventorApp.ActiveDocument;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Active document lookup failed.", ex);
                return null;
            }
        }

        private static string GetSafeDocumentDescription(Document? document)
        {
            if (document == null)
                return "(null)";

            try
            {
                return string.IsNullOrWhiteSpace(document.FullFileName)
                    ? document.DisplayName
                    : document.FullFileName;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Document description lookup failed.", ex);
                return "(error)";
            }
        }

        private void ApplyCurrentTheme()
        {
            try
            {
                ApplyThemeForTarget(TryResolveThemeTargetDocument());
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager theme update failed.", ex);
            }
        }

        private void ApplyThemeForTarget(Document? targetDocument)
        {
            var matchedCategory = TryMatchCategory(targetDocument);
            var colors = ThemeHelper.GetPanelColors(m_inventorApp, targetDocument, matchedCategory);
            if (m_panelControl == null)
            {
                m_lastAppliedPanelColors = null;
                return;
            }

            if (ArePanelColorsEquivalent(m_lastAppliedPanelColors, colors))
                return;

            m_panelControl.ApplyTheme(colors);
            m_lastAppliedPanelColors = colors;
        }

        private static bool ArePanelColorsEquivalent(PanelColors? left, PanelColors? right)
        {
            if (ReferenceEquals(left, right))
                return true;

            if (left == null || right == null)
                return false;

            return left.Background == right.Background
                && left.SurfaceBackground == right.SurfaceBackground
                && left.HeaderBackground == right.HeaderBackground
                && left.ToolbarBackground == right.ToolbarBackground
                && left.ForegroundText == right.ForegroundText
                && left.HeaderText == right.HeaderText
                && left.LabelText == right.LabelText
                && left.TextBoxBackground == right.TextBoxBackground
                && left.TextBoxForeground == right.TextBoxForeground
                && left.ReadOnlyTextBoxBackground == right.ReadOnlyTextBoxBackground
                && left.ReadOnlyTextBoxForeground == right.ReadOnlyTextBoxForeground
                && left.ComboBoxBackground == right.ComboBoxBackground
                && left.ComboBoxForeground == right.ComboBoxForeground
                && left.EditorBorder == right.EditorBorder
                && left.ReadOnlyEditorBorder == right.ReadOnlyEditorBorder
                && left.Separator == right.Separator
                && left.Border == right.Border
                && left.ButtonBackground == right.ButtonBackground
                && left.ButtonForeground == right.ButtonForeground
                && left.ButtonBorder == right.ButtonBorder
                && left.ButtonHoverBackground == right.ButtonHoverBackground
                && left.ButtonPressedBackground == right.ButtonPressedBackground
                && left.Accent == right.Accent;
        }

        /// <summary>
        /// Accumulator for paste annotations. Splits caught writes
        /// into four categories: successful writes, skipped on the category
        /// policy gate, skipped on read-only gates, and write errors.
        /// Each category lives on the report so the dialog renders each
        /// in a consistent place regardless of the order in which the
        /// loop encountered them.
        /// </summary>
        private sealed class PasteReport
        {
            internal List<PasteWriteEntry> Written { get; } = new();
            internal List<PasteSkipEntry> SkippedCategory { get; } = new();
            internal List<PasteSkipEntry> SkippedReadOnly { get; } = new();
            internal List<PasteErrorEntry> Errors { get; } = new();

            internal void AddWritten(
                PropertyPanelPropertyValue p,
                string file) =>
                Written.Add(new PasteWriteEntry(p.DisplayName, FormatValue(p), file));

            internal void AddSkippedCategory(
                PropertyPanelPropertyValue p,
                string file) =>
                SkippedCategory.Add(new PasteSkipEntry(p.DisplayName, file));

            internal void AddSkippedReadOnly(
                PropertyPanelPropertyValue p,
                string file) =>
                SkippedReadOnly.Add(new PasteSkipEntry(p.DisplayName, file));

            internal void AddError(
                PropertyPanelPropertyValue p,
                string file,
                string message) =>
                Errors.Add(new PasteErrorEntry(p.DisplayName, file, message));

            private static string FormatValue(PropertyPanelPropertyValue p)
            {
                if (p.Type == PropertyPanelPropertyType.YesNo)
                    return p.BoolValue ? "yes" : "no";
                return string.IsNullOrEmpty(p.TextValue) ? "(empty)" : p.TextValue;
            }
        }

        private readonly record struct PasteWriteEntry(
            string PropertyDisplayName,
            string Value,
            string FileName);

        private readonly record struct PasteSkipEntry(
            string PropertyDisplayName,
            string FileName);

        private readonly record struct PasteErrorEntry(
            string PropertyDisplayName,
            string FileName,
            string Message);

        /// <summary>
        /// Modal, resizable report dialog using the dialog theme palette —
        /// 12px padding, FormBackground + ContentBackground +
        /// ContentForeground. Closure is the explicit Close button
        /// (also wired to AcceptButton / CancelButton so Enter / Esc
        /// dismiss it). It is a one-shot summary of the user's
        /// just-finished paste.
        /// </summary>
        private sealed partial class PasteReportDialog : Form
        {
            private readonly PasteReport m_report;

            internal PasteReportDialog(PasteReport report)
            {
                m_report = report ?? new PasteReport();

                Text = "Properties Paste — Report";
                FormBorderStyle = FormBorderStyle.Sizable;
                MinimizeBox = false;
                MaximizeBox = true;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new System.Drawing.Size(640, 480);
                MinimumSize = new System.Drawing.Size(480, 320);

                var dialogTheme = DialogTheme.Get(AddInServer.InventorApp);
                BackColor = dialogTheme.FormBackground;
                ForeColor = dialogTheme.ContentForeground;

                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    Padding = new Padding(12),
                };
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                // Read-only multi-line rich text so the user can
                // scroll past the visible area if there are many rows.
                var rt = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = dialogTheme.ContentBackground,
                    ForeColor = dialogTheme.ContentForeground,
                    Font = new System.Drawing.Font("Segoe UI", 9f),
                    DetectUrls = false,
                    WordWrap = true,
                    Margin = new Padding(0, 0, 0, 10),
                };
                PopulateText(rt);
                layout.Controls.Add(rt, 0, 0);

                var actions = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    AutoSize = true,
                };
                var closeBtn = new Button
                {
                    Text = "Close",
                    DialogResult = DialogResult.OK,
                    AutoSize = true,
                    Padding = new Padding(8, 2, 8, 2),
                    ForeColor = dialogTheme.ButtonForeground,
                    BackColor = dialogTheme.ButtonBackground,
                };
                if (dialogTheme.IsDarkMode)
                {
                    closeBtn.FlatStyle = FlatStyle.Flat;
                    closeBtn.FlatAppearance.BorderColor = dialogTheme.ButtonBorder;
                }
                actions.Controls.Add(closeBtn);
                layout.Controls.Add(actions, 0, 1);

                Controls.Add(layout);
                AcceptButton = closeBtn;
                CancelButton = closeBtn;
            }
        }
    }
}
