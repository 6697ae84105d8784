/*
 * Accepts a peer only when its certificate fingerprint appears in a set built once in the
 * constructor, and gives every accepted peer the same configured trust level.
 */
using System.Security.Cryptography.X509Certificates;
using Zendetec.Connectivitizer.Client.Identity;

namespace Zendetec.Connectivitizer.Client.Security;

/// <summary>
/// Accepts peers whose fingerprint is listed locally, with no provisioning server involved.
/// </summary>
public sealed class PinnedPeerVerifier : IPeerVerifier
{
    private readonly HashSet<string> _fingerprints;
    private readonly TrustLevel _trust;

    public PinnedPeerVerifier(IEnumerable<string> fingerprints, TrustLevel trust = TrustLevel.LocalPinned)
    {
        ArgumentNullException.ThrowIfNull(fingerprints);

        // Ordinal comparison suits entries already normalized; the fingerprint given to Verify is
        // compared as it arrives.
        _fingerprints = new HashSet<string>(StringComparer.Ordinal);
        foreach (string raw in fingerprints)
        {
            // A single invalid entry makes the whole constructor throw. Duplicates collapse into
            // one entry.
            if (!Fingerprints.TryNormalize(raw, out string? fingerprint))
            {
                throw new ArgumentException($"'{raw}' is not a valid identity fingerprint.", nameof(fingerprints));
            }

            _fingerprints.Add(fingerprint);
        }

        _trust = trust;
    }

    public PeerVerdict Verify(X509Certificate2 certificate, string fingerprint)
    {
        // An empty set reports missing trust rather than an untrusted peer.
        if (_fingerprints.Count == 0)
        {
            return PeerVerdict.Reject("E2E_TRUST_MISSING");
        }

        return _fingerprints.Contains(fingerprint) ? PeerVerdict.Accept(_trust) : PeerVerdict.Reject("E2E_PEER_UNTRUSTED");
    }
}
