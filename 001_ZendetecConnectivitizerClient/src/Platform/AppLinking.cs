using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client.Platform;

/// <summary>
/// Links a tool to a workspace the way devices without a browser are approved: the platform
/// hands out a code, a person approves it in the web app, and the tool, polling meanwhile, gets
/// its API key.
/// </summary>
public static class AppLinking
{
    public static async Task<LinkTokenResponse> LinkAsync(
        Uri apiUrl,
        string displayName,
        Func<LinkStartResponse, Task> onCode,
        string? platform = null,
        CancellationToken cancellationToken = default)
    {
        var api = new PlatformApi(apiUrl, null);
        var start = await api.PostAsync("v1/link/start", new LinkStartRequest { Client = displayName, Platform = platform },
            ProtocolJsonContext.Default.LinkStartRequest, ProtocolJsonContext.Default.LinkStartResponse, cancellationToken).ConfigureAwait(false);
        await onCode(start).ConfigureAwait(false);

        var expires = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn);
        var interval = TimeSpan.FromSeconds(Math.Max(start.Interval, 1));
        while (DateTimeOffset.UtcNow < expires)
        {
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            var answer = await api.PostAsync("v1/link/token", new LinkTokenRequest { DeviceCode = start.DeviceCode, Client = displayName },
                ProtocolJsonContext.Default.LinkTokenRequest, ProtocolJsonContext.Default.LinkTokenResponse, cancellationToken).ConfigureAwait(false);
            switch (answer.Status)
            {
                case "denied":
                    throw new PlatformException("LINK_DENIED", "The link was refused in the web app.");
                case "expired":
                    throw new PlatformException("LINK_EXPIRED", "The link expired before anybody approved it.");
                case "pending":
                    continue;
                default:
                    if (answer.ApiKey is not null)
                        return answer;
                    break;
            }
        }
        throw new PlatformException("LINK_EXPIRED", "The link expired before anybody approved it.");
    }
}
