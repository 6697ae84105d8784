// Stand-in for the Connectivitizer platform: the signaling WebSocket. Endpoints authenticate with
// a bearer token and open with hello; the platform answers connect.request by issuing a signed
// grant to both ends (connect.offer to the device, connect.grant to the requester) and forwards
// what the two ends tell each other about the session.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Platform;

public sealed class Signaling(PlatformState state, StunResponder stun)
{
    // Agents by device id (one connection a device); applications are not looked up by id.
    private readonly ConcurrentDictionary<string, Connection> _agents = new();
    private readonly ConcurrentDictionary<string, (Connection Initiator, string DeviceId)> _sessions = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SignalConnectAnswer>> _gatewayAnswers = new();

    public sealed class Connection(WebSocket socket, Endpoint endpoint)
    {
        private readonly SemaphoreSlim _send = new(1, 1);

        public Endpoint Endpoint { get; } = endpoint;
        public SignalHello? Hello { get; set; }
        public string? Fingerprint => Endpoint.Fingerprint ?? Hello?.Fingerprint;

        public async Task SendAsync(string type, JsonElement? data, string? replyTo = null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new SignalEnvelope { Type = type, ReplyTo = replyTo, Data = data },
                ProtocolJsonContext.Default.SignalEnvelope);
            await _send.WaitAsync();
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
                // The endpoint is gone; its receive loop ends the connection.
            }
            finally
            {
                _send.Release();
            }
        }

        public async Task CloseAsync(string reason)
        {
            await _send.WaitAsync();
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
            }
            catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
            }
            finally
            {
                _send.Release();
            }
        }
    }

    public async Task AcceptAsync(HttpContext context)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        if (!context.WebSockets.IsWebSocketRequest || !authorization.StartsWith("Bearer ", StringComparison.Ordinal)
            || !state.AccessTokens.TryGetValue(authorization["Bearer ".Length..], out var endpoint))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        var baseUrl = $"{context.Request.Scheme}://{context.Request.Host}";
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var connection = new Connection(socket, endpoint);
        try
        {
            var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            while (true)
            {
                var result = await socket.ReceiveAsync(chunk, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                buffer.Write(chunk, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                SignalEnvelope? message = null;
                try
                {
                    message = JsonSerializer.Deserialize(buffer.ToArray(), ProtocolJsonContext.Default.SignalEnvelope);
                }
                catch (JsonException)
                {
                }
                buffer.SetLength(0);
                if (message is not null)
                    await HandleAsync(connection, message, baseUrl);
            }
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or JsonException)
        {
        }
        finally
        {
            if (endpoint.Type == "agent")
                _agents.TryRemove(new KeyValuePair<string, Connection>(endpoint.Id, connection));
        }
    }

    private async Task HandleAsync(Connection connection, SignalEnvelope message, string baseUrl)
    {
        switch (message.Type)
        {
            case "hello" when Read(message, ProtocolJsonContext.Default.SignalHello) is { } hello:
                connection.Hello = hello;
                if (connection.Endpoint.Type == "agent")
                {
                    if (_agents.TryGetValue(connection.Endpoint.Id, out var previous) && previous != connection)
                        await previous.CloseAsync("CONFLICT");
                    _agents[connection.Endpoint.Id] = connection;
                    Console.WriteLine($"agent {connection.Endpoint.Name} online, serving {string.Join(", ", (hello.Services ?? []).Select(s => s.Name))}");
                }
                await connection.SendAsync("welcome", Element(new SignalWelcome
                {
                    EndpointType = connection.Endpoint.Type,
                    EndpointId = connection.Endpoint.Id,
                    WorkspaceId = PlatformState.WorkspaceId,
                    StunServers = [stun.Address],
                    ServerTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    GrantKeys = [state.GrantKey],
                }, ProtocolJsonContext.Default.SignalWelcome), message.Id);
                break;

            case "services.sync" when Read(message, ProtocolJsonContext.Default.SignalServicesSync) is { } sync && connection.Hello is { } declared:
                connection.Hello = declared with { Services = sync.Services };
                break;

            case "connect.request" when Read(message, ProtocolJsonContext.Default.SignalConnectRequest) is { } request:
                await ConnectAsync(connection, message.Id, request, baseUrl);
                break;

            case "connect.answer" when Read(message, ProtocolJsonContext.Default.SignalConnectAnswer) is { } answer
                && _gatewayAnswers.TryRemove(answer.SessionId, out var gateway):
                gateway.TrySetResult(answer);
                break;

            case "connect.answer" when Read(message, ProtocolJsonContext.Default.SignalConnectAnswer) is { } answer
                && _sessions.TryGetValue(answer.SessionId, out var session):
                await session.Initiator.SendAsync(message.Type, message.Data);
                break;

            case "path.candidates" or "path.fallback" when message.Data is { ValueKind: JsonValueKind.Object } data
                && data.TryGetProperty("sid", out var sid) && _sessions.TryGetValue(sid.GetString() ?? "", out var session):
                // Forwarded to the other end of the session.
                var other = session.Initiator == connection ? _agents.GetValueOrDefault(session.DeviceId) : session.Initiator;
                if (other is not null)
                    await other.SendAsync(message.Type, message.Data);
                break;

            case "session.update" when Read(message, ProtocolJsonContext.Default.SignalSessionUpdate) is { } update
                && state.Sessions.TryGetValue(update.SessionId, out var record):
                record.State = update.State;
                Console.WriteLine($"session {update.SessionId}: {update.State} ({connection.Endpoint.Type} {connection.Endpoint.Name})"
                    + (update.Mode is null ? "" : $" mode {update.Mode}") + (update.Error is null ? "" : $" {update.Error}"));
                break;

            case "lease.request" when state.RefuseLeases:
                await ErrorAsync(connection, message.Id, "LEASE_REFUSED", "This platform renews no leases.");
                break;

            case "lease.request" when Read(message, ProtocolJsonContext.Default.SignalLeaseRequest) is { } lease
                && state.Sessions.TryGetValue(lease.SessionId, out var leased):
                var renewed = state.RenewedGrant(leased.Grant);
                state.Sessions[lease.SessionId] = leased with { Grant = renewed };
                await connection.SendAsync("lease.grant", Element(new SignalLeaseGrant { SessionId = lease.SessionId, GrantToken = state.Sign(renewed) },
                    ProtocolJsonContext.Default.SignalLeaseGrant), message.Id);
                break;

            default:
                if (message.Id is not null)
                    await ErrorAsync(connection, message.Id, "INVALID_REQUEST", $"'{message.Type}' is not understood here.");
                break;
        }
    }

    private async Task ConnectAsync(Connection requester, string? id, SignalConnectRequest request, string baseUrl)
    {
        var device = state.FindDevice(request.Device);
        if (device is null)
        {
            await ErrorAsync(requester, id, "DEVICE_NOT_FOUND", $"There is no device '{request.Device}' in this workspace.");
            return;
        }
        if (!_agents.TryGetValue(device.Id, out var agent))
        {
            await ErrorAsync(requester, id, "DEVICE_OFFLINE", $"The agent of '{device.Name}' is not connected.");
            return;
        }
        var declared = agent.Hello?.Services ?? [];
        if (request.Services.FirstOrDefault(s => declared.All(d => d.Name != s)) is { } missing)
        {
            await ErrorAsync(requester, id, "SERVICE_NOT_EXPOSED", $"'{device.Name}' does not expose '{missing}'.");
            return;
        }
        // Certificates need an identity at both ends; whether the ends share a key only they know.
        var e2e = (request.E2e ?? ["tls13"]).FirstOrDefault(method =>
            method == "shared-key" || (method == "tls13" && agent.Fingerprint is not null && requester.Fingerprint is not null));
        if (e2e is null)
        {
            await ErrorAsync(requester, id, "E2E_NO_COMMON_METHOD", "The two endpoints have no end-to-end method in common.");
            return;
        }

        var sessionId = "ses_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var grant = new SessionGrant
        {
            SessionId = sessionId,
            Audience = ["cz-agent", "cz-client"],
            Device = new GrantParty { Id = device.Id, Fingerprint = e2e == "tls13" ? agent.Fingerprint : null },
            Initiator = new GrantParty { Id = requester.Endpoint.Id, Fingerprint = e2e == "tls13" ? requester.Fingerprint : null },
            E2eMethod = e2e,
            Modes = [.. (request.Modes ?? ["direct", "e2e-relay"]).Intersect(["direct", "e2e-relay"])],
            RelayUrl = baseUrl,
            Services = request.Services,
            ExpiresAt = (DateTimeOffset.UtcNow + state.GrantLifetime).ToUnixTimeSeconds(),
        };
        var token = state.Sign(grant);
        state.Sessions[sessionId] = new SessionRecord(sessionId, requester.Endpoint.Id, device.Id, grant);
        _sessions[sessionId] = (requester, device.Id);
        Console.WriteLine($"session {sessionId}: {requester.Endpoint.Name} -> {device.Name}/{string.Join(",", request.Services)} ({e2e})");

        await agent.SendAsync("connect.offer", Element(new SignalConnectGrant
        {
            SessionId = sessionId,
            GrantToken = token,
            Peer = new SignalPeer
            {
                Type = requester.Endpoint.Type, Id = requester.Endpoint.Id, Name = requester.Endpoint.Name,
                Fingerprint = requester.Fingerprint, Capabilities = requester.Hello?.Capabilities ?? [],
            },
        }, ProtocolJsonContext.Default.SignalConnectGrant));
        await requester.SendAsync("connect.grant", Element(new SignalConnectGrant
        {
            SessionId = sessionId,
            GrantToken = token,
            Peer = new SignalPeer
            {
                Type = "agent", Id = device.Id, Name = device.Name, Fingerprint = agent.Fingerprint,
                Capabilities = agent.Hello?.Capabilities ?? [],
            },
        }, ProtocolJsonContext.Default.SignalConnectGrant), id);
    }

    /// <summary>Tells both ends of each session that it is revoked, and why.</summary>
    public async Task RevokeAsync(IReadOnlyList<string> sessionIds, string reason)
    {
        var ends = sessionIds.Where(_sessions.ContainsKey).SelectMany(id => new[] { _sessions[id].Initiator, _agents.GetValueOrDefault(_sessions[id].DeviceId) });
        foreach (var end in ends.OfType<Connection>().Distinct())
        {
            await end.SendAsync("revoke", Element(new SignalRevoke { SessionIds = [.. sessionIds], Reason = reason },
                ProtocolJsonContext.Default.SignalRevoke));
        }
    }

    /// <summary>
    /// Offers the device a compatibility session with the gateway as its initiator, and returns
    /// the grant token once the device accepted, or the device's refusal.
    /// </summary>
    public async Task<(string? Token, SessionGrant? Grant, string? Refusal)> OfferCompatibilityAsync(
        string deviceName, string service, string gatewayFingerprint, string baseUrl)
    {
        if (state.FindDevice(deviceName) is not { } device || !_agents.TryGetValue(device.Id, out var agent))
            return (null, null, "DEVICE_OFFLINE");
        var sessionId = "ses_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var grant = new SessionGrant
        {
            SessionId = sessionId,
            Audience = ["cz-agent", "cz-client"],
            Device = new GrantParty { Id = device.Id, Fingerprint = agent.Fingerprint },
            Initiator = new GrantParty { Id = "gateway", Fingerprint = gatewayFingerprint },
            E2eMethod = "tls13",
            Modes = ["compatibility"],
            RelayUrl = baseUrl,
            Services = [service],
            ExpiresAt = (DateTimeOffset.UtcNow + state.GrantLifetime).ToUnixTimeSeconds(),
        };
        var token = state.Sign(grant);
        var answer = _gatewayAnswers[sessionId] = new(TaskCreationOptions.RunContinuationsAsynchronously);
        state.Sessions[sessionId] = new SessionRecord(sessionId, "gateway", device.Id, grant);
        await agent.SendAsync("connect.offer", Element(new SignalConnectGrant
        {
            SessionId = sessionId,
            GrantToken = token,
            Peer = new SignalPeer { Type = "gateway", Id = "gateway", Name = "compatibility gateway", Fingerprint = gatewayFingerprint },
        }, ProtocolJsonContext.Default.SignalConnectGrant));
        try
        {
            var answered = await answer.Task.WaitAsync(TimeSpan.FromSeconds(15));
            return answered.Accept ? (token, grant, null) : (null, null, answered.Error ?? "FORBIDDEN");
        }
        catch (TimeoutException)
        {
            _gatewayAnswers.TryRemove(sessionId, out _);
            return (null, null, "SIGNALING_TIMEOUT");
        }
    }

    private static Task ErrorAsync(Connection connection, string? id, string code, string text) =>
        connection.SendAsync("error", Element(new SignalError { Code = code, Message = text }, ProtocolJsonContext.Default.SignalError), id);

    private static JsonElement Element<T>(T value, JsonTypeInfo<T> type) => JsonSerializer.SerializeToElement(value, type);

    private static T? Read<T>(SignalEnvelope message, JsonTypeInfo<T> type) where T : class
    {
        try
        {
            return message.Data is { } data ? data.Deserialize(type) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
