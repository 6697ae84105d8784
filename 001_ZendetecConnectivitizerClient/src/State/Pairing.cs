using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zendetec.Connectivitizer.Client.Identity;

namespace Zendetec.Connectivitizer.Client.State;

/// <summary>
/// In-person pairing: each side exchanges the fingerprint of its own identity validated by a
/// shared secret—no peer is contacted—so trust in the other identity ends up <i>bidirectional</i> while
/// hand-copying the fingerprint would only grant it in one direction (protocol.md, section 2:
/// trust does not imply mutual knowledge). The invitation travels in one direction (in person or through an
/// out-of-band channel); the response, signed by the same secret, confirms that the pinning side
/// itself received the invitation: whoever does not know the secret can neither make
/// it pin another identity nor open its own pin.
/// </summary>
public static class Pairing
{
    private const string InvitationPrefix = "czp1.";
    private const string ResponsePrefix = "czr1.";

    /// <summary>Lifetime of an invitation: from production to use (protocol.md, section 2).</summary>
    public static readonly TimeSpan InvitationLifetime = TimeSpan.FromMinutes(30);

    /// <summary>Creates an invitation and registers its secret as pending; the
    /// response is accepted only until <see cref="InvitationLifetime"/> elapses.</summary>
    /// <remarks>The secret is 256 bits from the system's generator; expired pending
    /// invitations are dropped when a new one is created.</remarks>
    public static string CreateInvitation(StateDirectory state, EndpointIdentity identity, string ownName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownName);

        // The same 32 bytes are stored pending and embedded in the invitation; whoever holds the
        // invitation can produce a valid response.
        var secret = RandomNumberGenerator.GetBytes(32);

        // Expired entries are pruned only at this point; Complete also ignores them, but keeps
        // them in storage.
        var pending = state.LoadPendingPairings()
            .Where(p => p.CreatedAt + InvitationLifetime > DateTimeOffset.UtcNow).ToList();
        pending.Add(new PendingPairing { Secret = Base64Url.EncodeToString(secret), CreatedAt = DateTimeOffset.UtcNow });
        state.SavePendingPairings(pending);

        var invitation = new PairingInvitation
        {
            Peer = ownName.Trim(),
            Fingerprint = identity.Fingerprint,
            Secret = Base64Url.EncodeToString(secret),
        };
        var payload = JsonSerializer.SerializeToUtf8Bytes(invitation, PairingJsonContext.Default.PairingInvitation);
        return InvitationPrefix + Base64Url.EncodeToString(payload);
    }

    /// <summary>
    /// The responding side: checks the secret, pins the identity of the inviting peer
    /// (as <c>pairing</c>), and produces the response that will close the trust in the other
    /// direction. The name under which it stores that peer may be adjusted afterwards (<paramref name="pinAs"/>)—
    /// it does not affect what the response conveys (its own name and fingerprint).
    /// </summary>
    public static (string Response, TrustedIdentity Pinned) Accept(
        string invitation, EndpointIdentity ownIdentity, string ownName, TrustStore trust, string? pinAs = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownName);

        var parsed = Decode<PairingInvitation>(invitation, InvitationPrefix, PairingJsonContext.Default.PairingInvitation)
            ?? throw new FormatException("This is not a pairing invitation.");
        // The fingerprint is normalized before it is pinned or put into the MAC, so the inviter's
        // stored form has to match this normalized text.
        if (!Fingerprints.TryNormalize(parsed.Fingerprint, out var peerFingerprint) || string.IsNullOrWhiteSpace(parsed.Peer))
            throw new FormatException("The pairing invitation is damaged.");
        byte[] secret;
        try { secret = Base64Url.DecodeFromChars(parsed.Secret); }
        catch (FormatException) { throw new FormatException("The pairing invitation is damaged."); }

        // The inviter is pinned before any response exists; this side takes the invitation on
        // trust, since the secret cannot be checked here.
        var pinned = trust.Pin(peerFingerprint, pinAs ?? parsed.Peer, "pairing");

        var response = new PairingResponse
        {
            Peer = ownName.Trim(),
            Fingerprint = ownIdentity.Fingerprint,
            Mac = Base64Url.EncodeToString(ComputeMac(secret, peerFingerprint, ownIdentity.Fingerprint, ownName.Trim())),
        };
        var payload = JsonSerializer.SerializeToUtf8Bytes(response, PairingJsonContext.Default.PairingResponse);
        return (ResponsePrefix + Base64Url.EncodeToString(payload), pinned);
    }

    /// <summary>
    /// The inviting side: finds the open, unexpired invitation whose secret validates the
    /// response, consumes it, and pins the responding identity (as <c>pairing</c>).
    /// </summary>
    public static TrustedIdentity Complete(string response, StateDirectory state,
        EndpointIdentity ownIdentity, TrustStore trust)
    {
        var parsed = Decode<PairingResponse>(response, ResponsePrefix, PairingJsonContext.Default.PairingResponse)
            ?? throw new FormatException("This is not a pairing response.");
        if (!Fingerprints.TryNormalize(parsed.Fingerprint, out var peerFingerprint) || string.IsNullOrWhiteSpace(parsed.Peer))
            throw new FormatException("The pairing response is damaged.");
        byte[] presented;
        try { presented = Base64Url.DecodeFromChars(parsed.Mac); }
        catch (FormatException) { throw new FormatException("The pairing response is damaged."); }

        var pending = state.LoadPendingPairings();
        // Every unexpired pending secret is tried, so one endpoint can have several invitations
        // open at once.
        var match = pending.FirstOrDefault(p =>
            p.CreatedAt + InvitationLifetime > DateTimeOffset.UtcNow
            && CryptographicOperations.FixedTimeEquals(
                ComputeMac(Base64Url.DecodeFromChars(p.Secret), ownIdentity.Fingerprint, peerFingerprint, parsed.Peer),
                presented));
        if (match is null)
            throw new CryptographicException("The response does not belong to an open invitation of this endpoint (it may have expired or already been used).");

        // The invitation is consumed on first success, so the same response cannot be completed
        // twice.
        pending.Remove(match);
        state.SavePendingPairings(pending);
        return trust.Pin(peerFingerprint, parsed.Peer, "pairing");
    }

    /// <summary>
    /// Invitation under-MAC: the secret covers the fingerprint of the inviting identity together with the
    /// fingerprint and name of the responding one, so that the advertised pair is validated
    /// by someone who received the invitation intact (protocol.md, section 2).
    /// </summary>
    /// <remarks>The payload is the UTF-8 text "cz-pair-v1|{inviter fingerprint}|{responder fingerprint}
    /// |{responder name}". JSON is not suitable: the same
    /// object has several valid serializations (property order, whitespace), and a receipt must not
    /// depend on the client's serialization.</remarks>
    private static byte[] ComputeMac(byte[] secret, string inviterFingerprint, string responderFingerprint, string responderName) =>
        HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(
            $"cz-pair-v1|{inviterFingerprint}|{responderFingerprint}|{responderName}"));

    private static T? Decode<T>(string text, string prefix, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
        where T : class
    {
        text = text.Trim();
        if (!text.StartsWith(prefix, StringComparison.Ordinal)) return null;
        // Base64url text is decoded after the prefix; null is returned both for a wrong prefix and
        // for malformed content, and the callers treat the two the same way.
        try { return JsonSerializer.Deserialize(Base64Url.DecodeFromChars(text.AsSpan(prefix.Length)), typeInfo); }
        // Unreadable input saying nothing else: the command turns it into the appropriate message.
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }
}
