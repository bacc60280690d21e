/*
 * Holds a license's fields as immutable properties plus derived flags and aliases; the public
 * constructor yields an Invalid placeholder, and the internal one turns null strings and a null
 * module list into empty values.
 */
using System;
using System.Collections.Generic;
using PropertyTools.Utilities;

namespace PropertyTools.Utilities
{
    public sealed class LicenseInfo
    {
        public string LicenseId { get; }
        public string Customer { get; }
        public DateTime ValidFrom { get; }
        public DateTime ValidUntil { get; }
        public int MaxSeats { get; }
        public IReadOnlyList<string> Modules { get; }
        public string SignerId { get; }
        public string KeyId { get; }
        public LicenseState State { get; }
        public int MaxInventorYear { get; }

        /// <summary>
        /// Only Invalid, the enum's zero value, counts as not valid, so an Expired license reports
        /// both IsValid and IsExpired as true.
        /// </summary>
        public bool IsValid => State != default(LicenseState);
        public bool IsExpired => State == LicenseState.Expired;

        public string Name => Customer;
        public int Count => MaxSeats;

        /// <summary>
        /// An unset ValidUntil (DateTime default) gives 0 for both month and year; a ValidUntil in
        /// March gives 3 for the month.
        /// </summary>
        public int ExpiryMonth => ValidUntil != default ? ValidUntil.Month : 0;
        public int ExpiryYear => ValidUntil != default ? ValidUntil.Year : 0;

        public LicenseInfo()
        {
            State = LicenseState.Invalid;
            Modules = Array.Empty<string>();
            Customer = string.Empty;
            LicenseId = string.Empty;
            SignerId = string.Empty;
            KeyId = string.Empty;
            // ValidFrom and ValidUntil stay at their DateTime default here, so ExpiryMonth and
            // ExpiryYear read 0.
            MaxInventorYear = 0;
        }

        internal LicenseInfo(
            string licenseId,
            string customer,
            DateTime validFrom,
            DateTime validUntil,
            int maxSeats,
            string[] modules,
            string signerId,
            string keyId,
            LicenseState state,
            int maxInventorYear = 0)
        {
            LicenseId = licenseId ?? string.Empty;
            Customer = customer ?? string.Empty;
            ValidFrom = validFrom;
            ValidUntil = validUntil;
            MaxSeats = maxSeats;
            Modules = modules ?? Array.Empty<string>();
            SignerId = signerId ?? string.Empty;
            KeyId = keyId ?? string.Empty;
            State = state;
            MaxInventorYear = maxInventorYear;
        }
    }

    public enum LicenseState
    {
        /// <summary>
        /// IsValid compares against default(LicenseState), so this member has to keep the value
        /// zero.
        /// </summary>
        Invalid = 0,
        Active,
        Expired
    }
}
