/*
 * Creates or loads an ECDSA P-256 endpoint identity: a certificate, its private key, and the
 * fingerprint, subject name and UTC expiry read from the certificate. Create builds a self-signed
 * certificate with a new key. FromPem loads a certificate and key and checks that they match. Both
 * funnel into the private constructor, which reads the metadata first and then swaps the public
 * certificate for a copy that carries the key. The instance owns both the key and that certificate
 * and releases them together in Dispose.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zendetec.Connectivitizer.Client.Identity;

public sealed class EndpointIdentity : IDisposable
{
    private readonly ECDsa _key;

    /// <summary>
    /// Takes ownership of publicCertificate and key; Fingerprint, Name and NotAfter must be read
    /// before ToTlsUsable, because ToTlsUsable disposes publicCertificate.
    /// </summary>
    private EndpointIdentity(X509Certificate2 publicCertificate, ECDsa key)
    {
        _key = key;
        Fingerprint = Fingerprints.OfCertificate(publicCertificate);
        Name = publicCertificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        NotAfter = publicCertificate.NotAfter.ToUniversalTime();
        Certificate = ToTlsUsable(publicCertificate, key);
    }

    public X509Certificate2 Certificate { get; }
    public string Fingerprint { get; }
    public string Name { get; }
    public DateTime NotAfter { get; }

    public static EndpointIdentity Create(string name, TimeSpan? validity = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The catch disposes the key only on failure; on success the returned identity owns it.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            var distinguishedName = new X500DistinguishedNameBuilder();
            distinguishedName.AddCommonName(name);
            var request = new CertificateRequest(distinguishedName.Build(), key, HashAlgorithmName.SHA256);
            // Marks the certificate as not a CA, with the extension critical; key usage is limited
            // to digital signatures.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection
            {
                new Oid("1.3.6.1.5.5.7.3.1"),
                new Oid("1.3.6.1.5.5.7.3.2")
            }, false));
            var now = DateTimeOffset.UtcNow;
            // notBefore is backdated five minutes, so a peer whose clock runs a little behind
            // still sees the certificate as valid; validity defaults to 365 days.
            using var temporary = request.CreateSelfSigned(now.AddMinutes(-5), now.Add(validity ?? TimeSpan.FromDays(365)));
            // Reloading RawData yields a public-only certificate independent of temporary, which
            // is disposed when this method returns.
            return new EndpointIdentity(X509CertificateLoader.LoadCertificate(temporary.RawData), key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    public static EndpointIdentity FromPem(string certificatePem, string privateKeyPem)
    {
        var publicCertificate = X509Certificate2.CreateFromPem(certificatePem);
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(privateKeyPem);
            using var publicKey = publicCertificate.GetECDsaPublicKey()
                ?? throw new CryptographicException("The certificate does not contain an ECDSA public key.");
            // The key must match the certificate: their SubjectPublicKeyInfo encodings are
            // compared byte for byte. On any failure, both the key and the certificate are
            // disposed.
            if (!publicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo()))
                throw new CryptographicException("The private key does not belong to the certificate.");
            return new EndpointIdentity(publicCertificate, key);
        }
        catch
        {
            key.Dispose();
            publicCertificate.Dispose();
            throw;
        }
    }

    public string ExportCertificatePem() => Certificate.ExportCertificatePem();
    public string ExportPrivateKeyPem() => _key.ExportPkcs8PrivateKeyPem();
    /// <summary>
    /// IEEE P1363 format concatenates fixed-width r and s, so a P-256 signature is always 64 bytes.
    /// </summary>
    public byte[] Sign(ReadOnlySpan<byte> data) => _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    public void Dispose() { Certificate.Dispose(); _key.Dispose(); }

    /// <summary>
    /// Returns a fresh certificate loaded from an unprotected PKCS#12 export of publicCertificate
    /// paired with key, and disposes publicCertificate.
    /// </summary>
    private static X509Certificate2 ToTlsUsable(X509Certificate2 publicCertificate, ECDsa key)
    {
        using (publicCertificate)
        {
            using var certificateWithKey = publicCertificate.CopyWithPrivateKey(key);
            var pkcs12 = certificateWithKey.Export(X509ContentType.Pfx);
            try
            {
                return X509CertificateLoader.LoadPkcs12(pkcs12, null);
            }
            finally
            {
                // The export holds private key bytes, so the array is wiped whether or not loading
                // succeeds.
                CryptographicOperations.ZeroMemory(pkcs12);
            }
        }
    }
}
