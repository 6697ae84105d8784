/*
 * JSON records for signalling: a path fallback for one session with a reason, a revocation with a
 * reason and an optional list of session ids, and an error code with an optional message.
 */
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

public sealed record SignalPathFallback
{
    [JsonPropertyName("sid")]
    public required string SessionId { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }
}

public sealed record SignalRevoke
{
    [JsonPropertyName("sids")]
    public string[]? SessionIds { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }
}

public sealed record SignalError
{
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}
