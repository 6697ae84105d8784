// Stand-in for the Connectivitizer platform: the relay. Each end of a session attaches with the
// session's grant; once both have, their binary frames are forwarded to each other unchanged.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Platform;

public sealed class Relay(PlatformState state)
{
    private static readonly TimeSpan PartnerTimeout = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, Tunnel> _waiting = new();

    private sealed class Tunnel(WebSocket socket, string role)
    {
        public WebSocket Socket { get; } = socket;
        public string Role { get; } = role;
        public SemaphoreSlim Send { get; } = new(1, 1);
        public TaskCompletionSource<Task> Paired { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public async Task AcceptAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var role = context.Request.Query["peer"].ToString();
        var grant = state.Verify(context.Request.Query["grant"].ToString());
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[64 * 1024];
        Tunnel? mine = null;
        try
        {
            var attach = await socket.ReceiveAsync(buffer, context.RequestAborted);
            TunnelAttach? attached = null;
            if (attach.MessageType == WebSocketMessageType.Text)
            {
                try
                {
                    attached = JsonSerializer.Deserialize(buffer.AsSpan(0, attach.Count), ProtocolJsonContext.Default.TunnelAttach);
                }
                catch (JsonException)
                {
                }
            }
            var refusal = grant is null ? "GRANT_INVALID"
                : attached?.Version != ProtocolVersion.Current || role is not ("initiator" or "device") ? PathErrorCodes.PathRefused
                : grant.Modes.Contains("e2e-relay") || grant.Modes.Contains("compatibility") ? null : "NO_PERMITTED_MODE";
            if (refusal is not null)
            {
                await socket.CloseAsync((WebSocketCloseStatus)RelayCloseCodes.PathRefused, refusal, CancellationToken.None);
                return;
            }
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new Envelope
            {
                Type = MessageTypes.TunnelResponse,
                Payload = JsonSerializer.SerializeToElement(new TunnelAccepted { Status = PathStatus.Ok }, ProtocolJsonContext.Default.TunnelAccepted),
            }, ProtocolJsonContext.Default.Envelope), WebSocketMessageType.Text, true, CancellationToken.None);

            mine = new Tunnel(socket, role);
            var sessionId = grant!.SessionId;
            Tunnel? partner;
            // Both ends may attach at the same moment: one of them waits, the other pairs.
            lock (_waiting)
            {
                if (!_waiting.TryRemove(sessionId, out partner) || partner.Role == role)
                {
                    partner = null;
                    _waiting[sessionId] = mine;
                }
            }
            if (partner is not null)
            {
                // The second end runs both directions and tells the first when they are done.
                var forwarding = Task.WhenAll(ForwardAsync(mine, partner, buffer), ForwardAsync(partner, mine, new byte[64 * 1024]));
                partner.Paired.TrySetResult(forwarding);
                await forwarding;
                return;
            }
            var paired = await mine.Paired.Task.WaitAsync(PartnerTimeout, context.RequestAborted);
            await paired;
        }
        catch (TimeoutException)
        {
            await socket.CloseAsync((WebSocketCloseStatus)RelayCloseCodes.PathRefused, "PEER_MISSING", CancellationToken.None);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            if (mine is not null)
                _waiting.TryRemove(new KeyValuePair<string, Tunnel>(grant!.SessionId, mine));
        }
    }

    /// <summary>
    /// Copies one end's frames to the other; a lease renewal (text) is taken here. A close is
    /// passed on with its status and reason.
    /// </summary>
    private async Task ForwardAsync(Tunnel from, Tunnel to, byte[] buffer)
    {
        try
        {
            while (true)
            {
                var received = await from.Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await SendLockedAsync(to, () => to.Socket.CloseOutputAsync(
                        from.Socket.CloseStatus ?? WebSocketCloseStatus.NormalClosure, from.Socket.CloseStatusDescription, CancellationToken.None));
                    return;
                }
                if (received.MessageType == WebSocketMessageType.Text)
                {
                    // Lease renewals are accepted and not forwarded: this relay never ends a tunnel
                    // on its own, the sessions keep their leases.
                    continue;
                }
                var count = received.Count;
                var last = received.EndOfMessage;
                await SendLockedAsync(to, () => to.Socket.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, last, CancellationToken.None).AsTask());
            }
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            // One end vanished: the other gets a close naming the lost path, which arrives after
            // what was already forwarded to it (an abort could discard that, such as a last GoAway).
            try
            {
                await SendLockedAsync(to, () => to.Socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "PATH_CLOSED", CancellationToken.None));
            }
            catch (Exception closing) when (closing is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
                to.Socket.Abort();
            }
        }
    }

    private static async Task SendLockedAsync(Tunnel to, Func<Task> send)
    {
        await to.Send.WaitAsync();
        try
        {
            await send();
        }
        finally
        {
            to.Send.Release();
        }
    }
}
