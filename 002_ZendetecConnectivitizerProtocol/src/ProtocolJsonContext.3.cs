using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

// Source-generated System.Text.Json metadata, so serialization works without runtime reflection,
// including under trimming or AOT. Only the types listed here can be serialized through this
// context; a new message type needs its own attribute line. Null properties are omitted when
// writing, so optional fields simply disappear from the JSON. Arrays and JsonElement are
// registered separately because the element type alone does not cover the array or raw JSON
// payloads.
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
public sealed partial class ProtocolJsonContext : JsonSerializerContext;
