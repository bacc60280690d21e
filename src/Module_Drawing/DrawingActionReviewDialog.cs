/*
 * Shows a list of proposed drawing actions with one checkbox each, and lets the user pick which
 * ones to apply before closing with Apply or Cancel. Each action object carries its own IsSelected
 * flag. The ItemCheck handler writes that flag, and the summary line, the Apply button state,
 * SelectedActions and the clipboard report are all read back from the same flags. The selected
 * item's details appear in a read-only box below the list. The constructor builds the layout first
 * and then loads the actions, so the list and the summary label already exist when the first check
 * events fire.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DrawingModule.UI
{
    /// <summary>Reviews proposed changes before the user applies them. The user keeps final authority.</summary>
    internal sealed class DrawingActionReviewDialog : Form
    {
        /// <summary>
        /// The same list the caller passed in, not a copy, so check changes made here set
        /// IsSelected on the caller's action objects.
        /// </summary>
        private readonly IReadOnlyList<DrawingProposedAction> m_actions;
        private readonly CheckedListBox m_actionList = new CheckedListBox();
        private readonly TextBox m_detailsTextBox = new TextBox();
        private readonly Button m_okButton = new Button();
        private readonly Button m_cancelButton = new Button();
        private readonly Button m_copyButton = new Button();
        private readonly Label m_summaryLabel = new Label();
        private readonly ToolTip m_toolTip = new ToolTip();

        internal DrawingActionReviewDialog(
            string title,
            string description,
            IReadOnlyList<DrawingProposedAction> actions)
        {
            // Rejects a null, empty or whitespace title; a null description is allowed and leaves
            // the description label empty.
            ArgumentException.ThrowIfNullOrWhiteSpace(title);
            ArgumentNullException.ThrowIfNull(actions);

            m_actions = actions;

            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(820, 560);
            MinimumSize = new Size(760, 500);

            InitializeLayout(description);
            LoadActions(actions);
        }

        /// <summary>
        /// Evaluated on every access: it builds a new list of the actions whose IsSelected is true,
        /// in their original order.
        /// </summary>
        internal IReadOnlyList<DrawingProposedAction> SelectedActions =>
            m_actions.Where(action => action.IsSelected).ToList();

        private void InitializeLayout(string description)
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(12)
            };
            // Rows from top: summary (auto), description (auto), action list (takes all remaining
            // height), details (fixed 120 px), buttons (auto).
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 120f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var descriptionLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                Text = description,
                Margin = new Padding(0, 0, 0, 10)
            };

            m_summaryLabel.AutoSize = true;
            m_summaryLabel.MaximumSize = new Size(760, 0);
            m_summaryLabel.Margin = new Padding(0, 0, 0, 8);

            m_actionList.Dock = DockStyle.Fill;
            m_actionList.CheckOnClick = true;
            m_actionList.HorizontalScrollbar = true;
            m_actionList.AccessibleName = "Proposed drawing actions";
            m_actionList.AccessibleDescription = "List of proposed drawing actions with one checkbox per action.";
            m_actionList.SelectedIndexChanged += ActionList_SelectedIndexChanged;
            m_actionList.ItemCheck += ActionList_ItemCheck;

            var detailsGroup = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = "Details",
                Padding = new Padding(12)
            };

            m_detailsTextBox.Dock = DockStyle.Fill;
            m_detailsTextBox.Multiline = true;
            m_detailsTextBox.ReadOnly = true;
            m_detailsTextBox.ScrollBars = ScrollBars.Vertical;
            m_detailsTextBox.BorderStyle = BorderStyle.FixedSingle;
            m_detailsTextBox.AccessibleName = "Selected action details";
            detailsGroup.Controls.Add(m_detailsTextBox);

            // Right-to-left flow places the first button added at the right edge: Apply ends up
            // rightmost, then Cancel, then Copy.
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = Padding.Empty
            };

            m_okButton.AutoSize = true;
            m_okButton.MinimumSize = new Size(96, 30);
            m_okButton.Text = "Apply";
            // Setting DialogResult lets either button close a modally shown dialog with that
            // result, without a Click handler.
            m_okButton.DialogResult = DialogResult.OK;
            m_okButton.AccessibleName = "Apply selected drawing actions";

            m_cancelButton.AutoSize = true;
            m_cancelButton.MinimumSize = new Size(96, 30);
            m_cancelButton.Text = "Cancel";
            m_cancelButton.DialogResult = DialogResult.Cancel;
            m_cancelButton.Margin = new Padding(0, 0, 8, 0);
            m_cancelButton.AccessibleName = "Cancel drawing action review";

            m_copyButton.AutoSize = true;
            m_copyButton.MinimumSize = new Size(96, 30);
            m_copyButton.Text = "Copy";
            m_copyButton.Margin = new Padding(0, 0, 8, 0);
            m_copyButton.AccessibleName = "Copy drawing action report";
            m_copyButton.AccessibleDescription = "Copies the suggested drawing actions to the clipboard.";
            m_copyButton.Click += CopyButton_Click;
            m_toolTip.SetToolTip(m_copyButton, "Copy report with suggested actions to clipboard");

            buttonPanel.Controls.Add(m_okButton);
            buttonPanel.Controls.Add(m_cancelButton);
            buttonPanel.Controls.Add(m_copyButton);

            root.Controls.Add(m_summaryLabel, 0, 0);
            root.Controls.Add(descriptionLabel, 0, 1);
            root.Controls.Add(m_actionList, 0, 2);
            root.Controls.Add(detailsGroup, 0, 3);
            root.Controls.Add(buttonPanel, 0, 4);

            Controls.Add(root);
            // Enter triggers Apply and Esc triggers Cancel; Apply only acts while UpdateSummary
            // leaves it enabled.
            AcceptButton = m_okButton;
            CancelButton = m_cancelButton;
        }

        private void LoadActions(IReadOnlyList<DrawingProposedAction> actions)
        {
            m_actionList.Items.Clear();
            foreach (DrawingProposedAction action in actions)
            {
                int index = m_actionList.Items.Add(action);
                // Checks each row to match the action's own flag, since IsSelected defaults to
                // true but a caller may set it false.
                m_actionList.SetItemChecked(index, action.IsSelected);
            }

            if (m_actionList.Items.Count > 0)
            {
                // Selecting the first row fires SelectedIndexChanged, so the details box is filled
                // before the dialog is shown.
                m_actionList.SelectedIndex = 0;
            }

            // Called directly as well, so an empty action list still gets "0 actions selected."
            // and a disabled Apply button.
            UpdateSummary();
        }

        private void ActionList_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (m_actionList.SelectedItem is not DrawingProposedAction action)
            {
                m_detailsTextBox.Clear();
                return;
            }

            // Falls back to the one-line summary when an action has blank details, so the box
            // never stays empty for a selected item.
            m_detailsTextBox.Text = string.IsNullOrWhiteSpace(action.Details) ? action.Summary : action.Details;
        }

        /// <summary>
        /// ItemCheck is raised before the list commits the new state, so the model is updated from
        /// e.NewValue rather than from the list's checked items.
        /// </summary>
        private void ActionList_ItemCheck(object? sender, ItemCheckEventArgs e)
        {
            if (e.Index < 0 || e.Index >= m_actionList.Items.Count)
            {
                return;
            }

            if (m_actionList.Items[e.Index] is DrawingProposedAction action)
            {
                action.IsSelected = e.NewValue == CheckState.Checked;
            }

            // Once the window handle exists, the summary refresh is posted to run after this event
            // finishes. Before that, during LoadActions for example, it runs at once because
            // BeginInvoke needs a handle.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(UpdateSummary));
            }
            else
            {
                UpdateSummary();
            }
        }

        private void UpdateSummary()
        {
            // Counts the model flags rather than the list's CheckedItems, which may not reflect
            // the check that is still being processed.
            int selectedCount = m_actions.Count(action => action.IsSelected);
            // For example, 1 gives "1 action selected.", while 0 or 3 give "0 actions selected."
            // and "3 actions selected."; only a count above zero enables Apply.
            m_summaryLabel.Text = selectedCount == 1
                ? "1 action selected."
                : string.Format("{0} actions selected.", selectedCount);
            m_okButton.Enabled = selectedCount > 0;
        }

        private void CopyButton_Click(object? sender, EventArgs e)
        {
            // Any clipboard exception is caught and ignored, so a failed copy leaves the clipboard
            // unchanged and shows no message.
            try
            {
                Clipboard.SetText(BuildClipboardReport());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The report contains the summary line, then a blank line, then each action as "[x]
        /// Summary" or "[ ] Summary", followed by its details if they are not blank and a blank
        /// separator line. TrimEnd removes the final separator.
        /// </summary>
        private string BuildClipboardReport()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine(m_summaryLabel.Text);
            builder.AppendLine();

            foreach (DrawingProposedAction action in m_actions)
            {
                builder.Append(action.IsSelected ? "[x] " : "[ ] ");
                builder.AppendLine(action.Summary);
                if (!string.IsNullOrWhiteSpace(action.Details))
                {
                    builder.AppendLine(action.Details);
                }

                builder.AppendLine();
            }

            return builder.ToString().TrimEnd();
        }
    }

    internal sealed class DrawingProposedAction
    {
        /// <summary>
        /// Defaults to a new GUID in "N" format (32 hex digits without hyphens), so each action
        /// gets a distinct id unless one is given.
        /// </summary>
        internal string Id { get; init; } = Guid.NewGuid().ToString("N");
        internal DrawingProposedActionKind Kind { get; init; }
        internal string Summary { get; init; } = string.Empty;
        internal string Details { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to true, so actions start checked in the dialog unless the caller sets this to
        /// false.
        /// </summary>
        internal bool IsSelected { get; set; } = true;
        internal Action? Apply { get; init; }
        internal object? Tag { get; init; }

        /// <summary>
        /// The CheckedListBox shows each item through ToString, so this is the text of each row.
        /// </summary>
        public override string ToString() => this.Summary;
    }
}
