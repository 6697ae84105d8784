using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.State;

/// <summary>
/// This instance's registration with the server.
/// </summary>
public sealed record DeviceRegistration
{
    /// <summary>Server URL of the registration.</summary>
    [JsonPropertyName("apiUrl")]
    public required string ApiUrl { get; init; }

    /// <summary>Device identifier on the server.</summary>
    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    /// <summary>Workspace the device belongs to.</summary>
    [JsonPropertyName("workspaceId")]
    public required string WorkspaceId { get; init; }

    /// <summary>Device name.</summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>Slug form of the name.</summary>
    [JsonPropertyName("slug")]
    public string? Slug { get; init; }

    /// <summary>
    /// The shared device key.
    /// </summary>
    [JsonPropertyName("deviceKey")]
    public string? DeviceKey { get; init; }
}
