using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Platform;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Client.State;
using Zendetec.Connectivitizer.Client.Transport;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client;

/// <summary>
/// Configuration for a <see cref="ConnectivitizerClient"/>. SharedKeys are
/// shared secrets for Noise static key authentication, indexed by key_id.
/// </summary>
public sealed class ConnectivitizerClientOptions
{
    /// <summary>API key presented to the platform API.</summary>
    public string? ApiKey { get; init; }

    /// <summary>
    /// External token source for platforms that already provide signed WSP session
    /// tokens. The returned token is used as the signaling bearer.
    /// </summary>
    public Func<CancellationToken, Task<TokenResponse>>? TokenProvider { get; init; }

    /// <summary>
    /// Base URL of the platform API. Defaults to <see cref="ConnectivitizerDefaults.ApiUrl"/>.
    /// </summary>
    public Uri ApiUrl { get; init; } = ConnectivitizerDefaults.ApiUrl;

    /// <summary>
    /// Stable endpoint identity.
    /// </summary>
    public EndpointIdentity? Identity { get; init; }

    /// <summary>Whether peers introduced by the platform are accepted.</summary>
    public bool AllowPlatformIntroducedPeers { get; init; }

    /// <summary>Connection modes.</summary>
    public string[]? Modes { get; }

    /// <summary>Trust store persisted between runs. Defaults to an empty store.</summary>
    public TrustStore Trust { get; init; } = new();

    /// <summary>
    /// Local opaque direct transports to enable. Defaults to all transports.
    /// Set <see cref="DirectTransports.None"/> for cloud relay only.
    /// </summary>
    public DirectTransports DirectTransports { get; init; } = DirectTransports.All;

    /// <summary>Additional inline direct endpoints in <c>IP:PORT</c> form.</summary>
    public IReadOnlyList<string> PublicTcpEndpoints { get; init; } = Array.Empty<string>();

    /// <summary>Disable native STUN candidate discovery. Relay remains available.</summary>
    public bool DisableDirect { get; init; }

    /// <summary>Public STUN servers used for native reflexive UDP candidate discovery.</summary>
    public IReadOnlyList<string> StunServers { get; init; } = Array.Empty<string>();

    /// <summary>Whether local loopback addresses should be surfaced as UDP candidates.</summary>
    public bool IncludeLoopbackCandidates { get; init; }

    /// <summary>Process-owned TCP listener used for inline direct endpoint advertisement.</summary>
    internal TcpDirectListener? TcpListener { get; init; }

    /// <summary>Convenience port for the process-owned TCP listener.</summary>
    public int TcpListenPort { get; init; }

    /// <summary>
    /// Optional shared secrets corresponding to the key_ids the gateway will use.
    /// </summary>
    public IReadOnlyList<SharedKey> SharedKeys { get; init; } = Array.Empty<SharedKey>();

    /// <summary>gateway_access_secret; not exposed to managed consumers.</summary>
    internal string? GatewaySecret { get; }

    /// <summary>Factory for per-session signaling transports.</summary>
    internal Func<CancellationToken, Task<SignalingClient>>? Signaling { get; init; }

    /// <summary>Invoked once the tunnel is up so the embedder can bring up its own stack.</summary>
    internal Action<string>? Opened { get; init; }

    /// <summary>Diagnostic log sink.</summary>
    internal Action<string>? Log { get; init; }

    /// <summary>HTTP client used for the control plane.</summary>
    public HttpClient? HttpClient { get; init; }

    /// <summary>Random source for reconnect jitter.</summary>
    internal Func<double>? Random { get; }

    /// <summary>Delay primitive for the reconnect loop.</summary>
    internal Func<TimeSpan, CancellationToken, Task>? Delay { get; }

    /// <summary>Clock for the reconnect schedule.</summary>
    internal TimeProvider? Time { get; }
}
