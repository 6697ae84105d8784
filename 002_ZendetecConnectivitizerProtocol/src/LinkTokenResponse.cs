using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Response of <c>POST /api/connect/v1/link-token</c>.
/// </summary>
public sealed record LinkTokenResponse
{
    /// <summary>Status of the callback token, e.g. connectCreated.</summary>
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>The newly created Hue Connect API key.</summary>
    [JsonPropertyName("apiKey")]
    public string? ApiKey { get; init; }

    /// <summary>Workspace the API key belongs to.</summary>
    [JsonPropertyName("workspaceId")]
    public string? WorkspaceId { get; init; }

    /// <summary>Workspace display name.</summary>
    [JsonPropertyName("workspaceName")]
    public string? WorkspaceName { get; init; }

    /// <summary>True when library management scopes were granted.</summary>
    [JsonPropertyName("manage")]
    public bool? Manage { get; init; }

    /// <summary>Expiry of the issued API key.</summary>
    [JsonPropertyName("expiresAt")]
    public DateTime? ExpiresAt { get; init; }

    /// <summary>Identifier of the stored API key credential.</summary>
    [JsonPropertyName("credentialId")]
    public string? CredentialId { get; init; }

    /// <summary>Client identifier the token was issued for.</summary>
    [JsonPropertyName("client")]
    public string? Client { get; init; }
}
