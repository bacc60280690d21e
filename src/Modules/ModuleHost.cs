/*
 * Gives one module its view of the host add-in: the Inventor application, the add-in client id,
 * directory lookups, document categories from configuration, logging tagged with the module's id,
 * and a save event. Configuration lookups call the configuration store's Load on every call. A
 * failure is logged and turned into a fallback value, not an exception. ModuleLoader creates one
 * instance per module and forwards document saves through RaiseDocumentSaving, which fires
 * DocumentSaving to that module's subscribers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.Modules;

/// <summary>
/// Per-module implementation of <see cref="IModuleHost"/>. Each module gets its own host
/// instance bound to the modules directory and its module id.
/// </summary>
internal sealed class ModuleHost : IModuleHost
{
    private readonly string m_modulesDirectory;
    private readonly string m_moduleId;

    public Inventor.Application InventorApp { get; }
    public string AddInClientId { get; }

    internal ModuleHost(Inventor.Application inventorApp, string clientId, string modulesDirectory, string moduleId)
    {
        InventorApp = inventorApp;
        AddInClientId = clientId;
        m_modulesDirectory = modulesDirectory;
        m_moduleId = moduleId;
    }

    /// <summary>
    /// Uses the moduleId argument, not the id this host is bound to, and does not check that the
    /// folder exists. For example, "Modules" and "Export" give "Modules\Export".
    /// </summary>
    public string GetModuleDirectory(string moduleId)
        => Path.Combine(m_modulesDirectory, moduleId);

    public string GetConfigDirectory()
    {
        try
        {
            // Load runs on each call, so the result follows whatever the configuration store holds
            // at that moment.
            return PropertyToolsConfigurationStore.Load().ConfigurationFolderPath;
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(m_moduleId, "Config directory lookup failed; falling back to modules directory.", ex);
            // Any failure falls back to the modules directory, so callers always get a path.
            return m_modulesDirectory;
        }
    }

    public IReadOnlyList<DocumentCategoryDefinition> GetDocumentCategories()
    {
        try
        {
            // A null category list becomes an empty list, so callers never receive null here.
            return PropertyToolsConfigurationStore.Load().DocumentCategories ?? [];
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(m_moduleId, "Document category lookup failed.", ex);
            return [];
        }
    }

    public void Log(string message, Exception? exception = null)
    {
        // A null exception selects the overload without an exception argument.
        if (exception is null)
            PropertyToolsLog.Write(m_moduleId, message);
        else
            PropertyToolsLog.Write(m_moduleId, message, exception);
    }

    // -----------------------------------------------------------------------
    // Internal lifecycle event dispatch (called by ModuleLoader)
    // -----------------------------------------------------------------------

    public event EventHandler<DocumentSavingEventArgs>? DocumentSaving;

    /// <summary>
    /// With no subscribers this does nothing. An exception from a handler propagates to the caller,
    /// which is ModuleLoader.RaiseDocumentSaving, and that method catches it per host.
    /// </summary>
    internal void RaiseDocumentSaving(Inventor.Document document)
        => DocumentSaving?.Invoke(this, new DocumentSavingEventArgs(document));
}
