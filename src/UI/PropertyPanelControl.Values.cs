/*
 * Loads a snapshot of property values into the panel's editors, header label, mass area and
 * preview, and manages the panel's native resources. SetValues runs its whole load between
 * BeginPanelUpdate and EndPanelUpdate, which share a nesting counter so that only the outermost
 * pair suspends and resumes layout and redraw. m_isLoading stays set while editors are filled and
 * is cleared before the apply state is recomputed. A handle's creation installs an Enter keyboard
 * hook, and its destruction stops the layout timer, removes the hook and disposes the cached
 * images, fonts, tooltip and menu.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Returns the live set rather than a copy, so callers see later changes.
        /// </summary>
        public IReadOnlyCollection<int> GetTouchedDefinedYesNoPropertyIds()
        {
            return m_touchedDefinedYesNoPropertyIds;
        }

        /// <summary>
        /// Returns the live set rather than a copy, so callers see later changes, including the
        /// Clear that SetValues performs on each load.
        /// </summary>
        public IReadOnlyCollection<int> GetTouchedConfiguredPropertyIds()
        {
            return m_touchedConfiguredPropertyIds;
        }

        public PropertyEditScope SelectedScope
        {
            // If the active-document radio button is null or unchecked, the scope falls back to
            // SelectedComponent.
            get { return m_activeDocumentRadioButton?.Checked == true ? PropertyEditScope.ActiveDocument : PropertyEditScope.SelectedComponent; }
        }

        internal void RestoreLabelColumnWidth(int width)
        {
            // A width of zero or less clears the user width, so ApplyBestLabelColumnWidth works
            // without one. For example, 0 gives null and 150 keeps 150.
            m_userLabelColumnWidth = width > 0 ? width : (int?)null;
            ApplyBestLabelColumnWidth();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // Encourage parent→child compositing to reduce visible repaint steps.
                var createParams = base.CreateParams;
                createParams.ExStyle |= WS_EX_COMPOSITED;
                return createParams;
            }
        }

        public void SetValues(PropertyPanelValues values)
        {
            BeginPanelUpdate();
            try
            {
            // This flag stays set until just before UpdateApplyState near the end, so changes made
            // while loading are distinguishable from user edits.
            m_isLoading = true;
            m_loadedValues = values;
            ApplyPropertyAreaBackgrounds();
            m_testBoolTouched = false;
            m_hasUserEditedValues = false;
            m_touchedConfiguredPropertyIds.Clear();
            ClearMandatoryAccents();
            m_activeDocumentRadioButton.Checked = values.Scope == PropertyEditScope.ActiveDocument;
            m_selectedComponentRadioButton.Checked = values.Scope == PropertyEditScope.SelectedComponent;
            if (string.IsNullOrWhiteSpace(values.TargetFileName))
            {
                m_targetFileBaseName = "(Not available)";
                m_targetFileMsSuffix = string.Empty;
                m_targetFileMsSuffixLong = string.Empty;
            }
            else if (values.ModelState.Scope != default)
            {
                // The suffix is split off the file name for separate display. For example,
                // "Bracket (MS)" under ActiveDocument gives base "Bracket" and suffix " (MS)".
                // Under SelectedComponent the suffix is " (All MS)", and a name that does not end
                // with the expected suffix is kept whole as the base.
                m_targetFileMsSuffix = values.Scope == PropertyEditScope.SelectedComponent ? " (All MS)" : " (MS)";
                m_targetFileMsSuffixLong = values.Scope == PropertyEditScope.SelectedComponent ? " (All Model States)" : " (Model State)";
                m_targetFileBaseName = values.TargetFileName.EndsWith(m_targetFileMsSuffix, StringComparison.Ordinal)
                    ? values.TargetFileName.Substring(0, values.TargetFileName.Length - m_targetFileMsSuffix.Length)
                    : values.TargetFileName;
            }
            else
            {
                m_targetFileBaseName = values.TargetFileName;
                m_targetFileMsSuffix = string.Empty;
                m_targetFileMsSuffixLong = string.Empty;
            }
            // The label's Text is emptied and only a repaint is requested; the name is not written
            // into Text.
            m_targetFileLabel.Text = string.Empty;
            m_targetFileLabel.Invalidate();
            UpdateTargetFileMenuState();
            UpdateTargetFileTooltip(values);
            UpdateCategoryLabel(values);
            if (!m_authorTextBox.ReadOnly)
            {
                // The author box is forced read-only whatever CanEdit says; the other editors
                // follow CanEdit.
                m_authorTextBox.ReadOnly = true;
            }

            // Each control property below is only assigned when it differs, to avoid redundant
            // updates on every load.
            if (m_descriptionTextBox.ReadOnly != !values.CanEdit)
            {
                m_descriptionTextBox.ReadOnly = !values.CanEdit;
            }

            if (m_testListComboBox.Enabled != values.CanEdit)
            {
                m_testListComboBox.Enabled = values.CanEdit;
            }

            if (m_testComboComboBox.Enabled != values.CanEdit)
            {
                m_testComboComboBox.Enabled = values.CanEdit;
            }

            if (m_testBoolCheckBox.Enabled != values.CanEdit)
            {
                m_testBoolCheckBox.Enabled = values.CanEdit;
            }

            // Items are reset before any text is set. The test list is then made to contain the
            // loaded value, so SetComboText can find it.
            ResetComboItems(m_testListComboBox, s_testListOptions);
            ResetComboItems(m_testComboComboBox, s_testComboOptions);
            EnsureComboContainsValue(m_testListComboBox, values.TestList);

            var descriptionText = values.Description ?? string.Empty;
            if (m_descriptionTextBox.Text != descriptionText)
            {
                m_descriptionTextBox.Text = descriptionText;
            }

            SetComboText(m_testListComboBox, values.TestList);
            SetComboText(m_testComboComboBox, values.TestCombo);

            if (m_testBoolCheckBox.Checked != values.TestBool)
            {
                m_testBoolCheckBox.Checked = values.TestBool;
            }

            var authorText = values.Author ?? string.Empty;
            if (m_authorTextBox.Text != authorText)
            {
                m_authorTextBox.Text = authorText;
            }

            var massText = NormalizeSingleLineValue(values.MassDisplay);
            m_massValueLabel.Text = massText;
            UpdateMassTooltip(massText);
            // Update is enabled only while the physical properties are stale.
            if (m_updateMassButton.Enabled != !values.PhysicalPropertiesUpToDate)
            {
                m_updateMassButton.Enabled = !values.PhysicalPropertiesUpToDate;
            }

            if (m_massEditorPanel.Visible != values.IsPartOrAssembly)
            {
                m_massEditorPanel.Visible = values.IsPartOrAssembly;
            }

            if (m_massLabel.Visible != values.IsPartOrAssembly)
            {
                m_massLabel.Visible = values.IsPartOrAssembly;
            }

            // The action panel needs both a document and a part or assembly. The mass panel and
            // label need only the latter.
            if (m_actionPanel.Visible != (values.HasDocument && values.IsPartOrAssembly))
            {
                m_actionPanel.Visible = values.HasDocument && values.IsPartOrAssembly;
            }

            if (m_propertyTableHost.Visible != values.HasDocument)
            {
                m_propertyTableHost.Visible = values.HasDocument;
            }

            // The no-document panel must be the inverse of HasDocument, so equal values mean it is
            // in the wrong state.
            if (m_noDocumentPanel.Visible == values.HasDocument)
            {
                m_noDocumentPanel.Visible = !values.HasDocument;
            }

            // Dispose replaced bitmaps.
            if (m_previewPictureBox.Image != null && !ReferenceEquals(m_previewPictureBox.Image, values.Thumbnail))
            {
                // The old bitmap is disposed only when a different image replaces it. Re-assigning
                // the same instance must not dispose the image about to be shown, since the panel
                // takes over the bitmap it displays.
                m_previewPictureBox.Image.Dispose();
            }

            m_previewPictureBox.Image = values.Thumbnail;
            UpdateConfiguredPropertyRows();
            RefreshLinkedListRowsFromEditors(null);
            ApplyTheme(m_currentColors);
            RefreshExpressionIndicators();

            UpdatePreviewVisibility();
            ApplyMandatoryAccentToEmptyRows();
            UpdateDocumentCategoryVisibility();
            // Loading ends before UpdateApplyState, so the apply state and button text are
            // computed as for normal edits.
            m_isLoading = false;
            UpdateApplyState();
            UpdateApplyButtonText();
            UpdateGroupLayout();
            }
            finally
            {
                // Show/hide rows from all updates (including UpdateConfiguredPropertyRows) before resume.
                UpdateDocumentCategoryVisibility();
                // Running in finally keeps Begin/End balanced even if a step throws, so redraw is
                // never left disabled.
                EndPanelUpdate();
            }
        }

        public void SetMultiSelectTooltip(IReadOnlyList<string> fileNames)
        {
            // A null or empty list is treated as no multi-selection.
            m_multiSelectFileNames = fileNames != null && fileNames.Count > 0 ? fileNames : null;
            UpdateTargetFileMenuState();
            if (m_multiSelectFileNames != null)
            {
                // The current base name moves into the suffix with a leading space. For example,
                // base "Bracket" becomes suffix " Bracket" and base "Selected components:".
                // Clearing the selection only resets the flag and leaves these fields as they are.
                m_targetFileMsSuffix = m_targetFileBaseName.Length > 0 ? " " + m_targetFileBaseName : string.Empty;
                m_targetFileMsSuffixLong = string.Empty;
                m_targetFileBaseName = "Selected components:";
                m_isMultiSelectLabel = true;
            }
            else
            {
                m_isMultiSelectLabel = false;
            }
            m_targetFileLabel?.Invalidate();
            UpdateTargetFileTooltip(m_loadedValues);
        }

        private void BeginPanelUpdate()
        {
            // The counter lets calls nest. Only the first call suspends layout and turns off
            // WM_SETREDRAW, and the redraw message is skipped when there is no handle yet.
            m_panelUpdateSuspendCount++;
#pragma warning disable CA1416
            if (m_panelUpdateSuspendCount == 1)
            {
                m_propertyTable?.SuspendLayout();
                m_propertyTableHost?.SuspendLayout();
                m_contentPanel?.SuspendLayout();
                if (IsHandleCreated)
                {
                    SendMessage(Handle, WM_SETREDRAW, false, 0);
                }
            }
#pragma warning restore CA1416
        }

        private void EndPanelUpdate()
        {
            // An End without a matching Begin is ignored, so the counter never goes negative.
            if (m_panelUpdateSuspendCount <= 0)
            {
                return;
            }

            m_panelUpdateSuspendCount--;
            // Only the outermost End continues past this point to resume layout and repaint.
            if (m_panelUpdateSuspendCount != 0)
            {
                return;
            }

            // Layout resumes before the combo profile and resize-handle bounds are reapplied, so
            // those use the final sizes.
            m_propertyTable?.ResumeLayout(true);
            m_propertyTableHost?.ResumeLayout(true);
            m_contentPanel?.ResumeLayout(true);
            ApplyComboLayoutProfile();
            UpdateLabelResizeHandleBounds();
            m_propertyTableHost?.PerformLayout();
            m_contentPanel?.PerformLayout();

#pragma warning disable CA1416
            if (IsHandleCreated)
            {
                SendMessage(Handle, WM_SETREDRAW, true, 0);
                // RDW_INVALIDATE, RDW_UPDATENOW and RDW_ALLCHILDREN invalidate the whole window
                // and its children and paint them immediately, because updates were suppressed
                // while redraw was off.
                const uint rdwInvalidate = 0x0001;
                const uint rdwUpdateNow = 0x0100;
                const uint rdwAllChildren = 0x0080;
                // Combo highlights are suppressed before the forced repaint.
                SuppressAllComboHighlightsBeforeRedraw();
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, rdwInvalidate | rdwUpdateNow | rdwAllChildren);
            }
#pragma warning restore CA1416
            // Managed invalidation follows the native redraw so separators and containers also
            // repaint through WinForms.
            InvalidateGroupSeparators();
            m_propertyTable?.Invalidate();
            m_propertyTableHost?.Invalidate();
            m_contentPanel?.Invalidate();
            DeferComboInvalidation();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Capture Enter before the host dialog handles it.
            if (m_enterKeyboardHook == null)
            {
                // The hook is created once per instance and is released in OnHandleDestroyed. A
                // handle recreated after that installs a new one.
                m_enterKeyboardHook = new EnterKeyboardHook(this);
            }
            DeferComboInvalidation();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (m_layoutRefreshTimer != null)
            {
                m_layoutRefreshTimer.Stop();
                // The Tick handler is removed before disposal so the timer holds no reference to
                // this panel.
                m_layoutRefreshTimer.Tick -= LayoutRefreshTimer_Tick;
                m_layoutRefreshTimer.Dispose();
                m_layoutRefreshTimer = null;
            }

            if (m_enterKeyboardHook != null)
            {
                m_enterKeyboardHook.Dispose();
                m_enterKeyboardHook = null;
            }

            m_updateButtonSourceImage?.Dispose();
            m_updateButtonSourceImage = null;
            m_menuButtonSourceImage?.Dispose();
            m_menuButtonSourceImage = null;
            m_applyButtonSourceImage?.Dispose();
            m_applyButtonSourceImage = null;
            m_groupExpandedSourceImage?.Dispose();
            m_groupExpandedSourceImage = null;
            m_groupCollapsedSourceImage?.Dispose();
            m_groupCollapsedSourceImage = null;
            m_expressionIndicatorSourceImage?.Dispose();
            m_expressionIndicatorSourceImage = null;
            m_propertyLabelRegularFont?.Dispose();
            m_propertyLabelHoverFont?.Dispose();
            m_toolTip?.Dispose();
            m_toolTip = null;
            m_thumbnailContextMenu?.Dispose();
            m_thumbnailContextMenu = null;
            m_targetFileSuffixFont?.Dispose();
            m_targetFileSuffixFont = null;
            m_targetFileSuffixRegularFont?.Dispose();
            m_targetFileSuffixRegularFont = null;
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// A keyboard hook on the panel's thread: Enter pressed while the focus is in the panel applies the
        /// pending changes before the host's own window handles the key. Where the system offers no hooks,
        /// the editors' own Enter handling remains.
        /// </summary>
        private sealed class EnterKeyboardHook : IDisposable
        {
            private const int WH_KEYBOARD = 2;
            private const int VK_RETURN = 0x0D;

            private readonly PropertyPanelControl m_owner;
            private readonly HookProc m_hookProc;
            private IntPtr m_hook;

            private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

            internal EnterKeyboardHook(PropertyPanelControl owner)
            {
                m_owner = owner;
                // The delegate is kept in a field so it is not garbage-collected while native code
                // still holds the hook pointer.
                m_hookProc = OnKeyboard;
                try
                {
                    // A thread-local hook (module handle zero, current thread id) sees only keys
                    // for this UI thread. If user32 or the entry point is missing, m_hook stays
                    // zero and Dispose has nothing to release.
                    m_hook = SetWindowsHookEx(WH_KEYBOARD, m_hookProc, IntPtr.Zero, GetCurrentThreadId());
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
                {
                    PropertyToolsLog.Write(nameof(PropertyPanelControl), "Keyboard hook is not available; editors handle Enter themselves.", ex);
                }
            }

            public void Dispose()
            {
                // Calling this again after unhooking does nothing, since m_hook is reset to zero.
                if (m_hook != IntPtr.Zero)
                {
                    _ = UnhookWindowsHookEx(m_hook);
                    m_hook = IntPtr.Zero;
                }
            }

            private IntPtr OnKeyboard(int code, IntPtr wParam, IntPtr lParam)
            {
                // Bit 31 of lParam is the key transition state: 0 on press and 1 on release. Only
                // presses are acted on.
                bool keyDown = ((long)lParam & 0x80000000L) == 0;
                // A negative code must be passed on untouched. Enter is consumed only when the
                // panel has focus and TryApplyFromShortcut reports that it applied.
                if (code >= 0 && keyDown && (int)wParam == VK_RETURN && m_owner.ContainsFocus && m_owner.TryApplyFromShortcut())
                {
                    // A nonzero return stops the key from reaching the rest of the chain and the
                    // target window.
                    return new IntPtr(1);
                }

                // Every other key is forwarded so other hooks and the window still receive it.
                return CallNextHookEx(m_hook, code, wParam, lParam);
            }

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            private static extern uint GetCurrentThreadId();
        }
    }
}
#pragma warning restore CA1416
