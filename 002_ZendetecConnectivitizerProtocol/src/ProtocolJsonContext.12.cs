using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

// Source-generated serialization context covering every protocol message type, so they serialize
// without reflection. A type that is not listed here has no generated metadata, and serializing it
// through this context fails. Null properties are omitted on write, so an optional field that is
// unset never appears in the JSON. The ReachableDevice array and JsonElement are registered as
// their own entries because only the types listed here get generated metadata.
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(JwsHeader))]
[JsonSerializable(typeof(SessionGrant))]
[JsonSerializable(typeof(ControlMessage))]
[JsonSerializable(typeof(ServiceOpenRequest))]
[JsonSerializable(typeof(ServiceOpenResponse))]
[JsonSerializable(typeof(RelayPaired))]
[JsonSerializable(typeof(RelayLeaseRenewal))]
[JsonSerializable(typeof(SignalEnvelope))]
[JsonSerializable(typeof(SignalHello))]
[JsonSerializable(typeof(SignalWelcome))]
[JsonSerializable(typeof(SignalServicesSync))]
[JsonSerializable(typeof(SignalConnectRequest))]
[JsonSerializable(typeof(SignalConnectGrant))]
[JsonSerializable(typeof(SignalConnectAnswer))]
[JsonSerializable(typeof(SignalSessionUpdate))]
[JsonSerializable(typeof(SignalLeaseRequest))]
[JsonSerializable(typeof(SignalLeaseGrant))]
[JsonSerializable(typeof(SignalRevoke))]
[JsonSerializable(typeof(SignalPathCandidates))]
[JsonSerializable(typeof(SignalPathFallback))]
[JsonSerializable(typeof(SignalError))]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(EnrollResponse))]
[JsonSerializable(typeof(DeviceChallengeRequest))]
[JsonSerializable(typeof(DeviceChallengeResponse))]
[JsonSerializable(typeof(DeviceTokenRequest))]
[JsonSerializable(typeof(CredentialTokenRequest))]
[JsonSerializable(typeof(DeviceKeyTokenRequest))]
[JsonSerializable(typeof(AppTokenRequest))]
[JsonSerializable(typeof(LinkStartRequest))]
[JsonSerializable(typeof(LinkStartResponse))]
[JsonSerializable(typeof(LinkTokenRequest))]
[JsonSerializable(typeof(LinkTokenResponse))]
[JsonSerializable(typeof(ReachableDevice[]))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(MachineToken))]
[JsonSerializable(typeof(ApiError))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
public sealed partial class ProtocolJsonContext : JsonSerializerContext
{
}
