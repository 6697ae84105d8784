// Stand-in for the Connectivitizer platform: the compatibility gateway. A plain HTTP request for a
// device's service is carried through the relay in a compatibility session, which the gateway
// opens as its initiator with its own identity, and the service's answer goes back to the caller.
// Unlike an end-to-end session, the gateway reads what passes.
using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Client.Sessions;
using Zendetec.Connectivitizer.Client.Transport;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Platform;

/// <summary>
/// ForwardAsync asks signaling for a compatibility offer and answers a refusal with 503 for
/// DEVICE_OFFLINE and 403 otherwise. With a grant it joins the relay, opens a tunnel session pinned
/// to the grant's device fingerprint, and lets an HttpClient dial each connection as a session
/// stream to the service, passing on method, path, query, body and content type. Tunnel, channel,
/// path, HTTP and I/O failures become a 502 JSON error with their code.
/// </summary>
public sealed class Gateway(Signaling signaling)
{
    private readonly EndpointIdentity _identity = EndpointIdentity.Create("cz-gateway");

    public async Task ForwardAsync(HttpContext context, string device, string service, string? path)
    {
        var cancellationToken = context.RequestAborted;
        var baseUrl = $"{context.Request.Scheme}://{context.Request.Host}";
        var (token, grant, refusal) = await signaling.OfferCompatibilityAsync(device, service, _identity.Fingerprint, baseUrl);
        if (refusal is not null)
        {
            await RefuseAsync(context, refusal, refusal == "DEVICE_OFFLINE" ? StatusCodes.Status503ServiceUnavailable : StatusCodes.Status403Forbidden);
            return;
        }
        try
        {
            var relay = await RelayPath.ConnectAsync(new Uri(baseUrl), token!, "initiator", cancellationToken);
            await using var session = await TunnelSession.EstablishAsync(new TunnelSessionParameters
            {
                Path = relay.Stream,
                Relay = relay,
                Role = "initiator",
                Mode = "compatibility",
                Identity = _identity,
                Verifier = new PinnedPeerVerifier([grant!.Device.Fingerprint!], TrustLevel.PlatformIntroduced),
                GrantToken = token!,
                Grant = grant,
                Transport = "relay-ws",
            }, cancellationToken);
            using var http = new HttpClient(new SocketsHttpHandler
            {
                ConnectCallback = async (_, ct) => await session.OpenStreamAsync(service, ct),
            });
            using var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), $"http://{service}/{path}{context.Request.QueryString}");
            if (context.Request.ContentLength > 0 || context.Request.Headers.TransferEncoding.Count > 0)
            {
                request.Content = new StreamContent(context.Request.Body);
                if (context.Request.ContentType is { } contentType)
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            using var response = await http.SendAsync(request, cancellationToken);
            context.Response.StatusCode = (int)response.StatusCode;
            if (response.Content.Headers.ContentType is { } type)
                context.Response.ContentType = type.ToString();
            await response.Content.CopyToAsync(context.Response.Body, cancellationToken);
        }
        catch (Exception exception) when (exception is TunnelException or SecureChannelException or PathException or HttpRequestException or IOException)
        {
            var code = exception switch
            {
                TunnelException tunnel => tunnel.ErrorCode,
                SecureChannelException secure => secure.ErrorCode,
                PathException pathFailure => pathFailure.ErrorCode,
                _ => (exception.InnerException as TunnelException)?.ErrorCode ?? "TARGET_UNREACHABLE",
            };
            await RefuseAsync(context, code, StatusCodes.Status502BadGateway);
        }
    }

    private static Task RefuseAsync(HttpContext context, string code, int status)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new ApiError { Code = code, Message = $"The gateway could not reach the service ({code})." },
            ProtocolJsonContext.Default.ApiError);
    }
}
