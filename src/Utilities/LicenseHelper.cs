/*
 * Finds, verifies and interprets signed licence files, and keeps a per-user trial start date and
 * install id in the current user's registry. LoadLicense gathers .lic files from the config
 * directory and then the add-in directory, and passes each one through ValidateLicense. That
 * method checks the signer, revocation and the trusted-key table, verifies an Ed25519 signature
 * over a canonical rewrite of the license and signer sections, and applies an optional host-year
 * cap. The chosen licence and a readable status message are cached in static fields, which the
 * working-state methods and properties read afterwards.
 */
using Microsoft.Win32;
using NSec.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// License validation for the Property Tools Inventor add-in.
    ///
    /// Signing: Ed25519 via the NSec library (https://nsec.rocks)
    /// JSON processing: System.Text.Json (built into .NET)
    ///
    /// Comparability: every timestamp is reduced to a UTC calendar day before
    /// comparison.
    /// </summary>
    public static class LicenseHelper
    {
        // ------------------------------------------------------------------
        //  Signing keys
        //
        //  Only PUBLIC KEYS belong in this file.
        //  When a signer retires, add their key_id to RevokedKeyIds — never
        //  reuse their identifiers.
        // ------------------------------------------------------------------

        /// <summary>Trusted public keys:  key_id -> (signer_id, publicKey32)</summary>
        private static readonly Dictionary<string, (string SignerId, byte[] PublicKey)> s_trustedKeys =
            new Dictionary<string, (string, byte[])>(StringComparer.OrdinalIgnoreCase)
            {
                // Lookup is case-insensitive on key_id. Each entry pairs the signer_id that a
                // licence's signer section must name with a raw Ed25519 public key decoded from
                // Base64. A key_id that is not in this table is rejected even when it is not
                // revoked.
                ["sales11-2026-01"] = (
                    "Sales11",
                    System.Convert.FromBase64String("q/DsQYFP07Yk/icuAhMW2uCSMA4o+xJ5IfRUe15tBkk=")),
                ["sales12-2026-01"] = (
                    "Sales12",
                    System.Convert.FromBase64String("VAJkGUVcCUVFs0MQ7Dg/BOz9IKsbJ/NQWy6XXI27k2k=")),
                ["sales13-2026-01"] = (
                    "Sales13",
                    System.Convert.FromBase64String("gmQYiuAWGrNJNSx08sstx9maRk4XM0pK10cljH6DnNQ=")),
                ["sales14-2026-01"] = (
                    "Sales14",
                    System.Convert.FromBase64String("YBKxKB3na7Nw+BP7BFHYFPqQMm5l2u36ewvSPlwURYY="))
            };

        /// <summary>Revoked key_ids.  A licence signed with one of these is
        /// rejected even if everything else checks out.</summary>
        private static readonly HashSet<string> s_revokedKeyIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both properties return whatever the most recent LoadLicense or ValidateLicense call
        /// cached. Each validation step overwrites the message, so after a multi-file search it
        /// holds the final summary, not every per-file reason.
        /// </summary>
        public static LicenseInfo LastLoadedLicense => s_lastLoadedLicense;
        public static string LastDiagnosticMessage => s_lastDiagnosticMsg;

        /// <summary>
        /// A value of -1 in these counters means "not computed". DetermineWorkingState and
        /// ResetTrialRuntimeState are the only places in this class that write them.
        /// </summary>
        public static bool IsGraceTrial { get; private set; }
        public static int TrialDaysElapsed { get; private set; } = -1;
        public static int TrialDaysRemaining { get; private set; } = -1;
        public static int DaysUntilLicenseExpiry { get; private set; } = -1;
        public static int GraceTrialDaysRemaining { get; private set; } = -1;

        /// <summary>
        /// Module names are compared with OrdinalIgnoreCase through ContainsModule, so "core" in a
        /// licence matches CoreModuleName.
        /// </summary>
        internal const string FreewareModuleName = "Freeware";
        internal const string CoreModuleName = "Core";
        internal const string DonationModuleName = "Donation";
        internal const string ResellerModuleName = "Reseller";
        internal const string ILogicModuleName = "iLogic";
        internal const string HallgruppenModuleName = "Hallgruppen";

        /// <summary>
        /// Stays Freeware until DetermineWorkingState runs with an Active licence; the two feature
        /// flags below read it on every access.
        /// </summary>
        internal static AddonWorkingState CurrentWorkingState { get; private set; } = AddonWorkingState.Freeware;
        internal static bool AllowsCoreDarkMode => CurrentWorkingState != AddonWorkingState.Freeware;
        internal static bool AllowsHoverAndThickness => CurrentWorkingState != AddonWorkingState.Freeware;

        /// <summary>
        /// True when the last loaded licence has expired and contains the
        /// Core or Reseller module.
        /// </summary>
        internal static bool HasExpiredCoreOrResellerLicense
        {
            get
            {
                // Reads the licence cached by LoadLicense, not a licence passed in, so the result
                // reflects the last search only.
                LicenseInfo? license = s_lastLoadedLicense;
                if (license == null || !license.IsExpired)
                {
                    return false;
                }

                // Either module is enough. An expired licence that lists only Donation modules
                // returns false.
                return ContainsModule(license.Modules, CoreModuleName)
                    || ContainsModule(license.Modules, ResellerModuleName);
            }
        }

        /// <summary>
        /// The stateful counterpart of DetermineEffectiveWorkingState: besides returning the state,
        /// it updates CurrentWorkingState, the expiry counter and the grace fields, and logs the
        /// outcome.
        /// </summary>
        internal static AddonWorkingState DetermineWorkingState(LicenseInfo lic)
        {
            // Throws on null, whereas DetermineEffectiveWorkingState treats null as Freeware.
            ArgumentNullException.ThrowIfNull(lic);
            // The grace fields are cleared before either branch runs, so neither branch can leave
            // a previous call's grace values in place.
            ResetTrialRuntimeState();

            // Comparable days: UTC calendar dates, site-independent.
            DateTime today = DateTime.UtcNow.Date;

            // Expired and Invalid licences both take this branch, so expired paid licences run as
            // Freeware here.
            if (lic.State != LicenseState.Active)
            {
                // Freeware fallback: no trial, no per-session counters.
                DaysUntilLicenseExpiry = -1;
                CurrentWorkingState = AddonWorkingState.Freeware;
                PropertyToolsLog.Write("LicenseHelper", "Working state: Freeware (no active licence entitlement).");
                return CurrentWorkingState;
            }

            TrialDaysElapsed = -1;
            TrialDaysRemaining = -1;
            // A default ValidUntil means no expiry date and gives -1. Otherwise the result is the
            // whole UTC days left, floored at 0. For example, an expiry ten days from today gives
            // 10, and an expiry on today's date or earlier gives 0.
            DaysUntilLicenseExpiry = lic.ValidUntil == default
                ? -1
                : Math.Max(0, (lic.ValidUntil.Date - today).Days);

            // The module list alone decides among Reseller, Donation and Licensed once the licence
            // is Active.
            CurrentWorkingState = GetEntitledWorkingState(lic.Modules);
            PropertyToolsLog.Write("LicenseHelper", $"Working state: {CurrentWorkingState}.");
            return CurrentWorkingState;
        }

        internal static bool IsFreewareMode(LicenseInfo? lic)
        {
            return DetermineEffectiveWorkingState(lic) == AddonWorkingState.Freeware;
        }

        /// <summary>
        /// Side-effect free: it neither logs nor touches CurrentWorkingState. A null licence, or
        /// one that is not Active, yields Freeware.
        /// </summary>
        internal static AddonWorkingState DetermineEffectiveWorkingState(LicenseInfo? lic)
        {
            if (lic?.State != LicenseState.Active)
            {
                return AddonWorkingState.Freeware;
            }

            return GetEntitledWorkingState(lic.Modules);
        }

        /// <summary>
        /// Builds the module list that the runtime should honour for a licence, which can differ
        /// from the list that was signed.
        /// </summary>
        internal static IReadOnlyList<string> GetEffectiveModulesForRuntime(LicenseInfo? lic)
        {
            AddonWorkingState state = DetermineEffectiveWorkingState(lic);
            if (state == AddonWorkingState.Freeware)
            {
                // Freeware mode reports only the Freeware module and ignores whatever the licence
                // lists.
                return [FreewareModuleName];
            }

            // Blank entries are dropped, and case-insensitive duplicates collapse to the first
            // spelling. For example, ["Core","core"," ","Reseller"] becomes ["Core","Reseller"].
            List<string> modules = lic?.Modules?
                .Where(static module => !string.IsNullOrWhiteSpace(module))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                ?? [];

            // Donation and Reseller states always carry their own module plus iLogic. Continuing
            // the example above, Reseller state adds iLogic to give ["Core","Reseller","iLogic"].
            // The Licensed state adds nothing.
            if (state == AddonWorkingState.Donation)
            {
                AddModuleIfMissing(modules, DonationModuleName);
                AddModuleIfMissing(modules, ILogicModuleName);
            }
            else if (state == AddonWorkingState.Reseller)
            {
                AddModuleIfMissing(modules, ResellerModuleName);
                AddModuleIfMissing(modules, ILogicModuleName);
            }

            return modules;
        }

        /// <summary>
        /// Reads the earliest recorded trial start. If no location holds one, it records today's
        /// UTC date in every location. The result is cached in s_trialStartDate for later calls.
        /// </summary>
        public static DateTime GetOrCreateTrialStartDate()
        {
            if (TryLoadOrCreateTrialStartDate(createWhenMissing: true, out DateTime trialStartDate))
            {
                s_trialStartDate = trialStartDate;
                return trialStartDate;
            }

            return s_trialStartDate ?? DateTime.UtcNow.Date;
        }

        /// <summary>
        /// Same lookup without creating anything. It returns null only when no registry location
        /// holds a parseable date and nothing has been cached in this process.
        /// </summary>
        public static DateTime? GetRecordedTrialStartDate()
        {
            if (TryLoadOrCreateTrialStartDate(createWhenMissing: false, out DateTime trialStartDate))
            {
                s_trialStartDate = trialStartDate;
                return trialStartDate;
            }

            return s_trialStartDate;
        }

        /// <summary>
        /// The id is read from or created in the registry once per process; later calls reuse the
        /// cached value. A transient GUID produced after a registry failure is also cached, so the
        /// process sees one stable id.
        /// </summary>
        public static Guid GetOrCreateInstallId()
        {
            Guid installId = s_installId ?? LoadOrCreateInstallId();
            s_installId = installId;
            return installId;
        }

        // ==================================================================
        //  License search and validation
        // ==================================================================

        public static LicenseInfo LoadLicense(string addinDirectory,
                                              string configDirectory)
        {
            // A case-insensitive path set drops a file that is reached through both directories,
            // for example when both arguments name the same folder. The config directory's files
            // keep their earlier position.
            HashSet<string> seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> candidateLicFiles = new List<string>();

            foreach (string filePath in FindLicenseFiles(configDirectory)
                    .Concat(FindLicenseFiles(addinDirectory)))
            {
                if (seenFiles.Add(filePath))
                {
                    candidateLicFiles.Add(filePath);
                }
            }

            // Null or missing directories simply contribute no files, so this branch also covers
            // both arguments being null.
            if (candidateLicFiles.Count == 0)
            {
                s_lastDiagnosticMsg =
                    $"No .lic file found.\n" +
                    $"Searched:\n" +
                    $"  • {(configDirectory ?? "(null)")}\n" +
                    $"  • {(addinDirectory ?? "(null)")}";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                s_lastLoadedLicense = new LicenseInfo();
                return s_lastLoadedLicense;
            }

            PropertyToolsLog.Write("LicenseHelper",
                $"Found {candidateLicFiles.Count} .lic candidate(s).");

            // Comparable days: UTC calendar dates, site-independent.
            DateTime today = DateTime.UtcNow.Date;

            LicenseInfo? bestCandidate = null;

            foreach (string filePath in candidateLicFiles)
            {
                PropertyToolsLog.Write("LicenseHelper", "Evaluating: " + filePath);

                LicenseInfo candidate;
                try
                {
                    // Read and validation failures for one file are logged and skipped so that the
                    // remaining candidates are still evaluated.
                    string jsonContent = File.ReadAllText(filePath, Encoding.UTF8);
                    candidate = ValidateLicense(jsonContent);
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("LicenseHelper",
                        "License file could not be read: " + filePath, ex);
                    continue;
                }

                // Expired candidates pass this filter. An expired licence can therefore be
                // selected and reported in grace wording below.
                if (candidate.State == LicenseState.Invalid)
                {
                    continue;
                }

                // A candidate whose valid_from lies after today's UTC date is skipped. A missing
                // valid_from, the default value, never counts as future-dated.
                if (candidate.ValidFrom != default && candidate.ValidFrom.Date > today)
                {
                    PropertyToolsLog.Write("LicenseHelper",
                        $"Skipping future-dated license '{candidate.LicenseId}' (valid from {candidate.ValidFrom:yyyy-MM-dd}).");
                    continue;
                }

                // The latest valid_from wins, and a tie keeps the earlier file because the
                // comparison is strict. For example, candidates dated day 10 and day 20 (both in
                // the past) select the day-20 one. A candidate without valid_from (MinValue) loses
                // to any dated one.
                if (bestCandidate == null || candidate.ValidFrom > bestCandidate.ValidFrom)
                {
                    bestCandidate = candidate;
                }
            }

            if (bestCandidate != null)
            {
                // DateTime.MinValue is the same as default, so a licence without valid_until shows
                // "unknown".
                string untilStr = bestCandidate.ValidUntil != DateTime.MinValue
                    ? bestCandidate.ValidUntil.ToString("yyyy-MM-dd")
                    : "unknown";
                // Overwrites the per-file message left by ValidateLicense with a summary of the
                // chosen licence.
                s_lastDiagnosticMsg = bestCandidate.State == LicenseState.Active
                    ? $"Active — licensed to ‘{bestCandidate.Customer}’ until {untilStr}."
                    : $"Not Valid (Grace mode) — was licensed to ‘{bestCandidate.Customer}’ until {untilStr}.";
                PropertyToolsLog.Write("LicenseHelper",
                    $"Selected license '{bestCandidate.LicenseId}' (ValidFrom={bestCandidate.ValidFrom:yyyy-MM-dd}).");
                s_lastLoadedLicense = bestCandidate;
                return bestCandidate;
            }

            // Every file here either failed to read, was Invalid or was future-dated. The specific
            // per-file reasons remain only in the log.
            string searchedMsg = candidateLicFiles.Count == 1
                ? "License file found but could not be validated.\nSearched:\n  • " + (configDirectory ?? "(null)") + "\n  • " + (addinDirectory ?? "(null)")
                : $"No valid license found among {candidateLicFiles.Count} .lic file(s).\nSearched:\n  • {(configDirectory ?? "(null)")}\n  • {(addinDirectory ?? "(null)")}";

            s_lastDiagnosticMsg = searchedMsg;
            PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
            s_lastLoadedLicense = new LicenseInfo();
            return s_lastLoadedLicense;
        }

        /// <summary>
        /// Converts any parse or validation exception into a default LicenseInfo plus a diagnostic,
        /// so the caller never sees an exception from validation. For example, a non-numeric
        /// max_seats or a non-array modules value throws inside ValidateLicenseCore and ends up in
        /// the general catch.
        /// </summary>
        private static LicenseInfo ValidateLicense(string json)
        {
            try
            {
                return ValidateLicenseCore(json);
            }
            catch (JsonException jex)
            {
                s_lastDiagnosticMsg = "License JSON parse error: " + jex.Message;
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg, jex);
                return new LicenseInfo();
            }
            catch (Exception ex)
            {
                s_lastDiagnosticMsg =
                    $"License validation error:\n  {ex.GetType().Name}: {ex.Message}";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg, ex);
                return new LicenseInfo();
            }
        }

        /// <summary>
        /// Runs checks in a fixed order: required sections, signer fields, revocation, trusted key,
        /// signer ownership, signature, then the version cap. Each rejection returns a new default
        /// LicenseInfo and leaves its reason in s_lastDiagnosticMsg.
        /// </summary>
        private static LicenseInfo ValidateLicenseCore(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            // All three root sections must exist. Any other root properties are ignored and are
            // not covered by the signature.
            if (!root.TryGetProperty("license", out JsonElement licenseEl) ||
                !root.TryGetProperty("signer", out JsonElement signerEl) ||
                !root.TryGetProperty("signature", out JsonElement sigEl))
            {
                s_lastDiagnosticMsg = "License JSON is missing required sections (license / signer / signature).";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // GetString throws if key_id or signer_id is present but is not a string or null; that
            // exception surfaces through ValidateLicense.
            string? keyId = signerEl.TryGetProperty("key_id", out JsonElement kidEl) ? kidEl.GetString() : null;
            string? signerId = signerEl.TryGetProperty("signer_id", out JsonElement sidEl) ? sidEl.GetString() : null;

            if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(signerId))
            {
                s_lastDiagnosticMsg = "License signer section is incomplete.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // Revocation is checked before the trust lookup, so a revoked id fails even while its
            // key is still listed as trusted.
            if (s_revokedKeyIds.Contains(keyId!))
            {
                s_lastDiagnosticMsg = "Signing key ‘" + keyId + "’ has been revoked.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            if (!s_trustedKeys.TryGetValue(keyId!, out var signer))
            {
                s_lastDiagnosticMsg =
                    "Unknown signing key_id ‘" + keyId + "’.\n" +
                    "Rebuild the add-in after running Generate-Keys-Sales*.ps1.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // The signer_id in the file must name the owner recorded for the key, compared
            // case-insensitively. This stops a valid key from being presented under another
            // signer's name.
            if (!StringComparer.OrdinalIgnoreCase.Equals(signer.SignerId, signerId))
            {
                s_lastDiagnosticMsg =
                    $"signer_id ‘{signerId}’ does not match the owner of key ‘{keyId}’.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // The signer section is part of the signed bytes, so key_id and signer_id cannot be
            // altered without breaking the signature.
            string canonicalPayload = BuildCanonicalPayload(licenseEl, signerEl);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);

            // A JSON null or an empty signature decodes to zero bytes rather than throwing, and
            // verification then rejects it.
            string? signatureBase64 = sigEl.GetString();
            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signatureBase64 ?? string.Empty);
            }
            catch
            {
                s_lastDiagnosticMsg = "Signature field is not valid Base64.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            bool signatureOk = VerifySignature(signer.PublicKey, payloadBytes, signatureBytes);

            if (!signatureOk)
            {
                s_lastDiagnosticMsg =
                    "Ed25519 signature verification failed.\n" +
                    "Possible causes: wrong public key in add-in, tampered file, or \n" +
                    "canonical JSON mismatch between signing script and add-in.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // These fields are read only after the signature has passed. A missing license_id or
            // customer becomes an empty string, and a missing max_seats becomes 0.
            string? licenseId = licenseEl.TryGetProperty("license_id", out JsonElement liEl)
                ? liEl.GetString() : string.Empty;
            string? customer = licenseEl.TryGetProperty("customer", out JsonElement custEl)
                ? custEl.GetString() : string.Empty;
            int maxSeats = licenseEl.TryGetProperty("max_seats", out JsonElement seatsEl)
                ? seatsEl.GetInt32() : 0;

            DateTime validFrom = default;
            DateTime validUntil = default;

            // Dates must be exactly yyyy-MM-dd. A missing or unparseable value stays default,
            // which DetermineLicenseState treats as no bound on that side.
            if (licenseEl.TryGetProperty("valid_from", out JsonElement vfEl))
            {
                string? s = vfEl.GetString();
                if (s != null) DateTime.TryParseExact(s, "yyyy-MM-dd",
                                   null, System.Globalization.DateTimeStyles.None, out validFrom);
            }
            if (licenseEl.TryGetProperty("valid_until", out JsonElement vuEl))
            {
                string? s = vuEl.GetString();
                if (s != null) DateTime.TryParseExact(s, "yyyy-MM-dd",
                                   null, System.Globalization.DateTimeStyles.None, out validUntil);
            }

            List<string> modules = new List<string>();
            // Null array entries are skipped. Case and duplicates are kept here and only
            // normalized later by GetEffectiveModulesForRuntime.
            if (licenseEl.TryGetProperty("modules", out JsonElement modsEl))
            {
                foreach (JsonElement mod in modsEl.EnumerateArray())
                {
                    string? modName = mod.GetString();
                    if (modName != null) modules.Add(modName);
                }
            }

            int maxInventorYear = 0;
            // A non-numeric max_inventor_year is ignored rather than thrown on, leaving the cap at
            // 0, which disables it.
            if (licenseEl.TryGetProperty("max_inventor_year", out JsonElement ivEl)
                && ivEl.ValueKind == JsonValueKind.Number)
            {
                maxInventorYear = ivEl.GetInt32();
            }

            // The cap applies only when both values are known; s_inventorReleaseYear stays 0 until
            // SetInventorReleaseYear is called. For example, a cap of N while year N+1 is running
            // rejects the licence, while running year N is accepted.
            if (maxInventorYear > 0 && s_inventorReleaseYear > 0
                && s_inventorReleaseYear > maxInventorYear)
            {
                s_lastDiagnosticMsg =
                    $"Licence '{licenseId}' covers Inventor up to {maxInventorYear}; " +
                    $"running {s_inventorReleaseYear}. Falling back to Freeware.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // The state is taken from the dates as of now, so the same file can become Expired on
            // a later run without any change to the file.
            LicenseState licenseState = DetermineLicenseState(validFrom, validUntil);

            string stateStr = licenseState == LicenseState.Active
                ? "Active"
                : "Not Valid (Grace mode)";

            string untilLabel = validUntil != DateTime.MinValue
                ? validUntil.ToString("yyyy-MM-dd")
                : "unknown";
            s_lastDiagnosticMsg = licenseState == LicenseState.Active
                ? $"Active — licensed to ‘{customer}’ until {untilLabel}."
                : $"Not Valid (Grace mode) — was licensed to ‘{customer}’ until {untilLabel}.";

            string maxYearPart = maxInventorYear > 0
                ? $", MaxInventorYear={maxInventorYear}"
                : string.Empty;
            PropertyToolsLog.Write("LicenseHelper",
                $"License '{licenseId}' for '{customer}' validated. State={stateStr}, Signer={signerId}, KeyId={keyId}{maxYearPart}");

            return new LicenseInfo(licenseId, customer, validFrom, validUntil, maxSeats,
                                   modules.ToArray(), signerId!, keyId!, licenseState,
                                   maxInventorYear);
        }

        // ==================================================================
        //  License state helper
        // ==================================================================

        private static LicenseState DetermineLicenseState(DateTime validFrom,
                                                         DateTime validUntil)
        {
            // All comparisons on UTC calendar dates, never local time.
            DateTime today = DateTime.UtcNow.Date;

            // A licence whose start date is still ahead is Invalid. LoadLicense also filters these
            // out before ranking candidates.
            if (validFrom != default && today < validFrom)
                return LicenseState.Invalid;

            // The end date is inclusive. A licence is Active through the whole of its valid_until
            // day and Expired from the next UTC day; a missing valid_until never expires.
            return (validUntil == default || today <= validUntil)
                ? LicenseState.Active
                : LicenseState.Expired;
        }

        // ==================================================================
        //  Ed25519 verification  (via NSec.Cryptography)
        //
        //  Parameters:
        //    publicKeyBytes – raw 32-byte Ed25519 public key
        //    payload        – UTF-8 bytes of the canonical JSON string (no BOM)
        //    signature      – raw 64-byte Ed25519 signature
        //
        //  Returns true *only* if the signature is both structurally valid
        //  AND cryptographically correct for this key + payload combination.
        // ==================================================================

        private static bool VerifySignature(byte[] publicKeyBytes,
                                            byte[] payload,
                                            byte[] signature)
        {
            try
            {
                // Any exception from key import or verification, such as a wrongly sized public
                // key, is logged and reported as a failed signature rather than thrown.
                Ed25519 algorithm = SignatureAlgorithm.Ed25519;

                PublicKey pubKey = PublicKey.Import(
                    algorithm,
                    publicKeyBytes,
                    KeyBlobFormat.RawPublicKey);

                bool result = algorithm.Verify(pubKey, payload, signature);

                return result;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("LicenseHelper",
                    "Ed25519 verification threw an exception.", ex);
                return false;
            }
        }

        // ==================================================================
        //  Canonical JSON construction
        //
        //  This must match the signing canonicalization exactly:
        //    Wrapper:        {"license":<license>,"signer":<signer>}
        //    License fields: lexicographic key order from each JSON object
        //    No whitespace in the compact canonical form.
        // ==================================================================

        private static string BuildCanonicalPayload(JsonElement licenseEl,
                                                    JsonElement signerEl)
        {
            // Each section is rewritten independently, and the two are then spliced into a fixed
            // wrapper with license before signer. The bytes must match the signing side's
            // canonical form exactly.
            string licenseJson = CanonicalizeElement(licenseEl);
            string signerJson = CanonicalizeElement(signerEl);

            // Compact canonical form with no whitespace:
            // {"license":{...},"signer":{...}}
            return $"{{\"license\":{licenseJson},\"signer\":{signerJson}}}";
        }

        /// <summary>
        /// Writes compactly into memory and decodes the UTF-8 result. The string is later
        /// re-encoded to UTF-8 for verification.
        /// </summary>
        private static string CanonicalizeElement(JsonElement element)
        {
            using MemoryStream ms = new MemoryStream();
            using Utf8JsonWriter writer = new Utf8JsonWriter(ms,
                new JsonWriterOptions { Indented = false, SkipValidation = false });

            WriteCanonical(element, writer);
            // Flush must come before ms.ToArray(); otherwise buffered output would be missing from
            // the string.
            writer.Flush();

            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Recursively rewrites an element so that key order in the file does not affect the signed
        /// bytes. Arrays keep their element order, because order there is significant.
        /// </summary>
        private static void WriteCanonical(JsonElement element, Utf8JsonWriter writer)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    // License fields are sorted by property name.
                    foreach (JsonProperty prop in element.EnumerateObject()
                                                          .OrderBy(p => p.Name,
                                                               StringComparer.Ordinal))
                    {
                        writer.WritePropertyName(prop.Name);
                        WriteCanonical(prop.Value, writer);
                    }
                    writer.WriteEndObject();
                    break;

                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (JsonElement item in element.EnumerateArray())
                        WriteCanonical(item, writer);
                    writer.WriteEndArray();
                    break;

                default:
                    // Strings, numbers, booleans and null are written by the library's own writer,
                    // with no further normalization by this code.
                    element.WriteTo(writer);
                    break;
            }
        }

        // ==================================================================
        //  Install ID  (stored in registry under HKCU)
        // ==================================================================

        private static Guid LoadOrCreateInstallId()
        {
            // Any registry failure falls back to a new GUID that is not stored, so the id stays
            // stable only for this process through the cache in GetOrCreateInstallId.
            try
            {
                string regPath = @"Software\Autodesk\InventorConfig\PropertyExtensions";
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(regPath, writable: true)
                                        ?? Registry.CurrentUser.CreateSubKey(regPath, writable: true);

                // A stored value that is missing or not a valid GUID is replaced by a new one,
                // which overwrites the old value.
                string? existingId = key?.GetValue("WorkspaceId") as string;
                if (existingId != null && Guid.TryParse(existingId, out Guid parsed))
                    return parsed;

                Guid newId = Guid.NewGuid();
                // If the key could be neither opened nor created, key is null and the new id is
                // returned without being persisted.
                key?.SetValue("WorkspaceId", newId.ToString(), RegistryValueKind.String);
                return newId;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("LicenseHelper", "Install ID registry access failed; using transient GUID.", ex);
                return Guid.NewGuid();
            }
        }

        /// <summary>
        /// Creating behaviour like GetOrCreateTrialStartDate, except that the fallback is always
        /// today's UTC date and ignores the cache.
        /// </summary>
        private static DateTime LoadOrCreateTrialStartDate()
        {
            if (TryLoadOrCreateTrialStartDate(createWhenMissing: true, out DateTime trialStartDate))
            {
                s_trialStartDate = trialStartDate;
                return trialStartDate;
            }

            return DateTime.UtcNow.Date;
        }

        /// <summary>
        /// Reseller takes precedence over Donation. Any other list, including an empty one, counts
        /// as Licensed. For example, ["Donation","Reseller"] gives Reseller.
        /// </summary>
        private static AddonWorkingState GetEntitledWorkingState(IReadOnlyList<string> modules)
        {
            if (ContainsModule(modules, ResellerModuleName))
            {
                return AddonWorkingState.Reseller;
            }

            if (ContainsModule(modules, DonationModuleName))
            {
                return AddonWorkingState.Donation;
            }

            return AddonWorkingState.Licensed;
        }

        /// <summary>
        /// A null list contains nothing. The scan stops at the first case-insensitive match.
        /// </summary>
        private static bool ContainsModule(IReadOnlyList<string>? modules, string moduleName)
        {
            if (modules == null)
            {
                return false;
            }

            foreach (string module in modules)
            {
                if (string.Equals(module, moduleName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive, so a list that already has "ilogic" does not gain a second "iLogic".
        /// </summary>
        private static void AddModuleIfMissing(List<string> modules, string moduleName)
        {
            if (!ContainsModule(modules, moduleName))
            {
                modules.Add(moduleName);
            }
        }

        /// <summary>
        /// Reads every location, keeps the earliest date, and repairs disagreement. A trial
        /// therefore restarts only if every location is cleared.
        /// </summary>
        private static bool TryLoadOrCreateTrialStartDate(bool createWhenMissing, out DateTime trialStartDate)
        {
            trialStartDate = default;

            List<DateTime> existingDates = new List<DateTime>(s_trialStartLocations.Length);
            bool hasOrphanedLegacyMarker = false;

            foreach ((string Path, string Name) location in s_trialStartLocations)
            {
                string path = location.Path;
                string valueName = location.Name;
                try
                {
                    using RegistryKey? key = Registry.CurrentUser.OpenSubKey(path, writable: false);
                    // An absent key, an absent value and an unparseable value all count as an
                    // orphaned marker, which later triggers a rewrite of every location.
                    if (TryReadTrialStartDate(key, valueName, out DateTime recordedTrialStartDate))
                    {
                        existingDates.Add(recordedTrialStartDate.Date);
                    }
                    else
                    {
                        hasOrphanedLegacyMarker = true;
                    }
                }
                catch (Exception ex)
                {
                    hasOrphanedLegacyMarker = true;
                    PropertyToolsLog.Write("LicenseHelper", $"Trial start date registry read failed for HKCU\\{path}\\{valueName}.", ex);
                }
            }

            if (existingDates.Count > 0)
            {
                // The earliest date wins. For example, if one location holds day 5 and the other
                // holds day 9, or is empty, day 5 is returned and written to both locations.
                trialStartDate = existingDates.Min();
                DateTime selectedTrialStartDate = trialStartDate;
                // The rewrite happens only when something is out of step, so the common case of
                // two matching dates does not write to the registry.
                if (hasOrphanedLegacyMarker || existingDates.Any(date => date != selectedTrialStartDate))
                {
                    WriteTrialStartDateToAllLocations(selectedTrialStartDate, "Trial start date synchronized");
                }

                return true;
            }

            // Leaves trialStartDate at default and reports false, so GetRecordedTrialStartDate can
            // return its cache or null.
            if (!createWhenMissing)
            {
                return false;
            }

            // A fresh trial starts on today's UTC date and is written to every location at once.
            trialStartDate = DateTime.UtcNow.Date;
            WriteTrialStartDateToAllLocations(trialStartDate, "Trial start date created");
            return true;
        }

        private static bool TryReadTrialStartDate(RegistryKey? key, string valueName, out DateTime trialStartDate)
        {
            // A value stored with any other registry type, or with another text format, reads as
            // missing.
            string? storedValue = key?.GetValue(valueName) as string;
            if (storedValue != null &&
                DateTime.TryParseExact(storedValue, "yyyy-MM-dd",
                    null, System.Globalization.DateTimeStyles.None, out trialStartDate))
            {
                return true;
            }

            trialStartDate = default;
            return false;
        }

        private static void WriteTrialStartDateToAllLocations(DateTime trialStartDate, string logPrefix)
        {
            string storedValue = trialStartDate.Date.ToString("yyyy-MM-dd");
            // Each location is written independently; a failure is logged and does not stop the
            // other writes.
            foreach ((string Path, string Name) location in s_trialStartLocations)
            {
                string path = location.Path;
                string valueName = location.Name;
                try
                {
                    using RegistryKey? key = Registry.CurrentUser.OpenSubKey(path, writable: true)
                                            ?? Registry.CurrentUser.CreateSubKey(path, writable: true);
                    key?.SetValue(valueName, storedValue, RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("LicenseHelper", $"{logPrefix} write failed for HKCU\\{path}\\{valueName}.", ex);
                }
            }

            // The cache is updated even if every registry write failed, so this process still sees
            // the chosen date.
            s_trialStartDate = trialStartDate.Date;
            PropertyToolsLog.Write("LicenseHelper", $"{logPrefix}: {storedValue}");
        }

        /// <summary>
        /// Must be called before LoadLicense for the max_inventor_year cap to take effect; a value
        /// of 0 leaves the cap disabled.
        /// </summary>
        internal static void SetInventorReleaseYear(int year)
        {
            s_inventorReleaseYear = year;
        }
        /// <summary>
        /// Zero until set; ValidateLicenseCore then skips the version cap.
        /// </summary>
        private static int s_inventorReleaseYear;

        /// <summary>
        /// Holds the last date read or written by the trial helpers. It is returned as a fallback
        /// when the registry yields nothing.
        /// </summary>
        private static DateTime? s_trialStartDate;
        /// <summary>
        /// Null until GetOrCreateInstallId first runs; after that it stays fixed for the process
        /// lifetime.
        /// </summary>
        private static Guid? s_installId;

        // ==================================================================
        //  Mutable state caches
        // ==================================================================

        private static LicenseInfo s_lastLoadedLicense = new LicenseInfo();
        /// <summary>
        /// Remains the reported message until the first LoadLicense or validation call replaces it.
        /// </summary>
        private static string s_lastDiagnosticMsg = "License not yet checked.";

        /// <summary>
        /// Only the grace-trial fields are cleared; the other trial counters are set by
        /// DetermineWorkingState itself.
        /// </summary>
        private static void ResetTrialRuntimeState()
        {
            IsGraceTrial = false;
            GraceTrialDaysRemaining = -1;
        }

        /// <summary>
        /// The first location shares its registry key with the install id. The trial helpers read
        /// every entry and take the minimum, so entry order does not change the chosen date.
        /// </summary>
        private static readonly (string Path, string Name)[] s_trialStartLocations =
        {
            (@"Software\Autodesk\InventorConfig\PropertyExtensions", "TrialStartDate"),

            // A second, older location for the same trial start date. Both are
            // read and kept in sync so an existing trial is not restarted.
            (@"Software\InvProp\Extensions", "Start")
        };

        // ==================================================================
        //  License file discovery  (by suffix .lic, case-insensitive)
        // ==================================================================

        private static IEnumerable<string> FindLicenseFiles(string? directory)
        {
            // Returns an empty sequence for a null, blank or nonexistent directory rather than
            // throwing, and searches only the top level.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return Enumerable.Empty<string>();

            return Directory.GetFiles(directory, "*.lic", SearchOption.TopDirectoryOnly);
        }
    }

    /// <summary>
    /// The mode the add-in runs in, as the licence entitles it.
    /// </summary>
    internal enum AddonWorkingState
    {
        /// <summary>
        /// The first member and therefore the enum's default value; CurrentWorkingState starts
        /// here.
        /// </summary>
        Freeware,
        Donation,
        Reseller,
        /// <summary>
        /// The state of an Active licence that lists neither Reseller nor Donation, including one
        /// with no modules at all.
        /// </summary>
        Licensed
    }
}
