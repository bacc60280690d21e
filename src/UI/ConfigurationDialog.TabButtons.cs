/*
 * Styles the configuration dialog's left-hand tab buttons so the button whose key matches
 * m_activeTabKey stands out. UpdateTabButtonAppearance compares m_activeTabKey with ordinal
 * comparison against every fixed tab key and each module tab key, then passes the result to
 * ApplyTabButtonTheme. ApplyTabButtonTheme sets the colours, the bold or regular font and the flat
 * hover and pressed colours from m_currentColors.
 */
using Microsoft.Win32;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PropertyTools.UI;

/// <summary>
/// Provides a dialog for configuring document list panels.
/// </summary>
internal sealed partial class ConfigurationDialog : Form
{
    /// <summary>
    /// Per-tab active/inactive styling for the left tree (matches toolbar "active = SurfaceBackground" model).
    /// </summary>
    private void UpdateTabButtonAppearance()
    {
        ApplyTabButtonTheme(m_generalTabButton, string.Equals(m_activeTabKey, GeneralTabKey, StringComparison.Ordinal));
        ApplyTabButtonTheme(m_colourTabButton, string.Equals(m_activeTabKey, ColourTabKey, StringComparison.Ordinal));
        ApplyTabButtonTheme(m_propertiesTabButton, string.Equals(m_activeTabKey, PropertiesTabKey, StringComparison.Ordinal));
        ApplyTabButtonTheme(m_listsTabButton, string.Equals(m_activeTabKey, ListsTabKey, StringComparison.Ordinal));
        ApplyTabButtonTheme(m_docCategoryTabButton, string.Equals(m_activeTabKey, DocCategoryTabKey, StringComparison.Ordinal));
        ApplyTabButtonTheme(m_groupsTabButton, string.Equals(m_activeTabKey, GroupsTabKey, StringComparison.Ordinal));
        // Each module tab is a tuple with the key first and the button second, and the other two
        // items are ignored here, so module buttons follow the same selected rule as the fixed
        // tabs.
        foreach ((string moduleKey, Button moduleButton, _, _) in m_moduleTabs)
        {
            ApplyTabButtonTheme(moduleButton, string.Equals(m_activeTabKey, moduleKey, StringComparison.Ordinal));
        }
    }

    private void ApplyTabButtonTheme(Button button, bool selected)
    {
        ArgumentNullException.ThrowIfNull(button);
        button.BackColor = selected ? m_currentColors.SurfaceBackground : m_currentColors.ToolbarBackground;
        button.ForeColor = selected ? m_currentColors.HeaderText : m_currentColors.LabelText;
        var f = button.Font;
        var fs = selected ? FontStyle.Bold : FontStyle.Regular;
        // A new Font is built only when the style actually changes, so repeated calls with the
        // same selection keep the existing font object.
        if (f.Style != fs)
        {
            button.Font = new Font(f, fs);
        }

        button.FlatAppearance.BorderColor = GetTabOutlineColor();
        // A selected button keeps its surface colour under hover and press, so it shows no
        // feedback when clicked again.
        button.FlatAppearance.MouseOverBackColor = selected
            ? m_currentColors.SurfaceBackground
            : m_currentColors.ButtonHoverBackground;
        button.FlatAppearance.MouseDownBackColor = selected
            ? m_currentColors.SurfaceBackground
            : m_currentColors.ButtonPressedBackground;
    }

    /// <summary>
    /// Items compare equal by value of both Id and Name through record equality, and ToString shows
    /// an empty label when Name is null.
    /// </summary>
    private sealed record CategoryComboItem(int Id, string Name)
    {
        /// <summary>
        /// Returns the category name as the control label.
        /// </summary>
        public override string ToString() => Name ?? string.Empty;
    }
}
