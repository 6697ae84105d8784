using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Header of the compact JWS that carries a session grant; the platform signs with ES256 under
/// the key named by "kid".
/// </summary>
public sealed record JwsHeader
{
    [JsonPropertyName("alg")] public required string Algorithm { get; init; }
    [JsonPropertyName("kid")] public string? KeyId { get; init; }
    [JsonPropertyName("typ")] public string? Type { get; init; }
}

/// <summary>
/// One end of a granted session. The initiator's id is absent when the platform's gateway opens
/// the session.
/// </summary>
public sealed record GrantParty
{
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("fp")] public string? Fingerprint { get; init; }
}

/// <summary>
/// Payload of the signed grant token: who may talk to whom, over which modes, until when.
/// </summary>
public sealed record SessionGrant
{
    [JsonPropertyName("sid")] public required string SessionId { get; init; }
    /// <summary>
    /// "cz-agent" for the device end, "cz-client" for the initiator.
    /// </summary>
    [JsonPropertyName("aud")] public string[] Audience { get; init; } = [];
    [JsonPropertyName("device")] public required GrantParty Device { get; init; }
    [JsonPropertyName("initiator")] public required GrantParty Initiator { get; init; }
    /// <summary>
    /// "tls13" or "shared-key".
    /// </summary>
    [JsonPropertyName("e2e")] public required string E2eMethod { get; init; }
    /// <summary>
    /// Any of "direct", "e2e-relay" and "compatibility".
    /// </summary>
    [JsonPropertyName("modes")] public required string[] Modes { get; init; }
    [JsonPropertyName("relay")] public string? RelayUrl { get; init; }
    [JsonPropertyName("services")] public string[] Services { get; init; } = [];
    /// <summary>
    /// Unix seconds; the session lease ends here unless a renewed grant extends it.
    /// </summary>
    [JsonPropertyName("exp")] public required long ExpiresAt { get; init; }
}
