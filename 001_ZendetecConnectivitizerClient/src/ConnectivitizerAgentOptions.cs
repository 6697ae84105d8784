using System.Security.Cryptography;
using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Client.State;

namespace Zendetec.Connectivitizer.Client;

/// <summary>
/// Settings for one agent. Signature mode authenticates with AuthKey; setting DeviceKey switches to
/// device-key login instead.
/// </summary>
public sealed class ConnectivitizerAgentOptions
{
	/// <summary>The agent's endpoint id (`end_…`). For a device-key login it is the same value the platform issues.</summary>
	public required string DeviceId { get; init; }

	/// <summary>The endpoint's ECDSA P-256 authentication key (signature mode); omitted in device-key mode.</summary>
	public ECDsa? AuthKey { get; init; }

	/// <summary>A device key (`cz_dk_…`); when set the agent logs in with it instead of signing challenges.</summary>
	public string? DeviceKey { get; init; }

	/// <summary>
	/// Used when the caller supplies no endpoint; AgentHost.Create always sets it from the stored
	/// registration.
	/// </summary>
	public Uri ApiUrl { get; init; } = ConnectivitizerDefaults.ApiUrl;

	/// <summary>The persisted public-key directory; loaded from disk and saved after every pinning. Defaults to an empty in-memory store.</summary>
	public TrustStore Trust { get; init; } = new();

	/// <summary>The shared keys for the agent's workspaces; empty when the grants deliver them.</summary>
	public IReadOnlyList<SharedKey> SharedKeys { get; init; } = Array.Empty<SharedKey>();

	/// <summary>Device name sent only on first login of a device-key agent (display only).</summary>
	public string? DeviceName { get; init; }

	/// <summary>The service catalog (DB/Cache/Capabilities) this agent advertises.</summary>
	public IReadOnlyList<ServiceEntry> Services { get; init; } = Array.Empty<ServiceEntry>();

	/// <summary>
	/// The endpoint's identity device (PlatformAPI.md, chapter "Endpoint identity"): its
	/// ECDSA P-256 signing key for endpoint-signed PeerHellos and optionally a software
	/// TPM 2.0 identity handle for TPM_Quote PeerHellos. Null announces PeerHellos
	/// unsigned (the access listing carries no identity then).
	/// </summary>
	public EndpointIdentity? Identity { get; init; }

	/// <summary>
	/// Whether peers the platform introduced (auto introductions or a platform CONNECT)
	/// may be connected to when they have no public key pinned, announced over no
	/// established key and without an invitation. Authenticated peer conversations keep
	/// working regardless. Per README.md, chapter "Start mit cz", the client CLI defaults
	/// to allowing this (cz has no interactive confirmation at that point); library users
	/// keep the conservative default of false.
	/// </summary>
	public bool AllowPlatformIntroducedPeers { get; init; }

	/// <summary>
	/// Disables the direct path (PeerLinkCore.md, section 3.9) entirely: no probing, no
	/// direct listening, direct hellos advertise relay. For restricted environments and
	/// tests that exercise relay routing alone. Implied by DirectTransports = None.
	/// </summary>
	public bool DisableDirect { get; init; }

	/// <summary>
	/// Which direct transports the agent uses: UDP only, TCP only, or both. A peer uses
	/// the transport with the best observed measurement to that peer whenever direct is
	/// used (PeerLinkCore.md, section 3.8), and direct hellos advertise candidates on
	/// both.
	/// </summary>
	public DirectTransports DirectTransports { get; init; } = DirectTransports.All;

	/// <summary>STUN servers (host:port) for reflexive candidate discovery; none by default.</summary>
	public IReadOnlyList<string>? StunServers { get; init; }

	/// <summary>TCP port peers may dial for direct TCP; 0 listens on an ephemeral port, -1 disables the TCP listener.</summary>
	public int TcpListenPort { get; init; }

	/// <summary>
	/// Extra externally reachable TCP endpoints of the agent (port-forwarded IPv4/IPv6
	/// addresses, DynDNS names), advertised in addition to the automatically discovered
	/// candidates (PeerLinkCore.md, section 3.9.1). Only the operator knows these.
	/// </summary>
	public IReadOnlyList<string> PublicTcpEndpoints { get; init; } = Array.Empty<string>();

	/// <summary>
	/// Whether hellos additionally publish loopback candidates. Off for real deployments.
	/// </summary>
	public bool IncludeLoopbackCandidates { get; }

	/// <summary>
	/// AgentHost.Create fills this with the SDK version; when null the agent gets no version from
	/// here.
	/// </summary>
	public string? AgentVersion { get; init; }

	/// <summary>
	/// Has no init accessor, so it cannot be set through an object initializer.
	/// </summary>
	public HttpClient? HttpClient { get; }

	/// <summary>Optional sink for connection diagnostics; defaults to no logging.</summary>
	public Action<string>? Log { get; init; }

	/// <summary>Random source for the weak-path duplication decision; [0,1) per call.</summary>
	internal Func<double>? Random { get; }

	/// <summary>Delay used while waiting out a (possibly simulated) route path delay.</summary>
	internal Func<TimeSpan, CancellationToken, Task>? Delay { get; }
}
