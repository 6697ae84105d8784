using System.Text.Json;
using System.Text.Json.Serialization;
using Zendetec.Connectivitizer.Client.Transport;

namespace Zendetec.Connectivitizer.Client.Transport;

[JsonSerializable(typeof(CandidateList))]
internal sealed partial class TransportJsonContext : JsonSerializerContext;
