/*
 * Bundles the settings for one tunnel session into an immutable record that is filled in once
 * through an object initializer. Path, Role, Mode, GrantToken and Grant are required, so an
 * instance cannot be created without them.
 */
using System.IO;
using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Client.Transport;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client.Sessions;

internal sealed record TunnelSessionParameters
{
    public required Stream Path { get; init; }

    public required string Role { get; init; }

    public required string Mode { get; init; }

    public EndpointIdentity? Identity { get; init; }

    public IPeerVerifier? Verifier { get; init; }

    /// <summary>
    /// Defaults to an empty list, so leaving it out gives no keys rather than null.
    /// </summary>
    public IReadOnlyList<SharedKey> SharedKeys { get; init; } = [];

    public string? PeerLabel { get; init; }

    public required string GrantToken { get; init; }

    public required SessionGrant Grant { get; init; }

    public string? DirectFailureReason { get; init; }

    public string? PeerAddress { get; init; }

    public string? LocalCandidatesHash { get; init; }

    public string? RemoteCandidatesHash { get; init; }

    public string? Transport { get; init; }

    public string? DialedCandidate { get; init; }

    public IReadOnlyList<string> LocalTcpCandidates { get; init; } = [];

    public RelayPath? Relay { get; init; }

    /// <summary>
    /// Optional callback that stays null unless the creator sets it, so check it before invoking.
    /// </summary>
    public Func<string, CancellationToken, Task<GrantValidation>>? ValidateRenewedGrant { get; init; }

    public IServiceDirectory? Services { get; init; }

    /// <summary>
    /// Get-only with an initializer, so no initializer can change it and every instance gets a
    /// 30-second grace.
    /// </summary>
    public TimeSpan LeaseGrace { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Likewise fixed to the system clock, because it cannot be replaced through an initializer.
    /// </summary>
    public TimeProvider Time { get; } = TimeProvider.System;
}
