using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Request body for <c>POST /api/connect/v1/link-token</c>, sent repeatedly while polling, carrying
/// the DeviceCode from the start response.
/// </summary>
public sealed record LinkTokenRequest
{
    [JsonPropertyName("deviceCode")]
    public required string DeviceCode { get; init; }

    /// <summary>URI scheme the client will later redeem the token through.</summary>
    [JsonPropertyName("redirectScheme")]
    public string? RedirectScheme { get; init; }

    /// <summary>Optional client identifier (e.g. "hueconnect").</summary>
    [JsonPropertyName("client")]
    public string? Client { get; init; }

    /// <summary>Requested workspace scopes. Omit for full access.</summary>
    [JsonPropertyName("scopes")]
    public IReadOnlyList<string>? Scopes { get; init; }

    /// <summary>Serializes this instance to JSON through ProtocolJsonContext.</summary>
    /// <returns>The JSON representation as a UTF-8 encoded string.</returns>
    public string ToJson() => JsonSerializer.Serialize(this, ProtocolJsonContext.Default.LinkTokenRequest);
}
