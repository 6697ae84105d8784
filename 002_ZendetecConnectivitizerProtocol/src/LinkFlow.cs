/*
 * Defines the JSON shapes for starting a link: the request names the client, with an optional
 * platform and manage flag, and the response returns user and device codes, two verification URLs,
 * and expiry and interval numbers.
 */
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

public sealed record LinkStartRequest
{
    [JsonPropertyName("client")]
    public required string Client { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("manage")]
    public bool? Manage { get; init; }
}

public sealed record LinkStartResponse
{
    [JsonPropertyName("userCode")]
    public required string UserCode { get; init; }

    [JsonPropertyName("deviceCode")]
    public required string DeviceCode { get; init; }

    [JsonPropertyName("verificationUrl")]
    public required string VerificationUrl { get; init; }

    [JsonPropertyName("verificationUrlComplete")]
    public required string VerificationUrlComplete { get; init; }

    [JsonPropertyName("expiresIn")]
    public required int ExpiresIn { get; init; }

    [JsonPropertyName("interval")]
    public required int Interval { get; init; }
}
