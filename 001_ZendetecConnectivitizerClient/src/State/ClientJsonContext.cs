using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.State;

[JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(DeviceRegistration))]
[JsonSerializable(typeof(ServicesFile))]
[JsonSerializable(typeof(SharedKeysFile))]
[JsonSerializable(typeof(TrustFile))]
internal sealed partial class ClientJsonContext : JsonSerializerContext;
