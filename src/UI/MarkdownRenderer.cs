using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PropertyTools.UI
{
    /// <summary>
    /// Writes the markdown of the About, Donation and help texts into a rich text box: headings, bullet and
    /// numbered lists, horizontal rules, bold, italics, inline code and links.
    /// </summary>
    internal static class MarkdownRenderer
    {
        private const string FontName = "Segoe UI";
        private const float BaseFontSize = 10f;

        /// <summary>
        /// Bold is tried before italics, so "**" is never read as two italic markers. Italics must
        /// not touch a word character or '*' on either side, which keeps snake_case names intact.
        /// The opening and closing markers may differ, as in "*a_".
        /// </summary>
        private static readonly Regex s_inlinePattern = new Regex(
            @"\*\*(?<bold>.+?)\*\*|`(?<code>[^`]+)`|\[(?<linkText>[^\]]+)\]\((?<linkUrl>[^\)]+)\)|(?<![\w*])[*_](?<italic>[^*_]+?)[*_](?![\w*])",
            RegexOptions.Compiled);

        /// <summary>
        /// A space is required after the dot, so "3.14" stays plain text; "12. Item" is shown as "
        /// 12.  Item".
        /// </summary>
        private static readonly Regex s_numberedItemPattern = new Regex(@"^(\d+)\.\s+(.*)$", RegexOptions.Compiled);

        internal sealed record MarkdownPalette(Color Background, Color Foreground, Color CodeBackground, Color Link);

        internal static void Render(
            RichTextBox textBox,
            string markdown,
            MarkdownPalette palette,
            Action<int, int, string> onLink,
            bool supportsItalics = false,
            bool renderMarkupLinks = false)
        {
            if (textBox == null || string.IsNullOrEmpty(markdown))
            {
                return;
            }

            textBox.BackColor = palette.Background;
            string[] lines = markdown.Replace("\r\n", "\n").Split('\n');
            foreach (string rawLine in lines)
            {
                string line = rawLine.TrimEnd();
                string trimmed = line.TrimStart();
                if (trimmed.StartsWith("#", StringComparison.Ordinal))
                {
                    // The level counts every leading '#', so "####" gets the 11pt size, and "#tag"
                    // with no space is also a heading.
                    int level = trimmed.Length - trimmed.TrimStart('#').Length;
                    float size = level == 1 ? 16f : level == 2 ? 13f : 11f;
                    using var headingFont = new Font(FontName, size, FontStyle.Bold);
                    AppendInline(textBox, trimmed.TrimStart('#').Trim(), headingFont, palette, onLink, supportsItalics, renderMarkupLinks);
                    AppendStyledText(textBox, Environment.NewLine, headingFont, palette.Foreground, palette.Background);
                    continue;
                }

                using var font = new Font(FontName, BaseFontSize);
                // Only exactly three characters count as a rule; "----" is written as text.
                if (trimmed is "---" or "***" or "___")
                {
                    AppendStyledText(textBox, new string('─', 40) + Environment.NewLine, font, palette.Foreground, palette.Background);
                    continue;
                }

                if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal))
                {
                    AppendStyledText(textBox, "  •  ", font, palette.Foreground, palette.Background);
                    // Nested lists lose their indentation because leading whitespace was already
                    // trimmed.
                    trimmed = trimmed.Substring(2);
                }
                else if (s_numberedItemPattern.Match(trimmed) is { Success: true } numbered)
                {
                    AppendStyledText(textBox, "  " + numbered.Groups[1].Value + ".  ", font, palette.Foreground, palette.Background);
                    trimmed = numbered.Groups[2].Value;
                }

                AppendInline(textBox, trimmed, font, palette, onLink, supportsItalics, renderMarkupLinks);
                AppendStyledText(textBox, Environment.NewLine, font, palette.Foreground, palette.Background);
            }
        }

        internal static void AppendStyledText(RichTextBox textBox, string text, Font font, Color foreground, Color background)
        {
            if (textBox == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            // Styles stick only once the box has its window (Mono drops them before); the box keeps its own
            // copy of the font, so the caller may dispose the one it passes.
            _ = textBox.Handle;
            int start = textBox.TextLength;
            textBox.AppendText(text);
            textBox.Select(start, textBox.TextLength - start);
            textBox.SelectionFont = (Font)font.Clone();
            textBox.SelectionColor = foreground;
            textBox.SelectionBackColor = background;
            // Collapsing the selection to the end keeps the next append from taking on this run's
            // style.
            textBox.Select(textBox.TextLength, 0);
        }

        private static void AppendInline(
            RichTextBox textBox,
            string text,
            Font font,
            MarkdownPalette palette,
            Action<int, int, string> onLink,
            bool supportsItalics,
            bool renderMarkupLinks)
        {
            int position = 0;
            foreach (Match match in s_inlinePattern.Matches(text))
            {
                // A skipped italic match leaves position where it was, so its markers and text go
                // out unchanged as plain text with the next gap.
                if (match.Groups["italic"].Success && !supportsItalics)
                {
                    continue;
                }

                AppendStyledText(textBox, text.Substring(position, match.Index - position), font, palette.Foreground, palette.Background);
                position = match.Index + match.Length;
                if (match.Groups["bold"].Success)
                {
                    using var bold = new Font(font, font.Style | FontStyle.Bold);
                    AppendStyledText(textBox, match.Groups["bold"].Value, bold, palette.Foreground, palette.Background);
                }
                else if (match.Groups["italic"].Success)
                {
                    using var italic = new Font(font, font.Style | FontStyle.Italic);
                    AppendStyledText(textBox, match.Groups["italic"].Value, italic, palette.Foreground, palette.Background);
                }
                else if (match.Groups["code"].Success)
                {
                    using var code = new Font(FontFamily.GenericMonospace, font.Size * 0.9f);
                    AppendStyledText(textBox, match.Groups["code"].Value, code, palette.Foreground, palette.CodeBackground);
                }
                else
                {
                    string linkText = match.Groups["linkText"].Value;
                    string url = match.Groups["linkUrl"].Value.Trim();
                    if (!renderMarkupLinks)
                    {
                        // Without link rendering the URL stays readable: "[site](x)" becomes "site
                        // (x)".
                        AppendStyledText(textBox, linkText + " (" + url + ")", font, palette.Foreground, palette.Background);
                        continue;
                    }

                    // The offset is taken before appending, so onLink gets the link text's
                    // position in the box and its length, not the URL's.
                    int start = textBox.TextLength;
                    using var underlined = new Font(font, font.Style | FontStyle.Underline);
                    AppendStyledText(textBox, linkText, underlined, palette.Link, palette.Background);
                    onLink?.Invoke(start, linkText.Length, url);
                }
            }

            // This writes the text after the last match, or the whole line when nothing matched.
            AppendStyledText(textBox, text.Substring(position), font, palette.Foreground, palette.Background);
        }
    }
}
