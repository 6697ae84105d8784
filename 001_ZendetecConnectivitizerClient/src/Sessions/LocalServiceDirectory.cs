using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Security;

namespace Zendetec.Connectivitizer.Client.Sessions;

/// <summary>
/// Where a service request leads: the local target, or the code it is refused with.
/// </summary>
public sealed record ServiceLookup(string? Host, int Port, string? ErrorCode)
{
    public static ServiceLookup Refused(string errorCode) => new(null, 0, errorCode);
}

/// <summary>
/// The services this device serves, each with its allow list. Without a list every peer that got
/// through the handshake (a pinned identity or a holder of one of the device's shared keys) may
/// call it; a list names identity fingerprints and key:&lt;name&gt; entries.
/// </summary>
public sealed class LocalServiceDirectory : IServiceDirectory
{
    private readonly Dictionary<string, (string Host, int Port, IReadOnlyList<string>? Allow)> _services = new(StringComparer.Ordinal);

    public void Add(string name, string host, int port, IEnumerable<string>? allow) =>
        _services[name] = (host, port, allow?.ToList());

    public ServiceLookup Resolve(string service, PeerIdentity peer)
    {
        if (!_services.TryGetValue(service, out var entry))
            return ServiceLookup.Refused("SERVICE_NOT_EXPOSED");
        return entry.Allow is null || entry.Allow.Any(allowed => Allows(allowed, peer))
            ? new ServiceLookup(entry.Host, entry.Port, null)
            : ServiceLookup.Refused("FORBIDDEN");
    }

    // A shared-key peer's fingerprint is "key:<name>"; key names compare without case, as they are
    // stored.
    private static bool Allows(string allowed, PeerIdentity peer) =>
        allowed.StartsWith("key:", StringComparison.Ordinal)
            ? string.Equals(allowed, peer.Fingerprint, StringComparison.OrdinalIgnoreCase)
            : Fingerprints.TryNormalize(allowed, out var fingerprint) && fingerprint == peer.Fingerprint;
}
