/*
 * Immutable message records for a signaling exchange, each mapped to short JSON keys by
 * System.Text.Json attributes. Most messages carry a session id under "sid", which ties grants,
 * answers, updates, lease traffic and path candidates to one session.
 */
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

public sealed record SignalPeer
{
    /// <summary>
    /// Because these members are required, deserialization fails when "type" or "id" is missing.
    /// </summary>
    [JsonPropertyName("type")] public required string Type { get; init; }
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("fp")] public string? Fingerprint { get; init; }
    /// <summary>
    /// When "caps" is absent the initializer leaves an empty array, so readers need no null check
    /// for that case.
    /// </summary>
    [JsonPropertyName("caps")] public string[] Capabilities { get; init; } = [];
}

public sealed record SignalConnectGrant
{
    [JsonPropertyName("sid")] public required string SessionId { get; init; }
    [JsonPropertyName("grant")] public required string GrantToken { get; init; }
    [JsonPropertyName("peer")] public required SignalPeer Peer { get; init; }
}

public sealed record SignalConnectAnswer
{
    [JsonPropertyName("sid")] public required string SessionId { get; init; }
    /// <summary>
    /// A required bool makes a missing "accept" a deserialization error rather than a silent false.
    /// </summary>
    [JsonPropertyName("accept")] public required bool Accept { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
}

public sealed record SignalSessionUpdate
{
    [JsonPropertyName("sid")] public required string SessionId { get; init; }
    [JsonPropertyName("state")] public required string State { get; init; }
    [JsonPropertyName("mode")] public string? Mode { get; init; }
    [JsonPropertyName("trust")] public string? Trust { get; init; }
    [JsonPropertyName("directFailureReason")] public string? DirectFailureReason { get; init; }
    [JsonPropertyName("transport")] public string? Transport { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    /// <summary>
    /// Nullable counters separate an update without byte counts from one reporting zero.
    /// </summary>
    [JsonPropertyName("bytesSent")] public long? BytesSent { get; init; }
    [JsonPropertyName("bytesReceived")] public long? BytesReceived { get; init; }
}

public sealed record SignalLeaseRequest
{
    [JsonPropertyName("sid")] public required string SessionId { get; init; }
}

public sealed record SignalLeaseGrant
{
    [JsonPropertyName("sid")] public required string SessionId { get; init; }
    [JsonPropertyName("grant")] public required string GrantToken { get; init; }
}

public sealed record SignalPathCandidates
{
    [JsonPropertyName("sid")] public required string SessionId { get; init; }
    /// <summary>
    /// The blob stays an opaque string here.
    /// </summary>
    [JsonPropertyName("blob")] public required string Blob { get; init; }
}
