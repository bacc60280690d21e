/*
 * Defines a ribbon button that pastes previously copied properties through a PropertyPanelManager.
 * The constructor registers a query-only button definition and hooks OnExecute, applies themed
 * icons, sets the initial enabled state, and subscribes to the manager's PropertiesCopied event.
 * Enabled follows HasCopyPasteCache and is refreshed after each copy. RefreshAppearance builds 16
 * and 32 pixel icons from an embedded PNG in the ribbon's icon color. Dispose detaches the COM
 * OnExecute handler through the stored delegate and clears both references.
 */
using System;
using System.Runtime.InteropServices;
using Inventor;
using PropertyTools.UI;
using PropertyTools.Utilities;

namespace PropertyTools.Commands;

/// <summary>
/// Ribbon button that pastes cached/copied iProperties and custom properties through <see cref="PropertyPanelManager"/>.
/// Use <see cref="PropertyCopyButton"/> to copy first.
/// Disabled via <see cref="UpdateAvailability"/> when <see cref="PropertyPanelManager.HasCopyPasteCache"/> is false.
/// </summary>
internal sealed partial class PropertyPasteButton
{
    internal ButtonDefinition? ButtonDefinition => m_buttonDefinition;
    internal Application InventorApplication => m_inventorApp;

    public PropertyPasteButton(string clientId, PropertyPanelManager propertyPanelManager)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentNullException.ThrowIfNull(propertyPanelManager);
        m_clientId = clientId;
        m_propertyPanelManager = propertyPanelManager;
        m_inventorApp = propertyPanelManager.InventorApp;

        CreateButtonDefinition();
        // The order matters: the definition must exist before the icons and Enabled can be set on
        // it, because both methods return early when it is null.
        RefreshAppearance();
        UpdateAvailability(null);
        // After each copy the button is re-enabled from the cache state without waiting for
        // another availability refresh.
        propertyPanelManager.PropertiesCopied += (s, e) => UpdateAvailability(null);
    }

    internal void RefreshAppearance()
    {
        var iconColor = ThemeHelper.GetRibbonIconColor(m_inventorApp);

        using var raw = ThemeImageHelper.LoadResourceBitmap("PropertyPaste.png");
        if (raw == null || m_buttonDefinition == null)
            return;

        using var standard = ThemeImageHelper.CreateThemedBitmap(raw, 16, iconColor, forceOpaque: false);
        using var large = ThemeImageHelper.CreateThemedBitmap(raw, 32, iconColor, forceOpaque: false);
        m_buttonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standard);
        m_buttonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(large);
    }

    internal void UpdateAvailability(Document? document)
    {
        // The cache flag is read before the null check, but it is only applied while a definition
        // still exists, so calls after Dispose do nothing.
        bool hasCache = m_propertyPanelManager.HasCopyPasteCache;
        if (m_buttonDefinition == null)
            return;

        // A failure to set Enabled is logged and not rethrown, leaving the button in its previous
        // state until the next call.
        try
        {
            m_buttonDefinition.Enabled = hasCache;
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPasteButton), "UpdateAvailability: could not set Enabled on ribbon button (will retry on next Inventor event).", ex);
        }
    }

    /// <summary>Applies cached copy properties through <see cref="PropertyPanelManager"/>.</summary>
    private void OnExecute(NameValueMap context)
    {
        try
        {
            // Exceptions from the paste are logged here and not propagated to Inventor.
            m_propertyPanelManager.ExecutePropertyPaste();
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPasteButton), "Property Paste command failed.", ex);
        }
    }

    private void CreateButtonDefinition()
    {
        m_buttonDefinition = m_inventorApp.CommandManager.ControlDefinitions.AddButtonDefinition(
            "Property Paste",
            "PropertyTools:PropertyTools:PropertyPasteCmd",
            CommandTypesEnum.kQueryOnlyCmdType,
            m_clientId,
            "Pastes the copied properties onto the selected components",
            "Paste properties");
        // Stored so Dispose can detach this same delegate instance.
        m_executeHandler = OnExecute;
        m_buttonDefinition.OnExecute += m_executeHandler;
    }

    public void Dispose()
    {
        try
        {
            if (m_buttonDefinition != null && m_executeHandler != null)
            {
                // Detaches through ComAwareEventInfo and ignores any failure, so
                // m_buttonDefinition and m_executeHandler are always set to null afterwards.
                var evtInfo = new ComAwareEventInfo(typeof(ButtonDefinitionSink_Event), "OnExecute");
                evtInfo.RemoveEventHandler(m_buttonDefinition, m_executeHandler);
            }
        }
        catch
        {
        }

        m_buttonDefinition = null;
        m_executeHandler = null;
    }

    private readonly Application m_inventorApp;
    private readonly string m_clientId;
    private readonly PropertyPanelManager m_propertyPanelManager;
    private ButtonDefinition? m_buttonDefinition;
    private ButtonDefinitionSink_OnExecuteEventHandler? m_executeHandler;
}
