using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Zendetec.Connectivitizer.Client.Security;

/// <summary>
/// The answer a <see cref="IPeerVerifier"/> gives about a peer, reduced to the two things
/// the channel needs to act on: whether the peer is accepted, and at which <paramref name="Trust"/> level.
/// <see cref="TrustLevel.None"/> always accompanies a rejection.
/// </summary>
public readonly record struct PeerVerdict(bool Accepted, TrustLevel Trust, string? ErrorCode)
{
    /// <summary>
    /// Only accepting verdicts carry a trust level; the error code is always null here.
    /// </summary>
    public static PeerVerdict Accept(TrustLevel trust) => new(true, trust, null);

    /// <summary>
    /// A rejection always pairs with TrustLevel.None, so callers can test Accepted alone.
    /// </summary>
    public static PeerVerdict Reject(string errorCode) => new(false, TrustLevel.None, errorCode);
}
