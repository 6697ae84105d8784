using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.State;

/// <summary>
/// One locally provided service.
/// </summary>
public sealed record ServiceEntry
{
    /// <summary>Service name, unique on this device.</summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>Local target, <c>host:port</c>.</summary>
    [JsonPropertyName("target")]
    public required string Target { get; init; }

    /// <summary>Local transport; tcp, or tcpws for a WebSocket listener.</summary>
    [JsonPropertyName("protocol")]
    public string Protocol { get; init; } = "tcp";

    /// <summary>Device names permitted to call the service; one wildcard allows every device.</summary>
    [JsonPropertyName("allow")]
    public List<string>? Allow { get; init; }

    /// <summary>Compatibility mode: stream bytes, speak no protocol.</summary>
    [JsonPropertyName("compatibility")]
    public bool Compatibility { get; init; }
}
