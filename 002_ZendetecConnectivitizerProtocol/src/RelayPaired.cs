using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Relay とのペアリングが確定したことを示す通知。
/// </summary>
public sealed record RelayPaired
{
    /// <summary>Paired 通知を識別する固定値。JSON では t プロパティでエンコードされる。</summary>
    [JsonPropertyName("t")]
    public string Type { get; init; } = "paired";
}
