using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client.Platform;

/// <summary>
/// The persistent authenticated channel to the control plane (docs/platform.md
/// → "Signaling"): one long-lived WSS connection per party, carrying request/
/// response pairs keyed by correlation id plus unsolicited pushes.
/// </summary>
/// <remarks>
/// Sends are serialized under the <see cref="WebSocket"/> API's one-send-at-a-
/// time rule; exactly one background task reads for the connection's life.
/// </remarks>
internal sealed partial class SignalingClient : IAsyncDisposable
{
    internal static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// One socket for the object's life: ConnectAsync is meant to run once, since a ClientWebSocket
    /// cannot reconnect after it closes or fails.
    /// </summary>
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Keyed by the decimal correlation id. An entry lives only while its RequestOnceAsync runs, so
    /// a reply arriving after a timeout finds no entry and goes to OnMessage as a push.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SignalEnvelope>> _pending = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource<string> _closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Per message type, the Environment.TickCount64 millisecond before which sends of that type
    /// wait. This uses the monotonic tick count, so wall-clock changes do not shift the pacing.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _notBefore = new(StringComparer.Ordinal);
    private Task? _receiveLoop;
    private long _nextId;
    private int _disposed;

    /// <summary>
    /// Called for every push that is not a reply to a pending request.
    /// </summary>
    public Func<SignalEnvelope, Task>? OnMessage { get; set; }

    /// <summary>Completes with the close reason once the channel is gone.</summary>
    public Task<string> Closed => _closed.Task;

    /// <summary>The negotiated identity; set once the hello exchange succeeds.</summary>
    public SignalWelcome? Welcome { get; private set; }

    /// <summary>
    /// Opens the signaling channel and completes the hello exchange (the first
    /// message in either direction). The bearer token travels as the
    /// <c>Authorization</c> header — never in the URL, which access logs record.
    /// A <paramref name="gatewaySecret"/>, when given, goes as its own header.
    /// </summary>
    public async Task ConnectAsync(Uri signalUrl, string accessToken, SignalHello hello,
        CancellationToken cancellationToken, string? gatewaySecret = null)
    {
        _socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
        if (gatewaySecret is not null)
            _socket.Options.SetRequestHeader("Cz-Gateway-Secret", gatewaySecret);
        _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        // So a refused upgrade is classified by its status code, not by guesses.
        _socket.Options.CollectHttpResponseDetails = true;

        try
        {
            await _socket.ConnectAsync(signalUrl, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WebSocketException or IOException or HttpRequestException)
        {
            throw _socket.HttpStatusCode switch
            {
                HttpStatusCode.Unauthorized => new PlatformException("UNAUTHENTICATED",
                    $"The signaling channel at {signalUrl} did not accept the access token.", exception),
                // Busy: the refusal may carry a Retry-After.
                HttpStatusCode.ServiceUnavailable => new PlatformException("SIGNALING_UNAVAILABLE",
                    $"The signaling channel at {signalUrl} is busy.", exception)
                    { RetryAfter = RetryAfterHeader(_socket.HttpResponseHeaders) },
                _ => new PlatformException("SIGNALING_UNAVAILABLE",
                    $"The signaling channel at {signalUrl} could not be reached.", exception),
            };
        }

        // The reader has to be running before the hello goes out, or the welcome reply would never
        // be matched to its pending entry.
        _receiveLoop = Task.Run(ReceiveLoopAsync);
        var reply = await RequestAsync("hello",
            WithLibrary(JsonSerializer.SerializeToElement(hello, ProtocolJsonContext.Default.SignalHello)),
            HelloTimeout, cancellationToken).ConfigureAwait(false);
        // Read throws INVALID_REQUEST if the hello reply is not a "welcome". In that case Welcome
        // stays null while the socket and reader remain up.
        Welcome = Read(reply, "welcome", ProtocolJsonContext.Default.SignalWelcome);
    }

    // Stamped on every hello, where no caller has to remember.
    internal static JsonElement WithLibrary(JsonElement hello)
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            // Caller-supplied sdk, sdkVersion and protocol are dropped so that each key appears
            // once, with the library's own values.
            foreach (var property in hello.EnumerateObject())
                if (property.Name is not ("sdk" or "sdkVersion" or "protocol"))
                    property.WriteTo(writer);
            writer.WriteString("sdk", "dotnet");
            writer.WriteString("sdkVersion", SdkInfo.Version);
            writer.WriteNumber("protocol", 1);
            writer.WriteEndObject();
        }
        // The JsonElement is copied out with Clone because it would otherwise point into the
        // document's pooled buffer, which is released when the document is disposed here.
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    // Retry-After on a refused upgrade.
    private static TimeSpan? RetryAfterHeader(IReadOnlyDictionary<string, IEnumerable<string>>? headers)
    {
        if (headers is null) return null;
        // Header names are compared case-insensitively. Only the first value of a Retry-After
        // header is parsed, and an unparsable value makes the loop move on to the next header.
        foreach (var (name, values) in headers)
            if (name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)
                && System.Net.Http.Headers.RetryConditionHeaderValue.TryParse(
                    values.FirstOrDefault(), out var retryAfter))
                return PlatformApi.RetryAfterOf(retryAfter);
        return null;
    }

    /// <summary>
    /// Sends one request and waits for its correlated reply. An <c>error</c> reply
    /// is raised as a <see cref="PlatformException"/> with the protocol's code.
    /// </summary>
    public Task<SignalEnvelope> RequestAsync<TRequest>(string type, TRequest data,
        JsonTypeInfo<TRequest> typeInfo, TimeSpan timeout, CancellationToken cancellationToken) =>
        RequestAsync(type, JsonSerializer.SerializeToElement(data, typeInfo), timeout, cancellationToken);

    /// <summary>
    /// Sends one request and waits for its reply. A RATE_LIMITED refusal is waited out and the
    /// request sent again, twice at most: RequestOnceAsync has noted the window, and the send
    /// paces itself by it.
    /// </summary>
    public async Task<SignalEnvelope> RequestAsync(string type, JsonElement data, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await RequestOnceAsync(type, data, timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (PlatformException exception) when (exception.ErrorCode == "RATE_LIMITED" && attempt < 3)
            {
            }
        }
    }

    private async Task<SignalEnvelope> RequestOnceAsync(string type, JsonElement data,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Ids are unique per connection: 1, 2, 3 and so on as strings, with the first request (the
        // hello) getting "1".
        var id = Interlocked.Increment(ref _nextId).ToString();
        var pending = new TaskCompletionSource<SignalEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the send, so a reply that arrives before the await
        // resumes still finds its completion source.
        _pending[id] = pending;
        try
        {
            // If the connection is already gone there is no point sending.
            if (_closed.Task.IsCompleted) throw ClosedException(_closed.Task.Result);
            try
            {
                await SendAsync(type, data, id, cancellationToken).ConfigureAwait(false);
            }
            catch (PlatformException) when (_closed.Task.IsCompleted)
            {
                // The channel died under this send — report its close reason.
                throw ClosedException(_closed.Task.Result);
            }
            SignalEnvelope reply;
            try
            {
                // The timeout covers only the wait for the reply. Pacing delay and send-lock
                // contention in SendAsync come before it and are not counted.
                reply = await pending.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new PlatformException("SIGNALING_TIMEOUT",
                    $"The control plane did not answer '{type}' in time.");
            }
            if (reply.Type == "error")
            {
                var error = reply.Data is { } body ? JsonSerializer.Deserialize(body, ProtocolJsonContext.Default.SignalError) : null;
                // A refusal with no data or no code is reported as INVALID_REQUEST.
                var code = error?.Code ?? "INVALID_REQUEST";
                var retryAfter = RetryAfterMember(reply.Data);
                // Pacing is keyed on the message type of the refused request.
                if (code == "RATE_LIMITED") NoteRateLimited(type, retryAfter);
                throw new PlatformException(code, error?.Message ?? $"The control plane refused '{type}' ({code}).")
                { RetryAfter = retryAfter, MinProtocol = MinProtocolMember(reply.Data) };
            }
            return reply;
        }
        finally
        {
            // Removing the entry in finally on every outcome (reply, error, timeout, cancellation
            // or close) keeps _pending from growing with abandoned ids.
            _pending.TryRemove(id, out _);
        }
    }

    // Optional members a refusal carries beyond code and message.
    private static TimeSpan? RetryAfterMember(JsonElement? data) =>
        data is { ValueKind: JsonValueKind.Object } body
        && body.TryGetProperty("retryAfter", out var property)
        && property.ValueKind == JsonValueKind.Number
        && property.TryGetDouble(out var seconds)
        && seconds > 0 && seconds < 86400
            ? TimeSpan.FromSeconds(seconds)
            : null;

    private static int? MinProtocolMember(JsonElement? data) =>
        data is { ValueKind: JsonValueKind.Object } body
        && body.TryGetProperty("minProtocol", out var property)
        && property.ValueKind == JsonValueKind.Number
        && property.TryGetInt32(out var number)
        && number > 0
            ? number
            : null;

    /// <summary>Sends one message without waiting for a reply (e.g. ICE signals).</summary>
    public Task SendAsync<T>(string type, T data, JsonTypeInfo<T> typeInfo,
        string? id = null, CancellationToken cancellationToken = default) =>
        SendAsync(type, JsonSerializer.SerializeToElement(data, typeInfo), id, cancellationToken);

    private void NoteRateLimited(string type, TimeSpan? retryAfter)
    {
        // Up to 25% jitter spreads retries out. For example, a retryAfter of 4 s becomes a wait
        // between 4 and 5 s. With no retryAfter the base is 1 s.
        var wait = (retryAfter ?? TimeSpan.FromSeconds(1)) * (1 + Random.Shared.NextDouble() / 4);
        // The wait is capped at one hour. A later refusal overwrites an earlier deadline, even
        // when the new one is shorter.
        _notBefore[type] = Environment.TickCount64 + (long)Math.Min(wait.TotalMilliseconds, 3_600_000d);
    }

    private async Task SendAsync(string type, JsonElement data, string? id,
        CancellationToken cancellationToken)
    {
        // Pace here, not at each caller: a message sent right after a
        // Retry-After refusal waits out the window instead of deepening it.
        if (_notBefore.TryGetValue(type, out var until)
            && until - Environment.TickCount64 is { } delay and > 0)
            await Task.Delay(TimeSpan.FromMilliseconds(delay), cancellationToken).ConfigureAwait(false);
        var envelope = new SignalEnvelope { Type = type, Id = id, Data = data };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, ProtocolJsonContext.Default.SignalEnvelope);
        // ClientWebSocket allows only one outstanding SendAsync. The lock serializes requests,
        // fire-and-forget sends and the close frame sent in DisposeAsync.
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            // Send failures are reported as SIGNALING_UNAVAILABLE. RequestOnceAsync replaces this
            // with the close reason if the reader has already finished.
            throw new PlatformException("SIGNALING_UNAVAILABLE", "The signaling channel is closed.", exception);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    // Named for the close reason.
    private static PlatformException ClosedException(string reason) => new(reason,
        reason == "SIGNALING_UNAVAILABLE"
            ? "The signaling channel closed."
            : $"The control plane closed the signaling channel ({reason}).");

    /// <summary>Deserializes a matched envelope's data, or faults on a type mismatch.</summary>
    public static T Read<T>(SignalEnvelope envelope, string expectedType,
        JsonTypeInfo<T> typeInfo) where T : class =>
        envelope.Type == expectedType && envelope.Data is { } data
            && JsonSerializer.Deserialize(data, typeInfo) is { } value
                ? value
                : throw new PlatformException("INVALID_REQUEST",
                    $"Expected '{expectedType}' but received '{envelope.Type}'.");

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        var reason = "SIGNALING_UNAVAILABLE";
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var length = 0;
                ValueWebSocketReceiveResult segment;
                while (true)
                {
                    // Fragments are appended to the buffer until EndOfMessage arrives. A message
                    // longer than 64 KiB stops at the full buffer and is parsed as it stands, so
                    // it usually fails JSON parsing and gets skipped.
                    segment = await _socket.ReceiveAsync(buffer.AsMemory(length), _stop.Token)
                        .ConfigureAwait(false);
                    length += segment.Count;
                    if (segment.EndOfMessage || length >= buffer.Length) break;
                }
                if (segment.MessageType == WebSocketMessageType.Close)
                {
                    // The peer's close description, when it has one, becomes the reason that
                    // waiting callers and Closed report.
                    reason = _socket.CloseStatusDescription is { Length: > 0 } description
                        ? description
                        : "SIGNALING_UNAVAILABLE";
                    return;
                }
                SignalEnvelope? envelope;
                try
                {
                    envelope = JsonSerializer.Deserialize(buffer.AsSpan(0, length),
                        ProtocolJsonContext.Default.SignalEnvelope);
                }
                catch (JsonException)
                {
                    continue; // a malformed push; the session owner handles signal errors
                }
                if (envelope is null) continue;
                // Only ids that are still pending count as replies. A replyTo with no matching
                // entry falls through to the rate-limit check and OnMessage.
                if (envelope.ReplyTo is { } correlation && _pending.TryGetValue(correlation, out var pending))
                {
                    pending.TrySetResult(envelope);
                    continue;
                }
                // An unsolicited rate-limit error that names a message type paces
                // later sends of that type and is not passed on to OnMessage.
                if (envelope.Type == "error"
                    && envelope.Data is { ValueKind: JsonValueKind.Object } body
                    && body.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                    && code.GetString() == "RATE_LIMITED"
                    && body.TryGetProperty("type", out var rateLimitedType)
                    && rateLimitedType.ValueKind == JsonValueKind.String
                    && rateLimitedType.GetString() is { Length: > 0 } type)
                {
                    NoteRateLimited(type, RetryAfterMember(envelope.Data));
                    continue;
                }
                // Run handlers off the reader so a slow handler never blocks
                // reply delivery.
                if (OnMessage is { } handler)
                {
                    // Handlers run concurrently with each other, so pushes may be handled out of
                    // order. A handler's exception is never observed.
                    _ = Task.Run(() => handler(envelope));
                }
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException)
        {
            // the connection ended
        }
        finally
        {
            // Closed is completed before the pending requests are faulted, so that
            // RequestOnceAsync's IsCompleted checks see the reason. On dispose, whatever reason
            // the reader set takes precedence over SESSION_CLOSED.
            _closed.TrySetResult(reason);
            foreach (var pending in _pending.Values)
                pending.TrySetException(ClosedException(reason));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The Interlocked.Exchange makes a second DisposeAsync call a no-op.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_socket.State == WebSocketState.Open)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // The close frame has to wait for any in-flight send. The two-second token bounds
                // both that wait and the close itself.
                await _sendLock.WaitAsync(timeout.Token).ConfigureAwait(false);
                try
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token)
                        .ConfigureAwait(false);
                }
                finally
                {
                    _sendLock.Release();
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or WebSocketException or ObjectDisposedException or IOException)
            {
                // Dispose path is best-effort.
            }
        }
        // Cancelling _stop ends a ReceiveAsync still waiting for the peer's close reply, so the
        // reader's finally runs.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_receiveLoop is { } receiveLoop)
        {
            try
            {
                // The reader gets up to 3 s to finish. Any failure or timeout here is ignored so
                // that disposal always completes.
                await receiveLoop.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }
        }
        _socket.Dispose();
        _stop.Dispose();
        _closed.TrySetResult("SESSION_CLOSED");
    }
}
