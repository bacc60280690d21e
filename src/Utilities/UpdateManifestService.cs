/*
 * Fetches a JSON update manifest and turns it into a check state, a status message and, when a
 * newer build can be installed, the manifest details. RefreshNowAsync reads the address from the
 * branding file, downloads the text over HTTP or from a file, and passes it to Validate. It then
 * sets the three result properties together, so readers see the outcome of a single check.
 * Validate reads no state beyond its arguments, and GetActiveDownloadUrl reads the stored update
 * afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PropertyTools.Configuration;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Checks the update manifest named by <c>UpdateManifestUrl</c> in Flow_Brand.xml (http, https, file or a
    /// local path) against this build and the running Inventor, and keeps the result of the last check.
    /// </summary>
    internal static class UpdateManifestService
    {
        /// <summary>
        /// Shared by all checks. A request slower than 15 seconds ends in TaskCanceledException,
        /// which RefreshNowAsync reports as a failed check.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        internal static UpdateManifestCheckState LastCheckState { get; private set; } = UpdateManifestCheckState.NotChecked;

        internal static string LastStatusMessage { get; private set; } = "Not checked yet.";

        internal static UpdateManifestInfo LatestAvailableUpdate { get; private set; }

        internal static async Task RefreshNowAsync(string inventorVersion)
        {
            string address = FlowBrandingStore.Load().UpdateManifestUrl;
            UpdateManifestValidationResult result;
            if (string.IsNullOrWhiteSpace(address))
            {
                // A blank address is reported as not checked rather than failed.
                result = new UpdateManifestValidationResult(UpdateManifestCheckState.NotChecked, "Update check is not configured.");
            }
            else
            {
                try
                {
                    // ConfigureAwait(true) resumes on the caller's context, so the properties
                    // below are set there.
                    string json = await DownloadAsync(address.Trim()).ConfigureAwait(true);
                    result = Validate(json, BuildVersionInfo.Current, inventorVersion, DateTime.UtcNow);
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException or UriFormatException)
                {
                    // Only download errors are caught here; an unreadable manifest comes back from
                    // Validate as a Failed result instead.
                    PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest download failed.", ex);
                    result = new UpdateManifestValidationResult(UpdateManifestCheckState.Failed, "Update check failed: " + ex.Message);
                }
            }

            LastCheckState = result.State;
            LastStatusMessage = result.StatusMessage;
            // Any result other than UpdateAvailable clears the stored update, so
            // GetActiveDownloadUrl then returns an empty string.
            LatestAvailableUpdate = result.State == UpdateManifestCheckState.UpdateAvailable ? result.Info : null;
        }

        /// <summary>The download address that the branding's DownloadUrl (1-5) selects from the manifest.</summary>
        internal static string GetActiveDownloadUrl()
        {
            UpdateManifestInfo info = LatestAvailableUpdate;
            if (info == null)
            {
                return string.Empty;
            }

            string selected = FlowBrandingStore.Load().DownloadUrl switch
            {
                "2" => info.DownloadSiteUrl2,
                "3" => info.DownloadSiteUrl3,
                "4" => info.DownloadSiteUrl4,
                "5" => info.DownloadSiteUrl5,
                _ => info.DownloadSiteUrl
            };
            // A branding value of 1, or an empty or unknown value, picks the main address. A blank
            // alternative address also falls back to the main one.
            return string.IsNullOrWhiteSpace(selected) ? info.DownloadSiteUrl ?? string.Empty : selected;
        }

        internal static UpdateManifestValidationResult Validate(string json, Version currentVersion, string inventorVersion, DateTime utcNow)
        {
            UpdateManifestInfo info;
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                // A root that is not a JSON object makes TryGetProperty throw
                // InvalidOperationException, which is caught below like malformed JSON.
                info = new UpdateManifestInfo(
                    ReadString(root, "latestVersion"),
                    ReadDate(root, "releaseDate"),
                    ReadDate(root, "expires"),
                    ReadString(root, "message"),
                    ReadString(root, "downloadSiteUrl"),
                    ReadString(root, "downloadSiteUrl2"),
                    ReadString(root, "downloadSiteUrl3"),
                    ReadString(root, "downloadSiteUrl4"),
                    ReadString(root, "downloadSiteUrl5"),
                    ReadString(root, "minInventorVersion"));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return new UpdateManifestValidationResult(UpdateManifestCheckState.Failed, "The update manifest could not be read: " + ex.Message);
            }

            // The checks run in a fixed order: unreadable version, then expiry, then version
            // comparison. An expired manifest therefore fails even when it names the running
            // build.
            Version latest = ParseVersion(info.LatestVersion);
            if (latest == null)
            {
                return new UpdateManifestValidationResult(UpdateManifestCheckState.Failed, "The update manifest names no valid latest version.");
            }

            // A missing or unparsable expires value reads as default, which means no expiry.
            if (info.Expires != default && info.Expires < utcNow)
            {
                return new UpdateManifestValidationResult(UpdateManifestCheckState.Failed, $"The update manifest expired on {info.Expires:yyyy-MM-dd}.");
            }

            int comparison = latest.CompareTo(Normalize(currentVersion));
            if (comparison < 0)
            {
                return new UpdateManifestValidationResult(UpdateManifestCheckState.UpToDate, "Property-tools is newer than latest official version", info);
            }

            if (comparison == 0)
            {
                return new UpdateManifestValidationResult(UpdateManifestCheckState.UpToDate, $"Up to date ({info.LatestVersion}).", info);
            }

            Version minimumInventor = ParseVersion(info.MinInventorVersion);
            Version runningInventor = ParseVersion(inventorVersion);
            // The Inventor minimum is checked only for a newer build and only when both versions
            // parse. An Inventor that is too old gets UpToDate with an explanatory message, so no
            // update is offered.
            if (minimumInventor != null && runningInventor != null && runningInventor < minimumInventor)
            {
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.UpToDate,
                    $"Version {info.LatestVersion} needs Inventor {info.MinInventorVersion} or newer.",
                    info);
            }

            return new UpdateManifestValidationResult(UpdateManifestCheckState.UpdateAvailable, $"Version {info.LatestVersion} is available.", info);
        }

        private static async Task<string> DownloadAsync(string address)
        {
            // Only absolute http and https addresses go over the network; anything else is read as
            // a file.
            if (Uri.TryCreate(address, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return await s_httpClient.GetStringAsync(uri).ConfigureAwait(true);
            }

            // A file URI is turned into its local path. Text that is not an absolute URI, such as
            // a relative path, is opened as given.
            string path = uri != null && uri.IsFile ? uri.LocalPath : address;
            using var reader = new StreamReader(path);
            return await reader.ReadToEndAsync().ConfigureAwait(true);
        }

        private static string ReadString(JsonElement root, string name)
        {
            // Missing or non-string properties read as an empty string, never null.
            return root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : string.Empty;
        }

        private static DateTime ReadDate(JsonElement root, string name)
        {
            return DateTime.TryParse(ReadString(root, name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime value)
                ? value
                : default;
        }

        // The version at the start of the text: "2025.2 SP1" gives 2025.2.
        private static Version ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            int length = 0;
            string trimmed = text.Trim().TrimStart('v', 'V');
            while (length < trimmed.Length && (char.IsDigit(trimmed[length]) || trimmed[length] == '.'))
            {
                length++;
            }

            // Examples: "v2025.2 SP1" loses the v, stops at the space and gives 2025.2. "2025"
            // becomes 2025.0 because Version.TryParse needs at least two parts. Text with no
            // leading digits gives null.
            string digits = trimmed.Substring(0, length).Trim('.');
            if (digits.Length > 0 && !digits.Contains('.'))
            {
                digits += ".0";
            }

            return Version.TryParse(digits, out Version version) ? Normalize(version) : null;
        }

        private static Version Normalize(Version version)
        {
            // An unspecified build or revision is -1 in Version. Raising it to 0 lets versions
            // written with fewer parts compare equal.
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }
    }
}
