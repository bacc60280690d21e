/*
 * Holds two fixed sets of 23 colours, Light and Dark, for the panel and its dialogs. The type is a
 * record with init-only properties, so a set cannot change after creation. ThemeHelper picks one
 * set and uses a with expression to copy it with a different Accent, which leaves Light and Dark
 * themselves untouched.
 */
using System.Drawing;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// The colours of the property panel and the dialogs that follow it, in a light and a dark set.
    /// </summary>
    internal sealed record PanelColors
    {
        /// <summary>
        /// Static and created once, so every plain light request shares this instance. Its Accent
        /// equals the first light category colour in ThemeHelper.
        /// </summary>
        internal static PanelColors Light { get; } = new PanelColors
        {
            Background = Color.FromArgb(245, 245, 245),
            SurfaceBackground = Color.White,
            HeaderBackground = Color.FromArgb(235, 235, 235),
            ToolbarBackground = Color.FromArgb(238, 238, 238),
            ForegroundText = Color.FromArgb(32, 32, 32),
            HeaderText = Color.FromArgb(32, 32, 32),
            LabelText = Color.FromArgb(64, 64, 64),
            TextBoxBackground = Color.White,
            TextBoxForeground = Color.FromArgb(32, 32, 32),
            ReadOnlyTextBoxBackground = Color.FromArgb(240, 240, 240),
            ReadOnlyTextBoxForeground = Color.FromArgb(110, 110, 110),
            ComboBoxBackground = Color.White,
            ComboBoxForeground = Color.FromArgb(32, 32, 32),
            EditorBorder = Color.FromArgb(171, 173, 179),
            ReadOnlyEditorBorder = Color.FromArgb(210, 210, 210),
            Separator = Color.FromArgb(215, 215, 215),
            Border = Color.FromArgb(200, 200, 200),
            ButtonBackground = Color.FromArgb(225, 225, 225),
            ButtonForeground = Color.FromArgb(32, 32, 32),
            ButtonBorder = Color.FromArgb(173, 173, 173),
            ButtonHoverBackground = Color.FromArgb(229, 241, 251),
            ButtonPressedBackground = Color.FromArgb(204, 228, 247),
            Accent = Color.FromArgb(0, 120, 215),
        };

        /// <summary>
        /// Has the same members as the light set. Its Accent matches the first dark category colour
        /// in ThemeHelper, so a category at index 0 without its own accent looks like the plain
        /// panel.
        /// </summary>
        internal static PanelColors Dark { get; } = new PanelColors
        {
            Background = Color.FromArgb(53, 61, 75),
            SurfaceBackground = Color.FromArgb(59, 68, 83),
            HeaderBackground = Color.FromArgb(45, 52, 64),
            ToolbarBackground = Color.FromArgb(48, 55, 68),
            ForegroundText = Color.FromArgb(220, 220, 220),
            HeaderText = Color.FromArgb(235, 235, 235),
            LabelText = Color.FromArgb(200, 200, 200),
            TextBoxBackground = Color.FromArgb(64, 72, 87),
            TextBoxForeground = Color.FromArgb(230, 230, 230),
            ReadOnlyTextBoxBackground = Color.FromArgb(56, 63, 77),
            ReadOnlyTextBoxForeground = Color.FromArgb(160, 160, 160),
            ComboBoxBackground = Color.FromArgb(64, 72, 87),
            ComboBoxForeground = Color.FromArgb(230, 230, 230),
            EditorBorder = Color.FromArgb(96, 104, 120),
            ReadOnlyEditorBorder = Color.FromArgb(78, 86, 101),
            Separator = Color.FromArgb(80, 88, 104),
            Border = Color.FromArgb(90, 98, 114),
            ButtonBackground = Color.FromArgb(72, 80, 95),
            ButtonForeground = Color.FromArgb(235, 235, 235),
            ButtonBorder = Color.FromArgb(96, 104, 120),
            ButtonHoverBackground = Color.FromArgb(84, 94, 112),
            ButtonPressedBackground = Color.FromArgb(96, 108, 128),
            Accent = Color.FromArgb(76, 160, 230),
        };

        /// <summary>
        /// Every colour is init-only: it is set in one of the two initialisers above or in a with
        /// expression, and never afterwards.
        /// </summary>
        internal Color Background { get; init; }
        internal Color SurfaceBackground { get; init; }
        internal Color HeaderBackground { get; init; }
        internal Color ToolbarBackground { get; init; }
        internal Color ForegroundText { get; init; }
        internal Color HeaderText { get; init; }
        internal Color LabelText { get; init; }
        internal Color TextBoxBackground { get; init; }
        internal Color TextBoxForeground { get; init; }
        /// <summary>
        /// Read-only text boxes have lower text contrast than editable ones in both sets: grey 110
        /// against 32 in light, and 160 against 230 in dark.
        /// </summary>
        internal Color ReadOnlyTextBoxBackground { get; init; }
        internal Color ReadOnlyTextBoxForeground { get; init; }
        internal Color ComboBoxBackground { get; init; }
        internal Color ComboBoxForeground { get; init; }
        internal Color EditorBorder { get; init; }
        internal Color ReadOnlyEditorBorder { get; init; }
        internal Color Separator { get; init; }
        internal Color Border { get; init; }
        internal Color ButtonBackground { get; init; }
        internal Color ButtonForeground { get; init; }
        internal Color ButtonBorder { get; init; }
        /// <summary>
        /// In the dark set, each button state is lighter than the one before: background, hover and
        /// pressed step from red 72 to 84 to 96.
        /// </summary>
        internal Color ButtonHoverBackground { get; init; }
        internal Color ButtonPressedBackground { get; init; }
        /// <summary>
        /// This is the one member ThemeHelper replaces per document category; all others come
        /// unchanged from the light or dark set.
        /// </summary>
        internal Color Accent { get; init; }
    }
}
