using InventorForms = System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ToolsModule.UI
{
    /// <summary>
    /// The form closes itself. OK sets DialogResult.OK only after the create call succeeds, and
    /// every other way of closing ends as Cancel through OnFormClosing.
    /// </summary>
    internal sealed class CreateIndependentDialog : Form
    {
        /// <summary>
        /// Called from a timer thread while Inventor runs the pick command. The high bit of the
        /// returned short is set when the key is down at the moment of the call.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Virtual-key codes passed to GetAsyncKeyState. While picking, Space returns to the dialog
        /// and Escape cancels it.
        /// </summary>
        private const int VK_SPACE = 0x20;
        private const int VK_ESCAPE = 0x1B;
        /// <summary>
        /// Both must be non-null, or the constructor throws ArgumentNullException.
        /// </summary>
        private readonly Inventor.Application _invApp;
        private readonly Inventor.AssemblyDocument _assemblyDocument;
        /// <summary>
        /// Never null after construction, because a null argument is replaced by a no-op action, so
        /// callees can log without checks.
        /// </summary>
        private readonly System.Action<string> _log;
        /// <summary>
        /// Never null after construction, because defaults come from a new CreateIndependentOptions
        /// when none is passed.
        /// </summary>
        private readonly CreateIndependentOptions _config;
        /// <summary>
        /// Null until a preselection or pick succeeds, and every handler that needs a component
        /// checks it first.
        /// </summary>
        private Inventor.ComponentOccurrence _occurrence;
        /// <summary>
        /// Holds the current highlight so ClearHighlight can remove it before a new one is drawn
        /// and when the form closes.
        /// </summary>
        private Inventor.HighlightSet _highlightSet;
        private readonly TextBox _originalFileTextBox = new TextBox();
        private readonly TextBox _newFolderTextBox = new TextBox();
        private readonly TextBox _newFileNameTextBox = new TextBox();
        private readonly CheckBox _copyDrawingCheckBox = new CheckBox();
        private readonly CheckBox _keepCopiedDrawingOpenCheckBox = new CheckBox();
        private readonly CheckBox _replaceAllOccurrencesCheckBox = new CheckBox();
        /// <summary>
        /// Visible only when the config allows Vault numbering and the service reports it
        /// available; hidden otherwise.
        /// </summary>
        private readonly CheckBox _useVaultNumberingCheckBox = new CheckBox();
        /// <summary>
        /// Shown only while Vault numbering is checked. Its items are VaultScheme objects, which
        /// GetSelectedVaultSchemeId reads back.
        /// </summary>
        private readonly ComboBox _vaultSchemeComboBox = new ComboBox();

        private readonly Label _statusLabel = new Label();
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// True only inside RunPick, from minimizing the form until the finally block restores it.
        /// </summary>
        private bool _isPickInProgress;
        /// <summary>
        /// Non-null only while a pick runs. It fires every 100 ms on a thread-pool thread, so it
        /// reaches the UI only through BeginInvoke.
        /// </summary>
        private System.Threading.Timer _keyMonitor;
        /// <summary>
        /// Marked volatile because the timer thread writes these flags and the UI thread reads
        /// them. Escape sets both flags and Space sets only the abort flag, which is how RunPick
        /// tells a cancel from a return.
        /// </summary>
        private volatile bool _escapeDetectedDuringPick;
        private volatile bool _abortRequested;

        internal bool IsPickInProgress => _isPickInProgress;

        /// <summary>
        /// Controls are built before LoadInitialOccurrence fills them, and the Shown, Closing,
        /// Closed and KeyDown handlers are attached last, so none of them runs during setup.
        /// </summary>
        internal CreateIndependentDialog(
            Inventor.Application invApp,
            Inventor.AssemblyDocument assemblyDocument,
            System.Action<string> log,
            CreateIndependentOptions config = null)
        {
            _invApp = invApp ?? throw new System.ArgumentNullException(nameof(invApp));
            _assemblyDocument = assemblyDocument ?? throw new System.ArgumentNullException(nameof(assemblyDocument));
            _log = log ?? (_ => { });
            _config = config ?? new CreateIndependentOptions();

            Text = "Create independent";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ClientSize = new System.Drawing.Size(760, 380);
            MinimumSize = new System.Drawing.Size(600, 350);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            // KeyPreview lets OnKeyDown see Escape even when a text box or button has focus.
            KeyPreview = true;
            var theme = DialogTheme.Get(_invApp);
            BackColor = theme.FormBackground;
            ForeColor = theme.ContentForeground;
            // A missing or unreadable icon image leaves the default form icon, because
            // TrySetDialogIcon swallows failures.
            TrySetDialogIcon("CreateIndependent.png", theme);

            BuildUi(theme);
            LoadInitialOccurrence();
            Shown += OnShown;
            FormClosing += OnFormClosing;
            FormClosed += OnFormClosed;
            KeyDown += OnKeyDown;
        }

        /// <summary>
        /// Places every control at absolute coordinates on a 760 x 380 client area and relies on
        /// Anchor to stretch the text boxes and move the buttons when the form is resized. Rows
        /// start at top 52 and move down 34 pixels each.
        /// </summary>
        private void BuildUi(DialogTheme theme)
        {
            int buttonWidth = 34;
            int okButtonWidth = 92;
            int cancelButtonWidth = 98;
            int rowGap = 6;
            int fieldLeft = 136;
            // 760 - 136 - 34 - 6 - 16 = 568, so a text box spans 136 to 704 and its 34-pixel
            // button sits at 710 to 744, leaving a 16-pixel right margin.
            int fieldWidth = ClientSize.Width - fieldLeft - buttonWidth - rowGap - 16;
            _toolTip.AutomaticDelay = 200;
            _toolTip.ReshowDelay = 100;
            _toolTip.AutoPopDelay = 12000;
            _toolTip.ShowAlways = true;

            var header = new Label
            {
                Text = "Copy and replace a first-level component in the active assembly.",
                Location = new System.Drawing.Point(16, 18),
                AutoSize = true,
                ForeColor = theme.SectionHeaderForeground,
                Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont, System.Drawing.FontStyle.Bold)
            };

            int top = 52;
            var originalLabel = CreateLabel("Original file:", 16, top + 4, theme);
            ConfigureTextBox(_originalFileTextBox, fieldLeft, top, fieldWidth, theme);
            _originalFileTextBox.ReadOnly = true;
            _originalFileTextBox.AccessibleName = "Original file";
            _originalFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var pickButton = CreateButton(string.Empty, fieldLeft + fieldWidth + rowGap, top - 1, buttonWidth, 25, theme);
            pickButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ConfigureImageButton(pickButton, "Target.png", theme);
            pickButton.AccessibleName = "Pick original component";
            pickButton.AccessibleDescription = "Select a first-level component from the active assembly.";
            pickButton.Click += PickOriginalButton_Click;
            _toolTip.SetToolTip(pickButton, "Pick first-level component");

            top += 34;
            var folderLabel = CreateLabel("Create in:", 16, top + 4, theme);
            // Room for three 34-pixel buttons with two 6-pixel gaps: 3 x 34 + 2 x 6 = 114.
            int folderButtonWidth = 114;
            // 760 - 136 - 114 - 6 - 16 = 488, so the folder box ends at 624 and its three buttons
            // sit at 630, 670 and 710, lined up with the single buttons of the other rows.
            int folderFieldWidth = ClientSize.Width - fieldLeft - folderButtonWidth - rowGap - 16;
            ConfigureTextBox(_newFolderTextBox, fieldLeft, top, folderFieldWidth, theme);
            _newFolderTextBox.AccessibleName = "New folder";
            _newFolderTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var componentFolderButton = CreateButton(string.Empty, _newFolderTextBox.Right + rowGap, top - 1, buttonWidth, 25, theme);
            componentFolderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // This overload keeps the image's own colors, while the pick button uses the themed
            // overload that recolors to a single tone.
            ConfigureImageButton(componentFolderButton, "ipt.png");
            componentFolderButton.AccessibleName = "Use component folder";
            componentFolderButton.AccessibleDescription = "Use the selected component's folder as the destination folder.";
            componentFolderButton.Click += ComponentFolderButton_Click;
            _toolTip.SetToolTip(componentFolderButton, "Preselect Component folder");
            var assemblyFolderButton = CreateButton(string.Empty, componentFolderButton.Right + rowGap, top - 1, buttonWidth, 25, theme);
            assemblyFolderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ConfigureImageButton(assemblyFolderButton, "iam.png");
            assemblyFolderButton.AccessibleName = "Use assembly folder";
            assemblyFolderButton.AccessibleDescription = "Use the active assembly folder as the destination folder.";
            assemblyFolderButton.Click += AssemblyFolderButton_Click;
            _toolTip.SetToolTip(assemblyFolderButton, "Preselect active assembly folder");
            var browseFolderButton = CreateButton("...", assemblyFolderButton.Right + rowGap, top - 1, buttonWidth, 25, theme);
            browseFolderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            browseFolderButton.AccessibleName = "Browse for folder";
            browseFolderButton.AccessibleDescription = "Open a folder browser dialog to select the destination folder.";
            browseFolderButton.Click += BrowseFolderButton_Click;
            _toolTip.SetToolTip(browseFolderButton, "Browse for folder");

            top += 34;
            var fileNameLabel = CreateLabel("New file name:", 16, top + 4, theme);
            ConfigureTextBox(_newFileNameTextBox, fieldLeft, top, fieldWidth, theme);
            _newFileNameTextBox.AccessibleName = "New file name without extension";
            _newFileNameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var saveAsButton = CreateButton("...", fieldLeft + fieldWidth + rowGap, top - 1, buttonWidth, 25, theme);
            saveAsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            saveAsButton.AccessibleName = "Choose new file path";
            saveAsButton.AccessibleDescription = "Open the Inventor Save Copy As dialog with the current folder and file name.";
            saveAsButton.Click += SaveAsButton_Click;
            _toolTip.SetToolTip(saveAsButton, "Inventor Save Copy As");

            // Checkboxes stack at top, top + 20, top + 44 and top + 68. The keep-open box is
            // indented 20 pixels under Copy drawing as its dependent option.
            top += 34;
            _copyDrawingCheckBox.Text = "Copy drawing";
            _copyDrawingCheckBox.Location = new System.Drawing.Point(fieldLeft, top);
            _copyDrawingCheckBox.AutoSize = true;
            // Set before CheckedChanged is attached, so the initial value does not run
            // CopyDrawingCheckBox_CheckedChanged.
            _copyDrawingCheckBox.Checked = true;
            _copyDrawingCheckBox.BackColor = theme.FormBackground;
            _copyDrawingCheckBox.ForeColor = theme.ContentForeground;
            _copyDrawingCheckBox.AccessibleName = "Copy drawing";
            _copyDrawingCheckBox.AccessibleDescription = "Copy matching IDW or DWG drawings and update drawing references to the new component.";
            _copyDrawingCheckBox.CheckedChanged += CopyDrawingCheckBox_CheckedChanged;
            _keepCopiedDrawingOpenCheckBox.Text = "Keep copied drawing open";
            _keepCopiedDrawingOpenCheckBox.Location = new System.Drawing.Point(fieldLeft + 20, top + 20);
            _keepCopiedDrawingOpenCheckBox.AutoSize = true;
            _keepCopiedDrawingOpenCheckBox.Checked = _config.KeepCopiedDrawingOpen;
            _keepCopiedDrawingOpenCheckBox.BackColor = theme.FormBackground;
            _keepCopiedDrawingOpenCheckBox.ForeColor = theme.ContentForeground;
            _keepCopiedDrawingOpenCheckBox.AccessibleName = "Keep copied drawing open";
            _keepCopiedDrawingOpenCheckBox.AccessibleDescription = "When checked, the copied drawing remains open in Inventor after creation.";
            // Stays hidden until UpdateStatus finds a matching drawing for the current occurrence.
            _keepCopiedDrawingOpenCheckBox.Visible = false;
            _replaceAllOccurrencesCheckBox.Text = "Replace all Occurrences";
            _replaceAllOccurrencesCheckBox.Location = new System.Drawing.Point(fieldLeft, top + 44);
            _replaceAllOccurrencesCheckBox.AutoSize = true;
            _replaceAllOccurrencesCheckBox.BackColor = theme.FormBackground;
            _replaceAllOccurrencesCheckBox.ForeColor = theme.ContentForeground;
            _replaceAllOccurrencesCheckBox.AccessibleName = "Replace all Occurrences";
            _replaceAllOccurrencesCheckBox.AccessibleDescription = "Replace all first-level occurrences in the active assembly that reference the original file.";
            // Toggling the scope changes which occurrences are highlighted and also the
            // replacement count in the status text.
            _replaceAllOccurrencesCheckBox.CheckedChanged += delegate { UpdateHighlight(); UpdateStatus(); };
            _useVaultNumberingCheckBox.Text = "Use vault numbering scheme";
            _useVaultNumberingCheckBox.Location = new System.Drawing.Point(fieldLeft, top + 68);
            _useVaultNumberingCheckBox.AutoSize = true;
            _useVaultNumberingCheckBox.BackColor = theme.FormBackground;
            _useVaultNumberingCheckBox.ForeColor = theme.ContentForeground;
            _useVaultNumberingCheckBox.AccessibleName = "Use vault numbering scheme";
            _useVaultNumberingCheckBox.AccessibleDescription = "Use the Vault numbering scheme through the Inventor save dialog when available.";
            bool canUseVaultNumbering = _config.AllowVaultNumbering && CreateIndependentService.IsVaultNumberingAvailable(_invApp);
            _useVaultNumberingCheckBox.Visible = canUseVaultNumbering;
            // Checked is set before the handler is attached on the next line, so the scheme list
            // is not filled here; SetOccurrence fills it when an occurrence loads with this box
            // checked.
            _useVaultNumberingCheckBox.Checked = canUseVaultNumbering && _config.UseVaultNumberingByDefault;
            _useVaultNumberingCheckBox.CheckedChanged += UseVaultNumberingCheckBox_CheckedChanged;

            _vaultSchemeComboBox.Size = new System.Drawing.Size(220, 23);
            // Right-aligned with the other right-hand controls (760 - 220 - 16 = 524) and placed
            // two pixels above the Vault checkbox row.
            _vaultSchemeComboBox.Location = new System.Drawing.Point(ClientSize.Width - 220 - 16, top + 66);
            _vaultSchemeComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _vaultSchemeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _vaultSchemeComboBox.BackColor = theme.InputBackground;
            _vaultSchemeComboBox.ForeColor = theme.ContentForeground;
            _vaultSchemeComboBox.FlatStyle = FlatStyle.Flat;
            _vaultSchemeComboBox.AccessibleName = "Vault numbering scheme";
            _vaultSchemeComboBox.AccessibleDescription = "Select which Vault numbering scheme to use for the new file name.";
            _vaultSchemeComboBox.Visible = false;

            _statusLabel.Location = new System.Drawing.Point(16, top + 96);
            // With the checkbox rows starting at top = 154, the label begins at 250 and is 380 -
            // 250 - 52 = 78 pixels tall, filling the space above the OK and Cancel buttons.
            _statusLabel.Size = new System.Drawing.Size(ClientSize.Width - 32, ClientSize.Height - (top + 96) - 52);
            _statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            _statusLabel.ForeColor = theme.ContentForeground;
            _statusLabel.AutoEllipsis = true;
            _statusLabel.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont, System.Drawing.FontStyle.Italic);

            // OK at 546 to 638 and Cancel at 646 to 744 leave an 8-pixel gap and share the
            // 16-pixel right margin.
            var okButton = CreateButton("OK", ClientSize.Width - okButtonWidth - 122, ClientSize.Height - 44, okButtonWidth, 28, theme);
            // None keeps the form open when OK or Enter is pressed. OkButton_Click sets OK and
            // closes only after the create call succeeds.
            okButton.DialogResult = DialogResult.None;
            okButton.AccessibleName = "Create independent";
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.Click += OkButton_Click;
            var cancelButton = CreateButton("Cancel", ClientSize.Width - cancelButtonWidth - 16, ClientSize.Height - 44, cancelButtonWidth, 28, theme);
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.AccessibleName = "Cancel";
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.Click += (_, __) => Close();

            // Enter triggers OkButton_Click and Esc clicks the cancel button, alongside the
            // KeyDown handler for Escape.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.AddRange(new Control[]
            {
                header,
                originalLabel, _originalFileTextBox, pickButton,
                folderLabel, _newFolderTextBox, componentFolderButton, assemblyFolderButton, browseFolderButton,
                fileNameLabel, _newFileNameTextBox, saveAsButton,
                _copyDrawingCheckBox, _keepCopiedDrawingOpenCheckBox, _replaceAllOccurrencesCheckBox, _useVaultNumberingCheckBox, _vaultSchemeComboBox, _statusLabel, okButton, cancelButton
            });
        }

        /// <summary>
        /// Runs in the constructor. With no preselected occurrence it only fills in the assembly
        /// folder and a prompt, and OnShown then starts a pick.
        /// </summary>
        private void LoadInitialOccurrence()
        {
            var preselected = CreateIndependentService.TryGetPreselectedFirstLevelOccurrence(_assemblyDocument);
            if (preselected == null)
            {
                _newFolderTextBox.Text = CreateIndependentService.GetAssemblyFolder(_assemblyDocument);
                _statusLabel.Text = "Select a first-level component to continue.";
                return;
            }

            // The component folder is used only when the service reports an actual preselection;
            // otherwise the assembly folder is the target.
            SetOccurrence(preselected, preselected != null && CreateIndependentService.HasPreselectedOccurrence(_assemblyDocument));
        }

        /// <summary>
        /// The central entry for a new original component, used by both the initial load and
        /// RunPick. It selects the occurrence in the assembly, shows its path and picks the
        /// destination folder. It then resets the option checkboxes from the config and refreshes
        /// the file name, highlight and status, which discards earlier edits to those fields.
        /// </summary>
        private void SetOccurrence(Inventor.ComponentOccurrence occurrence, bool useComponentFolder)
        {
            _occurrence = occurrence ?? throw new System.ArgumentNullException(nameof(occurrence));
            CreateIndependentService.SelectOccurrence(_assemblyDocument, _occurrence);
            string originalPath = CreateIndependentService.GetOccurrenceFileName(_occurrence);
            _originalFileTextBox.Text = originalPath;
            _toolTip.SetToolTip(_originalFileTextBox, originalPath);
            string target = useComponentFolder
                ? CreateIndependentService.GetComponentFolder(_occurrence)
                : CreateIndependentService.GetAssemblyFolder(_assemblyDocument);
            _newFolderTextBox.Text = target;
            bool canUseVaultNumbering = _useVaultNumberingCheckBox.Visible;
            // Changing Checked here may raise UseVaultNumberingCheckBox_CheckedChanged, which also
            // fills the list and the name. The lines below set the same state explicitly for the
            // case where the value does not change.
            _useVaultNumberingCheckBox.Checked = canUseVaultNumbering && _config.UseVaultNumberingByDefault;
            _keepCopiedDrawingOpenCheckBox.Checked = _config.KeepCopiedDrawingOpen;
            // Reset to checked here; UpdateStatus below clears and disables it again when no
            // matching drawing exists.
            _copyDrawingCheckBox.Checked = true;
            // The asterisks are a placeholder that OkButton_Click treats as a request to resolve a
            // Vault number at OK time; any other text is used as the literal new name.
            _newFileNameTextBox.Text = _useVaultNumberingCheckBox.Checked ? "******" : CreateIndependentService.GetSuggestedFileNameWithoutExtension(originalPath);
            if (_useVaultNumberingCheckBox.Checked)
            {
                PopulateVaultSchemeComboBox();
                _vaultSchemeComboBox.Visible = true;
            }
            else
            {
                _vaultSchemeComboBox.Visible = false;
            }
            // Highlight runs before status. Both read the replace-all checkbox, which UpdateStatus
            // may uncheck when only one match exists.
            UpdateHighlight();
            UpdateStatus();
        }

        /// <summary>
        /// Always clears the previous highlight first, so at most one highlight set exists at a
        /// time. With replace-all checked, every first-level occurrence that references the same
        /// file is highlighted; otherwise only the chosen one is.
        /// </summary>
        private void UpdateHighlight()
        {
            ClearHighlight();
            if (_occurrence == null)
            {
                return;
            }

            System.Collections.Generic.IReadOnlyList<Inventor.ComponentOccurrence> targets = _replaceAllOccurrencesCheckBox.Checked
                ? CreateIndependentService.FindSameFileFirstLevelOccurrences(_assemblyDocument, _occurrence)
                : new[] { _occurrence };
            _highlightSet = CreateIndependentService.HighlightOccurrences(_assemblyDocument, targets);
        }

        /// <summary>
        /// Builds the status text and the enabled state of the options from the current occurrence.
        /// Example: 3 matching occurrences, a drawing found and replace-all checked give "3
        /// first-level occurrence(s) reference the original file. Matching drawing found: … 3
        /// occurrences will be replaced."; with replace-all unchecked the last part reads "1
        /// occurrence will be replaced."
        /// </summary>
        private void UpdateStatus()
        {
            if (_occurrence == null)
            {
                _statusLabel.Text = "No first-level component selected.";
                _keepCopiedDrawingOpenCheckBox.Visible = false;
                _copyDrawingCheckBox.Enabled = false;
                _replaceAllOccurrencesCheckBox.Enabled = false;
                return;
            }

            var matches = CreateIndependentService.FindSameFileFirstLevelOccurrences(_assemblyDocument, _occurrence);
            // A null or empty drawing status from the service means there is no matching drawing.
            bool hasDrawing = !string.IsNullOrEmpty(CreateIndependentService.GetMatchingDrawingStatus(CreateIndependentService.GetOccurrenceFileName(_occurrence)));
            string drawingStatus = hasDrawing
                ? "Matching drawing found: " + CreateIndependentService.GetMatchingDrawingStatus(CreateIndependentService.GetOccurrenceFileName(_occurrence)) + "."
                : "No matching IDW or DWG drawing found.";
            int replaceCount = _replaceAllOccurrencesCheckBox.Checked ? matches.Count : 1;
            string replaceStatus = replaceCount == 1 ? "1 occurrence will be replaced." : string.Format("{0} occurrences will be replaced.", replaceCount);
            _statusLabel.Text = string.Format("{0} first-level occurrence(s) reference the original file. {1}\n{2}", matches.Count, drawingStatus, replaceStatus);
            _copyDrawingCheckBox.Enabled = hasDrawing;
            // Unchecking here ensures the create request never asks to copy a drawing that does
            // not exist.
            if (!hasDrawing)
            {
                _copyDrawingCheckBox.Checked = false;
            }

            _keepCopiedDrawingOpenCheckBox.Visible = hasDrawing;
            // Replace-all needs at least two matches, so with one match it is disabled and
            // unchecked. Unchecking raises its CheckedChanged handler, which runs UpdateHighlight
            // and this method once more.
            bool multiple = matches.Count > 1;
            _replaceAllOccurrencesCheckBox.Enabled = multiple;
            if (!multiple)
            {
                _replaceAllOccurrencesCheckBox.Checked = false;
            }
        }

        /// <summary>
        /// Starts a pick right after the form appears when nothing was preselected, then focuses
        /// the file name so that typing replaces the suggested name. If the pick ended with Escape,
        /// RunPick has already asked the form to close.
        /// </summary>
        private void OnShown(object sender, System.EventArgs e)
        {
            if (_occurrence == null)
            {
                RunPick();
            }

            _newFileNameTextBox.Focus();
            _newFileNameTextBox.SelectAll();
        }

        private void PickOriginalButton_Click(object sender, System.EventArgs e)
        {
            RunPick();
        }

        /// <summary>
        /// Hands control to Inventor for an interactive selection. The form is minimized so the
        /// model can be reached, and the key monitor starts before the pick call so Escape or Space
        /// can stop the Inventor command. A picked occurrence replaces the current one, with its
        /// component folder as the target. Escape closes the dialog as cancelled, and a null result
        /// without Escape, as after Space, changes nothing. The finally block always stops the
        /// timer and restores the form, even if the pick throws.
        /// </summary>
        private void RunPick()
        {
            // The flags are reset before the timer starts, so a key press from an earlier pick
            // cannot end this one.
            _escapeDetectedDuringPick = false;
            _abortRequested = false;
            _isPickInProgress = true;
            this.WindowState = FormWindowState.Minimized;
            // Due time 0 and period 100 ms mean the first key check runs at once and then ten
            // times a second.
            _keyMonitor = new System.Threading.Timer(MonitorPickKeys, null, 0, 100);
            try
            {
                var picked = CreateIndependentService.PickFirstLevelOccurrence(_invApp, _assemblyDocument, "Select first-level component - Press SPACE to return to dialog");
                if (picked != null)
                {
                    SetOccurrence(picked, useComponentFolder: true);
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
                this.WindowState = FormWindowState.Normal;
                this.Activate();
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. After the first detected key it sets the abort
        /// flag and ignores later ticks, so StopActiveCommand is queued at most once per pick.
        /// Escape is checked first, so holding both keys counts as Escape.
        /// </summary>
        private void MonitorPickKeys(object state)
        {
            if (_abortRequested) return;
            if ((GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0)
            {
                _abortRequested = true;
                _escapeDetectedDuringPick = true;
                // BeginInvoke queues the stop onto the form's UI thread instead of making the COM
                // call from the timer thread. Errors from stopping are ignored.
                BeginInvoke(new System.Action(() =>
                {
                    try { _invApp.CommandManager.StopActiveCommand(); } catch { }
                }));
            }
            else if ((GetAsyncKeyState(VK_SPACE) & 0x8000) != 0)
            {
                _abortRequested = true;
                BeginInvoke(new System.Action(() =>
                {
                    try { _invApp.CommandManager.StopActiveCommand(); } catch { }
                }));
            }
        }

        /// <summary>
        /// Does nothing until an occurrence exists.
        /// </summary>
        private void ComponentFolderButton_Click(object sender, System.EventArgs e)
        {
            if (_occurrence != null)
            {
                _newFolderTextBox.Text = CreateIndependentService.GetComponentFolder(_occurrence);
            }
        }

        private void AssemblyFolderButton_Click(object sender, System.EventArgs e)
        {
            _newFolderTextBox.Text = CreateIndependentService.GetAssemblyFolder(_assemblyDocument);
        }

        /// <summary>
        /// Opens the folder browser at the current folder when it exists, or at My Documents
        /// otherwise. A cancelled browser leaves the text box unchanged.
        /// </summary>
        private void BrowseFolderButton_Click(object sender, System.EventArgs e)
        {
            using (var dialog = new InventorForms.FolderBrowserDialog
            {
                Description = "Select destination folder",
                SelectedPath = Directory.Exists(_newFolderTextBox.Text)
                    ? _newFolderTextBox.Text
                    : System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)
            })
            {
                if (dialog.ShowDialog(this) == InventorForms.DialogResult.OK)
                {
                    _newFolderTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Checking shows the scheme list and puts the placeholder in the name field. Unchecking
        /// hides the list and restores the name suggested from the original file, or leaves the
        /// text as it is when no occurrence is loaded.
        /// </summary>
        private void UseVaultNumberingCheckBox_CheckedChanged(object sender, System.EventArgs e)
        {
            if (_useVaultNumberingCheckBox.Checked)
            {
                PopulateVaultSchemeComboBox();
                _vaultSchemeComboBox.Visible = true;
                _newFileNameTextBox.Text = "******";
            }
            else
            {
                _vaultSchemeComboBox.Visible = false;
                if (_occurrence != null)
                {
                    _newFileNameTextBox.Text = CreateIndependentService.GetSuggestedFileNameWithoutExtension(CreateIndependentService.GetOccurrenceFileName(_occurrence));
                }
            }
        }

        /// <summary>
        /// Keep-open applies only to a copied drawing, so it is disabled whenever Copy drawing is
        /// off.
        /// </summary>
        private void CopyDrawingCheckBox_CheckedChanged(object sender, System.EventArgs e)
        {
            _keepCopiedDrawingOpenCheckBox.Enabled = _copyDrawingCheckBox.Checked;
        }

        /// <summary>
        /// Refills the list from the service each time. With a configured default name, it selects
        /// the last scheme whose name matches that name ignoring case. Without one, it selects the
        /// last scheme flagged IsDefault, and otherwise index 0. Example: for schemes A (default),
        /// B and C, a configured name "b" selects index 1, and no configured name selects index 0.
        /// An empty list leaves the box empty, and GetSelectedVaultSchemeId then returns -1.
        /// </summary>
        private void PopulateVaultSchemeComboBox()
        {
            _vaultSchemeComboBox.Items.Clear();
            var schemes = CreateIndependentService.GetAvailableVaultSchemes(_invApp, _log);
            if (schemes.Count == 0)
            {
                return;
            }

            int selectedIndex = 0;
            for (int index = 0; index < schemes.Count; index++)
            {
                VaultScheme scheme = schemes[index];
                _vaultSchemeComboBox.Items.Add(scheme);
                bool matchesConfigured = !string.IsNullOrWhiteSpace(_config.DefaultVaultSchemeName)
                    && System.StringComparer.OrdinalIgnoreCase.Equals(scheme.Name, _config.DefaultVaultSchemeName);
                bool matchesDefault = string.IsNullOrWhiteSpace(_config.DefaultVaultSchemeName) && scheme.IsDefault;
                if (matchesConfigured || matchesDefault)
                {
                    selectedIndex = index;
                }
            }

            _vaultSchemeComboBox.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Lets the user pick the target through Inventor's Save Copy As dialog, prefilled with the
        /// current folder and name, and writes the chosen folder and name back. With Vault
        /// numbering, it first tries to resolve a numbered name to prefill; if that fails, it shows
        /// a warning and falls back to the text box content. After a path is chosen, the name field
        /// normally holds a concrete name rather than the placeholder, so OkButton_Click uses it as
        /// given.
        /// </summary>
        private void SaveAsButton_Click(object sender, System.EventArgs e)
        {
            if (_occurrence == null)
            {
                MessageBox.Show(this, "Select an original component first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string originalPath = CreateIndependentService.GetOccurrenceFileName(_occurrence);
            string selectedPath;
            if (_useVaultNumberingCheckBox.Checked)
            {
                string sentinelReplacement = null;
                try
                {
                    string suggestedPath = CreateIndependentService.ResolveVaultNumberedFilePath(_invApp, originalPath, _newFolderTextBox.Text, this.GetSelectedVaultSchemeId(), _log);
                    // Only the base name is kept, because the dialog receives folder and name
                    // separately.
                    sentinelReplacement = suggestedPath != null ? Path.GetFileNameWithoutExtension(suggestedPath) : null;
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(this, "Could not generate Vault file number:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                selectedPath = CreateIndependentService.ShowSaveCopyAsDialog(_invApp, originalPath, _newFolderTextBox.Text, sentinelReplacement ?? _newFileNameTextBox.Text);
            }
            else
            {
                selectedPath = CreateIndependentService.ShowSaveCopyAsDialog(_invApp, originalPath, _newFolderTextBox.Text, _newFileNameTextBox.Text);
            }
            // An empty result means the dialog was cancelled, and nothing is changed.
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return;
            }

            // A path with no directory part keeps the current folder.
            _newFolderTextBox.Text = Path.GetDirectoryName(selectedPath) ?? _newFolderTextBox.Text;
            _newFileNameTextBox.Text = Path.GetFileNameWithoutExtension(selectedPath);
        }

        /// <summary>
        /// Checks that a component is selected, builds the target path and runs the creation. Vault
        /// resolution happens here only while the placeholder is still in the name field. Any other
        /// text, including a number chosen through Save Copy As, is joined with the folder by
        /// BuildNewFilePath. A null or blank path stops with a warning and keeps the dialog open.
        /// </summary>
        private void OkButton_Click(object sender, System.EventArgs e)
        {
            if (_occurrence == null)
            {
                MessageBox.Show(this, "Select an original component first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string originalPath = CreateIndependentService.GetOccurrenceFileName(_occurrence);
            string newPath = _useVaultNumberingCheckBox.Checked && _newFileNameTextBox.Text == "******"
                ? CreateIndependentService.ResolveVaultNumberedFilePath(_invApp, originalPath, _newFolderTextBox.Text, this.GetSelectedVaultSchemeId(), _log)
                : CreateIndependentService.BuildNewFilePath(originalPath, _newFolderTextBox.Text, _newFileNameTextBox.Text);
            if (string.IsNullOrWhiteSpace(newPath))
            {
                MessageBox.Show(this, "Enter a valid destination folder and file name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                CreateIndependentService.CreateIndependent(new CreateIndependentRequest(
                    _assemblyDocument,
                    _occurrence,
                    newPath,
                    _copyDrawingCheckBox.Checked,
                    _replaceAllOccurrencesCheckBox.Checked,
                    _useVaultNumberingCheckBox.Checked,
                    _keepCopiedDrawingOpenCheckBox.Checked));
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException || ex is IOException || ex is System.UnauthorizedAccessException || ex is System.ArgumentException)
            {
                MessageBox.Show(this, "Could not create independent component:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Escape closes the dialog as cancelled from any control, because KeyPreview is on.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        /// <summary>
        /// Turns the None default into Cancel, so closing through the title bar, Escape or the
        /// Cancel button reports Cancel, and only a successful OK keeps OK.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            DialogResult = DialogResult == DialogResult.None ? DialogResult.Cancel : DialogResult;
        }

        /// <summary>
        /// Removes the in-model highlight when the form goes away, whatever the result.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            ClearHighlight();
        }

        /// <summary>
        /// Failures while clearing the highlight set are ignored, and the field is nulled in every
        /// case, so repeated calls do nothing further.
        /// </summary>
        private void ClearHighlight()
        {
            try { _highlightSet?.Clear(); } catch { }
            _highlightSet = null;
        }

        /// <summary>
        /// Returns -1 when no scheme is selected, for example when the scheme list came back empty.
        /// </summary>
        private long GetSelectedVaultSchemeId()
        {
            return _vaultSchemeComboBox.SelectedItem is VaultScheme scheme ? scheme.Id : -1;
        }

        /// <summary>
        /// Labels are a fixed 118 x 20 and fit in the 16 to 134 column left of the fields, which
        /// start at 136.
        /// </summary>
        private static Label CreateLabel(string text, int left, int top, DialogTheme theme)
        {
            return new Label
            {
                Text = text,
                Location = new System.Drawing.Point(left, top),
                Size = new System.Drawing.Size(118, 20),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = theme.ContentForeground
            };
        }

        private static void ConfigureTextBox(TextBox textBox, int left, int top, int width, DialogTheme theme)
        {
            textBox.Location = new System.Drawing.Point(left, top);
            textBox.Size = new System.Drawing.Size(width, 23);
            textBox.BackColor = theme.InputBackground;
            textBox.ForeColor = theme.ContentForeground;
            textBox.BorderStyle = BorderStyle.FixedSingle;
        }

        private static Button CreateButton(string text, int left, int top, int width, int height, DialogTheme theme)
        {
            return new Button
            {
                Text = text,
                Location = new System.Drawing.Point(left, top),
                Size = new System.Drawing.Size(width, height),
                FlatStyle = FlatStyle.Flat,
                BackColor = theme.ButtonBackground,
                ForeColor = theme.ButtonForeground,
                FlatAppearance = { BorderColor = theme.ButtonBorder }
            };
        }

        /// <summary>
        /// Recolors the image to a single light or dark tone as a 16 x 16 bitmap and uses it as the
        /// form icon. A missing file or any drawing failure leaves the default icon.
        /// </summary>
        private void TrySetDialogIcon(string imageFileName, DialogTheme theme)
        {
            string path = ResolveImagePath(imageFileName);
            if (path == null) return;

            try
            {
                using (var source = new System.Drawing.Bitmap(path))
                {
                    var iconColor = theme.IsDarkMode
                        ? System.Drawing.Color.FromArgb(220, 220, 220)
                        : System.Drawing.Color.FromArgb(60, 60, 60);
                    using (var recolored = CreateThemedButtonBitmap(source, 16, iconColor))
                    {
                        var hIcon = recolored.GetHicon();
                        Icon = System.Drawing.Icon.FromHandle(hIcon);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Scales the image to 16 x 16 and keeps its colors. The result is a separate bitmap, so
        /// the loaded image can be disposed and its file released right away.
        /// </summary>
        private static void ConfigureImageButton(Button button, string imageFileName)
        {
            string path = ResolveImagePath(imageFileName);
            if (path == null)
            {
                return;
            }

            using (System.Drawing.Image source = System.Drawing.Image.FromFile(path))
            {
                button.Image = new System.Drawing.Bitmap(source, new System.Drawing.Size(16, 16));
                button.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
            }
        }

        /// <summary>
        /// Themed variant that turns every visible pixel gray 220 on dark themes or gray 60 on
        /// light ones, keeping the image's alpha.
        /// </summary>
        private static void ConfigureImageButton(Button button, string imageFileName, DialogTheme theme)
        {
            string path = ResolveImagePath(imageFileName);
            if (path == null)
                return;

            using (var source = new System.Drawing.Bitmap(path))
            {
                var iconColor = theme.IsDarkMode
                    ? System.Drawing.Color.FromArgb(220, 220, 220)
                    : System.Drawing.Color.FromArgb(60, 60, 60);
                button.Image = CreateThemedButtonBitmap(source, 16, iconColor);
                button.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
            }
        }

        /// <summary>
        /// Looks for the image in the application base directory, then in its Modules\Tools
        /// subfolder, then next to this assembly's file. Returns null when none of these exists,
        /// and callers then skip the image.
        /// </summary>
        private static string ResolveImagePath(string imageFileName)
        {
            string path = Path.Combine(System.AppContext.BaseDirectory, imageFileName);
            if (File.Exists(path)) return path;

            path = Path.Combine(System.AppContext.BaseDirectory, "Modules", "Tools", imageFileName);
            if (File.Exists(path)) return path;

            path = Path.Combine(Path.GetDirectoryName(typeof(CreateIndependentDialog).Assembly.Location) ?? System.AppContext.BaseDirectory, imageFileName);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// Draws the source scaled into a size x size ARGB bitmap through a color matrix that drops
        /// the red, green and blue inputs and adds iconColor as a constant, while alpha passes
        /// through unchanged. Example: for iconColor (220, 220, 220) the translation row is 220 /
        /// 255 ≈ 0.863 per channel, so an opaque black pixel and a half-transparent white pixel
        /// both come out as that gray, with alpha 255 and about 128. The returned bitmap belongs to
        /// the caller.
        /// </summary>
        private static System.Drawing.Bitmap CreateThemedButtonBitmap(System.Drawing.Bitmap source, int size, System.Drawing.Color iconColor)
        {
            var bmp = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                using (var ia = new System.Drawing.Imaging.ImageAttributes())
                {
                    var cm = new System.Drawing.Imaging.ColorMatrix
                    {
                        Matrix00 = 0f, Matrix11 = 0f, Matrix22 = 0f, Matrix33 = 1f,
                        Matrix40 = iconColor.R / 255f, Matrix41 = iconColor.G / 255f, Matrix42 = iconColor.B / 255f, Matrix44 = 1f
                    };
                    ia.SetColorMatrix(cm, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
                    g.Clear(System.Drawing.Color.Transparent);
                    // High-quality bicubic sampling keeps edges smooth when a larger source image
                    // is shrunk to 16 pixels.
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(source, new System.Drawing.Rectangle(0, 0, size, size), 0, 0, source.Width, source.Height, System.Drawing.GraphicsUnit.Pixel, ia);
                }
            }
            return bmp;
        }
    }
}
