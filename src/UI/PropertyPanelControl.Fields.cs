/*
 * Holds the property panel's layout constants, row indexes and control fields, plus the helpers
 * that fill, select, lay out, theme and owner-draw its combo boxes. Lists are built from a
 * property's configured values, either flat with an optional leading blank or as an indented
 * category tree, and ResetComboItems rebuilds a combo only when the new items differ from the
 * current ones. SetComboText selects a value by ordinal match and, when the value is not in the
 * list, inserts it at the top so it is still shown. Layout and programmatic selection are wrapped
 * in BeginProgrammaticUpdate/EndProgrammaticUpdate on ApplyShortcutComboBox so those changes can
 * be told apart from user edits. Repaint helpers refresh every combo, either at once or deferred
 * through BeginInvoke.
 */
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Display prefixes for collapsed and expanded category rows in a categorized list;
        /// GetCategorizedComboListItems puts them after the indentation and before the category
        /// name, so only DisplayText carries them and Value stays the bare name.
        /// </summary>
        private const string CategoryListItemPrefix = "[+] ";
        private const string ExpandedCategoryListItemPrefix = "[-] ";
        private const int LabelColumnWidth = 108;
        private const int LabelColumnMinWidth = 72;
        private const int LabelResizeHandleWidth = 8;
        private const int GroupHeaderRowHeight = 28;
        private const int GroupSeparatorRowHeight = 10;
        private const int PropertyRowHeight = 28;
        private const float PropertyLabelFontSize = 8.5F;
        private const float PropertyValueFontSize = 8.5F;
        /// <summary>
        /// Fixed rows of m_propertyTable, in order: group 1 header, description, author, group 2
        /// header, the two test combos, the test bool and mass. Configured property rows follow
        /// from index 8, and each such row keeps its own RowIndex, which ApplyComboLayoutProfile
        /// uses to resize that row.
        /// </summary>
        private const int Group1HeaderRowIndex = 0;
        private const int DescriptionRowIndex = 1;
        private const int AuthorRowIndex = 2;
        private const int Group2HeaderRowIndex = 3;
        private const int TestListRowIndex = 4;
        private const int TestComboRowIndex = 5;
        private const int TestBoolRowIndex = 6;
        private const int MassRowIndex = 7;
        private const int ConfiguredPropertiesStartRowIndex = 8;
        private const int PreviewSizeSmall = 90;
        private const int PreviewSizeMedium = 140;
        private const int PreviewSizeLarge = 200;
        private const char TooltipBoldLineMarker = '\u0002';
        private bool m_isFiltering;
        /// <summary>
        /// While set, MaterialLibraryComboBox_SelectedIndexChanged returns at once, so selection
        /// changes made while editors are being filled do not rebuild material lists or report an
        /// edit.
        /// </summary>
        private bool m_isLoading;
        private bool m_hasUserEditedValues;
        private bool m_isResizingLabelColumn;
        private bool m_isUpdateButtonHovered;
        private bool m_isMenuButtonHovered;
        private bool m_canApply;
        private bool m_applyPropertiesAutomatically;
        private bool m_enableMultiSelectEditing;
        private bool m_allowScrollWheelInLists;
        private bool m_testBoolTouched;
        private bool m_isRefreshingLinkedLists;
        private bool m_layoutRefreshPending;
        private PropertyPanelControl.EnterKeyboardHook m_enterKeyboardHook;
        private bool m_mandatoryAccentActive;
        private int m_panelUpdateSuspendCount;
        private System.Windows.Forms.Timer m_layoutRefreshTimer;
        private int m_labelResizeStartScreenX;
        private int m_labelResizeStartWidth;
        private DateTime m_testListFilterUpdatedUtc = DateTime.MinValue;
        /// <summary>
        /// Chosen through the combo debug menu; ComboLayoutDebugProfileMenuItem_Click stores it and
        /// UpdateComboLayoutDebugMenuState shows it in the menu text and check marks.
        /// </summary>
        private ComboLayoutDebugProfile m_comboLayoutDebugProfile;
        private Panel m_headerPanel;
        private Label m_headerLabel;
        private Panel m_headerAccentPanel;
        private Panel m_toolPanel;
        private Bitmap m_updateButtonSourceImage;
        private Bitmap m_menuButtonSourceImage;
        private Button m_updateButton;
        private Button m_menuButton;
        private RadioButton m_activeDocumentRadioButton;
        private RadioButton m_selectedComponentRadioButton;
        private Label m_targetFileLabel;
        private Label m_authorLabel;
        private ApplyShortcutTextBox m_authorTextBox;
        private Panel m_authorEditorPanel;
        private Label m_descriptionLabel;
        private ApplyShortcutTextBox m_descriptionTextBox;
        private Panel m_descriptionEditorPanel;
        private Label[] m_propertyLabels;
        private TableLayoutPanel m_propertyTable;
        private Panel m_propertyTableHost;
        private Label m_testBoolLabel;
        private ThemedCheckBox m_testBoolCheckBox;
        private Label m_testComboLabel;
        private ApplyShortcutComboBox m_testComboComboBox;
        private Panel m_testComboEditorPanel;
        private Label m_testListLabel;
        private ApplyShortcutComboBox m_testListComboBox;
        private Panel m_testListEditorPanel;
        private Panel m_massEditorPanel;
        private Label m_massValueLabel;
        private Button m_updateMassButton;
        private Label m_documentCategoryLabel;
        private Panel m_actionPanel;
        private Button m_iLogicButton;
        private Button m_group1ToggleButton;
        private Button m_group2ToggleButton;
        private Label m_group1HeaderLabel;
        private Label m_group2HeaderLabel;
        private ContextMenuStrip m_menuContextMenu;
        private ContextMenuStrip m_thumbnailContextMenu;
        private ToolStripMenuItem m_previewLargeMenuItem;
        private ToolStripMenuItem m_previewMediumMenuItem;
        private ToolStripMenuItem m_previewSmallMenuItem;
        private ToolStripMenuItem m_previewNoneMenuItem;
        private ToolStripMenuItem m_showDocumentCategoryMenuItem;
        private ToolStripMenuItem m_hideScrollbarMenuItem;
        private ToolStripMenuItem m_applyPropertiesAutomaticallyMenuItem;
        private ToolStripMenuItem m_enableMultiSelectEditingMenuItem;
        private ToolStripMenuItem m_allowScrollWheelInListsMenuItem;
        private ToolStripMenuItem m_copyFileNameMenuItem;
        private ToolStripMenuItem m_copyFilePathMenuItem;
        private ToolStripMenuItem m_propertiesCopyMenuItem;
        private ToolStripMenuItem m_propertiesPasteMenuItem;
        private ContextMenuStrip m_targetFileContextMenu;
        private ToolTip m_toolTip;
        private Bitmap m_groupExpandedSourceImage;
        private Bitmap m_groupCollapsedSourceImage;
        private Panel m_separator;
        private Panel m_labelResizeHandle;
        private Panel m_bottomPanel;
        private Panel m_contentPanel;
        private Panel m_noDocumentPanel;
        private Label m_noDocumentLabel;
        private Label m_massLabel;
        private Button m_applyButton;
        private Panel m_previewContainer;
        private PictureBox m_previewPictureBox;
        private Panel m_previewSpacer;
        private IReadOnlyList<string> m_multiSelectFileNames;
        private bool m_isMultiSelectLabel;
        private Font m_targetFileSuffixFont;
        private Font m_targetFileSuffixRegularFont;
        private int? m_userLabelColumnWidth;
        private Font m_applyButtonPendingFont;
        private Bitmap m_applyButtonSourceImage;
        private Bitmap m_expressionIndicatorSourceImage;
        private Bitmap m_notInListSourceImage;
        private Bitmap m_typeConflictSourceImage;
        private Bitmap m_mandatorySourceImage;
        private ExpressionPickerDialog m_expressionPickerDialog;
        /// <summary>
        /// Keeps a row's material list in step with its library combo: finds the configured row
        /// that owns the sender, reloads that row's material names for the newly selected library
        /// and reports the change as an edit. Only the first matching row is handled, because the
        /// method returns after it.
        /// </summary>
        private void MaterialLibraryComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_isLoading || sender is not ApplyShortcutComboBox libraryComboBox)
            {
                return;
            }

            foreach (var row in m_configuredPropertyRows)
            {
                if (!ReferenceEquals(row.MaterialLibraryComboBox, libraryComboBox) || row.MaterialComboBox is null)
                {
                    continue;
                }

                // The material to keep comes from the property's stored TextValue (second part of
                // the split), not from what the material combo shows right now.
                var currentMaterial = SplitMaterialSelectorValue(row.Property.TextValue).Item2;
                ResetComboItems(row.MaterialComboBox, GetMaterialNamesForLibrary(GetComboSelectedValue(libraryComboBox)));
                // Keeps the stored material if the new library lists it by exact ordinal value;
                // otherwise falls back to the first entry. If the new list is empty, neither
                // branch runs and the combo is left with no selection.
                if (!string.IsNullOrWhiteSpace(currentMaterial) && FindComboValueIndex(row.MaterialComboBox, currentMaterial) >= 0)
                {
                    SetComboText(row.MaterialComboBox, currentMaterial);
                }
                else if (row.MaterialComboBox.Items.Count > 0)
                {
                    row.MaterialComboBox.SelectedIndex = 0;
                }

                // Raised once, after the material list is settled, so the edit reflects the new
                // library and the chosen material together.
                EditorValueChanged(sender, e);
                return;
            }
        }

        /// <summary>
        /// Sets back and fore colours for a combo from the given palette, using the read-only
        /// palette entries when the combo is an ApplyShortcutComboBox in read-only mode, then asks
        /// the control to repaint.
        /// </summary>
        private void ApplyComboTheme(ComboBox comboBox, PanelColors colors)
        {
            // "Not in list" combos manage their own backColor/foreColor (dimmed state).
            if (m_notInListCombos.Contains(comboBox))
            {
                return;
            }

            var isReadOnlyCombo = comboBox is ApplyShortcutComboBox readOnlyComboForState && readOnlyComboForState.IsReadOnly;
            comboBox.BackColor = isReadOnlyCombo ? colors.ReadOnlyTextBoxBackground : colors.ComboBoxBackground;
            comboBox.ForeColor = isReadOnlyCombo ? GetReadOnlyEditorTextColor(colors) : colors.ComboBoxForeground;
            comboBox.FlatStyle = FlatStyle.Flat;
            // ApplyShortcutComboBox repaints through its own RefreshVisualState; plain combos fall
            // back to a normal Invalidate.
            if (comboBox is ApplyShortcutComboBox applyShortcutComboBox)
            {
                applyShortcutComboBox.RefreshVisualState();
            }
            else
            {
                comboBox.Invalidate();
            }
        }

        /// <summary>
        /// Win32 user32 imports. SendMessage with WM_SETREDRAW turns redrawing of a window on or
        /// off, and RedrawWindow with the RDW flags below forces an invalidate, erase and immediate
        /// repaint of a window and all its children.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, bool wParam, int lParam);

        private const int WM_SETREDRAW = 0x0B;
        private const int WS_EX_COMPOSITED = 0x02000000;

        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        private const uint RDW_INVALIDATE = 0x0001;
        private const uint RDW_ERASE = 0x0004;
        private const uint RDW_ALLCHILDREN = 0x0080;
        private const uint RDW_UPDATENOW = 0x0100;

        /// <summary>
        /// Adds one check-on-click entry to the combo debug submenu; the profile rides in Tag so
        /// the shared click handler can read it back, and the item is also kept in
        /// m_comboLayoutDebugProfileMenuItems so its check state can be updated later.
        /// </summary>
        private void AddComboLayoutDebugMenuItem(ComboLayoutDebugProfile profile, string text)
        {
            var item = new ToolStripMenuItem(text)
            {
                CheckOnClick = true,
                Tag = profile
            };
            item.Click += ComboLayoutDebugProfileMenuItem_Click;
            m_comboLayoutDebugProfileMenuItems.Add(item);
            m_comboLayoutDebugMenuItem.DropDownItems.Add(item);
        }

        /// <summary>
        /// Order matters: the profile is stored first so the menu text, check marks and the combo
        /// metrics all read the new value, and the layout refresh is scheduled last, after row
        /// heights and bounds have been changed.
        /// </summary>
        private void ComboLayoutDebugProfileMenuItem_Click(object sender, EventArgs e)
        {
            if (sender is not ToolStripMenuItem item || item.Tag is not ComboLayoutDebugProfile profile)
            {
                return;
            }

            m_comboLayoutDebugProfile = profile;
            UpdateComboLayoutDebugMenuState();
            ApplyComboLayoutProfile();
            ScheduleLayoutRefresh();
        }

        /// <summary>
        /// Makes the profile items behave like a radio group: exactly the item whose Tag equals the
        /// current profile stays checked, undoing the automatic toggle from CheckOnClick on the
        /// others. Returns early while the submenu item has not been created.
        /// </summary>
        private void UpdateComboLayoutDebugMenuState()
        {
            if (m_comboLayoutDebugMenuItem is null)
            {
                return;
            }

            m_comboLayoutDebugMenuItem.Text = $"Combo debug layout ({m_comboLayoutDebugProfile})";
            foreach (var item in m_comboLayoutDebugProfileMenuItems)
            {
                if (item.Tag is ComboLayoutDebugProfile profile)
                {
                    item.Checked = profile == m_comboLayoutDebugProfile;
                }
            }
        }

        /// <summary>
        /// Applies one set of combo metrics to both test combos and to every configured row that
        /// has a tree drop-down or a combo box. Rows whose label is hidden get height 0, which
        /// collapses them in the table while the editor still gets its bounds.
        /// </summary>
        private void ApplyComboLayoutProfile()
        {
            (var rowHeight, var hostHeight, var topInset, var comboHeight) = GetComboLayoutMetrics();

            ApplyComboRowHeight(TestListRowIndex, m_testListLabel.Visible ? rowHeight : 0);
            ApplyComboRowHeight(TestComboRowIndex, m_testComboLabel.Visible ? rowHeight : 0);
            ApplyComboLayout(m_testListEditorPanel, m_testListComboBox, hostHeight, topInset, comboHeight);
            ApplyComboLayout(m_testComboEditorPanel, m_testComboComboBox, hostHeight, topInset, comboHeight);

            foreach (var row in m_configuredPropertyRows)
            {
                // Tree drop-down rows are laid out like combos but skip UpdateComboDropDownWidth;
                // a row with a tree drop-down is not also treated as a combo row, because of the
                // continue.
                if (row.TreeDropDown is not null)
                {
                    ApplyComboRowHeight(row.RowIndex, row.Label.Visible ? rowHeight : 0);
                    ApplyComboLayout(row.EditorHost, row.TreeDropDown, hostHeight, topInset, comboHeight);
                    continue;
                }

                if (row.ComboBox is not null)
                {
                    ApplyComboRowHeight(row.RowIndex, row.Label.Visible ? rowHeight : 0);
                    ApplyComboLayout(row.EditorHost, row.ComboBox, hostHeight, topInset, comboHeight);
                    UpdateComboDropDownWidth(row.ComboBox);
                }
            }

            UpdateComboDropDownWidth(m_testListComboBox);
            UpdateComboDropDownWidth(m_testComboComboBox);
        }

        /// <summary>
        /// Out-of-range indexes are ignored, so a row that has no RowStyle yet is left alone
        /// instead of throwing.
        /// </summary>
        private void ApplyComboRowHeight(int rowIndex, int rowHeight)
        {
            if (rowIndex < 0 || rowIndex >= m_propertyTable.RowStyles.Count)
            {
                return;
            }

            m_propertyTable.RowStyles[rowIndex].Height = rowHeight;
        }

        /// <summary>
        /// Sizes the host panel, then places the combo inside it with a 1-pixel margin left and
        /// right. The host height is set first so ClientSize reflects it; for example, a host 200
        /// pixels wide gives a combo at x = 1 and width 198, and a host narrower than 2 pixels
        /// gives width 0 instead of a negative value.
        /// </summary>
        private static void ApplyComboLayout(Panel hostPanel, Control comboBox, int hostHeight, int topInset, int comboHeight)
        {
            if (hostPanel is null || comboBox is null)
            {
                return;
            }

            var applyShortcutComboBox = comboBox as ApplyShortcutComboBox;
            // SetBounds can trigger combo events; bracketing it marks them as programmatic, and
            // the finally block makes sure EndProgrammaticUpdate runs even if layout throws.
            applyShortcutComboBox?.BeginProgrammaticUpdate();
            try
            {
                hostPanel.Height = hostHeight;
                comboBox.SetBounds(1, topInset, Math.Max(0, hostPanel.ClientSize.Width - (1 * 2)), comboHeight);
            }
            finally
            {
                applyShortcutComboBox?.EndProgrammaticUpdate();
            }
        }

        /// <summary>
        /// Owner-draw handler shared by the combos. It fills the item bounds with a state colour
        /// and draws the item text single-line, vertically centred and cut with an ellipsis.
        /// </summary>
        private void ComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (sender is not ComboBox comboBox)
            {
                return;
            }

            // A negative index means there is no item to draw (for example, the edit area with
            // nothing selected), so only the background is painted.
            if (e.Index < 0)
            {
                var bgColor = sender is ApplyShortcutComboBox ro2 && ro2.IsReadOnly
                    ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.ComboBoxBackground;
                using var backBrush = new SolidBrush(bgColor);
                e.Graphics.FillRectangle(backBrush, e.Bounds);
                return;
            }

            var isReadOnly = comboBox is ApplyShortcutComboBox roShortcutCombo2 && roShortcutCombo2.IsReadOnly;
            // The hover colour is used only for the highlighted row inside an open drop-down list;
            // the closed edit field and read-only combos keep the normal background even when
            // selected.
            var isHot = !isReadOnly &&
                comboBox.DroppedDown && (e.State & DrawItemState.ComboBoxEdit) != DrawItemState.ComboBoxEdit &&
                (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            var backgroundColor = isReadOnly
                ? m_currentColors.ReadOnlyTextBoxBackground
                : isHot ? m_currentColors.ButtonHoverBackground : m_currentColors.ComboBoxBackground;
            var foregroundColor = isReadOnly
                ? Color.Gray
                : isHot ? m_currentColors.ButtonForeground : m_currentColors.ComboBoxForeground;

            using (var backBrush = new SolidBrush(backgroundColor))
            {
                e.Graphics.FillRectangle(backBrush, e.Bounds);
            }

            // Text is inset 4 pixels on each side so it does not touch the combo border.
            var textBounds = Rectangle.Inflate(e.Bounds, -4, 0);
            var itemText = GetComboItemDisplayText(comboBox.Items[e.Index]);
            var isCategoryItem = comboBox.Items[e.Index] is ComboListItem listItem && listItem.IsCategory;
            // Category rows are drawn bold. The bold font is created per draw call and disposed
            // right after, while the combo's own font is never disposed here.
            var font = isCategoryItem ? new Font(comboBox.Font, FontStyle.Bold) : comboBox.Font;
            TextRenderer.DrawText(
                e.Graphics,
                itemText,
                font,
                textBounds,
                foregroundColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            if (!ReferenceEquals(font, comboBox.Font))
            {
                font.Dispose();
            }
        }

        /// <summary>
        /// ComboListItem shows its DisplayText (which may hold indentation and a category prefix);
        /// any other item shows its ToString. Null becomes an empty string.
        /// </summary>
        private static string GetComboItemDisplayText(object item)
        {
            if (item is ComboListItem listItem)
            {
                return listItem.DisplayText ?? string.Empty;
            }

            return item?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Selects the item whose value matches the given text, or shows the text even when the
        /// list does not contain it. Null is treated as an empty string, and the whole change runs
        /// inside a programmatic-update bracket so it is not seen as a user edit.
        /// </summary>
        private void SetComboText(ComboBox comboBox, string value)
        {
            var applyShortcutComboBox = comboBox as ApplyShortcutComboBox;
            applyShortcutComboBox?.BeginProgrammaticUpdate();
            try
            {
                var normalizedValue = value ?? string.Empty;
                var selectionIndex = FindComboValueIndex(comboBox, normalizedValue);
                if (selectionIndex >= 0)
                {
                    // Only write SelectedIndex when it actually changes.
                    // Writing the same index back causes .NET to recompute
                    // Text and reset DroppedWidth on every repaint cycle.
                    if (comboBox.SelectedIndex != selectionIndex)
                    {
                        comboBox.SelectedIndex = selectionIndex;
                        // In an editable combo, a new selection otherwise leaves the text
                        // highlighted; resetting the caret to 0 with no selection avoids that.
                        if (comboBox.DropDownStyle == ComboBoxStyle.DropDown)
                        {
                            comboBox.SelectionStart = 0;
                            comboBox.SelectionLength = 0;
                        }
                    }
                    else if (comboBox.DropDownStyle == ComboBoxStyle.DropDown &&
                             comboBox.SelectionLength > 0)
                    {
                        comboBox.SelectionStart = 0;
                        comboBox.SelectionLength = 0;
                    }

                    UpdateComboDropDownWidth(comboBox);
                    return;
                }

                // Insert an item holding the value at index 0 and select it,
                // so a value that is not in the list is still shown.
                var tempItem = new ComboListItem(normalizedValue, normalizedValue, false, null);
                comboBox.Items.Insert(0, tempItem);
                comboBox.SelectedIndex = 0;
                // Logs the combo's text, selected index and item count after the insert through
                // PropertyToolsLog.WriteAlways.
                PropertyToolsLog.WriteAlways("SetComboText", $"NotInList: decoy select+remove  dotnetText='{comboBox.Text}'  selIdx={comboBox.SelectedIndex}  itemCount={comboBox.Items.Count}", null);

                if (comboBox.DropDownStyle == ComboBoxStyle.DropDown)
                {
                    comboBox.SelectionStart = 0;
                    comboBox.SelectionLength = 0;
                }

                UpdateComboDropDownWidth(comboBox);
            }
            finally
            {
                applyShortcutComboBox?.EndProgrammaticUpdate();
            }
        }

        /// <summary>
        /// Returns the index of the first item whose value matches exactly and case-sensitively, or
        /// -1. Category items are never matched, so selecting a category name by value is
        /// impossible. Example: with items "", "Steel" and a null value, the search compares
        /// against "" and returns 0; with "steel" it returns -1.
        /// </summary>
        private static int FindComboValueIndex(ComboBox comboBox, string value)
        {
            var normalized = value ?? string.Empty;
            for (var index = 0; index < comboBox.Items.Count; index++)
            {
                if (comboBox.Items[index] is ComboListItem listItem)
                {
                    if (!listItem.IsCategory && string.Equals(listItem.Value, normalized, StringComparison.Ordinal))
                    {
                        return index;
                    }

                    continue;
                }

                if (string.Equals(comboBox.Items[index]?.ToString() ?? string.Empty, normalized, StringComparison.Ordinal))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the selected item's Value, or an empty string when a category row is selected,
        /// so a category never becomes a property value. For plain items or free text, the combo's
        /// Text is returned.
        /// </summary>
        private static string GetComboSelectedValue(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is ComboListItem listItem)
            {
                return listItem.IsCategory ? string.Empty : listItem.Value ?? string.Empty;
            }

            return comboBox.Text ?? string.Empty;
        }

        /// <summary>
        /// Returns the value of the first non-category item, or an empty string if there is none. A
        /// plain item that is not a ComboListItem is returned as soon as it is reached, even if it
        /// is blank.
        /// </summary>
        private static string GetFirstLeafComboValue(ComboBox comboBox)
        {
            foreach (var item in comboBox.Items)
            {
                if (item is ComboListItem listItem)
                {
                    if (listItem.IsCategory)
                    {
                        continue;
                    }

                    return listItem.Value ?? string.Empty;
                }

                return item?.ToString() ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Rebuilds the combo only when the new list differs. Items are compared position by
        /// position on DisplayText, Value and IsCategory, so an unchanged list keeps its current
        /// items and selection instead of being cleared. A list of the same length containing any
        /// non-ComboListItem counts as different.
        /// </summary>
        private void ResetComboItems(ComboBox comboBox, IReadOnlyList<ComboListItem> items)
        {
            if (comboBox.Items.Count == items.Count)
            {
                var same = true;
                for (var index = 0; index < items.Count; index++)
                {
                    if (comboBox.Items[index] is not ComboListItem existing ||
                        existing.DisplayText != items[index].DisplayText ||
                        existing.Value != items[index].Value ||
                        existing.IsCategory != items[index].IsCategory)
                    {
                        same = false;
                        break;
                    }
                }

                if (same)
                {
                    UpdateComboDropDownWidth(comboBox);
                    return;
                }
            }

            // BeginUpdate/EndUpdate hold back repainting while the items are cleared and re-added,
            // and the drop-down width is recalculated afterwards from the new items.
            comboBox.BeginUpdate();
            comboBox.Items.Clear();
            foreach (var item in items)
            {
                comboBox.Items.Add(item);
            }

            comboBox.EndUpdate();
            UpdateComboDropDownWidth(comboBox);
        }

        // Invalidates all combo boxes to force a full repaint. Clearing with
        // comboBox.Items.Clear() alone is not enough — .NET fires DrawItem but
        // may not repaint the static edit-field area, leaving a stale label.
        private void DeferComboInvalidation()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(new Action(() =>
            {
                if (!IsHandleCreated)
                {
                    return;
                }

                if (m_testListComboBox is not null) RefreshComboVisualState(m_testListComboBox);
                if (m_testComboComboBox is not null) RefreshComboVisualState(m_testComboComboBox);
                foreach (var row in m_configuredPropertyRows)
                {
                    if (row.TreeDropDown is not null)
                        row.TreeDropDown.Invalidate();
                    else if (row.ComboBox is not null)
                        RefreshComboVisualState(row.ComboBox);
                }
            }));
        }

        // Synchronously suppresses any pending MouseMove hot/hover state on all
        // combos. Called just before SuspendDrawing() so that WS_EX_COMPOSITED
        // doublebuffering cannot re-introduce a stale hover border when redrawing
        // the combos as part of its child-control sweep after WM_SETREDRAW.
        private void SuppressAllComboHighlightsBeforeRedraw()
        {
            if (m_testListComboBox is not null) RefreshComboVisualState(m_testListComboBox);
            if (m_testComboComboBox is not null) RefreshComboVisualState(m_testComboComboBox);
            foreach (var row in m_configuredPropertyRows)
            {
                if (row.ComboBox is not null) RefreshComboVisualState(row.ComboBox);
                if (row.MaterialLibraryComboBox is not null) RefreshComboVisualState(row.MaterialLibraryComboBox);
                if (row.MaterialComboBox is not null) RefreshComboVisualState(row.MaterialComboBox);
            }
        }

        /// <summary>
        /// Combos without a window handle are skipped, since there is nothing on screen to refresh
        /// yet.
        /// </summary>
        private static void RefreshComboVisualState(ComboBox comboBox)
        {
            if (!comboBox.IsHandleCreated)
            {
                return;
            }

            if (comboBox is ApplyShortcutComboBox applyShortcutComboBox)
            {
                applyShortcutComboBox.RefreshVisualState();
                return;
            }

            comboBox.Invalidate();
        }

        /// <summary>
        /// String-array version of ResetComboItems: a list counts as unchanged only if every
        /// existing item is a string equal to the new one at the same position. A combo holding
        /// ComboListItem entries therefore always gets rebuilt with the strings.
        /// </summary>
        private void ResetComboItems(ComboBox comboBox, string[] items)
        {
            if (comboBox.Items.Count == items.Length)
            {
                var same = true;
                for (var index = 0; index < items.Length; index++)
                {
                    if (comboBox.Items[index] as string != items[index])
                    {
                        same = false;
                        break;
                    }
                }

                if (same)
                {
                    UpdateComboDropDownWidth(comboBox);
                    return;
                }
            }

            comboBox.BeginUpdate();
            comboBox.Items.Clear();
            comboBox.Items.AddRange(items);
            comboBox.EndUpdate();
            UpdateComboDropDownWidth(comboBox);
        }

        /// <summary>
        /// Same comparison as the array version, for read-only string lists; items are added one at
        /// a time because AddRange takes an array.
        /// </summary>
        private void ResetComboItems(ComboBox comboBox, IReadOnlyList<string> items)
        {
            if (comboBox.Items.Count == items.Count)
            {
                var same = true;
                for (var index = 0; index < items.Count; index++)
                {
                    if (comboBox.Items[index] as string != items[index])
                    {
                        same = false;
                        break;
                    }
                }

                if (same)
                {
                    UpdateComboDropDownWidth(comboBox);
                    return;
                }
            }

            comboBox.BeginUpdate();
            comboBox.Items.Clear();
            foreach (var item in items)
            {
                comboBox.Items.Add(item);
            }

            comboBox.EndUpdate();
            UpdateComboDropDownWidth(comboBox);
        }

        /// <summary>
        /// Appends the value when the combo does not already hold it, so a stored value outside the
        /// configured list can still be selected. Null, empty or whitespace-only values are never
        /// added. FindStringExact ignores case, so "Steel" already in the list keeps "steel" from
        /// being added.
        /// </summary>
        private void EnsureComboContainsValue(ComboBox comboBox, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                UpdateComboDropDownWidth(comboBox);
                return;
            }

            // The width is recalculated on every path, including when nothing was added.
            var existingIndex = comboBox.FindStringExact(value);
            if (existingIndex < 0)
            {
                comboBox.Items.Add(value);
            }

            UpdateComboDropDownWidth(comboBox);
        }

        /// <summary>
        /// Builds the plain option list for a property as a new array, so callers can change it
        /// without touching the configured ListValues. A null ListValues gives an empty array.
        /// </summary>
        private static string[] GetListOptions(PropertyPanelPropertyValue property)
        {
            if (property.ListValues is null)
            {
                return Array.Empty<string>();
            }

            var configuredValues = property.ListValues;
            var hasExplicitEmptyOption = false;
            for (var index = 0; index < configuredValues.Count; index++)
            {
                if (string.Equals(configuredValues[index], string.Empty))
                {
                    hasExplicitEmptyOption = true;
                    break;
                }
            }

            // A leading blank is added only when the list is restricted to its values, is not a
            // linked list, has no empty entry of its own and allows blanks. Example: ListValues
            // "A", "B" with all four conditions met gives "", "A", "B"; if "" is already
            // configured, the list is copied as is.
            if (property.ListOnly &&
                !property.HasLinkedList &&
                !hasExplicitEmptyOption &&
                property.AllowBlank)
            {
                var optionsWithBlank = new string[configuredValues.Count + 1];
                optionsWithBlank[0] = string.Empty;
                for (var index = 0; index < configuredValues.Count; index++)
                {
                    optionsWithBlank[index + 1] = configuredValues[index];
                }

                return optionsWithBlank;
            }

            var options = new string[configuredValues.Count];
            for (var index = 0; index < configuredValues.Count; index++)
            {
                options[index] = configuredValues[index];
            }

            return options;
        }

        /// <summary>
        /// Chooses the categorized tree when the property's ListItems contain categories; otherwise
        /// each plain option becomes a non-category item whose display text and value are the same.
        /// </summary>
        private static IReadOnlyList<ComboListItem> GetComboListItems(PropertyPanelPropertyValue property, ISet<int> expandedCategoryIds = null)
        {
            if (HasCategoryItems(property.ListItems))
            {
                return GetCategorizedComboListItems(property, expandedCategoryIds);
            }

            var options = GetListOptions(property);
            var items = new List<ComboListItem>(options.Length);
            foreach (var option in options)
            {
                items.Add(new ComboListItem(option, option, false, null));
            }

            return items;
        }

        /// <summary>
        /// Builds the visible rows of a category tree. A leading blank is added under the same four
        /// conditions as in GetListOptions, with HasEmptyLeafValue in place of the explicit-empty
        /// check. Items for which IsListItemVisible returns false, given the expanded set, are left
        /// out.
        /// </summary>
        private static IReadOnlyList<ComboListItem> GetCategorizedComboListItems(PropertyPanelPropertyValue property, ISet<int> expandedCategoryIds)
        {
            var items = new List<ComboListItem>();
            if (property.ListOnly &&
                !property.HasLinkedList &&
                !HasEmptyLeafValue(property.ListItems) &&
                property.AllowBlank)
            {
                items.Add(new ComboListItem(string.Empty, string.Empty, false, null));
            }

            foreach (var item in property.ListItems)
            {
                if (!IsListItemVisible(item, property.ListItems, expandedCategoryIds))
                {
                    continue;
                }

                // Each level indents the display text by two spaces, while Value stays bare so
                // FindComboValueIndex and GetComboSelectedValue match on the raw name. Example: an
                // expanded category "Metals" at level 1 shows as "  [-] Metals", and a leaf
                // "Steel" at level 2 shows as "    Steel" with value "Steel".
                var level = GetListItemLevel(item, property.ListItems);
                var label = new string(' ', level * 2) + (item.Value ?? string.Empty);
                // With a null expanded set, every category counts as collapsed and gets the "[+] "
                // prefix.
                var isExpanded = expandedCategoryIds?.Contains(item.Id) == true;
                var displayText = item.IsCategory
                    ? new string(' ', level * 2) + (isExpanded ? ExpandedCategoryListItemPrefix : CategoryListItemPrefix) + (item.Value ?? string.Empty)
                    : label;
                // Only category rows carry their Id, which is how a clicked category can be
                // identified for expanding or collapsing; leaf rows get null.
                items.Add(new ComboListItem(displayText, item.Value ?? string.Empty, item.IsCategory, item.IsCategory ? item.Id : null));
            }

            return items;
        }
    }
}
