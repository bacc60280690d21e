/*
 * Works out light or dark colours from the name of Inventor's active theme. Panel and dialog
 * colours go dark only when LicenseHelper.AllowsCoreDarkMode is true and the theme is dark, while
 * ribbon icon colours follow the theme alone. IsDarkTheme remembers the last non-null application
 * for the parameterless dialog methods. A category accent comes from the category itself, or else
 * from a palette chosen by the category's position in the stored configuration. That configuration
 * is cached until InvalidateConfigurationCache clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using PropertyTools.Configuration;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Derives the colours of the ribbon icons, the property panel and the dialogs from Inventor's active theme.
    /// The panel and the dialogs turn dark only where the licence allows the dark mode.
    /// </summary>
    internal static class ThemeHelper
    {
        /// <summary>
        /// Holds six accents per theme, indexed by category position modulo six. Each dark colour
        /// is a lighter form of the light colour at the same index.
        /// </summary>
        private static readonly Color[] s_lightCategoryColors =
        {
            Color.FromArgb(0, 120, 215),
            Color.FromArgb(16, 124, 16),
            Color.FromArgb(202, 80, 16),
            Color.FromArgb(135, 100, 184),
            Color.FromArgb(0, 153, 188),
            Color.FromArgb(194, 57, 179),
        };

        private static readonly Color[] s_darkCategoryColors =
        {
            Color.FromArgb(76, 160, 230),
            Color.FromArgb(84, 180, 84),
            Color.FromArgb(240, 130, 60),
            Color.FromArgb(177, 146, 222),
            Color.FromArgb(64, 196, 222),
            Color.FromArgb(226, 116, 212),
        };

        private static Inventor.Application s_inventorApp;
        private static IReadOnlyList<DocumentCategoryDefinition> s_cachedCategories;

        internal sealed class DialogColors
        {
            internal Color FormBackground { get; init; }
            internal Color ContentBackground { get; init; }
            internal Color ContentForeground { get; init; }
            internal Color ButtonPanelBackground { get; init; }
        }

        internal static bool IsDarkTheme(Inventor.Application inventorApp)
        {
            if (inventorApp != null)
            {
                // Only a non-null application is remembered, so a later null call keeps the
                // earlier one for IsDialogDarkMode.
                s_inventorApp = inventorApp;
            }

            try
            {
                string themeName = inventorApp?.ThemeManager?.ActiveTheme?.Name ?? string.Empty;
                // Any theme whose name contains "dark", in any letter case, counts as dark. A
                // missing theme gives an empty name and therefore light.
                return themeName.Contains("dark", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(ThemeHelper), "Reading the Inventor theme failed.", ex);
                // A failing theme read is logged only when logging is on, and it counts as light.
                return false;
            }
        }

        internal static Color GetRibbonIconColor(Inventor.Application inventorApp)
        {
            return IsDarkTheme(inventorApp) ? Color.FromArgb(210, 210, 210) : Color.FromArgb(60, 60, 60);
        }

        internal static PanelColors GetPanelColors(Inventor.Application inventorApp)
        {
            return UsesDarkColors(inventorApp) ? PanelColors.Dark : PanelColors.Light;
        }

        internal static PanelColors GetPanelColors(Inventor.Application inventorApp, Inventor.Document document, DocumentCategoryDefinition category)
        {
            bool isDark = UsesDarkColors(inventorApp);
            PanelColors colors = isDark ? PanelColors.Dark : PanelColors.Light;
            if (category == null)
            {
                return colors;
            }

            // The accent for the current theme wins, then the category's shared accent, then the
            // palette. Example: a category at position 7 in dark mode with neither accent set gets
            // palette entry 7 % 6 = 1, the green (84, 180, 84).
            Color? accent = (isDark ? category.DarkAccentColor : category.LightAccentColor) ?? category.AccentColor;
            return colors with { Accent = accent ?? GetCategoryDefaultColor(GetCategoryIndex(category), isDark) };
        }

        internal static Color GetCategoryDefaultColor(int index, bool isDark)
        {
            Color[] palette = isDark ? s_darkCategoryColors : s_lightCategoryColors;
            return palette[Math.Abs(index) % palette.Length];
        }

        internal static bool IsDialogDarkMode()
        {
            // Falls back to AddInServer.InventorApp until IsDarkTheme has seen an application.
            return UsesDarkColors(s_inventorApp ?? AddInServer.InventorApp);
        }

        internal static DialogColors GetDialogColors()
        {
            PanelColors colors = IsDialogDarkMode() ? PanelColors.Dark : PanelColors.Light;
            return new DialogColors
            {
                FormBackground = colors.Background,
                ContentBackground = colors.SurfaceBackground,
                ContentForeground = colors.ForegroundText,
                ButtonPanelBackground = colors.ToolbarBackground,
            };
        }

        internal static void InvalidateConfigurationCache()
        {
            s_cachedCategories = null;
        }

        private static bool UsesDarkColors(Inventor.Application inventorApp)
        {
            return LicenseHelper.AllowsCoreDarkMode && IsDarkTheme(inventorApp);
        }

        private static int GetCategoryIndex(DocumentCategoryDefinition category)
        {
            // Categories are loaded once and reused until InvalidateConfigurationCache clears
            // them. A category not found in the list falls back to index 0.
            IReadOnlyList<DocumentCategoryDefinition> categories = s_cachedCategories ??= PropertyToolsConfigurationStore.Load().DocumentCategories;
            for (int i = 0; i < categories.Count; i++)
            {
                if (categories[i].Id == category.Id)
                {
                    return i;
                }
            }

            return 0;
        }
    }
}
