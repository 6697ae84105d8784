using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Body of <c>POST /api/connect/v1/app-token</c> on success.
/// </summary>
public sealed record TokenResponse
{
    /// <summary>Bearer token, opaque.</summary>
    [JsonPropertyName("accessToken")]
    public required string AccessToken { get; init; }

    /// <summary>Token lifetime in seconds.</summary>
    [JsonPropertyName("expiresIn")]
    public required int ExpiresIn { get; init; }

    /// <summary>Always <c>agent</c> in v1.</summary>
    [JsonPropertyName("endpointType")]
    public required string EndpointType { get; init; }

    /// <summary>Canonical agent endpoint id, e.g. <c>agent:workspace:mob-ae8d9689</c>.</summary>
    [JsonPropertyName("endpointId")]
    public required string EndpointId { get; init; }

    /// <summary>Workspace id from the request echoed back.</summary>
    [JsonPropertyName("workspaceId")]
    public required string WorkspaceId { get; init; }

    /// <summary>Unix seconds at which the broker issued the token. Optional.</summary>
    [JsonPropertyName("serverTime")]
    public long? ServerTime { get; init; }

    /// <summary>Server-derived slug for this app instance. Optional.</summary>
    [JsonPropertyName("slug")]
    public string? Slug { get; init; }
}
