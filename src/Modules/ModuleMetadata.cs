namespace PropertyTools.Modules
{
    /// <summary>
    /// Lightweight metadata for a discovered module.
    /// </summary>
    /// <param name="ModuleId"> Unique identifier for the module.</param>
    /// <param name="DisplayName"> User-friendly name of the module.</param>
    internal record ModuleMetadata(string ModuleId, string DisplayName);

}
