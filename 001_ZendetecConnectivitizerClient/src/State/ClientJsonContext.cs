using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Client.State;

[JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(DeviceRegistration))]
[JsonSerializable(typeof(ServicesFile))]
[JsonSerializable(typeof(SharedKeysFile))]
[JsonSerializable(typeof(TrustFile))]
internal sealed partial class ClientJsonContext : JsonSerializerContext;

[JsonSerializable(typeof(PairingInvitation))]
[JsonSerializable(typeof(PairingResponse))]
[JsonSerializable(typeof(PendingPairingsFile))]
internal sealed partial class PairingJsonContext : JsonSerializerContext;
