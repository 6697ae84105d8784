/*
 * Declares a System.Text.Json source-generation context that gives build-time serialization
 * metadata for the protocol's message types: JOSE headers and grants, relay envelopes, signaling
 * messages, and enrollment and token request and response bodies. Callers pass this context or its
 * typed properties to JsonSerializer, so only types listed here can be handled through it.
 * JsonElement is registered so that a payload can be carried or read as raw JSON without a fixed
 * type, and ReachableDevice is registered as an array so a whole list round-trips directly.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol
{
    // With WhenWritingNull, any property holding null is left out of the written JSON rather than
    // written as null, so a message with an unset optional field is sent without that key. Reading
    // is not affected by this setting.
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]

    // JOSE / grants
    [JsonSerializable(typeof(JwsHeader))]
    [JsonSerializable(typeof(SessionGrant))]
    [JsonSerializable(typeof(ControlMessage))]
    [JsonSerializable(typeof(ServiceOpenRequest))]
    [JsonSerializable(typeof(ServiceOpenResponse))]

    // Relay (rendezvous) envelope
    [JsonSerializable(typeof(RelayPaired))]
    [JsonSerializable(typeof(RelayLeaseRenewal))]
    [JsonSerializable(typeof(TunnelAttach))]
    [JsonSerializable(typeof(Envelope))]
    [JsonSerializable(typeof(TunnelAccepted))]

    // Signaling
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

    // Enrollment / token endpoints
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

    // Payload helper
    [JsonSerializable(typeof(JsonElement))]

    public sealed partial class ProtocolJsonContext : JsonSerializerContext
    {
    }
}
