using System.Net;
using System.Net.Sockets;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>A realized direct path. Disposing it disposes the owner.</summary>
internal sealed record DirectPath(Stream Stream, string PeerAddress, string Transport,
    string DialedCandidate, IAsyncDisposable Owner) : IAsyncDisposable
{
    /// <summary>
    /// Only Owner is disposed here, so the Stream's cleanup depends on what Owner releases.
    /// </summary>
    public ValueTask DisposeAsync() => Owner.DisposeAsync();
}

internal sealed record DirectAttemptOptions
{
    /// STUN servers to query. Empty by default.
    public IReadOnlyList<IPEndPoint> StunServers { get; init; } = Array.Empty<IPEndPoint>();
    /// <summary>
    /// Defaults to false, so loopback addresses are left out unless this is enabled.
    /// </summary>
    public bool IncludeLoopback { get; init; }
    /// <summary>
    /// UDP candidates are on by default, while TCP stays off unless Tcp is set.
    /// </summary>
    public bool Udp { get; init; } = true;
    public bool Tcp { get; init; }
    public TcpDirectListener? TcpListener { get; init; }
    public IReadOnlyList<IPEndPoint> PublicTcpEndpoints { get; init; } = Array.Empty<IPEndPoint>();

    /// Opt-in dynamic srflx discovery.
    public bool PeerReflexive { get; init; }

    /// Optional diagnostic sink.
    public Action<string>? Log { get; init; }

    internal Func<IReadOnlyList<string>, IReadOnlyList<string>>? AnnounceFilter { get; }

    /// The suite-gated PeerReflexive policy for an established grant: true only for
    /// tls13 and shared-key.
    public static bool PeerReflexiveFor(SessionGrant grant)
        => grant.E2eMethod is "tls13" or "shared-key";
}
