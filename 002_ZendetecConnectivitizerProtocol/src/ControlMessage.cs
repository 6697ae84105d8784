/*
 * Records for control messages sent as JSON, with short wire names set through JsonPropertyName. A
 * ControlMessage wraps an optional session bind, an optional lease renewal and an optional error
 * string. The service-open pair carries a service name out and an ok flag with an optional error
 * back.
 */
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

public sealed record SessionBind
{
    [JsonPropertyName("sid")]
    public required string SessionId { get; init; }

    [JsonPropertyName("grant")]
    public required string GrantHash { get; init; }

    [JsonPropertyName("role")]
    public required string Role { get; init; }

    [JsonPropertyName("mode")]
    public required string Mode { get; init; }

    [JsonPropertyName("cands")]
    public string? CandidatesHash { get; init; }

    [JsonPropertyName("dial")]
    public string? DialedCandidate { get; init; }
}

public sealed record LeaseRenewal
{
    [JsonPropertyName("grant")]
    public required string GrantToken { get; init; }
}

/// <summary>
/// All three members are nullable, and nothing here makes exactly one of them be set, so readers
/// must check each one.
/// </summary>
public sealed record ControlMessage
{
    [JsonPropertyName("bind")]
    public SessionBind? Bind { get; init; }

    [JsonPropertyName("lease")]
    public LeaseRenewal? Lease { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}

public sealed record ServiceOpenRequest
{
    [JsonPropertyName("svc")]
    public required string Service { get; init; }
}

public sealed record ServiceOpenResponse
{
    [JsonPropertyName("ok")]
    public required bool Ok { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}
