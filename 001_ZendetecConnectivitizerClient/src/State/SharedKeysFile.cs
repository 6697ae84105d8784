/*
 * Root object of sharedkeys.json, holding every stored shared-key entry.
 */
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.State;

internal sealed record SharedKeysFile
{
    [JsonPropertyName("keys")]
    public List<SharedKeyEntry> Keys { get; init; } = [];
}
