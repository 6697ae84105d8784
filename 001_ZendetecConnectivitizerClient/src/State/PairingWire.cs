using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.State;

/// <summary>
/// Wire types for the pairing exchange: the inviter mints an invitation and
/// the invitee answers with a response.
/// </summary>
internal sealed record PairingInvitation
{
    /// <summary>
    /// These JSON names are shared with the other machine, so renaming one breaks the exchange.
    /// </summary>
    [JsonPropertyName("peer")]
    public required string Peer { get; init; }

    [JsonPropertyName("fp")]
    public required string Fingerprint { get; init; }

    [JsonPropertyName("k")]
    public required string Secret { get; init; }
}

internal sealed record PairingResponse
{
    [JsonPropertyName("peer")]
    public required string Peer { get; init; }

    [JsonPropertyName("fp")]
    public required string Fingerprint { get; init; }

    /// <summary>
    /// The invitee's authentication code, sent in place of the invitation's secret.
    /// </summary>
    [JsonPropertyName("mac")]
    public required string Mac { get; init; }
}
