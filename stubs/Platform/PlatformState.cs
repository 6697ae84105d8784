// Stand-in for the Connectivitizer platform: the workspace's state, held in memory. One workspace,
// its enrollment tokens, device keys, API keys, devices, access tokens, links and sessions, and
// the key session grants are signed with.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Platform;

/// <summary>
/// The records' settable members, such as a device's fingerprint, a key's revocation, a link's
/// status and key, and a session's state, are changed in place after the records are stored in
/// PlatformState's shared dictionaries. Sign makes an ES256 JWS keyed by the first 16 hex digits of
/// SHA-256 over the grant key, and Verify gives null for anything but three parts with a valid
/// signature and an ExpiresAt still ahead, and for bad base64 or JSON. Slugs lower-case the name
/// and turn other characters into hyphens, so "My Pi 4" gives "my-pi-4", an empty result gives
/// "device", and a clash adds four random hex digits.
/// </summary>
public sealed record DeviceRecord(string Id, string Name, string Slug, string? AuthKey)
{
    public string? Fingerprint { get; set; }
}

/// <summary>Who an access token belongs to: an agent (a device) or an application.</summary>
public sealed record Endpoint(string Type, string Id, string Name, string? Fingerprint, string Credential);

public sealed record ApiKeyRecord(string Key, string Client, string EndpointId)
{
    public bool Revoked { get; set; }
}

public sealed record LinkRecord(string DeviceCode, string UserCode, string Client, DateTimeOffset Expires)
{
    public string Status { get; set; } = "pending";
    public string? ApiKey { get; set; }
}

public sealed record SessionRecord(string Id, string InitiatorId, string DeviceId, SessionGrant Grant)
{
    public string? State { get; set; }
}

public sealed class PlatformState(TimeSpan grantLifetime)
{
    public const string WorkspaceId = "ws_demo";
    public const string WorkspaceName = "Demo workspace";
    public static readonly TimeSpan EnrollmentTokenLifetime = TimeSpan.FromHours(1);

    private readonly ECDsa _grantKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public TimeSpan GrantLifetime { get; } = grantLifetime;
    /// <summary>A platform that answers every lease.request with a refusal, so leases run out.</summary>
    public bool RefuseLeases { get; init; }
    public ConcurrentDictionary<string, DateTimeOffset> EnrollmentTokens { get; } = new();
    /// <summary>Device key to the device that logged in with it, once one has.</summary>
    public ConcurrentDictionary<string, string?> DeviceKeys { get; } = new();
    public ConcurrentDictionary<string, ApiKeyRecord> ApiKeys { get; } = new();
    public ConcurrentDictionary<string, DeviceRecord> Devices { get; } = new();
    public ConcurrentDictionary<string, Endpoint> AccessTokens { get; } = new();
    public ConcurrentDictionary<string, (string DeviceId, DateTimeOffset Expires)> Challenges { get; } = new();
    public ConcurrentDictionary<string, LinkRecord> Links { get; } = new();
    public ConcurrentDictionary<string, SessionRecord> Sessions { get; } = new();

    public string GrantKey => Convert.ToBase64String(_grantKey.ExportSubjectPublicKeyInfo());

    public static string NewSecret(string prefix) => prefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public string IssueToken(Endpoint endpoint)
    {
        var token = NewSecret("czt_");
        AccessTokens[token] = endpoint;
        return token;
    }

    public DeviceRecord AddDevice(string name, string? authKey)
    {
        var slug = Slug(name);
        if (Devices.Values.Any(d => d.Slug == slug))
            slug += "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(2));
        var device = new DeviceRecord("dev_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)), name, slug, authKey);
        Devices[device.Id] = device;
        return device;
    }

    public DeviceRecord? FindDevice(string name) => Devices.Values.FirstOrDefault(d =>
        string.Equals(d.Id, name, StringComparison.OrdinalIgnoreCase) || string.Equals(d.Slug, name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>An ES256 compact JWS over the grant, under the grant key's id.</summary>
    public string Sign(SessionGrant grant)
    {
        var keyId = Convert.ToHexStringLower(SHA256.HashData(_grantKey.ExportSubjectPublicKeyInfo()))[..16];
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(
            new JwsHeader { Algorithm = "ES256", KeyId = keyId, Type = "cz-grant" }, ProtocolJsonContext.Default.JwsHeader));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(grant, ProtocolJsonContext.Default.SessionGrant));
        var signature = _grantKey.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return header + "." + payload + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>The grant of a token this platform signed and that has not expired, else null.</summary>
    public SessionGrant? Verify(string token)
    {
        var parts = token.Split('.');
        try
        {
            if (parts.Length != 3 || !_grantKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                    Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            var grant = JsonSerializer.Deserialize(Base64Url.DecodeFromChars(parts[1]), ProtocolJsonContext.Default.SessionGrant);
            return grant is not null && grant.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? grant : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return null;
        }
    }

    public SessionGrant RenewedGrant(SessionGrant grant) =>
        grant with { ExpiresAt = (DateTimeOffset.UtcNow + GrantLifetime).ToUnixTimeSeconds() };

    private static string Slug(string name)
    {
        var slug = new string(name.Trim().ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return slug.Length == 0 ? "device" : slug;
    }
}
