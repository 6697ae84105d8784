using System.Text.Json.Serialization;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Body of the enrollment call: a single-use enrollment token and the keys the device will use
/// from now on.
/// </summary>
public sealed record EnrollRequest
{
    [JsonPropertyName("enrollmentToken")] public required string EnrollmentToken { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    /// <summary>
    /// SubjectPublicKeyInfo of the ECDSA P-256 auth key, base64.
    /// </summary>
    [JsonPropertyName("authPublicKey")] public required string AuthPublicKey { get; init; }
    [JsonPropertyName("identityCertificatePem")] public string? IdentityCertificatePem { get; init; }
    [JsonPropertyName("platform")] public string? Platform { get; init; }
    [JsonPropertyName("agentVersion")] public string? AgentVersion { get; init; }
}

public sealed record EnrollResponse
{
    [JsonPropertyName("deviceId")] public required string DeviceId { get; init; }
    [JsonPropertyName("workspaceId")] public required string WorkspaceId { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("slug")] public string? Slug { get; init; }
}

public sealed record DeviceChallengeRequest
{
    [JsonPropertyName("deviceId")] public required string DeviceId { get; init; }
}

public sealed record DeviceChallengeResponse
{
    [JsonPropertyName("challenge")] public required string Challenge { get; init; }
}

/// <summary>
/// The challenge signed with the device's auth key (SHA-256, IEEE P1363 r||s, base64).
/// </summary>
public sealed record DeviceTokenRequest
{
    [JsonPropertyName("deviceId")] public required string DeviceId { get; init; }
    [JsonPropertyName("challenge")] public required string Challenge { get; init; }
    [JsonPropertyName("signature")] public required string Signature { get; init; }
}

/// <summary>
/// An enrolled device's access token.
/// </summary>
public sealed record MachineToken
{
    [JsonPropertyName("accessToken")] public required string AccessToken { get; init; }
    [JsonPropertyName("expiresIn")] public required int ExpiresIn { get; init; }
}

/// <summary>
/// Body of a refused HTTP call; Code is one of the UPPER_SNAKE error codes.
/// </summary>
public sealed record ApiError
{
    [JsonPropertyName("code")] public required string Code { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("minProtocol")] public int? MinProtocol { get; init; }
}
