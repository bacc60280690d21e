/*
 * Keeps the add-in's branding settings (logos, About file, ribbon tab name, download, help and
 * update-manifest entries) in Flow_Brand.xml, which sits next to the executing assembly.
 * EnsureCreated and SaveRibbonTabName write a commented default file when none exists. Load turns
 * the file into a FlowBrandingData record, with a default for every blank entry except
 * UpdateManifestUrl. ResolveToAbsolutePath turns the stored paths into existing absolute ones.
 * Load, EnsureCreated and SaveRibbonTabName catch and log exceptions, so a missing or broken file
 * falls back to defaults instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using PropertyTools.Utilities;

namespace PropertyTools.Configuration
{
    internal static class FlowBrandingStore
    {
        private const string BrandingFileName = "Flow_Brand.xml";
        private const string DefaultLogoPath = @"Resources\Flow.png";
        private const string DefaultAboutPath = @"Resources\About.md";
        internal const string DefaultRibbonTabName = "Flow";
        internal const string DefaultDownloadUrl = "1";
        internal const string DefaultHelpUrl = "default";

        /// <summary>
        /// Returns early when the file exists, so a file the user edited is not overwritten. A
        /// failed write is logged and swallowed.
        /// </summary>
        internal static void EnsureCreated()
        {
            try
            {
                string filePath = GetBrandingFilePath();
                if (File.Exists(filePath))
                {
                    return;
                }

                SaveDefaults(filePath);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("FlowBrandingStore", "Failed to create Flow_Brand.xml.", ex);
            }
        }

        internal static FlowBrandingData Load()
        {
            try
            {
                string filePath = GetBrandingFilePath();
                if (!File.Exists(filePath))
                {
                    return Defaults();
                }

                XDocument doc = XDocument.Load(filePath);
                // The ?? fallbacks handle only a missing element. A present but empty element
                // gives an empty string, which the whitespace checks below replace with the
                // default; RibbonTabName relies on those checks alone.
                string about = doc.Root?.Element("About")?.Value?.Trim() ?? DefaultAboutPath;
                string ribbonTabName = doc.Root?.Element("RibbonTabName")?.Value?.Trim() ?? string.Empty;
                string downloadUrl = doc.Root?.Element("DownloadUrl")?.Value?.Trim() ?? DefaultDownloadUrl;
                string helpUrl = doc.Root?.Element("HelpUrl")?.Value?.Trim() ?? DefaultHelpUrl;
                string updateManifestUrl = doc.Root?.Element("UpdateManifestUrl")?.Value?.Trim() ?? string.Empty;

                // Each logo prefers its own element, then the shared Logo element, then the
                // default. An empty LogoLight element is not null, so it skips Logo and ends up as
                // the default through the check below instead of taking Logo's value.
                string logoLight = doc.Root?.Element("LogoLight")?.Value?.Trim()
                                  ?? doc.Root?.Element("Logo")?.Value?.Trim()
                                  ?? DefaultLogoPath;
                string logoDark = doc.Root?.Element("LogoDark")?.Value?.Trim()
                                 ?? doc.Root?.Element("Logo")?.Value?.Trim()
                                 ?? DefaultLogoPath;

                if (string.IsNullOrWhiteSpace(logoLight))
                {
                    logoLight = DefaultLogoPath;
                }

                if (string.IsNullOrWhiteSpace(logoDark))
                {
                    logoDark = DefaultLogoPath;
                }

                if (string.IsNullOrWhiteSpace(about))
                {
                    about = DefaultAboutPath;
                }

                if (string.IsNullOrWhiteSpace(ribbonTabName))
                {
                    ribbonTabName = DefaultRibbonTabName;
                }

                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    downloadUrl = DefaultDownloadUrl;
                }

                if (string.IsNullOrWhiteSpace(helpUrl))
                {
                    helpUrl = DefaultHelpUrl;
                }

                // UpdateManifestUrl is the only value left empty when it is missing or blank.
                return new(logoLight, logoDark, about, ribbonTabName, downloadUrl, helpUrl, updateManifestUrl);
            }
            catch (Exception ex)
            {
                // Malformed XML or an unreadable file lands here, and the caller still gets a full
                // set of defaults.
                PropertyToolsLog.Write("FlowBrandingStore", "Failed to load Flow_Brand.xml, using defaults.", ex);
                return Defaults();
            }
        }

        /// <summary>
        /// A relative path is joined to the add-in directory, so 'Resources\Flow.png' becomes that
        /// directory plus 'Resources\Flow.png'. An empty result means blank input or no file at the
        /// resulting path, so callers must check for it before using the path.
        /// </summary>
        internal static string ResolveToAbsolutePath(string brandingPath)
        {
            if (string.IsNullOrWhiteSpace(brandingPath))
            {
                return string.Empty;
            }

            string combined = Path.IsPathRooted(brandingPath)
                ? brandingPath
                : Path.Combine(GetAddInDirectory(), brandingPath);

            return File.Exists(combined) ? combined : string.Empty;
        }

        private static FlowBrandingData Defaults()
        {
            // UpdateManifestUrl takes the record's empty default, which matches how Load treats a
            // missing entry.
            return new(DefaultLogoPath, DefaultLogoPath, DefaultAboutPath, DefaultRibbonTabName, DefaultDownloadUrl, DefaultHelpUrl);
        }

        private static string GetBrandingFilePath()
        {
            return Path.Combine(GetAddInDirectory(), BrandingFileName);
        }

        private static string GetAddInDirectory()
        {
            string location = Assembly.GetExecutingAssembly().Location;
            // Falls back to the application base directory when GetDirectoryName returns null.
            return Path.GetDirectoryName(location) ?? AppContext.BaseDirectory;
        }

        /// <summary>
        /// Creates or overwrites the file. The XML comments it writes describe each element for
        /// anyone editing the file by hand, and callers check that the file is missing before
        /// calling this.
        /// </summary>
        private static void SaveDefaults(string filePath)
        {
            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement(
                    "FlowBranding",
                    new XComment(" Logos shown in About dialog, Donation dialog, and Splash screen. "),
                    new XComment(" Path is relative to the add-in folder, or absolute. "),
                    new XElement("LogoLight", DefaultLogoPath),
                    new XElement("LogoDark", DefaultLogoPath),
                    new XComment(" Markdown file shown in the About dialog. "),
                    new XElement("About", DefaultAboutPath),
                    new XComment(" Inventor ribbon tab name. "),
                    new XElement("RibbonTabName", DefaultRibbonTabName),
                    new XComment(" Download link selection: 1-5 selects downloadSiteUrl[n] from the update manifest. "),
                    new XElement("DownloadUrl", DefaultDownloadUrl),
                    new XComment(" Address of the update manifest (http, https, file or a local path); empty turns the update check off. "),
                    new XElement("UpdateManifestUrl", string.Empty),
                    new XComment(" Help URL override: 'default' uses the built-in per-tab help. Set to a full URL to override all help buttons. "),
                    new XElement("HelpUrl", DefaultHelpUrl)));

            doc.Save(filePath);
        }

        internal static void SaveRibbonTabName(string ribbonTabName)
        {
            // A blank name is ignored instead of saved, because Load would replace it with the
            // default anyway.
            if (string.IsNullOrWhiteSpace(ribbonTabName))
            {
                return;
            }

            try
            {
                string filePath = GetBrandingFilePath();
                // A default file is written first so the update below has a document to load.
                if (!File.Exists(filePath))
                {
                    SaveDefaults(filePath);
                }

                XDocument doc = XDocument.Load(filePath);
                XElement? root = doc.Root;
                if (root == null)
                {
                    return;
                }

                // Other elements and comments in the file are kept. Only RibbonTabName is replaced
                // or appended, and its value is trimmed.
                XElement? existing = root.Element("RibbonTabName");
                if (existing == null)
                {
                    root.Add(new XElement("RibbonTabName", ribbonTabName.Trim()));
                }
                else
                {
                    existing.Value = ribbonTabName.Trim();
                }

                doc.Save(filePath);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("FlowBrandingStore", "Failed to save RibbonTabName to Flow_Brand.xml.", ex);
            }
        }

        /// <summary>
        /// UpdateManifestUrl is optional in the constructor and defaults to an empty string.
        /// </summary>
        internal sealed record FlowBrandingData(string LogoLightPath, string LogoDarkPath, string AboutPath, string RibbonTabName, string DownloadUrl, string HelpUrl, string UpdateManifestUrl = "");
    }
}
