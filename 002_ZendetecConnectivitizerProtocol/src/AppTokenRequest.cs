using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Body of <c>POST /api/connect/v1/app-token</c>.
/// </summary>
public sealed record AppTokenRequest
{
    /// <summary>Workspace id used by the tenant agent for every BridgeV2 request.</summary>
    [JsonPropertyName("workspaceId")]
    public required string WorkspaceId { get; init; }

    /// <summary>Client identifier, for example <c>hueconnect</c>.</summary>
    [JsonPropertyName("client")]
    public required string Client { get; init; }
}
