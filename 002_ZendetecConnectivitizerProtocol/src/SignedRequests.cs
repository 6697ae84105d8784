/*
 * Defines two JSON request bodies for getting a token, one keyed by a key and a name, the other by
 * an API key; both may also carry an identity certificate as PEM text, a timestamp and an identity
 * signature.
 */
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

public sealed record DeviceKeyTokenRequest
{
    /// <summary>
    /// Required, so every object initializer that creates this record must set it, as it must set
    /// Name.
    /// </summary>
    [JsonPropertyName("key")]
    public required string Key { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("agentVersion")]
    public string? AgentVersion { get; init; }

    [JsonPropertyName("identityCertificatePem")]
    public string? IdentityCertificatePem { get; init; }

    [JsonPropertyName("timestamp")]
    public long? Timestamp { get; init; }

    [JsonPropertyName("identitySignature")]
    public string? IdentitySignature { get; init; }
}

public sealed record CredentialTokenRequest
{
    [JsonPropertyName("apiKey")]
    public required string ApiKey { get; init; }

    [JsonPropertyName("identityCertificatePem")]
    public string? IdentityCertificatePem { get; init; }

    [JsonPropertyName("timestamp")]
    public long? Timestamp { get; init; }

    [JsonPropertyName("identitySignature")]
    public string? IdentitySignature { get; init; }
}
