using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Request body for <c>POST /api/connect/v1/link-token</c>.
/// </summary>
public sealed record LinkTokenRequest
{
    /// <summary>URI scheme the client will later redeem the token through.</summary>
    [JsonPropertyName("redirectScheme")]
    public required string RedirectScheme { get; init; }

    /// <summary>Optional client identifier (e.g. "hueconnect").</summary>
    [JsonPropertyName("client")]
    public string? Client { get; init; }

    /// <summary>Requested workspace scopes. Omit for full access.</summary>
    [JsonPropertyName("scopes")]
    public IReadOnlyList<string>? Scopes { get; init; }

    /// <summary>Serializes this instance to JSON using the protocol serializer options.</summary>
    /// <returns>The JSON representation as a UTF-8 encoded string.</returns>
    public string ToJson() => JsonSerializer.Serialize(this, ProtocolJson.SerializerOptions);
}
