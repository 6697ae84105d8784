/*
 * Defines the JSON messages of a signaling protocol. Each message travels in a SignalEnvelope
 * whose Type names the payload and whose Data carries that payload as raw JSON, to be deserialized
 * into one of the records below (hello, welcome, service sync, connect request). Id and ReplyTo
 * let a reply point back at an earlier message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

// Generic envelope (transport)
public sealed record SignalEnvelope
{
    [JsonPropertyName("t")] public required string Type { get; init; }
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("re")] public string? ReplyTo { get; init; }
    /// <summary>
    /// Data is a nullable JsonElement, so a message without a payload can omit "d" entirely.
    /// </summary>
    [JsonPropertyName("d")] public JsonElement? Data { get; init; }
}

// Hello: client/agent identify
public sealed record ServiceDeclaration
{
    [JsonPropertyName("name")] public required string Name { get; init; }
    /// <summary>
    /// When "protocol" is absent from incoming JSON, the initializer leaves it as "tcp".
    /// </summary>
    [JsonPropertyName("protocol")] public string Protocol { get; init; } = "tcp";
    [JsonPropertyName("compat")] public bool Compatibility { get; init; }
}

public sealed record SignalHello
{
    /// <summary>
    /// Because Capabilities is required, a hello without "caps" fails deserialization instead of
    /// yielding a null array.
    /// </summary>
    [JsonPropertyName("caps")] public required string[] Capabilities { get; init; }
    [JsonPropertyName("fp")] public string? Fingerprint { get; init; }
    [JsonPropertyName("agentVersion")] public string? AgentVersion { get; init; }
    [JsonPropertyName("platform")] public string? Platform { get; init; }
    [JsonPropertyName("services")] public ServiceDeclaration[]? Services { get; init; }
}

// Welcome: server acks hello, gives session info
public sealed record SignalWelcome
{
    [JsonPropertyName("endpointType")] public required string EndpointType { get; init; }
    [JsonPropertyName("endpointId")] public required string EndpointId { get; init; }
    [JsonPropertyName("workspaceId")] public required string WorkspaceId { get; init; }
    /// <summary>
    /// If the server omits these keys, the welcome falls back to a 25-second heartbeat and an empty
    /// STUN list.
    /// </summary>
    [JsonPropertyName("heartbeatSeconds")] public int HeartbeatSeconds { get; init; } = 25;
    [JsonPropertyName("stunServers")] public string[] StunServers { get; init; } = [];
    [JsonPropertyName("serverTime")] public long? ServerTime { get; init; }
    [JsonPropertyName("grantKeys")] public string[]? GrantKeys { get; init; }
}

// Service discovery sync (post-hello declared, or re-sync later)
public sealed record SignalServicesSync
{
    /// <summary>
    /// Services is required here, while it is optional in the hello.
    /// </summary>
    [JsonPropertyName("services")] public required ServiceDeclaration[] Services { get; init; }
}

// Client request: need access to a remote device's service(s)
public sealed record SignalConnectRequest
{
    [JsonPropertyName("device")] public required string Device { get; init; }
    [JsonPropertyName("services")] public required string[] Services { get; init; }
    /// <summary>
    /// Omitted "modes" or "e2e" arrive as null, not as empty arrays.
    /// </summary>
    [JsonPropertyName("modes")] public string[]? Modes { get; init; }
    [JsonPropertyName("e2e")] public string[]? E2e { get; init; }
}
