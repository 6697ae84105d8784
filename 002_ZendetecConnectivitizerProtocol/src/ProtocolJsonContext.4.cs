using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

// Every type passed to JsonSerializer with this context must be listed here; an unlisted type has
// no generated metadata and fails at run time rather than being reflected over. ReachableDevice is
// registered only as an array, so a single instance or a List needs its own entry. JsonElement
// lets untyped payloads pass through. WhenWritingNull drops null properties on output, so readers
// must treat an absent field as null.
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
[JsonSerializable(typeof(JsonElement))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public sealed partial class ProtocolJsonContext : JsonSerializerContext;
