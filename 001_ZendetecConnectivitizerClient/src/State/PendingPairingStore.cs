using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.State;

/// <summary>
/// An outstanding pairing invitation, as stored in the list of pending
/// pairings.
/// </summary>
public sealed record PendingPairing
{
    /// <summary>The shared secret behind the invitation.</summary>
    [JsonPropertyName("secret")]
    public required string Secret { get; init; }

    /// <summary>
    /// Creation time of the invitation, kept with its offset.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public required DateTimeOffset CreatedAt { get; init; }
}

internal sealed record PendingPairingsFile
{
    /// <summary>
    /// Starts empty, so a file without the pending list still reads as no outstanding invitations.
    /// </summary>
    [JsonPropertyName("pending")]
    public List<PendingPairing> Pending { get; init; } = [];
}
