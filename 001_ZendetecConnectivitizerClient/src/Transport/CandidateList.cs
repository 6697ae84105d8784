/*
 * Defines the JSON shape of a candidate message carrying session id, role, UDP endpoint strings
 * and NAT value, with TCP candidates optional.
 */
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>Wire: {sid,role,udp:["ip:port",...],nat}. tcp optional.</summary>
internal sealed record CandidateList
{
    [JsonPropertyName("sid")] public required string SessionId { get; init; }
    [JsonPropertyName("role")] public required string Role { get; init; }
    [JsonPropertyName("udp")] public required string[] Udp { get; init; }
    [JsonPropertyName("nat")] public required string Nat { get; init; }
    /// <summary>
    /// When Tcp is null the "tcp" key is left out of serialized output rather than written as null.
    /// </summary>
    [JsonPropertyName("tcp"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Tcp { get; init; }
}
