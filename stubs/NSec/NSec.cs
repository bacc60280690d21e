// Stand-in for NSec.Cryptography (no .NET Framework build): the Ed25519 members LicenseHelper calls, verified by BouncyCastle.
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NSec.Cryptography
{
    public enum KeyBlobFormat
    {
        RawPublicKey
    }

    public abstract class SignatureAlgorithm
    {
        public static Ed25519 Ed25519 { get; } = new Ed25519();

        internal abstract int PublicKeySize { get; }

        internal abstract int SignatureSize { get; }

        public bool Verify(PublicKey publicKey, byte[] data, byte[] signature)
        {
            if (publicKey == null) throw new ArgumentNullException(nameof(publicKey));
            if (publicKey.Algorithm != this) throw new ArgumentException("The key belongs to another algorithm.", nameof(publicKey));
            return signature != null && signature.Length == SignatureSize && VerifyCore(publicKey.Bytes, data ?? Array.Empty<byte>(), signature);
        }

        private protected abstract bool VerifyCore(byte[] publicKey, byte[] data, byte[] signature);
    }

    public sealed class Ed25519 : SignatureAlgorithm
    {
        internal Ed25519()
        {
        }

        internal override int PublicKeySize => Ed25519PublicKeyParameters.KeySize;

        internal override int SignatureSize => Ed25519PublicKeyParameters.KeySize * 2;

        private protected override bool VerifyCore(byte[] publicKey, byte[] data, byte[] signature)
        {
            Ed25519Signer verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
    }

    public sealed class PublicKey
    {
        private PublicKey(SignatureAlgorithm algorithm, byte[] bytes)
        {
            Algorithm = algorithm;
            Bytes = bytes;
        }

        internal SignatureAlgorithm Algorithm { get; }

        internal byte[] Bytes { get; }

        public static PublicKey Import(SignatureAlgorithm algorithm, byte[] blob, KeyBlobFormat format)
        {
            if (algorithm == null) throw new ArgumentNullException(nameof(algorithm));
            // Any format other than RawPublicKey throws NotSupportedException in this stub, unlike
            // NSec, where an Ed25519 public key can also be imported from other blob formats such
            // as PkixPublicKey.
            if (format != KeyBlobFormat.RawPublicKey) throw new NotSupportedException(format.ToString());
            if (blob == null || blob.Length != algorithm.PublicKeySize) throw new FormatException("The key blob has the wrong size.");
            return new PublicKey(algorithm, (byte[])blob.Clone());
        }
    }
}
