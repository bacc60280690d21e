/*
 * Shows a small modal WinForms confirmation before one file's occurrences are replaced by another,
 * coloured to match the host application's light or dark theme. DialogTheme.Get picks one of two
 * fixed palettes by checking whether the active theme's name contains "dark". The dialog's
 * constructor reads that palette once and passes it to BuildUi and CreateButton, which colour
 * every label and button with it. The caller reads the outcome from DialogResult: OK from the OK
 * button or Enter, and Cancel from the Cancel button, Escape or the close box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ToolsModule.UI;

/// <summary>
/// Readonly theme snapshot reflecting Inventor's current colour theme.
/// </summary>
internal readonly struct DialogTheme {
    internal Color FormBackground         { get; init; }
    internal Color ContentBackground      { get; init; }
    internal Color ContentForeground      { get; init; }
    internal Color InputBackground        { get; init; }
    internal Color SectionHeaderForeground { get; init; }
    internal Color ErrorForeground        { get; init; }
    internal Color ButtonBackground       { get; init; }
    internal Color ButtonForeground       { get; init; }
    internal Color ButtonBorder           { get; init; }
    internal bool  IsDarkMode             { get; init; }

    /// <summary>
    /// Every property is set on both branches. In light mode the buttons use system colours, so
    /// they follow the Windows colour scheme.
    /// </summary>
    internal static DialogTheme Get(Inventor.Application invApp) {
        return IsDark(invApp)
            ? new DialogTheme {
                IsDarkMode             = true,
                FormBackground         = Color.FromArgb(53,  61,  75),
                ContentBackground      = Color.FromArgb(72,  80,  95),
                ContentForeground      = Color.FromArgb(220, 220, 220),
                InputBackground        = Color.FromArgb(64,  72,  87),
                SectionHeaderForeground = Color.FromArgb(180, 200, 230),
                ErrorForeground        = Color.FromArgb(255, 100, 100),
                ButtonBackground       = Color.FromArgb(72,  80,  95),
                ButtonForeground       = Color.FromArgb(235, 235, 235),
                ButtonBorder           = Color.FromArgb(96,  104, 120),
            }
            : new DialogTheme {
                IsDarkMode             = false,
                FormBackground         = Color.FromArgb(245, 245, 245),
                ContentBackground      = Color.White,
                ContentForeground      = Color.FromArgb(32,  32,  32),
                InputBackground        = Color.White,
                SectionHeaderForeground = Color.FromArgb(32,  32,  32),
                ErrorForeground        = Color.FromArgb(180, 0,   0),
                ButtonBackground       = SystemColors.Control,
                ButtonForeground       = SystemColors.ControlText,
                ButtonBorder           = SystemColors.ControlDark,
            };
    }

    /// <summary>
    /// A null app gives an empty name and so light mode, and any exception from the theme chain
    /// also falls back to light. The match is case-insensitive and anywhere in the name, so a theme
    /// named "DarkBlue" counts as dark.
    /// </summary>
    private static bool IsDark(Inventor.Application invApp) {
        try {
            var name = invApp?.ThemeManager.ActiveTheme.Name ?? string.Empty;
            return name.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0;
        } catch { return false; }
    }
}

/// <summary>
/// Compact confirmation dialog.
/// Modal dialog that always renders in dark mode if the app theme is dark.
/// </summary>
internal sealed class ReplaceConfirmationDialog : Form {
    /// <summary>
    /// Blank file names are rejected before any layout is done; occurrenceCount is not checked.
    /// </summary>
    internal ReplaceConfirmationDialog(int occurrenceCount, string targetFileName, string sourceFileName,
                                       Inventor.Application invApp) {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFileName);

        Text              = "Confirm replacement";
        FormBorderStyle   = FormBorderStyle.FixedDialog;
        MinimizeBox       = false;
        MaximizeBox       = false;
        ClientSize        = new Size(580, 240);
        ShowInTaskbar     = false;
        StartPosition     = FormStartPosition.CenterParent;
        // KeyPreview lets OnKeyDown see key presses before the focused control handles them.
        KeyPreview        = true;

        // The palette must be read before BuildUi, because each control is coloured as it is
        // created.
        var theme = DialogTheme.Get(invApp);
        BackColor = theme.FormBackground;
        ForeColor = theme.ContentForeground;

        BuildUi(occurrenceCount, targetFileName, sourceFileName, theme);
        KeyDown += OnKeyDown;
    }

    private void BuildUi(int occurrenceCount, string targetFileName, string sourceFileName, DialogTheme theme) {
        var header = new Label {
            Text      = "Replace with selected - Summary",
            Location  = new Point(16, 20),
            AutoSize  = true,
            ForeColor = theme.SectionHeaderForeground,
            Font      = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
        };

        // Only exactly 1 gets the singular wording; 0 or a negative count reads as, for example,
        // "All 0 occurrences".
        var description = occurrenceCount == 1
            ? $"1 occurrence of '{targetFileName}' will be replaced by '{sourceFileName}'."
            : $"All {occurrenceCount} occurrences of '{targetFileName}' will be replaced by '{sourceFileName}'.";

        // The label sizes come from ClientSize, so ClientSize must be set before BuildUi runs; 580
        // - 32 = 548 leaves a 16-pixel margin on each side.
        var body = new Label {
            Text       = description,
            Location   = new Point(16, 60),
            Size       = new Size(ClientSize.Width - 32, 60),
            ForeColor  = theme.ContentForeground,
            AutoEllipsis = false,
        };

        var note = new Label {
            Text       = "Note: Constraints may not work correctly after the replacement.",
            Location   = new Point(16, 130),
            Size       = new Size(ClientSize.Width - 32, 40),
            ForeColor  = theme.ErrorForeground,
            Font       = new Font(SystemFonts.DefaultFont, FontStyle.Italic),
            AutoEllipsis = false,
        };

        // The buttons are placed from the bottom-right corner. OK spans x 366 to 458 and Cancel
        // spans 466 to 564, which leaves an 8-pixel gap and a 16-pixel right margin. Both sit at y
        // = 240 - 44 = 196.
        var okButton = CreateButton("OK", ClientSize.Width - 214, ClientSize.Height - 44, 92, 28, theme);
        okButton.DialogResult = DialogResult.OK;
        okButton.AccessibleName = "Confirm and replace";
        // On a modal form, setting DialogResult already ends the dialog; the explicit Close keeps
        // the same result.
        okButton.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };

        var cancelButton = CreateButton("Cancel", ClientSize.Width - 114, ClientSize.Height - 44, 98, 28, theme);
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.AccessibleName = "Cancel";
        cancelButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        // These assignments map Enter to OK and Escape to Cancel when no control consumes the key
        // first.
        AcceptButton = okButton;
        CancelButton = cancelButton;

        Controls.AddRange(new Control[] { header, body, note, okButton, cancelButton });
    }

    private void OnKeyDown(object? _, KeyEventArgs e) {
        // This handler gives the same Cancel result as CancelButton, so Escape closes the dialog
        // whichever of the two handles it.
        if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
    }

    private static Button CreateButton(string text, int left, int top, int width, int height, DialogTheme theme) {
        var button = new Button {
            Text      = text,
            Location  = new Point(left, top),
            Size      = new Size(width, height),
            FlatStyle = FlatStyle.Flat,
            BackColor = theme.ButtonBackground,
            ForeColor = theme.ButtonForeground,
        };
        // The border colour only takes effect because FlatStyle is Flat.
        button.FlatAppearance.BorderColor = theme.ButtonBorder;
        return button;
    }
}
