using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Relay に授与されたリースの更新要求。
/// </summary>
public sealed record RelayLeaseRenewal
{
    /// <summary>リース更新要求を識別する固定値。JSON では t プロパティでエンコードされる。</summary>
    [JsonPropertyName("t")]
    public string Type { get; init; } = "lease";

    /// <summary>
    /// リースの grant token。JSON では grant プロパティでエンコードされる。
    /// </summary>
    [JsonPropertyName("grant")]
    public required string GrantToken { get; init; }
}
