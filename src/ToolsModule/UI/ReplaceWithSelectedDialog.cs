/*
 * A resizable, non-modal WinForms dialog lets the user choose a target occurrence and a source
 * occurrence in the active Inventor assembly, then replace the target, or every first-level
 * occurrence of the same file, with the source's file. The constructor builds the controls and
 * preloads a preselected target, and each pick minimises the dialog and runs a blocking pick
 * through ReplaceWithSelectedService. During a pick, a thread-pool timer polls the Space and
 * Escape keys to end the pick. Every selection change flows through UpdateHighlight and
 * UpdateStatus, which keep the highlight, the checkbox state and the status text in line with the
 * two chosen occurrences. OK validates the choice, asks for confirmation, performs the replacement
 * and closes.
 */
using Inventor;
using Point = System.Drawing.Point;

namespace ToolsModule.UI;

/// <summary>
/// Non-modal dialog for replacing an occurrence in the active assembly.
/// </summary>
internal sealed class ReplaceWithSelectedDialog : Form
{
    /// <summary>
    /// Standard Win32 virtual-key codes, passed to GetAsyncKeyState while a pick is running.
    /// </summary>
    private const int VK_SPACE = 0x20;
    private const int VK_ESCAPE = 0x1B;

    private readonly Inventor.Application _invApp;
    private readonly AssemblyDocument _assemblyDocument;
    /// <summary>
    /// Never null after construction, because a null argument is replaced by a no-op delegate.
    /// </summary>
    private readonly Action<string> _log;

    private readonly TextBox _targetFileTextBox = new();
    private readonly TextBox _sourceFileTextBox = new();
    private readonly CheckBox _replaceAllOccurrencesCheckBox = new();
    private readonly Label _statusLabel = new();
    private readonly ToolTip _toolTip = new();

    /// <summary>
    /// Holds null until a target is preselected or picked, and UpdateStatus and OkButton_Click rely
    /// on that to block replacement.
    /// </summary>
    private ComponentOccurrence? _targetOccurrence;
    private ComponentOccurrence? _sourceOccurrence;
    /// <summary>
    /// Holds the one highlight set currently shown in the model, so the next update or the closing
    /// of the form can clear it.
    /// </summary>
    private HighlightSet? _highlightSet;
    private bool _isPickInProgress;

    /// <summary>
    /// Exists only while a pick runs; it is created at the start of each pick and disposed in that
    /// pick's finally block.
    /// </summary>
    private System.Threading.Timer? _keyMonitor;
    /// <summary>
    /// Both flags are written on the timer's thread-pool thread and read on the UI thread, which is
    /// why they are volatile.
    /// </summary>
    private volatile bool _escapeDetectedDuringPick;
    private volatile bool _abortRequested;

    /// <summary>
    /// Lets the code that holds this non-modal dialog tell whether a blocking pick is under way.
    /// </summary>
    internal bool IsPickInProgress => _isPickInProgress;

    /// <summary>
    /// GetAsyncKeyState reads the physical key state regardless of which window has focus, so keys
    /// still register while the dialog is minimised and Inventor owns the input.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    internal ReplaceWithSelectedDialog(
        Inventor.Application invApp,
        AssemblyDocument assemblyDocument,
        Action<string> log)
    {
        _invApp = invApp ?? throw new ArgumentNullException(nameof(invApp));
        _assemblyDocument = assemblyDocument ?? throw new ArgumentNullException(nameof(assemblyDocument));
        _log = log ?? (_ => { });

        Text = "Replace selected";
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        MaximizeBox = true;
        ClientSize = new Size(760, 330);
        MinimumSize = new Size(560, 280);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        // KeyPreview routes KeyDown to the form before the focused control, so OnKeyDown sees
        // Escape from any control.
        KeyPreview = true;

        var theme = DialogTheme.Get(_invApp);
        BackColor = theme.FormBackground;
        ForeColor = theme.ContentForeground;
        // The icon is optional, and TrySetDialogIcon swallows any failure.
        TrySetDialogIcon("ReplaceSelected.png", theme);

        BuildUi(theme);
        // This must run after BuildUi, because it writes into the text boxes, the status label and
        // the checkbox.
        LoadInitialTarget();

        Shown += OnShown;
        KeyDown += OnKeyDown;
        FormClosing += OnFormClosing;
        FormClosed += OnFormClosed;
    }

    private void BuildUi(DialogTheme theme)
    {
        const int labelWidth = 120;
        // The width leaves room for the 34-pixel pick button, a 6-pixel gap and a 16-pixel right
        // margin. At the initial 760-pixel width it gives 760 - 120 - 34 - 6 - 16 = 584, so the
        // text box spans 120 to 704, the button spans 710 to 744, and 16 pixels remain.
        var fileWidth = ClientSize.Width - labelWidth - 34 - 6 - 16;

        _toolTip.AutomaticDelay = 200;
        _toolTip.ReshowDelay = 100;
        _toolTip.AutoPopDelay = 12000;
        _toolTip.ShowAlways = true;

        var introLabel = new Label
        {
            Text = "Replace all occurrences of a target component with a source component.",
            Location = new Point(16, 12),
            AutoSize = true,
            ForeColor = theme.SectionHeaderForeground,
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
        };

        // At 760 x 330 the OK button spans 508 to 638 and Cancel spans 646 to 744, both 44 pixels
        // above the bottom edge. The bottom-right anchors keep those offsets when the form is
        // resized.
        var okButton = CreateButton("Replace selected", ClientSize.Width - 252, ClientSize.Height - 44, 130, 28, theme);
        okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // DialogResult.None keeps a click, or Enter through AcceptButton, from closing the form,
        // so OkButton_Click can validate and close only on success.
        okButton.DialogResult = DialogResult.None;
        okButton.AccessibleName = "Replace selected";
        okButton.AccessibleDescription = "Replaces selected target occurrence(s) with the selected source component.";
        okButton.Click += OkButton_Click;

        var cancelButton = CreateButton("Cancel", ClientSize.Width - 114, ClientSize.Height - 44, 98, 28, theme);
        cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.AccessibleName = "Cancel";
        cancelButton.Click += (_, _) => Close();

        AcceptButton = okButton;
        CancelButton = cancelButton;

        int y = 44;
        var targetLabel = CreateLabel("Target file:", 16, y + 4, theme);
        ConfigureTextBox(_targetFileTextBox, labelWidth, y, fileWidth, theme);
        _targetFileTextBox.ReadOnly = true;
        _targetFileTextBox.AccessibleName = "Target file";
        _targetFileTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        var pickTargetButton = CreateButton(string.Empty, labelWidth + fileWidth + 6, y - 1, 34, 25, theme);
        pickTargetButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        ConfigureImageButton(pickTargetButton, "Target.png", theme);
        pickTargetButton.AccessibleName = "Pick target component";
        pickTargetButton.AccessibleDescription = "Select the target component (to be replaced) from the active assembly.";
        pickTargetButton.Click += PickTargetButton_Click;
        _toolTip.SetToolTip(pickTargetButton, "Pick target component (to be replaced)");

        y += 34;
        var sourceLabel = CreateLabel("Source file:", 16, y + 4, theme);
        ConfigureTextBox(_sourceFileTextBox, labelWidth, y, fileWidth, theme);
        _sourceFileTextBox.ReadOnly = true;
        _sourceFileTextBox.AccessibleName = "Source file";
        _sourceFileTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        var pickSourceButton = CreateButton(string.Empty, labelWidth + fileWidth + 6, y - 1, 34, 25, theme);
        pickSourceButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Both pick buttons use the same image file.
        ConfigureImageButton(pickSourceButton, "Target.png", theme);
        pickSourceButton.AccessibleName = "Pick source component";
        pickSourceButton.AccessibleDescription = "Select the source component (replacement) from the active assembly.";
        pickSourceButton.Click += PickSourceButton_Click;
        _toolTip.SetToolTip(pickSourceButton, "Pick source component (replacement)");

        y += 34;
        // Replace all occurrences checkbox
        _replaceAllOccurrencesCheckBox.Text = "Replace all occurrences";
        _replaceAllOccurrencesCheckBox.Location = new Point(labelWidth, y);
        _replaceAllOccurrencesCheckBox.AutoSize = true;
        _replaceAllOccurrencesCheckBox.Checked = false;
        _replaceAllOccurrencesCheckBox.BackColor = theme.FormBackground;
        _replaceAllOccurrencesCheckBox.ForeColor = theme.ContentForeground;
        _replaceAllOccurrencesCheckBox.AccessibleName = "Replace all occurrences";
        _replaceAllOccurrencesCheckBox.AccessibleDescription = "Replace all first-level occurrences in the active assembly that reference the target file.";
        // Toggling the checkbox changes both what is highlighted and the count in the status text.
        _replaceAllOccurrencesCheckBox.CheckedChanged += (_, _) =>
        {
            UpdateHighlight();
            UpdateStatus();
        };

        y += 28;
        _statusLabel.Location = new Point(16, y);
        // Starting at y = 44 + 34 + 34 + 28 = 140, the initial label is 728 x 138 (330 - 140 -
        // 52), which leaves the bottom strip free for the buttons.
        _statusLabel.Size = new Size(ClientSize.Width - 32, ClientSize.Height - y - 52);
        _statusLabel.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
        _statusLabel.ForeColor = theme.ContentForeground;
        _statusLabel.AutoEllipsis = false;
        _statusLabel.Font = new Font(SystemFonts.DefaultFont, FontStyle.Italic);

        Controls.AddRange(
        [
            introLabel,
            targetLabel, _targetFileTextBox, pickTargetButton,
            sourceLabel, _sourceFileTextBox, pickSourceButton,
            _replaceAllOccurrencesCheckBox,
            _statusLabel,
            okButton, cancelButton
        ]);

        // Context menu: Cancel
        ContextMenuStrip = new ContextMenuStrip();
        // The context menu offers another way to cancel, with the same result as the Cancel
        // button.
        ContextMenuStrip.Items.Add("Cancel", null, (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        });
    }

    private void LoadInitialTarget()
    {
        // A target selected before the dialog opened is adopted straight away. Without one,
        // OnShown starts a target pick.
        var preselected = ReplaceWithSelectedService.TryGetPreselectedFirstLevelOccurrence(_assemblyDocument);
        if (preselected is not null)
        {
            SetTargetOccurrence(preselected);
        }
        else
        {
            _statusLabel.Text = "Select a target component (to be replaced) to continue.";
        }
    }

    private void SetTargetOccurrence(ComponentOccurrence occurrence)
    {
        _targetOccurrence = occurrence ?? throw new ArgumentNullException(nameof(occurrence));
        // The chosen target is also made the assembly's selection, not just stored.
        ReplaceWithSelectedService.SelectOccurrence(_assemblyDocument, _targetOccurrence);

        var fileName = ReplaceWithSelectedService.GetOccurrenceFileName(_targetOccurrence);
        _targetFileTextBox.Text = fileName;
        // The tooltip shows the full file name, which may be cut off in the read-only text box.
        _toolTip.SetToolTip(_targetFileTextBox, fileName);

        UpdateHighlight();
        UpdateStatus();
    }

    private void SetSourceOccurrence(ComponentOccurrence occurrence)
    {
        _sourceOccurrence = occurrence ?? throw new ArgumentNullException(nameof(occurrence));
        // Unlike the target, the source is neither selected nor highlighted in the model.
        var fileName = ReplaceWithSelectedService.GetOccurrenceFileName(_sourceOccurrence);
        _sourceFileTextBox.Text = fileName;
        _toolTip.SetToolTip(_sourceFileTextBox, fileName);

        UpdateStatus();
    }

    private void UpdateHighlight()
    {
        // The previous set is cleared first, so at most one highlight set exists at a time.
        ClearHighlight();

        if (_targetOccurrence is null)
        {
            return;
        }

        // With the checkbox ticked, every first-level occurrence of the target's file is
        // highlighted; otherwise only the picked target is.
        IReadOnlyList<ComponentOccurrence> toHighlight = _replaceAllOccurrencesCheckBox.Checked
            ? ReplaceWithSelectedService.FindSameFileFirstLevelOccurrences(_assemblyDocument, _targetOccurrence)
            : new[] { _targetOccurrence };

        _highlightSet = ReplaceWithSelectedService.HighlightOccurrences(_assemblyDocument, toHighlight);
    }

    private void UpdateStatus()
    {
        if (_targetOccurrence is null)
        {
            _statusLabel.Text = "No target component selected.";
            // Without a target there is nothing to count, so the option to replace all is
            // unavailable.
            _replaceAllOccurrencesCheckBox.Enabled = false;
            return;
        }

        var allOccurrences = ReplaceWithSelectedService.FindSameFileFirstLevelOccurrences(_assemblyDocument, _targetOccurrence);
        var targetFile = Path.GetFileName(ReplaceWithSelectedService.GetOccurrenceFileName(_targetOccurrence));
        var hasMultiple = allOccurrences.Count > 1;

        _replaceAllOccurrencesCheckBox.Enabled = hasMultiple;
        if (!hasMultiple)
        {
            // Setting Checked to false on a checked box raises CheckedChanged, which runs
            // UpdateHighlight and this method again with the box now clear.
            _replaceAllOccurrencesCheckBox.Checked = false;
        }

        var replacementCount = _replaceAllOccurrencesCheckBox.Checked ? allOccurrences.Count : 1;
        // For example, with 3 occurrences of the target file, a ticked box gives "All 3
        // occurrences" and a cleared box gives "1 occurrence".
        var occurrenceWord = replacementCount == 1 ? "1 occurrence" : (replacementCount == allOccurrences.Count ? $"All {replacementCount} occurrences" : $"{replacementCount} occurrences");

        if (_sourceOccurrence is null)
        {
            _statusLabel.Text = $"{allOccurrences.Count} occurrence(s) of '{targetFile}' found. {occurrenceWord} will be replaced.\nSelect a source component (replacement) to continue.";
        }
        else
        {
            var sourceFile = Path.GetFileName(ReplaceWithSelectedService.GetOccurrenceFileName(_sourceOccurrence));
            var targetPath = ReplaceWithSelectedService.GetOccurrenceFileName(_targetOccurrence!);
            var sourcePath = ReplaceWithSelectedService.GetOccurrenceFileName(_sourceOccurrence);

            // The full paths are compared ignoring case, matching how Windows treats file names,
            // so the same file reached with different casing still counts as identical.
            if (string.Equals(targetPath, sourcePath, StringComparison.OrdinalIgnoreCase))
            {
                _statusLabel.Text = "Target and source files must be different.";
                // The theme is fetched again here because the constructor keeps no reference to
                // it.
                _statusLabel.ForeColor = DialogTheme.Get(_invApp).ErrorForeground;
            }
            else
            {
                _statusLabel.ForeColor = DialogTheme.Get(_invApp).ContentForeground;
                _statusLabel.Text = $"Ready: {occurrenceWord} of '{targetFile}' will be replaced by '{sourceFile}'.";
            }
        }
    }

    private void OnShown(object? sender, EventArgs e)
    {
        // The dialog opens straight into a target pick when LoadInitialTarget found no
        // preselection.
        if (_targetOccurrence is null)
        {
            RunPickTarget();
        }
    }

    private void PickTargetButton_Click(object? sender, EventArgs e)
    {
        RunPickTarget();
    }

    private void PickSourceButton_Click(object? sender, EventArgs e)
    {
        RunPickSource();
    }

    private void RunPickTarget()
    {
        // Both flags are reset so that a key press from an earlier pick cannot affect this one.
        _escapeDetectedDuringPick = false;
        _abortRequested = false;
        _isPickInProgress = true;
        // Minimising the dialog uncovers the model window for the pick.
        WindowState = FormWindowState.Minimized;

        // The timer polls every 100 ms on a thread-pool thread while PickFirstLevelOccurrence
        // blocks the UI thread.
        _keyMonitor = new System.Threading.Timer(MonitorPickKeys, null, dueTime: 0, period: 100);

        try
        {
            var result = ReplaceWithSelectedService.PickFirstLevelOccurrence(
                _invApp,
                _assemblyDocument,
                "Select target component (to be replaced) - Press SPACE to return to dialog");

            // A pick ended with Space, or finished without a selection, leaves the current target
            // unchanged. Only Escape, recorded by MonitorPickKeys, also cancels the whole dialog.
            if (result.Status == PickOccurrenceResultStatus.Selected && result.Occurrence is not null)
            {
                SetTargetOccurrence(result.Occurrence);
            }
            else if (_escapeDetectedDuringPick)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }
        finally
        {
            // Disposing the timer stops the polling, and the form is restored and brought forward
            // however the pick ended.
            _keyMonitor?.Dispose();
            _keyMonitor = null;
            _isPickInProgress = false;
            WindowState = FormWindowState.Normal;
            Activate();
        }
    }

    /// <summary>
    /// This follows the same sequence as RunPickTarget, except that a successful pick sets the
    /// source instead of the target.
    /// </summary>
    private void RunPickSource()
    {
        _escapeDetectedDuringPick = false;
        _abortRequested = false;
        _isPickInProgress = true;
        WindowState = FormWindowState.Minimized;

        _keyMonitor = new System.Threading.Timer(MonitorPickKeys, null, dueTime: 0, period: 100);

        try
        {
            var result = ReplaceWithSelectedService.PickFirstLevelOccurrence(
                _invApp,
                _assemblyDocument,
                "Select source component (replacement) - Press SPACE to return to dialog");

            if (result.Status == PickOccurrenceResultStatus.Selected && result.Occurrence is not null)
            {
                SetSourceOccurrence(result.Occurrence);
            }
            else if (_escapeDetectedDuringPick)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }
        finally
        {
            _keyMonitor?.Dispose();
            _keyMonitor = null;
            _isPickInProgress = false;
            WindowState = FormWindowState.Normal;
            Activate();
        }
    }

    /// <summary>
    /// This runs on a thread-pool thread. After the first key it handles, _abortRequested makes
    /// every later tick return at once, so each pick stops the command at most once.
    /// </summary>
    private void MonitorPickKeys(object? state)
    {
        if (_abortRequested) return;

        // Escape: stop the pick and cancel the dialog.
        if ((GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0)
        {
            _abortRequested = true;
            _escapeDetectedDuringPick = true;
            // Inventor is reached through COM, so the stop request is queued with BeginInvoke onto
            // the dialog's UI thread instead of being made from the timer thread. Any failure to
            // stop the command is ignored.
            BeginInvoke(() =>
            {
                try { _invApp.CommandManager.StopActiveCommand(); }
                catch { /* ignore */ }
            });
            // Returning here skips the Space check, so the escape flag set above remains the only
            // signal the pick methods act on.
            return;
        }

        // Space: stop the pick and return to the dialog.
        if ((GetAsyncKeyState(VK_SPACE) & 0x8000) != 0)
        {
            _abortRequested = true;
            // Only _abortRequested is set here, so the pick method restores the dialog without
            // closing it.
            BeginInvoke(() =>
            {
                try { _invApp.CommandManager.StopActiveCommand(); }
                catch { /* ignore */ }
            });
        }
    }

    private void OkButton_Click(object? sender, EventArgs e)
    {
        // The checks run in order: target present, source present, and then different files. Each
        // failure shows a message and leaves the dialog open.
        if (_targetOccurrence is null)
        {
            MessageBox.Show(this, "Select a target component first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_sourceOccurrence is null)
        {
            MessageBox.Show(this, "Select a source component first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var targetPath = ReplaceWithSelectedService.GetOccurrenceFileName(_targetOccurrence);
        var sourcePath = ReplaceWithSelectedService.GetOccurrenceFileName(_sourceOccurrence);

        if (string.Equals(targetPath, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Target and source components must be different.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The occurrences are looked up again at click time, and the checkbox chooses between all
        // of them and the single picked target.
        var allOccurrences = ReplaceWithSelectedService.FindSameFileFirstLevelOccurrences(_assemblyDocument, _targetOccurrence);
        var targetsToReplace = _replaceAllOccurrencesCheckBox.Checked
            ? allOccurrences
            : new[] { _targetOccurrence };

        var targetFileName = Path.GetFileName(targetPath);
        var sourceFileName = Path.GetFileName(sourcePath);

        using var dialog = new ReplaceConfirmationDialog(targetsToReplace.Count, targetFileName, sourceFileName, _invApp);
        // Declining the confirmation returns to the dialog with nothing changed.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Only the source's file path is passed to the request, not the source occurrence.
            ReplaceWithSelectedService.ReplaceWithSelected(new ReplaceWithSelectedRequest(
                _assemblyDocument,
                targetsToReplace,
                sourcePath));

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            MessageBox.Show(this, "Could not replace component:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // A close with no result set, such as from the title-bar button, is reported as Cancel.
        // Results already set by OK or Cancel are kept.
        DialogResult = DialogResult == DialogResult.None ? DialogResult.Cancel : DialogResult;
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        // The highlight is removed from the model however the dialog closes.
        ClearHighlight();
    }

    private void ClearHighlight()
    {
        try
        {
            _highlightSet?.Clear();
        }
        catch
        {
            // Ignore highlight cleanup failures.
        }

        // The reference is dropped even when Clear throws, so a failed set is never cleared twice.
        _highlightSet = null;
    }

    private static Label CreateLabel(string text, int left, int top, DialogTheme theme) => new()
    {
        Text = text,
        Location = new Point(left, top),
        Size = new Size(102, 20),
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = theme.ContentForeground,
    };

    private static void ConfigureTextBox(TextBox textBox, int left, int top, int width, DialogTheme theme)
    {
        textBox.Location = new Point(left, top);
        textBox.Size = new Size(width, 23);
        textBox.BackColor = theme.InputBackground;
        textBox.ForeColor = theme.ContentForeground;
        textBox.BorderStyle = BorderStyle.FixedSingle;
    }

    private static Button CreateButton(string text, int left, int top, int width, int height, DialogTheme theme) => new()
    {
        Text = text,
        Location = new Point(left, top),
        Size = new Size(width, height),
        FlatStyle = FlatStyle.Flat,
        BackColor = theme.ButtonBackground,
        ForeColor = theme.ButtonForeground,
        FlatAppearance = { BorderColor = theme.ButtonBorder },
    };

    private void TrySetDialogIcon(string imageFileName, DialogTheme theme)
    {
        // A missing image file leaves the default form icon.
        var path = ResolveImagePath(imageFileName);
        if (path is null) return;
        try
        {
            using var source = new Bitmap(path);
            // A light grey on dark themes and a dark grey on light themes keep the icon visible
            // against the form background.
            var iconColor = theme.IsDarkMode
                ? Color.FromArgb(220, 220, 220)
                : Color.FromArgb(60, 60, 60);
            using var themed = CreateThemedButtonBitmap(source, 16, iconColor);
            var iconHandle = themed.GetHicon();
            Icon = Icon.FromHandle(iconHandle);
        }
        catch
        {
            // ignore — dialog still works without icon
        }
    }

    private static void ConfigureImageButton(Button button, string imageFileName, DialogTheme theme)
    {
        // When the image cannot be found, the button is left without an image and shows its empty
        // text.
        var path = ResolveImagePath(imageFileName);
        if (path is null) return;

        using var source = new Bitmap(path);
        var iconColor = theme.IsDarkMode
            ? Color.FromArgb(220, 220, 220)
            : Color.FromArgb(60, 60, 60);
        // The returned bitmap belongs to the button. Only the source bitmap is disposed here.
        button.Image = CreateThemedButtonBitmap(source, 16, iconColor);
        button.ImageAlign = ContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Three locations are tried in order: the application base directory, its Modules\Tools
    /// subfolder, and the folder of this class's assembly. The method returns null when none of
    /// them has the file.
    /// </summary>
    private static string? ResolveImagePath(string imageFileName)
    {
        var fullPath = Path.Combine(AppContext.BaseDirectory, imageFileName);
        if (File.Exists(fullPath)) return fullPath;

        fullPath = Path.Combine(AppContext.BaseDirectory, "Modules", "Tools", imageFileName);
        if (File.Exists(fullPath)) return fullPath;

        var assemblyDir = Path.GetDirectoryName(typeof(ReplaceWithSelectedDialog).Assembly.Location);
        if (assemblyDir is not null)
        {
            fullPath = Path.Combine(assemblyDir, imageFileName);
            return File.Exists(fullPath) ? fullPath : null;
        }
        return null;
    }

    /// <summary>
    /// Returns a new size x size bitmap that the caller must dispose. Each pixel keeps the source's
    /// alpha but takes iconColor's RGB.
    /// </summary>
    private static Bitmap CreateThemedButtonBitmap(Bitmap source, int size, Color iconColor)
    {
        var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        using var imageAttributes = new System.Drawing.Imaging.ImageAttributes();
        // The zero RGB rows remove the source colour, the fourth row passes alpha through, and the
        // last row adds iconColor. For example, a source pixel (10, 200, 30, alpha 128) in dark
        // mode becomes (220, 220, 220, alpha 128).
        var colorMatrix = new System.Drawing.Imaging.ColorMatrix(new float[][]
        {
            new float[] { 0, 0, 0, 0, 0 },
            new float[] { 0, 0, 0, 0, 0 },
            new float[] { 0, 0, 0, 0, 0 },
            new float[] { 0, 0, 0, 1, 0 },
            new float[] { iconColor.R / 255f, iconColor.G / 255f, iconColor.B / 255f, 0, 1 }
        });
        imageAttributes.SetColorMatrix(colorMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default,
            System.Drawing.Imaging.ColorAdjustType.Bitmap);
        // Clearing to transparent makes pixels that the scaled image does not cover stay
        // see-through instead of black.
        graphics.Clear(Color.Transparent);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // The whole source is scaled into the size x size square with bicubic filtering, whatever
        // the source's own dimensions.
        graphics.DrawImage(source, new Rectangle(0, 0, size, size), 0, 0, source.Width, source.Height,
            GraphicsUnit.Pixel, imageAttributes);
        return bitmap;
    }
}
