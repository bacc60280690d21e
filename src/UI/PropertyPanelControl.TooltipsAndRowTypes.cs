using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PropertyTools.Configuration;

namespace PropertyTools.UI;

internal sealed partial class PropertyPanelControl : UserControl
{
    /// <summary>
    /// Finds the row that owns the given control by checking eight editor slots by reference,
    /// refreshes its indicator and tooltip, and stops at the first match. If the control is the
    /// row's text box, the row is not already in expression mode, expressions are allowed, and the
    /// text begins with "=", the row switches to expression edit mode and opens the expression
    /// picker.
    /// </summary>
    private void UpdateConfiguredPropertyTooltipForEditor(Control? editor)
    {
        if (editor is null)
        {
            return;
        }

        // A linear scan over all rows; the break at the end means at most one row is handled per
        // call.
        foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
        {
            if (!ReferenceEquals(editor, row.TextBox) &&
                !ReferenceEquals(editor, row.ComboBox) &&
                !ReferenceEquals(editor, row.TreeDropDown) &&
                !ReferenceEquals(editor, row.CheckBox) &&
                !ReferenceEquals(editor, row.MassValueLabel) &&
                !ReferenceEquals(editor, row.MassUpdateButton) &&
                !ReferenceEquals(editor, row.MaterialLibraryComboBox) &&
                !ReferenceEquals(editor, row.MaterialComboBox))
            {
                continue;
            }

            UpdateExpressionIndicator(row);
            UpdateConfiguredPropertyRowTooltip(row);
            // The ReferenceEquals test limits the switch to the text box itself, so focus on a
            // row's combo box or check box never enters expression mode.
            if (!row.IsExpressionEditMode && row.TextBox is not null && ReferenceEquals(editor, row.TextBox) &&
                CanEditRowAsExpression(row))
            {
                string rowText = row.TextBox.Text ?? string.Empty;
                // The comparison is ordinal with no trimming, so " =A" does not trigger the
                // switch, unlike the TrimStart check used when building tooltips.
                if (rowText.StartsWith("=", StringComparison.Ordinal))
                {
                    string expressionBody = NormalizeExpressionLeadingEquals(rowText);
                    // The `with` expression replaces Property with a copy that carries the new
                    // expression body and keeps the current TextValue.
                    row.Property = row.Property with { ExpressionText = expressionBody, TextValue = row.Property.TextValue };
                    row.IsExpressionEditMode = true;
                    ShowExpressionInRowEditor(row);
                    // The indicator and tooltip are refreshed again because the refreshes above
                    // ran before the mode and expression changed.
                    UpdateExpressionIndicator(row);
                    UpdateConfiguredPropertyRowTooltip(row);
                    OpenExpressionPickerDialog(row);
                }
            }

            break;
        }
    }

    /// <summary>
    /// The label and the mass value label always get the full tooltip. The editor host and the
    /// editor get it only on read-only rows and are cleared otherwise, so an editable control shows
    /// no bubble. SetToolTip ignores null controls, so rows without a mass label are fine.
    /// </summary>
    private void UpdateConfiguredPropertyRowTooltip(ConfiguredPropertyRow row)
    {
        string tooltip = BuildConfiguredPropertyTooltip(row);

        SetToolTip(row.Label, tooltip);

        bool isReadOnlyRow = IsConfiguredPropertyRowReadOnly(row);
        string editorTooltip = isReadOnlyRow ? tooltip : string.Empty;
        SetToolTip(row.EditorHost, editorTooltip);
        SetToolTip(row.Editor, editorTooltip);
        SetToolTip(row.MassValueLabel, tooltip);
    }

    /// <summary>
    /// The first editor slot that is not null decides, in the order text box, tree drop-down, combo
    /// box, check box, then mass label, which is always read-only. The property's own flag is used
    /// only when the row has none of these editors.
    /// </summary>
    private static bool IsConfiguredPropertyRowReadOnly(ConfiguredPropertyRow row)
    {
        if (row.TextBox is not null)
        {
            return row.TextBox.ReadOnly;
        }

        if (row.TreeDropDown is not null)
        {
            return row.TreeDropDown.IsReadOnly;
        }

        if (row.ComboBox is not null)
        {
            return row.ComboBox?.IsReadOnly == true;
        }

        if (row.CheckBox is not null)
        {
            return !row.CheckBox.Enabled;
        }

        if (row.MassValueLabel is not null)
        {
            return true;
        }

        return row.Property.IsReadOnly;
    }

    /// <summary>
    /// The header is built from the mass label's text and is always marked read-only with no
    /// configured tooltip, for example "Mass: Read-only Value = 2.5 kg". The same text goes on all
    /// three mass controls.
    /// </summary>
    private void UpdateMassTooltip(string massDisplay)
    {
        string tooltip = BuildValueTooltip(m_massLabel.Text, massDisplay, string.Empty, false, true);
        SetToolTip(m_massLabel, tooltip);
        SetToolTip(m_massEditorPanel, tooltip);
        SetToolTip(m_massValueLabel, tooltip);
    }

    /// <summary>
    /// Does nothing when the control or the tooltip component is null. Null text becomes empty,
    /// which clears the tip. The current text is compared ordinally first, so frequent refreshes
    /// with unchanged text do not reset the tooltip.
    /// </summary>
    private void SetToolTip(Control? control, string? text)
    {
        if (control is null || m_toolTip is null)
        {
            return;
        }

        string normalizedText = text ?? string.Empty;
        if (!string.Equals(m_toolTip.GetToolTip(control), normalizedText, StringComparison.Ordinal))
        {
            m_toolTip.SetToolTip(control, normalizedText);
        }
    }

    /// <summary>
    /// Disabled controls get no bubble. For the others, the size is computed to match ToolTip_Draw:
    /// 3 px top inset within 6 px of total vertical padding, each line's height plus 2, and the
    /// widest line plus 10. For example, lines of 120x15 and 90x15 give a size of 130x40.
    /// </summary>
    private void ToolTip_Popup(object? sender, PopupEventArgs e)
    {
        if (e.AssociatedControl is { Enabled: false })
        {
            e.Cancel = true;
            return;
        }

        string text = e.AssociatedControl is null
            ? string.Empty
            : (m_toolTip.GetToolTip(e.AssociatedControl) ?? string.Empty);

        // With empty text, ToolTipSize is left at its default.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // TextRenderer uses GDI semantics (theme-independent metrics); Graphics.MeasureString uses
        // ClearType metrics which can significantly over-measure bold text, causing oversized tooltip bubbles.
        Font normalFont = Control.DefaultFont;
        using Font boldFont = new(normalFont, FontStyle.Bold);

        const TextFormatFlags measureFlags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;

        // The text is split on '\n' only, and a trailing '\r' is trimmed from each line, so text
        // joined with Environment.NewLine and text joined with bare '\n' both measure correctly.
        string[] lines = text.Split('\n');
        int maxLineWidth = 0;
        int totalHeight = 6; // top + bottom padding
        foreach (string rawLine in lines)
        {
            string line = rawLine.TrimEnd('\r');
            // A leading \x02 selects the bold font and is removed before measuring, so the marker
            // itself takes no width.
            bool isBold = line.Length > 0 && line[0] == '\x02';
            string display = isBold ? line[1..] : line;
            Font font = isBold ? boldFont : normalFont;
            Size measured = TextRenderer.MeasureText(display, font, Size.Empty, measureFlags);
            maxLineWidth = Math.Max(maxLineWidth, measured.Width);
            totalHeight += measured.Height + 2;
        }

        e.ToolTipSize = new Size(maxLineWidth + 10, totalHeight);
    }

    /// <summary>
    /// Paints each line at the left edge plus 4, starting 3 px below the top and moving down by the
    /// measured height plus 2. This must stay in step with ToolTip_Popup, or the text will overflow
    /// or under-fill the bubble.
    /// </summary>
    private void ToolTip_Draw(object? sender, DrawToolTipEventArgs e)
    {
        e.DrawBackground();
        e.DrawBorder();

        using Font boldFont = new(e.Font, FontStyle.Bold);
        string[] lines = e.ToolTipText.Split('\n');
        int y = e.Bounds.Y + 3;
        const TextFormatFlags textFlags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;

        foreach (string rawLine in lines)
        {
            string line = rawLine.TrimEnd('\r');
            // The same bold marker rule as in ToolTip_Popup applies, and the marker character is
            // never drawn.
            bool isBold = line.Length > 0 && line[0] == '\x02';
            string display = isBold ? line[1..] : line;
            Font font = isBold ? boldFont : e.Font;

            Size measured = TextRenderer.MeasureText(display, font, Size.Empty, textFlags);
            TextRenderer.DrawText(e.Graphics, display, font, new Point(e.Bounds.X + 4, y), SystemColors.InfoText, textFlags);
            y += measured.Height + 2;
        }
    }

    /// <summary>
    /// Reads the value and the read-only state from the live editor, checking the check box first
    /// (shown as "Yes" or "No"), then the text box, tree drop-down, combo box and mass label, and
    /// otherwise uses the stored property values. For example, with a stored TextValue "12",
    /// ExpressionText "A*2" and a text box showing "12", the result is the calculated-expression
    /// tooltip. Once the text is edited to "13", it becomes a plain value tooltip.
    /// </summary>
    private string BuildConfiguredPropertyTooltip(ConfiguredPropertyRow row)
    {
        string currentValue = row.Property.TextValue ?? string.Empty;
        bool isReadOnly = row.Property.IsReadOnly;

        if (row.CheckBox is not null)
        {
            currentValue = row.CheckBox.Checked ? "Yes" : "No";
            isReadOnly = !row.CheckBox.Enabled;
        }
        else if (row.TextBox is not null)
        {
            currentValue = row.TextBox.Text;
            isReadOnly = row.TextBox.ReadOnly;
        }
        else if (row.TreeDropDown is not null)
        {
            currentValue = row.TreeDropDown.SelectedValue;
            isReadOnly = row.TreeDropDown.IsReadOnly;
        }
        else if (row.ComboBox is not null)
        {
            currentValue = row.ComboBox.Text;
            isReadOnly = row.ComboBox?.IsReadOnly == true;
        }
        else if (row.MassValueLabel is not null)
        {
            currentValue = row.MassValueLabel.Text;
            isReadOnly = true;
        }

        string displayName = row.Property.DisplayName;
        string propertyValueText = row.Property.TextValue ?? string.Empty;
        string configuredExpression = row.Property.ExpressionText?.Trim() ?? string.Empty;
        // The configured expression is shown only while the editor still shows exactly the stored
        // value; after an edit, the expression no longer describes what is displayed. YesNo
        // properties never show expressions.
        bool hasConfiguredExpression = row.Property.Type != PropertyPanelPropertyType.YesNo &&
            !string.IsNullOrWhiteSpace(configuredExpression) &&
            string.Equals(currentValue ?? string.Empty, propertyValueText, StringComparison.Ordinal);
        if (hasConfiguredExpression)
        {
            return BuildCalculatedExpressionTooltip(displayName, currentValue, configuredExpression, row.Property.Tooltip, isReadOnly);
        }

        // Leading whitespace is trimmed here, so "  =x" counts as an expression value.
        bool isExpressionValue = row.Property.Type != PropertyPanelPropertyType.YesNo &&
            !string.IsNullOrWhiteSpace(currentValue) &&
            currentValue.TrimStart().StartsWith("=", StringComparison.Ordinal);
        return BuildValueTooltip(displayName, currentValue, row.Property.Tooltip, isExpressionValue, isReadOnly);
    }

    /// <summary>
    /// The first line shows the value flattened to one line. The second line shows the expression
    /// with its line breaks kept and a leading "=" removed. An optional bold third line holds the
    /// configured tooltip. For example, ("Len", "12", "=A*2", null, true) gives "Len: Read-only
    /// Value = 12", a newline, then "Expression = A*2".
    /// </summary>
    private static string BuildCalculatedExpressionTooltip(
        string displayName,
        string? value,
        string? expression,
        string? configuredTooltip,
        bool isReadOnly)
    {
        string valueText = NormalizeTooltipValue(value, preserveLineBreaks: false);
        string? expressionText = StripLeadingEquals(NormalizeTooltipValue(expression, preserveLineBreaks: true));
        List<string> lines = new(2)
        {
            $"{displayName}: {(isReadOnly ? "Read-only Value" : "Value")} = {valueText}",
            $"Expression = {expressionText}"
        };

        if (!string.IsNullOrWhiteSpace(configuredTooltip))
        {
            lines.Add("\u0002" + configuredTooltip.Trim());
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Expression values keep their line breaks and use the header "Name: Expression = body", which
    /// ignores isReadOnly. Other values are flattened to one line and labeled "Value" or "Read-only
    /// Value". For example, an expression "=x\n+y" becomes "Name: Expression = x" with "+y" on a
    /// second tooltip line.
    /// </summary>
    private static string BuildValueTooltip(
        string displayName,
        string? value,
        string? configuredTooltip,
        bool isExpression,
        bool isReadOnly)
    {
        string valueText = NormalizeTooltipValue(value, isExpression);
        string headerText = isExpression
            ? displayName + ": Expression = " + StripLeadingEquals(valueText)
            : $"{displayName}: {(isReadOnly ? "Read-only Value" : "Value")} = {valueText}";
        string tooltip = headerText;
        if (string.IsNullOrWhiteSpace(configuredTooltip))
        {
            return tooltip;
        }

        return tooltip + Environment.NewLine + "\u0002" + configuredTooltip.Trim();
    }

    /// <summary>
    /// Null or whitespace input becomes the placeholder "(empty)". Otherwise the value is trimmed,
    /// and flattened to one line when line breaks are not kept.
    /// </summary>
    private static string NormalizeTooltipValue(string? value, bool preserveLineBreaks)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "(empty)";
        }

        string normalized = preserveLineBreaks
            ? value.Trim()
            : NormalizeSingleLineValue(value);
        return string.IsNullOrWhiteSpace(normalized) ? "(empty)" : normalized;
    }

    /// <summary>
    /// "\r\n" is replaced before the single characters, so a Windows line break becomes one space
    /// and not two; "a\r\nb" gives "a b".
    /// </summary>
    private static string NormalizeSingleLineValue(string value)
    {
        return (value ?? string.Empty)
            .Replace("\r\n", " ")
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
    }

    /// <summary>
    /// Only a first character of "=" is removed, with no trimming before the check, so callers pass
    /// text that is already trimmed. Other input, including null, is returned unchanged. "=" alone
    /// gives an empty string, and "= x" gives "x".
    /// </summary>
    private static string StripLeadingEquals(string? value)
    {
        if (string.IsNullOrEmpty(value) || value[0] != '=')
        {
            return value!;
        }

        return value.Length > 1 ? value[1..].TrimStart() : string.Empty;
    }

    /// <summary>
    /// Throws when values is null. If there is a multi-select list, the tooltip is a bold "Selected
    /// components:" header followed by one name per '\n' line, which the owner-draw handlers split.
    /// Otherwise the full path is used, then the file name, and an empty string clears the tip.
    /// </summary>
    private void UpdateTargetFileTooltip(PropertyPanelValues values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if ((m_multiSelectFileNames?.Count ?? 0) > 0)
        {
            string listTooltip = "\u0002Selected components:\n" + string.Join("\n", m_multiSelectFileNames!);
            SetToolTip(m_targetFileLabel, listTooltip);
        }
        else
        {
            string tooltip = !string.IsNullOrWhiteSpace(values.TargetFilePath)
                ? values.TargetFilePath!
                : values.TargetFileName ?? string.Empty;
            SetToolTip(m_targetFileLabel, tooltip);
        }
    }

    /// <summary>
    /// These shared static styling values serve every panel instance. The font is static, so it
    /// lives as long as the process.
    /// </summary>
    private static readonly Color s_notInListForeColor = Color.FromArgb(200, 40, 40);

    private static readonly Color s_notInListBackColor = Color.FromArgb(255, 243, 205);

    private static readonly Font s_notInListFont = new("Segoe UI", 8.5f, FontStyle.Bold);

    private static readonly Color s_autoSizeActiveIndicatorColor = Color.FromArgb(60, 170, 80);

    private static readonly string[] s_testListOptions = { string.Empty, "1", "2", "3", "test2", "test3", "test4" };

    private static readonly string[] s_testComboOptions = { "4", "5", "6" };

    // True colour so the "varies" foreground is not snapped to a nearby ComboBox system colour (e.g. ControlDark).
    private static readonly Color s_variesForeColor = Color.FromArgb(160, 160, 160);

    /// <summary>
    /// ToString returns Value and not DisplayText, so a ComboBox that relies on ToString shows and
    /// matches items by Value.
    /// </summary>
    private sealed record ComboListItem(string DisplayText, string Value, bool IsCategory, int? CategoryId = null)
    {
        public override string ToString() => Value ?? string.Empty;
    }

    /// <summary>
    /// Holds one configured property together with every control in its table row. Editor is the
    /// control placed in EditorHost, and the nullable typed slots expose the specific editor kind,
    /// which the code above tests in a fixed order. Property is settable so that expression edits
    /// can replace it with `with` copies. The indicator and mandatory-state members are set after
    /// construction.
    /// </summary>
    private sealed class ConfiguredPropertyRow
    {
        public ConfiguredPropertyRow(
            PropertyPanelPropertyValue property,
            int rowIndex,
            Label label,
            PictureBox expressionIndicator,
            Panel editorHost,
            Control editor,
            ApplyShortcutTextBox? textBox,
            CheckBox? checkBox,
            ApplyShortcutComboBox? comboBox,
            Label? massValueLabel,
            Button? massUpdateButton,
            ApplyShortcutComboBox? materialLibraryComboBox = null,
            ApplyShortcutComboBox? materialComboBox = null,
            CategorizedTreeDropDown? treeDropDown = null)
        {
            Property = property;
            RowIndex = rowIndex;
            Label = label;
            ExpressionIndicator = expressionIndicator;
            EditorHost = editorHost;
            Editor = editor;
            TextBox = textBox;
            CheckBox = checkBox;
            ComboBox = comboBox;
            TreeDropDown = treeDropDown;
            MassValueLabel = massValueLabel;
            MassUpdateButton = massUpdateButton;
            MaterialLibraryComboBox = materialLibraryComboBox;
            MaterialComboBox = materialComboBox;
        }

        internal PropertyPanelPropertyValue Property { get; set; }

        internal int RowIndex { get; }

        internal Label Label { get; }

        internal PictureBox ExpressionIndicator { get; }

        internal PictureBox? NotInListIndicator { get; set; }

        internal PictureBox? TypeConflictIndicator { get; set; }

        internal PictureBox? MandatoryBadge { get; set; }

        internal bool MandatoryAccentActive { get; set; }

        internal bool MandatoryAccentPending { get; set; }

        internal bool ExpressionIndicatorHovered { get; set; }

        internal bool IsExpressionEditMode { get; set; }

        internal Panel EditorHost { get; }

        internal Control Editor { get; }

        internal ApplyShortcutTextBox? TextBox { get; }

        internal CheckBox? CheckBox { get; }

        internal ApplyShortcutComboBox? ComboBox { get; }

        internal CategorizedTreeDropDown? TreeDropDown { get; }

        internal Label? MassValueLabel { get; }

        internal Button? MassUpdateButton { get; }

        internal ApplyShortcutComboBox? MaterialLibraryComboBox { get; }

        internal ApplyShortcutComboBox? MaterialComboBox { get; }
    }

    /// <summary>
    /// An immutable description of a group header row: its table position, its toggle button and
    /// label, and the property rows it covers, given as a starting global index and a count.
    /// </summary>
    private sealed class ConfiguredGroupRow
    {
        public ConfiguredGroupRow(
            int groupIndex,
            int tableRowIndex,
            Button toggleButton,
            Label headerLabel,
            int firstPropertyRowGlobalIndex,
            int propertyRowCount)
        {
            GroupIndex = groupIndex;
            TableRowIndex = tableRowIndex;
            ToggleButton = toggleButton;
            HeaderLabel = headerLabel;
            FirstPropertyRowGlobalIndex = firstPropertyRowGlobalIndex;
            PropertyRowCount = propertyRowCount;
        }

        internal int GroupIndex { get; }

        internal int TableRowIndex { get; }

        internal Button ToggleButton { get; }

        internal Label HeaderLabel { get; }

        internal int FirstPropertyRowGlobalIndex { get; }

        internal int PropertyRowCount { get; }
    }

    /// <summary>
    /// Enter and Escape key-down messages raise ApplyShortcutRequested and EscapeRequested and are
    /// not passed to the base window procedure, so the native edit control never handles them. When
    /// the box is read-only, the caret is hidden again after focus, mouse-up and key-up messages.
    /// </summary>
    private sealed class ApplyShortcutTextBox : TextBox
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_SETFOCUS = 0x0007;
        private const int VK_RETURN = 0x0D;
        private const int VK_ESCAPE = 0x1B;

        public event EventHandler? ApplyShortcutRequested;

        public event EventHandler? EscapeRequested;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Ensure mouse drag/selection does not paint selection highlight (gray).
            HideSelection = true;
        }

        /// <summary>
        /// Returning true for Escape makes WinForms treat it as an input key for this control and
        /// not as a dialog key, so its key-down reaches WndProc.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            // Ensure the TextBox does not swallow Esc at the native edit layer.
            if ((keyData & Keys.KeyCode) == (Keys)VK_ESCAPE)
            {
                return true;
            }

            return base.IsInputKey(keyData);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_KEYDOWN && (int)m.WParam == VK_RETURN)
            {
                DebugLog("TextBox.WndProc: VK_RETURN received");
                ApplyShortcutRequested?.Invoke(this, EventArgs.Empty);
            }
            else if (m.Msg == WM_KEYDOWN && (int)m.WParam == VK_ESCAPE)
            {
                EscapeRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                base.WndProc(ref m);

                // The base procedure runs first because the native edit can show the caret while
                // handling these messages; hiding it afterward keeps read-only boxes caret-free.
                if (ReadOnly && (m.Msg == WM_SETFOCUS || m.Msg == WM_LBUTTONUP || m.Msg == WM_KEYUP))
                {
                    _ = HideCaret(Handle);
                }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool HideCaret(nint hWnd);
    }

    /// <summary>
    /// The horizontal scrollbar is always suppressed. The vertical one is suppressed while
    /// HideScrollbar is true, and otherwise is shown only when AutoScrollMinSize's height exceeds
    /// the client height. The styles are removed in CreateParams and removed again at run time
    /// after selected messages and layout passes.
    /// </summary>
    private sealed class ScrollbarVisibilityPanel : Panel
    {
        private const int SB_HORZ = 0;

        private const int SB_VERT = 1;

        private const int GWL_STYLE = -16;

        private const int WM_MOUSEWHEEL = 0x020A;

        private const int WM_STYLECHANGED = 0x007D;

        private const int WS_VSCROLL = 0x00200000;

        private const int WS_HSCROLL = 0x00100000;

        private const uint SWP_NOSIZE = 0x0001;

        private const uint SWP_NOMOVE = 0x0002;

        private const uint SWP_NOZORDER = 0x0004;

        private const uint SWP_NOACTIVATE = 0x0010;

        private const uint SWP_FRAMECHANGED = 0x0020;

        private bool m_hideScrollbar = true;

        internal ScrollbarVisibilityPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        /// <summary>
        /// Setting the same value does nothing. A real change recreates the handle so that
        /// CreateParams applies the new style bits, then repaints.
        /// </summary>
        internal bool HideScrollbar
        {
            get => m_hideScrollbar;
            set
            {
                if (m_hideScrollbar == value)
                {
                    return;
                }

                m_hideScrollbar = value;
                if (IsHandleCreated)
                {
                    RecreateHandle();
                }

                Invalidate();
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                createParams.Style &= ~WS_HSCROLL;
                if (m_hideScrollbar)
                {
                    createParams.Style &= ~WS_VSCROLL;
                }

                return createParams;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyScrollbarVisibility();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            ApplyScrollbarVisibility();
        }

        /// <summary>
        /// The base handler runs first so that the visibility applied here takes effect after it.
        /// In hidden mode, the styles are stripped again after certain messages, including
        /// WM_STYLECHANGED. In shown mode, visibility is recomputed after mouse-wheel and certain
        /// other messages.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (m_hideScrollbar)
            {
                if (m.Msg == 0x0005 || m.Msg == 0x007B || m.Msg == WM_STYLECHANGED)
                {
                    EnsureScrollStylesHidden();
                }

                return;
            }

            if (m.Msg == WM_MOUSEWHEEL || m.Msg == 0x000F || m.Msg == 0x0005 || m.Msg == 0x007B)
            {
                UpdateScrollbarVisibility();
            }
        }

        private void ApplyScrollbarVisibility()
        {
            if (m_hideScrollbar)
            {
                EnsureScrollStylesHidden();

                return;
            }

            UpdateScrollbarVisibility();
        }

        private void EnsureScrollStylesHidden()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            int currentStyle = GetWindowLong(Handle, GWL_STYLE);
            // Both scroll style bits are cleared, and the window is only written when they were
            // set. SWP_FRAMECHANGED makes Windows recalculate the non-client frame without moving,
            // resizing or activating the window.
            int updatedStyle = currentStyle & ~(WS_HSCROLL | WS_VSCROLL);
            if (currentStyle != updatedStyle)
            {
                _ = SetWindowLong(Handle, GWL_STYLE, updatedStyle);
                _ = SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            }

            _ = ShowScrollBar(Handle, SB_HORZ, false);
            _ = ShowScrollBar(Handle, SB_VERT, false);
        }

        private void UpdateScrollbarVisibility()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            bool showVertical = !m_hideScrollbar && ShouldShowVerticalScrollbar();
            _ = ShowScrollBar(Handle, SB_HORZ, false);
            _ = ShowScrollBar(Handle, SB_VERT, showVertical);
        }

        /// <summary>
        /// A minimum height of zero or less means no scrollable content, so the scrollbar stays
        /// hidden. A minimum height of 600 with a client height of 400 shows it.
        /// </summary>
        private bool ShouldShowVerticalScrollbar()
        {
            int minHeight = AutoScrollMinSize.Height;
            if (minHeight <= 0)
            {
                return false;
            }

            return minHeight > ClientSize.Height;
        }

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(nint hWnd, int wBar, bool bShow);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(nint hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
    }

    private sealed partial class ApplyShortcutComboBox : ComboBox
    {
        private const int WM_KEYDOWN = 0x0100;

        private const int WM_PAINT = 0x000F;

        private const int WM_SETREDRAW = 0x000B;

        private const int WM_LBUTTONDOWN = 0x0201;

        private const int WM_LBUTTONDBLCLK = 0x0203;

        private const int WM_CTLCOLOREDIT = 0x0133;

        private const int WM_MOUSEWHEEL = 0x020A;

        private const int VK_RETURN = 0x0D;

        private const int VK_ESCAPE = 0x1B;

        private const int VK_TAB = 0x09;

        private const uint GW_CHILD = 5;

        private const int EM_GETSEL = 0x00B0;

        private const int EM_SETSEL = 0x00B1;

        private const int EM_SCROLLCARET = 0x00B7;

        private const int CB_SETEDITSEL = 0x0142;

        /// <summary>
        /// The number of deferred visual refresh passes that RefreshVisualState queues.
        /// </summary>
        private const int VisualRefreshPassCount = 3;

        /// <summary>
        /// Nesting depth of BeginProgrammaticUpdate calls: redraw is turned off at the first Begin
        /// and back on only at the matching last End.
        /// </summary>
        private int m_programmaticUpdateSuspendCount;

        private int m_visualRefreshPassesPending;

        private EditChildSubclass? m_editSubclass;

        [DllImport("gdi32.dll")]
        private static extern nint CreateSolidBrush(int crColor);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint hObject);

        [DllImport("gdi32.dll")]
        private static extern int SetTextColor(nint hdc, int crColor);

        [DllImport("gdi32.dll")]
        private static extern int SetBkColor(nint hdc, int crColor);

        [DllImport("user32.dll")]
        private static extern nint GetWindow(nint hWnd, uint uCmd);

        [DllImport("user32.dll")]
        private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowTextW(nint hWnd, string lpString);

        public event EventHandler? ApplyShortcutRequested;

        public event EventHandler? EscapeRequested;

        public bool IsReadOnly { get; set; }

        public bool HasCategoryItems { get; set; }

        public bool AllowScrollWheel { get; set; }

        public bool NotInList { get; set; }

        public string? NotInListDisplayText { get; set; }

        /// <summary>
        /// True only for the editable DropDown style while the list is closed and the control is
        /// unfocused.
        /// </summary>
        private bool ShouldSuppressEditChildSelection =>
            DropDownStyle == ComboBoxStyle.DropDown && !DroppedDown && !Focused;

        /// <summary>
        /// Without a handle nothing is counted, so calls made before the handle exists do not
        /// suspend redraw. For example, Begin, Begin, End leaves redraw off, and a further End
        /// turns it back on.
        /// </summary>
        public void BeginProgrammaticUpdate()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            if (m_programmaticUpdateSuspendCount++ == 0)
            {
                _ = SendMessage(Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Extra End calls at a count of zero are ignored. Before redraw is turned back on,
        /// DropDown-style boxes reattach the edit-child subclass and suppress the selection
        /// highlight. Invalidate follows because turning WM_SETREDRAW back on does not repaint by
        /// itself.
        /// </summary>
        public void EndProgrammaticUpdate()
        {
            if (!IsHandleCreated || m_programmaticUpdateSuspendCount <= 0)
            {
                return;
            }

            m_programmaticUpdateSuspendCount--;
            if (m_programmaticUpdateSuspendCount != 0)
            {
                return;
            }

            if (DropDownStyle == ComboBoxStyle.DropDown)
            {
                ReattachEditChildSubclassIfChanged();
                SuppressEditSelectionHighlight();
            }

            _ = SendMessage(Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
            Invalidate();
        }

        /// <summary>
        /// The visual state is applied at once. Visible controls also get their pending pass count
        /// raised to at least VisualRefreshPassCount, never lowered, and then a deferred refresh is
        /// scheduled; hidden controls get only the immediate pass.
        /// </summary>
        public void RefreshVisualState()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            ApplyImmediateVisualState();

            if (!Visible)
            {
                return;
            }

            if (m_visualRefreshPassesPending < VisualRefreshPassCount)
            {
                m_visualRefreshPassesPending = VisualRefreshPassCount;
            }

            ScheduleDeferredVisualRefresh();
        }

        /// <summary>
        /// The GDI brush is deleted on both dispose paths because it is an unmanaged handle owned
        /// by this control. The edit subclass is released only on the disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (m_editBgBrush != IntPtr.Zero)
            {
                _ = DeleteObject(m_editBgBrush);
                m_editBgBrush = IntPtr.Zero;
            }

            if (disposing)
            {
                m_editSubclass?.ReleaseHandle();
                m_editSubclass = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Packs the colour into the Win32 COLORREF layout 0x00BBGGRR and drops alpha; R=0x12,
        /// G=0x34, B=0x56 gives 0x563412.
        /// </summary>
        private static int ToWin32Color(System.Drawing.Color c) => c.R | (c.G << 8) | (c.B << 16);

        /// <summary>
        /// Keeps a single cached brush and recreates it only when the colour changes, deleting the
        /// old one first. The control owns the returned brush, so callers must not delete it.
        /// </summary>
        private nint GetOrCreateEditBrush(System.Drawing.Color color)
        {
            if (m_editBgBrush == IntPtr.Zero || color != m_editBgBrushColor)
            {
                if (m_editBgBrush != IntPtr.Zero)
                {
                    _ = DeleteObject(m_editBgBrush);
                }

                m_editBgBrush = CreateSolidBrush(ToWin32Color(color));
                m_editBgBrushColor = color;
            }

            return m_editBgBrush;
        }

        /// <summary>
        /// Applies only the immediate visual state and queues no deferred passes, unlike
        /// RefreshVisualState.
        /// </summary>
        private void RefreshVisualStateImmediate()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            ApplyImmediateVisualState();
        }
    }
}
