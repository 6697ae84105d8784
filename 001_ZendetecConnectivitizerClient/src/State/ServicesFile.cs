/*
 * Root object of services.json, wrapping the list of local services.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.State;

internal sealed record ServicesFile
{
    /// <summary>
    /// Stays empty when the JSON has no services property.
    /// </summary>
    [JsonPropertyName("services")]
    public List<ServiceEntry> Services { get; init; } = [];
}
