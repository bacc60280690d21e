/*
 * Finds the About markdown file by trying the configured path, then About.md in the configuration
 * directory, then Resources/About.md under the add-in directory, and returns the first one that
 * the supplied fileExists check accepts.
 */
using System;
using System.IO;

namespace PropertyTools.UI;

internal static class AboutMarkdownResolver
{
    internal static string ResolveMarkdownPath(string addInDirectory, string configurationDirectory, Func<string, bool> fileExists)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(addInDirectory);
        ArgumentNullException.ThrowIfNull(fileExists);

        string configuredPath = PropertyTools.Configuration.FlowBrandingStore.Load().AboutPath;
        // The configured path is checked only after resolving it to an absolute path; a blank
        // result is skipped.
        string resolved = PropertyTools.Configuration.FlowBrandingStore.ResolveToAbsolutePath(configuredPath);
        if (!string.IsNullOrWhiteSpace(resolved) && fileExists(resolved))
        {
            return resolved;
        }

        string resourcesDir = Path.Combine(addInDirectory, "Resources");
        // A blank configurationDirectory leaves an empty entry here, which the loop skips, so a
        // relative About.md is never probed.
        string[] fallbackCandidates =
        [
            string.IsNullOrWhiteSpace(configurationDirectory) ? string.Empty : Path.Combine(configurationDirectory, "About.md"),
            Path.Combine(resourcesDir, "About.md")
        ];

        foreach (string candidate in fallbackCandidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && fileExists(candidate))
            {
                return candidate;
            }
        }

        // When no candidate exists, the result is an empty string rather than null.
        return string.Empty;
    }
}
