/*
 * Produces and checks public-key fingerprints in the form "sha256:" followed by 64 lowercase hex
 * digits. OfCertificate creates that form, and TryNormalize turns matching input into it, so the
 * two results compare equal with ordinal string comparison.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zendetec.Connectivitizer.Client.Identity;

public static class Fingerprints
{
    public static string OfCertificate(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        // Hashing only the SubjectPublicKeyInfo means two certificates with the same key get the
        // same fingerprint.
        byte[] publicKey = certificate.PublicKey.ExportSubjectPublicKeyInfo();
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(publicKey));
    }

    public static bool TryNormalize(string value, out string fingerprint)
    {
        fingerprint = string.Empty;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string trimmed = value.Trim().ToLowerInvariant();
        if (!trimmed.StartsWith("sha256:", StringComparison.Ordinal))
        {
            return false;
        }

        ReadOnlySpan<char> hex = trimmed.AsSpan("sha256:".Length);
        // Sixty-four hex digits encode the 32-byte SHA-256 hash, so " SHA256:AB…" (64 digits)
        // becomes "sha256:ab…".
        if (hex.Length != 64 || hex.ContainsAnyExcept("0123456789abcdef".AsSpan()))
        {
            return false;
        }

        fingerprint = trimmed;
        return true;
    }
}
