/*
 * Immutable carriers for the result of an update check. UpdateManifestValidationResult pairs an
 * outcome state and a message with an optional UpdateManifestInfo, which holds the manifest's
 * fields. All values are set once in the constructors and exposed through get-only properties.
 */
using System;

namespace PropertyTools.Utilities
{
    internal sealed class UpdateManifestInfo
    {
        /// <summary>
        /// Stores each value exactly as given, with no parsing or validation, and version strings
        /// stay strings.
        /// </summary>
        internal UpdateManifestInfo(
            string latestVersion,
            DateTime releaseDate,
            DateTime expires,
            string message,
            string downloadSiteUrl,
            string downloadSiteUrl2,
            string downloadSiteUrl3,
            string downloadSiteUrl4,
            string downloadSiteUrl5,
            string minInventorVersion)
        {
            LatestVersion = latestVersion;
            ReleaseDate = releaseDate;
            Expires = expires;
            Message = message;
            DownloadSiteUrl = downloadSiteUrl;
            DownloadSiteUrl2 = downloadSiteUrl2;
            DownloadSiteUrl3 = downloadSiteUrl3;
            DownloadSiteUrl4 = downloadSiteUrl4;
            DownloadSiteUrl5 = downloadSiteUrl5;
            MinInventorVersion = minInventorVersion;
        }

        internal string LatestVersion { get; }
        internal DateTime ReleaseDate { get; }
        internal DateTime Expires { get; }
        internal string Message { get; }
        internal string DownloadSiteUrl { get; }
        internal string DownloadSiteUrl2 { get; }
        internal string DownloadSiteUrl3 { get; }
        internal string DownloadSiteUrl4 { get; }
        internal string DownloadSiteUrl5 { get; }
        internal string MinInventorVersion { get; }
    }

    internal sealed class UpdateManifestValidationResult
    {
        internal UpdateManifestValidationResult(UpdateManifestCheckState state, string statusMessage, UpdateManifestInfo info = null)
        {
            State = state;
            // A null message becomes an empty string, so readers of StatusMessage never see null.
            StatusMessage = statusMessage ?? string.Empty;
            // Info stays null unless supplied, which is the default when no manifest data
            // accompanies the state.
            Info = info;
        }

        internal UpdateManifestCheckState State { get; }
        internal string StatusMessage { get; }
        internal UpdateManifestInfo Info { get; }
    }

    internal enum UpdateManifestCheckState
    {
        /// <summary>
        /// Because NotChecked is the first member, default(UpdateManifestCheckState) is NotChecked.
        /// </summary>
        NotChecked,
        UpToDate,
        UpdateAvailable,
        Failed
    }
}
