using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// First text frame an endpoint sends on a relay tunnel socket.
/// </summary>
public sealed record TunnelAttach
{
    [JsonPropertyName("v")] public required int Version { get; init; }
}

/// <summary>
/// A typed relay control message; Payload is read once Type says what it holds.
/// </summary>
public sealed record Envelope
{
    [JsonPropertyName("t")] public required string Type { get; init; }
    [JsonPropertyName("d")] public JsonElement Payload { get; init; }
}

public sealed record TunnelAccepted
{
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("error")] public string? ErrorCode { get; init; }
}

public static class MessageTypes
{
    public const string TunnelResponse = "tunnel.response";
}

public static class PathStatus
{
    public const string Ok = "ok";
}

public static class ProtocolLimits
{
    /// <summary>
    /// The relay channel that carries tunnel bytes.
    /// </summary>
    public const string ChannelTunnel = "tunnel";
}

public static class ProtocolVersion
{
    public const int Current = 1;
}

/// <summary>
/// WebSocket close statuses of the relay, in the application range (4000 and above).
/// </summary>
public static class RelayCloseCodes
{
    public const int PathRefused = 4003;
}

public static class PathErrorCodes
{
    public const string PathRefused = "PATH_REFUSED";
}
