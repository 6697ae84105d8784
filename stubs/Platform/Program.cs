// Stand-in for the Connectivitizer platform: its HTTP API (enrollment, tokens, grant keys, app
// linking), the workspace admin's calls and the link approval page, the signaling WebSocket, the
// relay and a STUN responder, all on the one address it listens on.
//   dotnet run --project stubs/Platform -- --urls http://127.0.0.1:5080 [--GrantLifetimeSeconds 300] [--RefuseLeases true]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Platform;

public static class Program
{
    public static async Task Main(string[] args)
    {
        await using var app = Build(args);
        await app.RunAsync();
    }

    /// <summary>The platform, ready to start; --urls says where it listens (default 127.0.0.1:5080).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.TypeInfoResolverChain.Insert(0, ProtocolJsonContext.Default));
        var url = (builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0];
        builder.WebHost.UseUrls(url);
        var state = new PlatformState(TimeSpan.FromSeconds(builder.Configuration.GetValue("GrantLifetimeSeconds", 300)))
        {
            RefuseLeases = builder.Configuration.GetValue("RefuseLeases", false),
        };
        var stun = new StunResponder(IPAddress.Parse(new Uri(url.Replace("*", "0.0.0.0")).Host));
        var signaling = new Signaling(state, stun);
        builder.Services.AddSingleton(state).AddSingleton(stun).AddSingleton(signaling);

        var app = builder.Build();
        app.UseWebSockets();
        MapApi(app, state);
        MapAdmin(app, state, signaling);
        app.Map("/v1/signal", signaling.AcceptAsync);
        app.Map("/v1/tunnels", new Relay(state).AcceptAsync);
        app.Map("/gateway/{device}/{service}/{**path}", new Gateway(signaling).ForwardAsync);
        return app;
    }

    private static IResult Refuse(string code, string message, int status = StatusCodes.Status403Forbidden) =>
        Results.Json(new ApiError { Code = code, Message = message }, ProtocolJsonContext.Default.ApiError, statusCode: status);

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>
    /// The fingerprint an endpoint proved by signing "cz-credential|timestamp|credential" with its
    /// identity; null without a proof, and a refusal for a false or stale one.
    /// </summary>
    private static bool TryProve(string? certificatePem, long? timestamp, string? signature, string credential, out string? fingerprint)
    {
        fingerprint = null;
        if (certificatePem is null)
            return true;
        try
        {
            using var certificate = X509Certificate2.CreateFromPem(certificatePem);
            using var key = certificate.GetECDsaPublicKey();
            if (key is null || timestamp is not { } at || signature is null
                || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - at) > 300
                || !key.VerifyData(Encoding.UTF8.GetBytes($"cz-credential|{at}|{credential}"), Convert.FromBase64String(signature),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return false;
            fingerprint = FingerprintOf(certificate);
            return true;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return false;
        }
    }

    private static string FingerprintOf(X509Certificate2 certificate) =>
        "sha256:" + Convert.ToHexStringLower(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    private static void MapApi(WebApplication app, PlatformState state)
    {
        app.MapPost("/v1/devices/enroll", (EnrollRequest request) =>
        {
            // Single-use: the token is gone whether or not it was still valid.
            if (!state.EnrollmentTokens.TryRemove(request.EnrollmentToken, out var expires) || expires < DateTimeOffset.UtcNow)
                return Refuse("ENROLLMENT_TOKEN_INVALID", "The enrollment token is unknown, used or expired.");
            var device = state.AddDevice(request.Name, request.AuthPublicKey);
            if (request.IdentityCertificatePem is { } pem)
            {
                using var certificate = X509Certificate2.CreateFromPem(pem);
                device.Fingerprint = FingerprintOf(certificate);
            }
            Console.WriteLine($"enrolled device {device.Name} ({device.Id}, slug {device.Slug})");
            return Results.Json(new EnrollResponse { DeviceId = device.Id, WorkspaceId = PlatformState.WorkspaceId, Name = device.Name, Slug = device.Slug },
                ProtocolJsonContext.Default.EnrollResponse);
        });

        app.MapPost("/v1/devices/challenge", (DeviceChallengeRequest request) =>
        {
            if (!state.Devices.TryGetValue(request.DeviceId, out var device) || device.AuthKey is null)
                return Refuse("DEVICE_REVOKED", "This device is not enrolled in the workspace.");
            var challenge = PlatformState.NewSecret("czc_");
            state.Challenges[challenge] = (device.Id, DateTimeOffset.UtcNow.AddMinutes(2));
            return Results.Json(new DeviceChallengeResponse { Challenge = challenge }, ProtocolJsonContext.Default.DeviceChallengeResponse);
        });

        app.MapPost("/v1/devices/token", (DeviceTokenRequest request) =>
        {
            if (!state.Challenges.TryRemove(request.Challenge, out var challenge) || challenge.DeviceId != request.DeviceId
                || challenge.Expires < DateTimeOffset.UtcNow || !state.Devices.TryGetValue(request.DeviceId, out var device))
                return Refuse("UNAUTHENTICATED", "The challenge is unknown or expired.", StatusCodes.Status401Unauthorized);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(device.AuthKey!), out _);
            if (!key.VerifyData(Encoding.UTF8.GetBytes(request.Challenge), Convert.FromBase64String(request.Signature),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return Refuse("UNAUTHENTICATED", "The challenge was not signed with this device's key.", StatusCodes.Status401Unauthorized);
            var token = state.IssueToken(new Endpoint("agent", device.Id, device.Name, device.Fingerprint, device.Id));
            return Results.Json(new MachineToken { AccessToken = token, ExpiresIn = 3600 }, ProtocolJsonContext.Default.MachineToken);
        });

        app.MapPost("/v1/devices/key-token", (DeviceKeyTokenRequest request) =>
        {
            if (!state.DeviceKeys.TryGetValue(request.Key, out var deviceId))
                return Refuse("CREDENTIAL_REVOKED", "The device key is unknown or revoked.", StatusCodes.Status401Unauthorized);
            if (!TryProve(request.IdentityCertificatePem, request.Timestamp, request.IdentitySignature, request.Key, out var fingerprint))
                return Refuse("UNAUTHENTICATED", "The identity proof does not hold.", StatusCodes.Status401Unauthorized);
            // The first login with a key creates its device; later ones are that device again.
            var device = deviceId is not null && state.Devices.TryGetValue(deviceId, out var known) ? known : state.AddDevice(request.Name, null);
            state.DeviceKeys[request.Key] = device.Id;
            device.Fingerprint = fingerprint ?? device.Fingerprint;
            var token = state.IssueToken(new Endpoint("agent", device.Id, device.Name, device.Fingerprint, request.Key));
            return Results.Json(new TokenResponse
            {
                AccessToken = token, ExpiresIn = 3600, EndpointType = "agent", EndpointId = device.Id,
                WorkspaceId = PlatformState.WorkspaceId, Slug = device.Slug,
            }, ProtocolJsonContext.Default.TokenResponse);
        });

        app.MapPost("/v1/credentials/token", (CredentialTokenRequest request) =>
        {
            if (!state.ApiKeys.TryGetValue(request.ApiKey, out var apiKey) || apiKey.Revoked)
                return Refuse("CREDENTIAL_REVOKED", "The API key is unknown or revoked.", StatusCodes.Status401Unauthorized);
            if (!TryProve(request.IdentityCertificatePem, request.Timestamp, request.IdentitySignature, request.ApiKey, out var fingerprint))
                return Refuse("UNAUTHENTICATED", "The identity proof does not hold.", StatusCodes.Status401Unauthorized);
            var token = state.IssueToken(new Endpoint("app", apiKey.EndpointId, apiKey.Client, fingerprint, apiKey.Key));
            return Results.Json(new TokenResponse
            {
                AccessToken = token, ExpiresIn = 3600, EndpointType = "app", EndpointId = apiKey.EndpointId,
                WorkspaceId = PlatformState.WorkspaceId,
            }, ProtocolJsonContext.Default.TokenResponse);
        });

        app.MapGet("/v1/grant-keys", () => Results.Text($"{{\"keys\":[\"{state.GrantKey}\"]}}", "application/json"));

        app.MapPost("/v1/link/start", (LinkStartRequest request, HttpRequest http) =>
        {
            var userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).Insert(4, "-");
            var link = new LinkRecord(PlatformState.NewSecret("czl_"), userCode, request.Client, DateTimeOffset.UtcNow.AddMinutes(10));
            state.Links[link.DeviceCode] = link;
            return Results.Json(new LinkStartResponse
            {
                UserCode = userCode, DeviceCode = link.DeviceCode,
                VerificationUrl = BaseUrl(http) + "/link", VerificationUrlComplete = BaseUrl(http) + "/link?code=" + userCode,
                ExpiresIn = 600, Interval = 1,
            }, ProtocolJsonContext.Default.LinkStartResponse);
        });

        app.MapPost("/v1/link/token", (LinkTokenRequest request) =>
        {
            if (!state.Links.TryGetValue(request.DeviceCode, out var link))
                return Refuse("LINK_EXPIRED", "No such link.", StatusCodes.Status400BadRequest);
            var status = link.Expires < DateTimeOffset.UtcNow && link.Status == "pending" ? "expired" : link.Status;
            return Results.Json(new LinkTokenResponse
            {
                Status = status, ApiKey = link.ApiKey, Client = link.Client,
                WorkspaceId = link.ApiKey is null ? null : PlatformState.WorkspaceId,
                WorkspaceName = link.ApiKey is null ? null : PlatformState.WorkspaceName,
            }, ProtocolJsonContext.Default.LinkTokenResponse);
        });
    }

    /// <summary>
    /// The workspace admin's part, as plain HTTP calls that answer with the new secret as text, and
    /// the web app's link approval page.
    /// </summary>
    private static void MapAdmin(WebApplication app, PlatformState state, Signaling signaling)
    {
        app.MapPost("/admin/enrollment-tokens", () =>
        {
            var token = PlatformState.NewSecret("czet_");
            state.EnrollmentTokens[token] = DateTimeOffset.UtcNow + PlatformState.EnrollmentTokenLifetime;
            return token + "\n";
        });
        app.MapPost("/admin/device-keys", () =>
        {
            var key = PlatformState.NewSecret("cz_dk_");
            state.DeviceKeys[key] = null;
            return key + "\n";
        });
        app.MapPost("/admin/api-keys", (string? client) => NewApiKey(state, client ?? "cz").Key + "\n");
        // Revokes one session, every session of a device, or an API key and its sessions.
        app.MapPost("/admin/revoke", async (string? session, string? device, string? apiKey) =>
        {
            var revokedKey = apiKey is not null && state.ApiKeys.TryGetValue(apiKey, out var key) ? key : null;
            var deviceId = device is null ? null : state.FindDevice(device)?.Id;
            var sessions = state.Sessions.Values.Where(s => s.Id == session
                || (deviceId is not null && (s.DeviceId == deviceId || s.InitiatorId == deviceId))
                || s.InitiatorId == revokedKey?.EndpointId).Select(s => s.Id).ToArray();
            if (revokedKey is not null)
                revokedKey.Revoked = true;
            var reason = revokedKey is not null ? "CREDENTIAL_REVOKED" : "SESSION_REVOKED";
            await signaling.RevokeAsync(sessions, reason);
            return $"Revoked {sessions.Length} session(s) ({reason}){(revokedKey is null ? "" : " and the API key")}.\n";
        });

        app.MapGet("/link", (string? code) =>
        {
            var link = state.Links.Values.FirstOrDefault(l => l.UserCode == code);
            var body = link is null
                ? "<form method=get><p>Code: <input name=code> <button>Continue</button></p></form>"
                : $"""
                   <p>Link <b>{WebUtility.HtmlEncode(link.Client)}</b> to {PlatformState.WorkspaceName}?</p>
                   <p>Approve only if your terminal shows the code <b>{link.UserCode}</b>. Status: {link.Status}.</p>
                   <form method=post action=/link/approve><input type=hidden name=code value={link.UserCode}><button>Approve</button></form>
                   <form method=post action=/link/deny><input type=hidden name=code value={link.UserCode}><button>Deny</button></form>
                   """;
            return Results.Content($"<!doctype html><title>Link an app</title><h1>Link an app</h1>{body}", "text/html");
        });
        app.MapPost("/link/{decision:regex(^(approve|deny)$)}", async (string decision, HttpRequest request) =>
        {
            var code = (await request.ReadFormAsync())["code"].ToString();
            var link = state.Links.Values.FirstOrDefault(l => l.UserCode == code && l.Status == "pending");
            if (link is null)
                return Results.Content("No pending link with this code.\n", "text/plain", statusCode: StatusCodes.Status404NotFound);
            if (decision == "approve")
                link.ApiKey = NewApiKey(state, link.Client).Key;
            link.Status = decision == "approve" ? "approved" : "denied";
            return Results.Content($"The link of '{link.Client}' is {link.Status}.\n", "text/plain");
        });
    }

    private static ApiKeyRecord NewApiKey(PlatformState state, string client)
    {
        var record = new ApiKeyRecord(PlatformState.NewSecret("czk_"), client, "app_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)));
        state.ApiKeys[record.Key] = record;
        return record;
    }
}
