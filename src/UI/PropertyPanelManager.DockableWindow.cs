/*
 * Manages the docked property panel's visibility and works out how the panel's properties are
 * grouped for a document or selection. Visibility rests on three shared fields,
 * m_preferredVisible, m_preferredUserClosed and m_hasPersistedLayoutState. The toggle command
 * writes them, and the restore and update paths reconcile them with what Inventor reports for the
 * window. Category matching walks m_categoryDefinitions in order and returns the first category
 * whose rules all hold; the group resolvers then count displayable properties per configured group
 * of that category. Model-state detection reads Inventor's model state objects through late-bound
 * reflection and falls back to the document's display name when the edit scope can't be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    /// <summary>
    /// Wires the docked UI panel to Inventor's property services.
    /// </summary>
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Command handler that flips the panel between shown and hidden, records the choice as the
        /// persisted preference, and reports any failure in a message box instead of letting it
        /// escape into Inventor.
        /// </summary>
        private void OnToggleExecute(NameValueMap context)
        {
            try
            {
                // Creation can leave m_dockableWindow null, so the null check below makes the
                // toggle a no-op rather than a crash.
                EnsureDockableWindowCreated();
                if (m_dockableWindow == null)
                    return;
                // The new state is the opposite of what the window reports now, so two toggles in
                // a row return to the starting state.
                bool show = !m_dockableWindow.Visible;
                // These three writes must come before setting Visible so that a later
                // UpdateDockableWindowVisibility call computes the same target. For example,
                // hiding gives preferredVisible=false and preferredUserClosed=true, so
                // shouldBeVisible evaluates to false and the panel stays hidden.
                m_preferredVisible = show;
                m_preferredUserClosed = !show;
                m_hasPersistedLayoutState = true;
                m_dockableWindow.Visible = show;
                // Visible is read back rather than trusting show, so polling, theming and refresh
                // only start if Inventor actually displayed the window.
                if (m_dockableWindow.Visible)
                {
                    StartPollingTimer();
                    ApplyCurrentTheme();
                    RefreshPanel();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Toggle panel failed:\n" + ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Re-shows the panel after a hide the user did not ask for. It returns true when the
        /// window is visible afterwards, and false when there is no window, refresh is suspended,
        /// or the user's persisted choice is to keep it hidden.
        /// </summary>
        private bool TryRestoreDockableWindowVisibility()
        {
            NormalizePreferredVisibilityState();
            if (m_dockableWindow == null || IsRefreshSuspended)
                return false;
            // A persisted hide wins, so a panel the user closed is never reopened here. Without
            // persisted state the method goes on and lets the update step show the panel by
            // default.
            if (m_hasPersistedLayoutState && (!m_preferredVisible || m_preferredUserClosed))
                return false;

            bool beforeVisible = m_dockableWindow.Visible;
            UpdateDockableWindowVisibility();
            // Only a hidden-to-visible transition counts as a restore, so polling and refresh are
            // restarted just once and not on every call while the panel is already shown.
            if (!beforeVisible && m_dockableWindow.Visible)
            {
                LogState("Dockable window visibility restored after a transient hide.");
                StartPollingTimer();
                RefreshPanel();
                return true;
            }

            return m_dockableWindow.Visible;
        }

        /// <summary>
        /// Brings the window's actual visibility in line with the stored preference. It first
        /// adopts a user close that Inventor reports, then writes Visible only when the current
        /// value can be read and differs from the target.
        /// </summary>
        private void UpdateDockableWindowVisibility()
        {
            if (m_dockableWindow == null)
                return;

            NormalizePreferredVisibilityState();

            // Both reads are attempted even if the first fails; each returns false for the one COM
            // error it filters, and any other exception propagates to the caller.
            bool canReadVisible = TryGetDockableWindowVisible(out bool currentVisible);
            bool canReadUserClosed = TryGetDockableWindowUserClosed(out bool userClosed);
            // If Inventor says the window is hidden and was closed by the user, that becomes the
            // stored preference. This stops the next line from forcing the panel back open after
            // the user closed it with the window's own close button.
            if (canReadVisible && canReadUserClosed && !currentVisible && userClosed)
            {
                m_preferredVisible = false;
                m_preferredUserClosed = true;
                m_hasPersistedLayoutState = true;
            }

            // With no persisted state the panel defaults to visible. Otherwise it must be both
            // preferred visible and not user-closed: visible=true with userClosed=false gives
            // true, and any other pair gives false.
            bool shouldBeVisible = !m_hasPersistedLayoutState || (m_preferredVisible && !m_preferredUserClosed);
            // If Visible could not be read, nothing is written, which avoids toggling a window
            // whose state is unknown.
            if (canReadVisible && currentVisible != shouldBeVisible)
            {
                LogState($"Dockable window visibility change requested. shouldBeVisible={shouldBeVisible}");
                m_dockableWindow.Visible = shouldBeVisible;
            }
        }

        /// <summary>
        /// Writes one log line that joins the caller's message with the window snapshot and the
        /// manager's state snapshot, separated by semicolons.
        /// </summary>
        private void LogDockableWindowState(string message)
        {
            PropertyToolsLog.Write("PropertyPanelManager", $"{message}; {GetDockableWindowSnapshot()}; {GetStateSnapshot()}");
        }

        /// <summary>
        /// The two preference flags contradict each other when both are true. Visible wins, so the
        /// user-closed flag is cleared, and the clearing is logged with the state before the
        /// change.
        /// </summary>
        private void NormalizePreferredVisibilityState()
        {
            if (m_preferredVisible && m_preferredUserClosed)
            {
                PropertyToolsLog.Write("PropertyPanelManager",
                    "Clearing stale preferred user-closed flag while panel is preferred visible." + "; " + GetStateSnapshot());
                m_preferredUserClosed = false;
            }
        }

        /// <summary>
        /// Builds a diagnostic string of the window's customization flag, docking state and bounds.
        /// Each part is read through a helper that turns failures into placeholder text, so
        /// building the snapshot never throws because one property can't be read.
        /// </summary>
        private string GetDockableWindowSnapshot()
        {
            if (m_dockableWindow == null)
                return "dockableWindow=(null)";

            string isCustomized = TryGetDockableWindowIsCustomizedState();
            string dockingState = TryGetDockableWindowDockingState();
            string bounds = TryGetDockableWindowBoundsState();

            return $"dockableWindowIsCustomized={isCustomized}; dockableWindowDockingState={dockingState}; dockableWindowBounds={bounds}";
        }

        /// <summary>
        /// Returns IsCustomized as text, "(null)" without a window, or "(error)" after logging any
        /// exception from the read.
        /// </summary>
        private string TryGetDockableWindowIsCustomizedState()
        {
            if (m_dockableWindow == null)
                return "(null)";

            try
            {
                return m_dockableWindow.IsCustomized.ToString();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Dockable window IsCustomized lookup failed.", ex);
                return "(error)";
            }
        }

        /// <summary>
        /// Same pattern as the IsCustomized reader, applied to DockingState.
        /// </summary>
        private string TryGetDockableWindowDockingState()
        {
            if (m_dockableWindow == null)
                return "(null)";

            try
            {
                return m_dockableWindow.DockingState.ToString();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Dockable window docking-state lookup failed.", ex);
                return "(error)";
            }
        }

        /// <summary>
        /// Formats the four bounds values, or "(unavailable)" when there is no window or the bounds
        /// read hit the filtered COM error.
        /// </summary>
        private string TryGetDockableWindowBoundsState()
        {
            if (!TryGetDockableWindowBounds(out int left, out int top, out int width, out int height))
                return "(unavailable)";

            return $"left={left}, top={top}, width={width}, height={height}";
        }

        /// <summary>
        /// Text form of Visible for logging; the "(null)" and "(error)" placeholders follow the
        /// same pattern as the other string readers.
        /// </summary>
        private string TryGetDockableWindowVisibleState()
        {
            if (m_dockableWindow == null)
                return "(null)";

            try
            {
                return m_dockableWindow.Visible.ToString();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Dockable window visible-state lookup failed.", ex);
                return "(error)";
            }
        }

        /// <summary>
        /// Tries to read Visible. It returns false, with visible left false, when there is no
        /// window or the read fails with the one COM error code filtered below; other exceptions
        /// are not caught.
        /// </summary>
        private bool TryGetDockableWindowVisible(out bool visible)
        {
            visible = false;
            if (m_dockableWindow == null)
                return false;

            try
            {
                visible = m_dockableWindow.Visible;
                return true;
            }
            catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x80004005))
            {
                return false;
            }
        }

        /// <summary>
        /// Text form of UserClosed for logging, with "(null)" or "(error)" as placeholders and any
        /// exception logged.
        /// </summary>
        private string TryGetDockableWindowUserClosedState()
        {
            if (m_dockableWindow == null)
                return "(null)";

            try
            {
                return m_dockableWindow.UserClosed.ToString();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Dockable window user-closed lookup failed.", ex);
                return "(error)";
            }
        }

        /// <summary>
        /// Same contract as TryGetDockableWindowVisible, applied to UserClosed: false with
        /// userClosed=false on a missing window or the filtered COM error.
        /// </summary>
        private bool TryGetDockableWindowUserClosed(out bool userClosed)
        {
            userClosed = false;
            if (m_dockableWindow == null)
                return false;

            try
            {
                userClosed = m_dockableWindow.UserClosed;
                return true;
            }
            catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x80004005))
            {
                return false;
            }
        }

        /// <summary>
        /// All four outputs are zeroed first, so a caller that ignores the false result still sees
        /// 0,0,0,0 rather than unassigned values.
        /// </summary>
        private bool TryGetDockableWindowBounds(out int left, out int top, out int width, out int height)
        {
            left = 0;
            top = 0;
            width = 0;
            height = 0;

            if (m_dockableWindow == null)
                return false;

            try
            {
                // The reads happen one after another, so if a later read throws, the earlier
                // outputs keep the values already read while the method returns false.
                left = m_dockableWindow.Left;
                top = m_dockableWindow.Top;
                width = m_dockableWindow.Width;
                height = m_dockableWindow.Height;
                return true;
            }
            catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x80004005))
            {
                return false;
            }
        }

        /// <summary>
        /// Convenience overload for a real document with no virtual component definition.
        /// </summary>
        private PropertyTools.Configuration.DocumentCategoryDefinition TryMatchCategory(Document document)
        {
            return TryMatchCategory(document, null);
        }

        /// <summary>
        /// Returns the first category in m_categoryDefinitions whose rules all match, or null.
        /// Categories with no rules never match. A category with a Virtual rule is considered only
        /// for a virtual definition, and one without it only for a real, non-null document, so the
        /// two kinds never share a category.
        /// </summary>
        private PropertyTools.Configuration.DocumentCategoryDefinition TryMatchCategory(Document document, object virtualDefinition)
        {
            if (m_categoryDefinitions == null) return null;
            bool isVirtual = virtualDefinition != null;
            foreach (var cat in m_categoryDefinitions)
            {
                if (cat.Rules == null || cat.Rules.Count == 0) continue;
                // A rule counts as the Virtual marker when its source is Special or Document
                // sub-type and its value is "Virtual" in any letter case.
                bool hasVirtualRule = cat.Rules.Exists(r =>
                    (r.SourceType == "Special" || r.SourceType == "Document sub-type") &&
                    string.Equals(r.Value, "Virtual", StringComparison.OrdinalIgnoreCase));

                if (hasVirtualRule && !isVirtual) continue;
                if (!hasVirtualRule && isVirtual) continue;
                if (!isVirtual && document == null) continue;

                // Rules are ANDed: the first rule that fails rejects the category. A rule whose
                // SourceType matches no branch leaves ruleMatches false and so also rejects it.
                bool matches = true;
                foreach (var rule in cat.Rules)
                {
                    bool ruleMatches = false;
                    if ((rule.SourceType == "Special" || rule.SourceType == "Document sub-type") &&
                        string.Equals(rule.Value, "Virtual", StringComparison.OrdinalIgnoreCase))
                    {
                        ruleMatches = isVirtual;
                    }
                    else if (rule.SourceType == "File extension")
                    {
                        if (isVirtual)
                        {
                            // Virtual text has no file extension — always match
                            ruleMatches = true;
                        }
                        else
                        {
                            // Takes the extension without its dot, in lower case. For a path such
                            // as "C:\x\a.IPT" this gives "ipt"; an unsaved document with no
                            // extension falls through to the document-type mapping below.
                            string fileExt = Path.GetExtension(document.FullFileName)?.TrimStart('.').ToLowerInvariant() ?? "";
                            if (string.IsNullOrWhiteSpace(fileExt))
                            {
                                switch (document.DocumentType)
                                {
                                    case DocumentTypeEnum.kPartDocumentObject:
                                        fileExt = "ipt";
                                        break;
                                    case DocumentTypeEnum.kAssemblyDocumentObject:
                                        fileExt = "iam";
                                        break;
                                    case DocumentTypeEnum.kDrawingDocumentObject:
                                        fileExt = "idw";
                                        break;
                                    case DocumentTypeEnum.kPresentationDocumentObject:
                                        fileExt = "ipn";
                                        break;
                                    default:
                                        fileExt = "";
                                        break;
                                }
                            }

                            // The value "idw/dwg" is a combined rule that accepts either drawing
                            // extension; any other value is compared to the extension ignoring
                            // case.
                            bool extMatch = rule.Value == "idw/dwg"
                                ? (fileExt == "idw" || fileExt == "dwg")
                                : string.Equals(fileExt, rule.Value, StringComparison.OrdinalIgnoreCase);
                            // Any Operator other than "Is" is treated as a negation of the match.
                            ruleMatches = rule.Operator == "Is" ? extMatch : !extMatch;
                        }
                    }
                    else if (rule.SourceType == "Property" || rule.SourceType == "iProperty")
                    {
                        // Look up the property in the document's property sets by display name.
                        string propValue = string.Empty;
                        try
                        {
                            // Property sets are searched in order, and the first property whose
                            // name equals PropertyName ignoring case supplies the value. The
                            // search stops at the first hit, so a later set with the same name is
                            // never read.
                            if (!string.IsNullOrWhiteSpace(rule.PropertyName))
                            {
                                if (isVirtual)
                                {
                                    var virtualDef = virtualDefinition as VirtualComponentDefinition;
                                    if (virtualDef != null)
                                    {
                                        bool found = false;
                                        foreach (PropertySet ps in virtualDef.PropertySets)
                                        {
                                            foreach (Inventor.Property p in ps)
                                            {
                                                if (string.Equals(p.Name, rule.PropertyName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    object propRaw = p.Value;
                                                    // Booleans are turned into text through
                                                    // bool.ToString and null values become empty, so the
                                                    // comparison below always works on strings.
                                                    propValue = (propRaw is bool) ? ((bool)propRaw).ToString() : (propRaw?.ToString() ?? "");
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (found) break;
                                        }
                                    }
                                }
                                else if (document != null)
                                {
                                    bool found = false;
                                    foreach (PropertySet ps in document.PropertySets)
                                    {
                                        foreach (Inventor.Property p in ps)
                                        {
                                            if (string.Equals(p.Name, rule.PropertyName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                object propRaw = p.Value;
                                                propValue = (propRaw is bool) ? ((bool)propRaw).ToString() : (propRaw?.ToString() ?? "");
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (found) break;
                                    }
                                }
                            }
                        }
                        catch { }

                        // Both sides go through NormalizeBoolish before a case-insensitive
                        // comparison. A missing property, or a lookup that threw, leaves propValue
                        // empty, and that empty value is compared like any other.
                        bool matchesBoolean = string.Equals(NormalizeBoolish(propValue), NormalizeBoolish(rule.Value), StringComparison.OrdinalIgnoreCase);
                        ruleMatches = rule.Operator == "Is" ? matchesBoolean : !matchesBoolean;
                    }
                    else if (rule.SourceType == "Document sub-type" ||
                             rule.SourceType == "Special")
                    {
                        // Sub-type rules other than Virtual are evaluated only for real documents.
                        // For a virtual definition ruleMatches stays false, so such a rule rejects
                        // the category.
                        if (!isVirtual && document != null)
                        {
                            bool subTypeMatches = false;
                            try
                            {
                                // Each named sub-type checks the document kind and its component
                                // definition. An unknown value yields false, and with Operator not
                                // "Is" that becomes a match.
                                subTypeMatches = rule.Value switch
                                {
                                    "Sheet metal" =>
                                        document is PartDocument smPart &&
                                        smPart.ComponentDefinition is SheetMetalComponentDefinition,
                                    "Weldment assembly" =>
                                        document is AssemblyDocument wAsm &&
                                        wAsm.ComponentDefinition is WeldmentComponentDefinition,
                                    "Content Center part" =>
                                        document is PartDocument ccPart &&
                                        ccPart.ComponentDefinition?.IsContentMember == true,
                                    _ => false
                                };
                            }
                            catch { }
                            ruleMatches = rule.Operator == "Is" ? subTypeMatches : !subTypeMatches;
                        }
                    }

                    if (!ruleMatches)
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                    return cat;
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string when no category definitions are loaded, "Other" when none
        /// match, and otherwise the matched category's name.
        /// </summary>
        private string ResolveDocumentCategory(Document document, object virtualDefinition = null)
        {
            if (m_categoryDefinitions == null) return string.Empty;
            var matched = TryMatchCategory(document, virtualDefinition);
            return matched?.Name ?? "Other";
        }

        /// <summary>
        /// Produces the group headers for one document. It returns an empty list unless the matched
        /// category lists at least two group IDs and at least two of those groups end up with a
        /// displayable property.
        /// </summary>
        private IReadOnlyList<PropertyGroupRenderInfo> ResolveConfiguredPropertyGroups(Document document, object virtualDefinition = null)
        {
            var category = TryMatchCategory(document, virtualDefinition);
            if (category == null || category.GroupIds.Count < 2 || m_propertyPanelGroups == null || m_propertyPanelGroups.Count == 0 || m_propertyDefinitions == null)
                return Array.Empty<PropertyGroupRenderInfo>();

            // Later entries with the same ID overwrite earlier ones in both lookup tables, so the
            // last definition of a given ID is the one used.
            var groupsById = new Dictionary<int, PropertyPanelGroupDefinition>(m_propertyPanelGroups.Count);
            foreach (var g in m_propertyPanelGroups) groupsById[g.Id] = g;
            var displayDefinitions = SpecialPropertyCatalog.CreateGroupSelectablePropertyDefinitions(m_propertyDefinitions);
            var displayPropsById = new Dictionary<int, PropertyPanelPropertyDefinition>(displayDefinitions.Count);
            foreach (var p in displayDefinitions) displayPropsById[p.Id] = p;

            var groups = new List<PropertyGroupRenderInfo>(category.GroupIds.Count);
            var assignedPropertyIds = new HashSet<int>();

            // Groups are visited in the category's order. A property ID listed in several groups
            // counts only in the first. For example, groups [1,2] with properties {10,11} and
            // {11,12} give 11 only to group 1; if 12 is then hidden, group 2 counts zero and is
            // dropped.
            foreach (int groupId in category.GroupIds)
            {
                if (!groupsById.TryGetValue(groupId, out var groupDef)) continue;
                int visibleCount = 0;
                foreach (int propertyId in groupDef.PropertyIds)
                {
                    if (!assignedPropertyIds.Add(propertyId))
                        continue;
                    if (!displayPropsById.TryGetValue(propertyId, out var propDef))
                        continue;
                    // The count is of properties ShouldDisplayConfiguredProperty accepts for this
                    // document, so the same configuration can yield different counts for different
                    // documents.
                    if (!ShouldDisplayConfiguredProperty(document, propDef))
                        continue;
                    visibleCount++;
                }
                if (visibleCount == 0) continue;
                groups.Add(new PropertyGroupRenderInfo(groupDef.Name, groupDef.CollapsedByDefault, visibleCount));
            }

            // A single surviving group is returned as an empty list, so the panel never shows just
            // one group header.
            return groups.Count >= 2 ? groups : new List<PropertyGroupRenderInfo>();
        }

        /// <summary>
        /// Multi-selection version of the group resolver. The category comes from the first
        /// document and the first virtual definition only, and a property counts toward a group
        /// only if its ID is in commonProperties.
        /// </summary>
        private IReadOnlyList<PropertyGroupRenderInfo> ResolveConfiguredPropertyGroupsForMultiSelect(
            IReadOnlyList<Document> documents,
            IReadOnlyList<PropertyPanelPropertyValue> commonProperties,
            IReadOnlyList<object> virtualDefinitions = null)
        {
            if (documents == null || documents.Count == 0 || commonProperties == null || commonProperties.Count == 0)
                return Array.Empty<PropertyGroupRenderInfo>();

            var representativeDocument = documents[0];
            var representativeVirtual = (virtualDefinitions != null && virtualDefinitions.Count > 0)
                ? virtualDefinitions[0]
                : null;
            var category = TryMatchCategory(representativeDocument, representativeVirtual);
            if (category == null || category.GroupIds.Count < 2 || m_propertyPanelGroups == null || m_propertyPanelGroups.Count == 0)
                return Array.Empty<PropertyGroupRenderInfo>();

            // Only IDs are kept from the common properties, so membership is decided by ID alone
            // and duplicate entries collapse.
            var commonIds = new HashSet<int>(commonProperties.Count);
            foreach (var prop in commonProperties)
            {
                commonIds.Add(prop.Id);
            }

            var groupsById = new Dictionary<int, PropertyPanelGroupDefinition>(m_propertyPanelGroups.Count);
            foreach (var g in m_propertyPanelGroups) groupsById[g.Id] = g;

            var groups = new List<PropertyGroupRenderInfo>(category.GroupIds.Count);
            var assignedPropertyIds = new HashSet<int>();

            foreach (int groupId in category.GroupIds)
            {
                if (!groupsById.TryGetValue(groupId, out var groupDef))
                    continue;

                int visibleCount = 0;
                foreach (int propertyId in groupDef.PropertyIds)
                {
                    // As in the single-document resolver, a property belongs only to the first
                    // group in category order that lists it, even if it is not shared by the
                    // selection.
                    if (!assignedPropertyIds.Add(propertyId))
                        continue;
                    if (!commonIds.Contains(propertyId))
                        continue;

                    visibleCount++;
                }

                if (visibleCount == 0)
                    continue;

                groups.Add(new PropertyGroupRenderInfo(groupDef.Name, groupDef.CollapsedByDefault, visibleCount));
            }

            // Fewer than two groups with shared properties again gives an empty list.
            return groups.Count >= 2 ? groups : new List<PropertyGroupRenderInfo>();
        }

        // ---- Model state detection --------------------------------------------------

        /// <summary>
        /// Detects Factory / Multiple / Member editing scope for the given document.
        ///
        /// Strategy:
        ///   1. Reflection: ComponentDefinition.ModelStatesTable.EditScope
        ///      Values — 75793 = Factory, 75794 = Member, anything else = Multiple
        ///   2. Fallback: DisplayName suffix " - All" = Factory,
        ///               " - Multiple" = Multiple,
        ///               base DisplayName = Member.
        ///   This fallback is needed because the COM proxy may not expose ModelStatesTable
        ///   in the managed interop assembly.
        /// </summary>
        private static ModelStateInfo DetectModelStateInfo(Inventor.Document document)
        {
            // Only part and assembly documents are examined. Any other type, a null document, or
            // any exception along the way gives ModelStateInfo.None.
            if (document == null)
                return ModelStateInfo.None;

            try
            {
                if (document.DocumentType != Inventor.DocumentTypeEnum.kAssemblyDocumentObject &&
                    document.DocumentType != Inventor.DocumentTypeEnum.kPartDocumentObject)
                {
                    return ModelStateInfo.None;
                }

                object compDef = document.DocumentType == Inventor.DocumentTypeEnum.kAssemblyDocumentObject
                    ? ((Inventor.AssemblyDocument)document).ComponentDefinition
                    : ((Inventor.PartDocument)document).ComponentDefinition;

                // ModelStates is read by name through reflection rather than through a typed
                // property.
                object modelStatesObj = compDef.GetType().InvokeMember(
                    "ModelStates",
                    System.Reflection.BindingFlags.GetProperty,
                    null, compDef, null);

                if (modelStatesObj == null)
                    return ModelStateInfo.None;

                int count = (int)modelStatesObj.GetType().InvokeMember(
                    "Count",
                    System.Reflection.BindingFlags.GetProperty,
                    null, modelStatesObj, null);
                // A document with one model state or none is treated as having no model states, so
                // the scope lookups below run only when there is a real choice.
                if (count <= 1)
                    return ModelStateInfo.None;

                // The scope decides which names are reported: all model states for Factory, those
                // being edited for Multiple, and the single active one for Member.
                var scope = DetectEditScope(compDef, modelStatesObj, document);
                return scope switch
                {
                    ModelStateScope.Factory => new ModelStateInfo(ModelStateScope.Factory, CollectAllModelStateNames(modelStatesObj, count)),
                    ModelStateScope.Multiple => new ModelStateInfo(ModelStateScope.Multiple, CollectEditingModelStateNames(modelStatesObj, count)),
                    ModelStateScope.Member => new ModelStateInfo(ModelStateScope.Member, CollectActiveModelStateName(modelStatesObj)),
                    _ => ModelStateInfo.None
                };
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Model state detection failed.", ex);
                return ModelStateInfo.None;
            }
        }

        /// <summary>
        /// Tries three sources in order and returns from the first that succeeds:
        /// ModelStatesTable.EditScope, then ModelStates.EditScope, then the display-name suffix.
        /// Failures of the first two are logged but not rethrown, so this method only throws if
        /// reading DisplayName does.
        /// </summary>
        private static ModelStateScope DetectEditScope(object compDef, object modelStatesObj, Inventor.Document document)
        {
            // Try ComponentDefinition.ModelStatesTable.EditScope first.
            try
            {
                object tableObj = compDef.GetType().InvokeMember(
                    "ModelStatesTable",
                    System.Reflection.BindingFlags.GetProperty,
                    null, compDef, null);

                if (tableObj != null)
                {
                    object scopeObj = tableObj.GetType().InvokeMember(
                        "EditScope",
                        System.Reflection.BindingFlags.GetProperty,
                        null, tableObj, null);

                    if (scopeObj != null)
                    {
                        // The raw value is logged before it is mapped, so the log shows which
                        // number was seen when a scope looks wrong.
                        int scopeValue = Convert.ToInt32(scopeObj);
                        PropertyToolsLog.Write("PropertyPanelManager", $"ModelStatesTable.EditScope raw value: {scopeValue}");
                        return MapEditScopeValue(scopeValue);
                    }
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "ModelStatesTable.EditScope read failed.", ex);
            }

            // Also try ModelStates.EditScope directly (some COM bridges expose it here).
            try
            {
                object scopeObj = modelStatesObj.GetType().InvokeMember(
                    "EditScope",
                    System.Reflection.BindingFlags.GetProperty,
                    null, modelStatesObj, null);

                if (scopeObj != null)
                {
                    int scopeValue = Convert.ToInt32(scopeObj);
                    PropertyToolsLog.Write("PropertyPanelManager", $"ModelStates.EditScope raw value: {scopeValue}");
                    return MapEditScopeValue(scopeValue);
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "ModelStates.EditScope read failed.", ex);
            }

            // Fallback: infer from DisplayName suffix.
            string displayName = document.DisplayName ?? string.Empty;
            if (displayName.EndsWith(" - All", StringComparison.OrdinalIgnoreCase))
                return ModelStateScope.Factory;
            if (displayName.EndsWith(" - Multiple", StringComparison.OrdinalIgnoreCase))
                return ModelStateScope.Multiple;
            return ModelStateScope.Member;
        }

        /// <summary>
        /// 75793 maps to Factory and 75794 to Member; every other value, including 75795, maps to
        /// Multiple.
        /// </summary>
        private static ModelStateScope MapEditScopeValue(int scopeValue)
        {
            if (scopeValue == 75793) return ModelStateScope.Factory;
            if (scopeValue == 75794) return ModelStateScope.Member;
            return ModelStateScope.Multiple; // 75795 or unknown defaults to Multiple
        }

        /// <summary>
        /// Wraps the active model state's name in a one-element array, or returns an empty array
        /// when no name could be read.
        /// </summary>
        private static string[] CollectActiveModelStateName(object modelStatesObj)
        {
            string activeName = TryGetActiveModelStateName(modelStatesObj);
            return !string.IsNullOrEmpty(activeName) ? new[] { activeName } : Array.Empty<string>();
        }

        /// <summary>
        /// The occurrence's own model state overrides the document-level scope: a non-blank name
        /// gives Member with that single name. This applies only when the referenced document has
        /// more than one model state; otherwise None is returned without reading the occurrence.
        /// </summary>
        private static ModelStateInfo DetectOccurrenceModelStateInfo(ComponentOccurrence occurrence, Document occurrenceDocument)
        {
            ModelStateInfo detected = DetectModelStateInfo(occurrenceDocument);
            if (detected.Scope == ModelStateScope.None)
                return ModelStateInfo.None;

            string occurrenceModelState = TryGetOccurrenceModelStateName(occurrence);
            if (!string.IsNullOrWhiteSpace(occurrenceModelState))
            {
                return new ModelStateInfo(ModelStateScope.Member, new[] { occurrenceModelState });
            }

            return detected;
        }

        /// <summary>
        /// Reads the occurrence's ActiveModelState first. If that is blank, it tries
        /// ReferencedModelState, ActiveModelState and ModelStateName on the referenced document
        /// descriptor in that order, and the first non-blank value wins.
        /// </summary>
        private static string TryGetOccurrenceModelStateName(ComponentOccurrence occurrence)
        {
            if (occurrence == null)
                return string.Empty;

            string activeModelState = TryReadStringProperty(occurrence, "ActiveModelState");
            if (!string.IsNullOrWhiteSpace(activeModelState))
                return activeModelState;

            object referencedDocumentDescriptor = TryReadProperty(occurrence, "ReferencedDocumentDescriptor");
            if (referencedDocumentDescriptor != null)
            {
                foreach (string propertyName in new[] { "ReferencedModelState", "ActiveModelState", "ModelStateName" })
                {
                    string value = TryReadStringProperty(referencedDocumentDescriptor, propertyName);
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads ActiveModelState and then its Name through reflection. It returns an empty string
        /// when either is null or anything throws, so callers never see an exception from here.
        /// </summary>
        private static string TryGetActiveModelStateName(object modelStatesObj)
        {
            try
            {
                object active = modelStatesObj.GetType().InvokeMember(
                    "ActiveModelState",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    modelStatesObj,
                    null);

                if (active == null)
                    return string.Empty;

                object name = active.GetType().InvokeMember(
                    "Name",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    active,
                    null);

                return name?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
