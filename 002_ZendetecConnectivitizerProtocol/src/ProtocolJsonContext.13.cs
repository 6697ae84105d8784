using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

// Source-generated serialization context: only the types listed here can be serialized or
// deserialized through it without reflection, so any new protocol message must be added as a
// JsonSerializable entry or calls using this context will fail for it. WhenWritingNull drops null
// properties from the output, so readers must treat an absent field as null; non-null defaults
// such as zero or false are still written.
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
