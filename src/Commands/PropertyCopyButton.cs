/*
 * Defines a ribbon button that copies properties from the current target through a
 * PropertyPanelManager. The constructor registers a query-only button definition with Inventor and
 * hooks its OnExecute event to a stored delegate, then applies themed icons. RefreshAppearance
 * rebuilds 16 and 32 pixel icons from an embedded PNG in the ribbon's icon color.
 * UpdateAvailability enables the button according to the manager's
 * CanCopyPropertiesFromCurrentTarget. Dispose detaches the COM event through the same stored
 * delegate and drops both references.
 */
using System;
using System.Runtime.InteropServices;
using Inventor;
using PropertyTools.UI;
using PropertyTools.Utilities;

namespace PropertyTools.Commands;

/// <summary>
/// Ribbon button that copies all settable iProperties and custom properties from the currently selected model
/// through <see cref="PropertyPanelManager"/>.
/// </summary>
internal sealed partial class PropertyCopyButton
{
    internal ButtonDefinition? ButtonDefinition => m_buttonDefinition;
    internal Application InventorApplication => m_inventorApp;

    public PropertyCopyButton(string clientId, PropertyPanelManager propertyPanelManager)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentNullException.ThrowIfNull(propertyPanelManager);
        m_clientId = clientId;
        m_propertyPanelManager = propertyPanelManager;
        m_inventorApp = propertyPanelManager.InventorApp;

        // The definition must exist first, because RefreshAppearance returns early while
        // m_buttonDefinition is null.
        CreateButtonDefinition();
        RefreshAppearance();
    }

    internal void RefreshAppearance()
    {
        var iconColor = ThemeHelper.GetRibbonIconColor(m_inventorApp);

        using var raw = ThemeImageHelper.LoadResourceBitmap("PropertyCopy.png");
        if (raw == null || m_buttonDefinition == null)
            return;

        // The raw and themed bitmaps are disposed by their using declarations when the method
        // returns, after the icons have been assigned.
        using var standard = ThemeImageHelper.CreateThemedBitmap(raw, 16, iconColor, forceOpaque: false);
        using var large = ThemeImageHelper.CreateThemedBitmap(raw, 32, iconColor, forceOpaque: false);
        m_buttonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standard);
        m_buttonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(large);
    }

    internal void UpdateAvailability(Document? document)
    {
        // The result comes entirely from the manager; the button only mirrors it.
        bool canCopy = m_propertyPanelManager.CanCopyPropertiesFromCurrentTarget();
        if (m_buttonDefinition != null)
            m_buttonDefinition.Enabled = canCopy;
    }

    /// <summary>Runs <see cref="PropertyPanelManager.ExecutePropertyCopy"/>.</summary>
    private void OnExecute(NameValueMap context)
    {
        try
        {
            // Exceptions are logged rather than rethrown, so a failed copy never propagates back
            // into Inventor's command event.
            m_propertyPanelManager.ExecutePropertyCopy();
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyCopyButton), "Property Copy command failed.", ex);
        }
    }

    private void CreateButtonDefinition()
    {
        m_buttonDefinition = m_inventorApp.CommandManager.ControlDefinitions.AddButtonDefinition(
            "Property Copy",
            "PropertyTools:PropertyTools:PropertyCopyCmd",
            CommandTypesEnum.kQueryOnlyCmdType,
            m_clientId,
            "Copies the settable properties of the selected model",
            "Copy properties");
        // The delegate is kept in a field so that Dispose can remove exactly the same instance
        // from the COM event.
        m_executeHandler = OnExecute;
        m_buttonDefinition.OnExecute += m_executeHandler;
    }

    public void Dispose()
    {
        try
        {
            if (m_buttonDefinition != null && m_executeHandler != null)
            {
                // Removal goes through ComAwareEventInfo on the ButtonDefinitionSink_Event
                // interface; any failure is ignored so that the references below are always
                // cleared.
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
