/*
 * Shows markdown help for a configuration tab in a window coloured from the supplied PanelColors.
 * The constructor docks a read-only rich text box above a bottom bar with a single Close button
 * and passes the markdown to MarkdownRenderer. ReadHelpText is the static companion that loads
 * that markdown from a Resources folder, first under the application base directory and then
 * beside the assembly. If neither file exists, it returns a message listing both paths. When the
 * form is shown, the selection is cleared and focus moves to Close.
 */
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI;

internal sealed class ConfigurationHelpDialog : Form
{
    private readonly PanelColors m_colors;
    private readonly RichTextBox m_helpTextBox = new();
    private readonly Button m_closeButton = new();

    internal ConfigurationHelpDialog(string title, string markdown, PanelColors colors)
    {
        m_colors = colors;

        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(720, 520);
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;

        m_helpTextBox.Dock = DockStyle.Fill;
        m_helpTextBox.ReadOnly = true;
        m_helpTextBox.BorderStyle = BorderStyle.FixedSingle;
        m_helpTextBox.HideSelection = true;
        m_helpTextBox.Margin = Padding.Empty;
        m_helpTextBox.BackColor = m_colors.TextBoxBackground;
        m_helpTextBox.ForeColor = m_colors.TextBoxForeground;

        m_closeButton.Text = "Close";
        m_closeButton.AutoSize = true;
        // With DialogResult set, the button closes a form opened through ShowDialog, and because
        // it is also both AcceptButton and CancelButton, Enter and Escape close the form too.
        m_closeButton.DialogResult = DialogResult.OK;
        m_closeButton.Anchor = AnchorStyles.Right;
        m_closeButton.Margin = Padding.Empty;
        ApplyThemeToButton(m_closeButton);

        var buttonPanel = new FlowLayoutPanel()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 42,
            Padding = new Padding(12, 6, 12, 6),
        };

        buttonPanel.Controls.Add(m_closeButton);

        // Docking is laid out from the last added control backwards, so the Bottom panel claims
        // its strip first and the Fill text box takes what remains; swapping these two Add calls
        // would let the text box cover the button bar.
        Controls.Add(m_helpTextBox);
        Controls.Add(buttonPanel);

        AcceptButton = m_closeButton;
        CancelButton = m_closeButton;

        BackColor = m_colors.Background;
        ForeColor = m_colors.ForegroundText;

        AppendMarkdownContent(markdown);
        Shown += HelpDialog_Shown;
    }

    internal static string ReadHelpText(string helpFileName)
    {
        string preferredPath = Path.Combine(AppContext.BaseDirectory, "Resources", helpFileName);
        // Falls back to the base directory when no directory can be taken from the assembly
        // location.
        string assemblyDirectory = Path.GetDirectoryName(typeof(ConfigurationHelpDialog).Assembly.Location) ?? AppContext.BaseDirectory;
        string assemblyResourcePath = Path.Combine(assemblyDirectory, "Resources", helpFileName);
        // For example, if the file exists under the base directory's Resources folder that path
        // wins even when an assembly-relative copy also exists. Otherwise the assembly-relative
        // path is tried, and if both are missing the caller gets the explanatory text instead of
        // an exception.
        string resolvedPath = File.Exists(preferredPath) ? preferredPath : assemblyResourcePath;

        return File.Exists(resolvedPath)
            ? File.ReadAllText(resolvedPath)
            : "No help file found for this tab.\r\n\r\nExpected file:\r\n" + preferredPath + "\r\n\r\nAlso checked:\r\n" + assemblyResourcePath;
    }

    private void HelpDialog_Shown(object sender, EventArgs e)
    {
        // Resetting the selection keeps the view at the start of the help text, and putting focus
        // on the button keeps the caret out of the content.
        m_helpTextBox.SelectionStart = 0;
        m_helpTextBox.SelectionLength = 0;
        m_closeButton.Focus();
    }

    private void ApplyThemeToButton(Button button)
    {
        button.BackColor = m_colors.ButtonBackground;
        button.ForeColor = m_colors.ButtonForeground;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = m_colors.ButtonBorder;
        button.FlatAppearance.MouseOverBackColor = m_colors.ButtonHoverBackground;
        button.FlatAppearance.MouseDownBackColor = m_colors.ButtonPressedBackground;
    }

    private void AppendMarkdownContent(string markdown)
    {
        // Null, empty or whitespace-only markdown leaves the text box empty.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return;
        }

        Color backgroundColor = m_colors.TextBoxBackground;
        Color textColor = m_colors.TextBoxForeground;
        // The link colour depends on the background's HSL brightness: below 0.5 the background
        // counts as dark and gets the first colour, otherwise it gets the second.
        Color linkColor = backgroundColor.GetBrightness() < 0.5f
            ? Color.FromArgb(140, 190, 255)
            : Color.FromArgb(0, 102, 204);
        MarkdownRenderer.MarkdownPalette palette = new(
            backgroundColor,
            textColor,
            m_colors.Background,
            linkColor);

        MarkdownRenderer.Render(m_helpTextBox, markdown, palette, null);
        // Puts the caret back at the start after rendering, with nothing selected.
        m_helpTextBox.Select(0, 0);
    }
}
