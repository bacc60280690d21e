/*
 * Reads version strings from this assembly's attributes, recomputing each property on every access
 * from the cached Assembly and falling through a chain of sources down to a fixed literal.
 */
using System;
using System.Linq;
using System.Reflection;

namespace PropertyTools.Utilities
{
    internal static class BuildVersionInfo
    {
        private static readonly Assembly s_assembly = typeof(BuildVersionInfo).Assembly;

        internal static string DisplayVersion =>
            s_assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => string.Equals(attribute.Key, "DisplayVersion", StringComparison.Ordinal))
                ?.Value
            ?? s_assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? s_assembly.GetName().Version?.ToString(3)
            ?? "1.0.0";

        internal static string FileVersion =>
            s_assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
            ?? s_assembly.GetName().Version?.ToString()
            ?? "1.0.0.0";

        /// <summary>
        /// A FileVersion that is not purely numeric, such as "2.4-beta", fails to parse and yields
        /// 1.0.0.0.
        /// </summary>
        internal static Version Current => Version.TryParse(FileVersion, out var version)
            ? version
            : new Version(1, 0, 0, 0);
    }
}
