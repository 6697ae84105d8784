using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Machine that reported at least one managed service online.
/// </summary>
public sealed record ReachableDevice
{
    /// <summary>Device id.</summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>Device name.</summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>Device slug (the id segment of an agent endpoint id).</summary>
    [JsonPropertyName("slug")]
    public required string Slug { get; init; }

    /// <summary>Optional user-defined device label.</summary>
    [JsonPropertyName("alias")]
    public string? Alias { get; init; }

    /// <summary>True when at least one managed service is online.</summary>
    [JsonPropertyName("online")]
    public required bool Online { get; init; }

    /// <summary>Device capabilities.</summary>
    [JsonPropertyName("capabilities")]
    public string[] Capabilities { get; init; } = [];

    /// <summary>Online service kinds observed for this device.</summary>
    [JsonPropertyName("services")]
    public string[] Services { get; init; } = [];

    /// <summary>True when the device only supports an unsupported library alias mode.</summary>
    [JsonPropertyName("libraryUnsupported")]
    public bool LibraryUnsupported { get; init; }
}
