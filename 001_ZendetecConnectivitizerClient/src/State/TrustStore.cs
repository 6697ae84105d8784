using System.Text.Json;
using System.Text.Json.Serialization;
using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Security;

namespace Zendetec.Connectivitizer.Client.State;

/// <summary>
/// One pinned identity: a peer's fingerprint under the name it is known by, and where the pin
/// came from ("manual", "pairing" or "platform").
/// </summary>
public sealed record TrustedIdentity
{
    [JsonPropertyName("fingerprint")]
    public required string Fingerprint { get; init; }

    [JsonPropertyName("peer")]
    public required string Peer { get; init; }

    [JsonPropertyName("origin")]
    public required string Origin { get; init; }

    [JsonPropertyName("addedAt")]
    public required DateTimeOffset AddedAt { get; init; }
}

/// <summary>
/// On-disk shape of trust.json; a missing "identities" array reads as an empty list.
/// </summary>
internal sealed record TrustFile
{
    [JsonPropertyName("identities")]
    public List<TrustedIdentity> Identities { get; init; } = [];
}

/// <summary>
/// The identities this endpoint trusts. Opened on a file it saves after every change; created
/// without one it is held in memory only.
/// </summary>
public sealed class TrustStore
{
    private readonly string? _path;
    private readonly Lock _gate = new();
    private readonly List<TrustedIdentity> _identities = [];

    public TrustStore()
    {
    }

    public TrustStore(string path)
    {
        _path = path;
        if (File.Exists(path))
            _identities.AddRange(JsonSerializer.Deserialize(File.ReadAllBytes(path), ClientJsonContext.Default.TrustFile)?.Identities ?? []);
    }

    public IReadOnlyList<TrustedIdentity> Identities
    {
        get { using (_gate.EnterScope()) return [.. _identities]; }
    }

    /// <summary>
    /// Pins a fingerprint for a peer; pinning the same pair again keeps the first pin.
    /// </summary>
    public TrustedIdentity Pin(string fingerprint, string peer, string introducedBy)
    {
        var normalized = Normalize(fingerprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(peer);
        using (_gate.EnterScope())
        {
            var existing = _identities.FirstOrDefault(i => i.Fingerprint == normalized && SamePeer(i.Peer, peer.Trim()));
            if (existing is not null)
                return existing;
            var pinned = new TrustedIdentity { Fingerprint = normalized, Peer = peer.Trim(), Origin = introducedBy, AddedAt = DateTimeOffset.UtcNow };
            _identities.Add(pinned);
            Save();
            return pinned;
        }
    }

    /// <summary>
    /// Removes the pins of a fingerprint, only those for one peer when it is named.
    /// </summary>
    public bool Remove(string fingerprint, string? peer = null)
    {
        var normalized = Normalize(fingerprint);
        using (_gate.EnterScope())
        {
            var removed = _identities.RemoveAll(i => i.Fingerprint == normalized && (peer is null || SamePeer(i.Peer, peer.Trim())));
            if (removed > 0)
                Save();
            return removed > 0;
        }
    }

    public bool IsPinned(string fingerprint) =>
        Fingerprints.TryNormalize(fingerprint, out var normalized) && Identities.Any(i => i.Fingerprint == normalized);

    /// <summary>
    /// Accepts only the identities pinned under one of the peer's names.
    /// </summary>
    public IPeerVerifier VerifierForPeer(IEnumerable<string> names)
    {
        var known = names.ToList();
        return VerifierFor(Identities.Where(i => known.Any(name => SamePeer(i.Peer, name))).ToList());
    }

    /// <summary>
    /// Accepts any pinned identity, whoever it is pinned for: the device side, which learns who calls
    /// only from the handshake.
    /// </summary>
    public IPeerVerifier VerifierForAnyPinned() => VerifierFor(Identities);

    // Pins the platform introduced are trusted at that lower level only when nothing else vouches.
    private static PinnedPeerVerifier VerifierFor(IReadOnlyList<TrustedIdentity> pins) =>
        new(pins.Select(i => i.Fingerprint),
            pins.Count > 0 && pins.All(i => i.Origin == "platform") ? TrustLevel.PlatformIntroduced : TrustLevel.LocalPinned);

    private static bool SamePeer(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string fingerprint) =>
        Fingerprints.TryNormalize(fingerprint, out var normalized)
            ? normalized
            : throw new ArgumentException($"'{fingerprint}' is not an identity fingerprint (sha256:<64 hex digits>).");

    private void Save()
    {
        if (_path is not null)
            File.WriteAllText(_path, JsonSerializer.Serialize(new TrustFile { Identities = _identities }, ClientJsonContext.Default.TrustFile));
    }
}
