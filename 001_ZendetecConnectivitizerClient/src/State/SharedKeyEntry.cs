/*
 * One stored shared key, as it is written to sharedkeys.json.
 */
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.State;

internal sealed record SharedKeyEntry
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Text from SharedKey.Export, which LoadSharedKeys turns back into a key with SharedKey.Parse.
    /// </summary>
    [JsonPropertyName("key")]
    public required string Key { get; init; }
}
