/*
 * Chooses one of two fixed colour sets for custom dialogs from the host Application's active
 * theme. Get checks whether the active theme name contains "dark" in any letter case and returns
 * the Dark preset if it does, otherwise Light. Both presets are built once in static readonly
 * fields. Because DialogTheme is a struct, callers receive copies and cannot change the shared
 * presets.
 */
using Inventor;
using System.Drawing;

namespace PropertyTools.UI;

/// <summary>
/// Provides a theme-aware color palette for Flow's custom dialogs.
/// </summary>
internal readonly struct DialogTheme
{
    internal Color FormBackground           { get; init; }
    internal Color ContentBackground        { get; init; }
    internal Color ContentForeground        { get; init; }
    internal Color InputBackground          { get; init; }
    internal Color SectionHeaderForeground  { get; init; }
    internal Color ErrorForeground          { get; init; }
    internal Color ButtonBackground         { get; init; }
    internal Color ButtonForeground         { get; init; }
    internal Color ButtonBorder             { get; init; }
    internal bool  IsDarkMode               { get; init; }

    internal static DialogTheme Get(Application invApp)
    {
        // A null argument still yields Light, because IsDark's null-conditional chain turns it
        // into an empty theme name.
        return IsDark(invApp) ? Dark : Light;
    }

    // ── Presets ───────────────────────────────────────────────────────────────

    private static readonly DialogTheme Dark = new()
    {
        IsDarkMode           = true,
        FormBackground       = Color.FromArgb( 53,  61,  75),
        ContentBackground    = Color.FromArgb( 72,  80,  95),
        ContentForeground    = Color.FromArgb(220, 220, 220),
        InputBackground      = Color.FromArgb( 64,  72,  87),
        SectionHeaderForeground = Color.FromArgb(180, 200, 230),
        ErrorForeground      = Color.FromArgb(255, 100, 100),
        ButtonBackground     = Color.FromArgb( 72,  80,  95),
        ButtonForeground     = Color.FromArgb(235, 235, 235),
        ButtonBorder         = Color.FromArgb( 96, 104, 120),
    };

    /// <summary>
    /// The light button colours come from SystemColors rather than fixed values, unlike the rest of
    /// this preset and all of Dark.
    /// </summary>
    private static readonly DialogTheme Light = new()
    {
        IsDarkMode           = false,
        FormBackground       = Color.FromArgb(245, 245, 245),
        ContentBackground    = Color.White,
        ContentForeground    = Color.FromArgb( 32,  32,  32),
        InputBackground      = Color.White,
        SectionHeaderForeground = Color.FromArgb( 32,  32,  32),
        ErrorForeground      = Color.FromArgb(180,   0,   0),
        ButtonBackground     = SystemColors.Control,
        ButtonForeground     = SystemColors.ControlText,
        ButtonBorder         = SystemColors.ControlDark,
    };

    // ── Theme detection ───────────────────────────────────────────────────────

    private static bool IsDark(Application? invApp)
    {
        try
        {
            // A name only has to contain the letters "dark" anywhere, in any case, to select the
            // Dark preset.
            var themeName = invApp?.ThemeManager.ActiveTheme.Name ?? string.Empty;
            return themeName.Contains("dark", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception while reading the theme, including a null ThemeManager or ActiveTheme,
            // falls back to the Light preset instead of failing dialog construction.
            return false;
        }
    }
}
