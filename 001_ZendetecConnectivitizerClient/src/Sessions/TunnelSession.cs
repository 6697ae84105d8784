using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Zendetec.Connectivitizer.Client.Mux;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client.Sessions;

/// <summary>The outcome of checking a grant token: the grant, or the code it was refused with.</summary>
internal sealed record GrantValidation(SessionGrant? Grant, string? ErrorCode);

/// <summary>
/// A session that could not be opened or used, with the code that says why.
/// </summary>
public sealed class TunnelException(string errorCode, string message, Exception? innerException = null)
    : IOException(message, innerException)
{
    public string ErrorCode { get; } = errorCode;
}

/// <summary>
/// What a session is: who is at the other end, over what, and how protected.
/// </summary>
public sealed record SessionInfo
{
    public required string SessionId { get; init; }
    public required string PeerName { get; init; }
    /// <summary>"direct", "e2e-relay" or "compatibility".</summary>
    public required string Mode { get; init; }
    public required string Transport { get; init; }
    public string? PeerAddress { get; init; }
    public string? DirectFailureReason { get; init; }
    public required bool EndToEndEncrypted { get; init; }
    /// <summary>True for a compatibility session, which the platform's gateway terminates.</summary>
    public required bool PlatformCanReadPayload { get; init; }
    public required string E2eMethod { get; init; }
    /// <summary>The peer's identity fingerprint, or key:&lt;name&gt; for a shared-key peer.</summary>
    public required string PeerFingerprint { get; init; }
    public required TrustLevel Trust { get; init; }
}

/// <summary>
/// One end-to-end session over a path: the inner handshake the grant names, both ends bound to
/// that grant, and service streams multiplexed over the secure channel. The session lives as
/// long as its lease: the grant's expiry, moved on by every renewal.
/// </summary>
public sealed class TunnelSession : IAsyncDisposable
{
    // The initiator opens the control stream first, so it always carries the first odd id.
    private const uint ControlStreamId = 1;
    private const int MaxFrame = 16 * 1024;

    private readonly TunnelSessionParameters _parameters;
    private readonly SecureStream _secure;
    private readonly CountingStream _counted;
    private readonly MuxSession _mux;
    private readonly TaskCompletionSource<string> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<MuxStream> _control = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _controlWrite = new(1, 1);
    private readonly List<Task> _running = [];
    private long _leaseEnds;

    private TunnelSession(TunnelSessionParameters parameters, SecureStream secure, CountingStream counted)
    {
        _parameters = parameters;
        _secure = secure;
        _counted = counted;
        _mux = new MuxSession(counted, parameters.Role == "initiator");
        _leaseEnds = parameters.Grant.ExpiresAt;
        var peer = secure.Peer;
        Info = new SessionInfo
        {
            SessionId = parameters.Grant.SessionId,
            PeerName = parameters.PeerLabel ?? peer.Name ?? peer.Fingerprint,
            Mode = parameters.Mode,
            Transport = parameters.Transport ?? (parameters.Relay is not null ? "relay-ws" : "unknown"),
            PeerAddress = parameters.PeerAddress,
            DirectFailureReason = parameters.DirectFailureReason,
            EndToEndEncrypted = parameters.Mode != "compatibility",
            PlatformCanReadPayload = parameters.Mode == "compatibility",
            E2eMethod = parameters.Grant.E2eMethod,
            PeerFingerprint = peer.Fingerprint,
            Trust = peer.Trust,
        };
    }

    public SessionInfo Info { get; }

    public PeerIdentity Peer => _secure.Peer;

    /// <summary>Completes with the reason the session ended.</summary>
    public Task<string> Completion => _completion.Task;

    public long BytesSent => _counted.WrittenCount;

    public long BytesReceived => _counted.ReadCount;

    internal static async Task<TunnelSession> EstablishAsync(TunnelSessionParameters parameters, CancellationToken cancellationToken)
    {
        var secure = await HandshakeAsync(parameters, cancellationToken).ConfigureAwait(false);
        try
        {
            var counted = new CountingStream(secure.Stream);
            await BindAsync(counted, parameters, cancellationToken).ConfigureAwait(false);
            var session = new TunnelSession(parameters, secure, counted);
            await session.StartAsync(cancellationToken).ConfigureAwait(false);
            return session;
        }
        catch
        {
            await secure.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Opens a stream to a service the peer serves; refused with the peer's code.</summary>
    public async Task<Stream> OpenStreamAsync(string service, CancellationToken cancellationToken = default)
    {
        var stream = await _mux.OpenStreamAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteFrameAsync(stream, new ServiceOpenRequest { Service = service },
                ProtocolJsonContext.Default.ServiceOpenRequest, cancellationToken).ConfigureAwait(false);
            var response = await ReadFrameAsync(stream, ProtocolJsonContext.Default.ServiceOpenResponse, cancellationToken).ConfigureAwait(false)
                ?? throw new TunnelException("SESSION_CLOSED", $"The session ended while opening '{service}'.");
            if (!response.Ok)
            {
                var code = response.Error ?? "FORBIDDEN";
                throw new TunnelException(code, $"The device refused the service '{service}' ({code}).");
            }
            return stream;
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Carries a renewed grant to the peer (and to the relay on a relay path) and extends this
    /// end's lease to it.
    /// </summary>
    internal async Task RenewLeaseAsync(string grantToken, SessionGrant grant, CancellationToken cancellationToken)
    {
        Interlocked.Exchange(ref _leaseEnds, grant.ExpiresAt);
        await SendControlAsync(new ControlMessage { Lease = new LeaseRenewal { GrantToken = grantToken } }, cancellationToken).ConfigureAwait(false);
        if (_parameters.Relay is { } relay)
            await relay.RenewLeaseAsync(grantToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Ends the session; the first reason given is the one it ends with.</summary>
    public async Task EndAsync(string reason)
    {
        if (!_completion.TrySetResult(reason))
            return;
        // The peer learns why, so both ends report the same reason.
        if (reason != "SESSION_CLOSED")
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await SendControlAsync(new ControlMessage { Error = reason }, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The peer learns of the end from the closing session instead.
            }
        }
        await _stop.CancelAsync().ConfigureAwait(false);
        await _mux.DisposeAsync().ConfigureAwait(false);
        await _secure.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await EndAsync("SESSION_CLOSED").ConfigureAwait(false);
        Task[] running;
        lock (_running) running = [.. _running];
        try
        {
            await Task.WhenAll(running).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The loops end with the session; how they ended is of no interest here.
        }
    }

    private static async Task<SecureStream> HandshakeAsync(TunnelSessionParameters parameters, CancellationToken cancellationToken)
    {
        var initiator = parameters.Role == "initiator";
        var path = parameters.Path;
        switch (parameters.Grant.E2eMethod)
        {
            case "tls13" when parameters.Identity is { } identity && parameters.Verifier is { } verifier:
                return initiator
                    ? await SecureChannel.ConnectAsync(path, identity, verifier, cancellationToken).ConfigureAwait(false)
                    : await SecureChannel.AcceptAsync(path, identity, verifier, cancellationToken).ConfigureAwait(false);
            case "shared-key" when parameters.SharedKeys.Count > 0:
                var prologue = SharedKeyChannel.Prologue(parameters.Grant.SessionId, GrantHash(parameters.GrantToken));
                var label = parameters.PeerLabel ?? (initiator ? parameters.Grant.Device.Id : null) ?? "peer";
                return initiator
                    ? await SharedKeyChannel.ConnectAsync(path, parameters.SharedKeys[0], prologue, label, cancellationToken).ConfigureAwait(false)
                    : await SharedKeyChannel.AcceptAsync(path, parameters.SharedKeys, prologue, label, cancellationToken).ConfigureAwait(false);
            default:
                await path.DisposeAsync().ConfigureAwait(false);
                throw new TunnelException("E2E_NO_COMMON_METHOD",
                    $"This end cannot run the end-to-end method '{parameters.Grant.E2eMethod}' the grant names.");
        }
    }

    /// <summary>
    /// Both ends state what they believe the session is; any difference (another grant, the same
    /// role twice, another mode, other candidates, or a dialled address this end never announced)
    /// means the path does not lead where the grant says, and the session is refused.
    /// </summary>
    private static async Task BindAsync(Stream stream, TunnelSessionParameters parameters, CancellationToken cancellationToken)
    {
        var grantHash = GrantHash(parameters.GrantToken);
        await WriteFrameAsync(stream, new ControlMessage
        {
            Bind = new SessionBind
            {
                SessionId = parameters.Grant.SessionId,
                GrantHash = grantHash,
                Role = parameters.Role,
                Mode = parameters.Mode,
                CandidatesHash = Candidates(parameters.LocalCandidatesHash, parameters.RemoteCandidatesHash),
                DialedCandidate = parameters.DialedCandidate,
            },
        }, ProtocolJsonContext.Default.ControlMessage, cancellationToken).ConfigureAwait(false);
        var bind = (await ReadFrameAsync(stream, ProtocolJsonContext.Default.ControlMessage, cancellationToken).ConfigureAwait(false))?.Bind;
        if (bind is null
            || bind.SessionId != parameters.Grant.SessionId
            || bind.GrantHash != grantHash
            || bind.Role == parameters.Role
            || bind.Mode != parameters.Mode
            || bind.CandidatesHash != Candidates(parameters.RemoteCandidatesHash, parameters.LocalCandidatesHash)
            || (bind.DialedCandidate is { } dialed && parameters.LocalTcpCandidates.Count > 0 && !parameters.LocalTcpCandidates.Contains(dialed)))
        {
            throw new TunnelException("E2E_SESSION_BIND_MISMATCH", "The peer is bound to another session than this one.");
        }
    }

    private static string? Candidates(string? sent, string? received) =>
        sent is null && received is null ? null : sent + "/" + received;

    private static string GrantHash(string grantToken) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(grantToken)));

    private async Task StartAsync(CancellationToken cancellationToken)
    {
        _mux.Start();
        if (_parameters.Role == "initiator")
        {
            var control = await _mux.OpenStreamAsync(cancellationToken).ConfigureAwait(false);
            _control.TrySetResult(control);
            Run(ReadControlAsync(control));
        }
        Run(AcceptLoopAsync());
        Run(KeepLeaseAsync());
        Run(WatchMuxAsync());
    }

    private void Run(Task task)
    {
        lock (_running)
        {
            // Served streams come and go; only the loops still running are kept.
            _running.RemoveAll(running => running.IsCompleted);
            _running.Add(task);
        }
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var stream = await _mux.AcceptStreamAsync(_stop.Token).ConfigureAwait(false);
                if (stream.Id == ControlStreamId && _parameters.Role != "initiator" && _control.TrySetResult(stream))
                    Run(ReadControlAsync(stream));
                else
                    Run(ServeAsync(stream));
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException)
        {
            // The session ended.
        }
    }

    private async Task ServeAsync(MuxStream stream)
    {
        TcpClient? target = null;
        try
        {
            var request = await ReadFrameAsync(stream, ProtocolJsonContext.Default.ServiceOpenRequest, _stop.Token).ConfigureAwait(false);
            if (request is null)
                return;
            var lookup = _parameters.Services is null ? ServiceLookup.Refused("SERVICE_NOT_EXPOSED")
                : !_parameters.Grant.Services.Contains(request.Service, StringComparer.Ordinal) ? ServiceLookup.Refused("FORBIDDEN")
                : _parameters.Services.Resolve(request.Service, Peer);
            var refusal = lookup.ErrorCode;
            if (refusal is null)
            {
                target = new TcpClient { NoDelay = true };
                try
                {
                    await target.ConnectAsync(lookup.Host!, lookup.Port, _stop.Token).ConfigureAwait(false);
                }
                catch (SocketException)
                {
                    refusal = "TARGET_UNREACHABLE";
                }
            }
            await WriteFrameAsync(stream, new ServiceOpenResponse { Ok = refusal is null, Error = refusal },
                ProtocolJsonContext.Default.ServiceOpenResponse, _stop.Token).ConfigureAwait(false);
            if (refusal is not null)
                return;

            var network = target!.GetStream();
            // Each direction is closed on its own once it ends, so a request-then-answer exchange
            // sees the end of the request and still delivers the whole answer.
            var toTarget = CopyAsync(stream, network, () => target.Client.Shutdown(SocketShutdown.Send));
            var fromTarget = CopyAsync(network, stream, () => _ = stream.CompleteWritesAsync());
            await Task.WhenAll(toTarget, fromTarget).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // The stream or the session ended.
        }
        finally
        {
            target?.Dispose();
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task CopyAsync(Stream from, Stream to, Action completed)
    {
        try
        {
            await from.CopyToAsync(to, _stop.Token).ConfigureAwait(false);
            completed();
        }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // One direction failing ends the stream through the other.
        }
    }

    private async Task ReadControlAsync(MuxStream control)
    {
        try
        {
            while (await ReadFrameAsync(control, ProtocolJsonContext.Default.ControlMessage, _stop.Token).ConfigureAwait(false) is { } message)
            {
                if (message.Error is { } error)
                {
                    await EndAsync(error).ConfigureAwait(false);
                    return;
                }
                if (message.Lease is { } lease && _parameters.ValidateRenewedGrant is { } validate)
                {
                    var renewed = await validate(lease.GrantToken, _stop.Token).ConfigureAwait(false);
                    if (renewed.Grant is { } grant && grant.SessionId == Info.SessionId)
                    {
                        Interlocked.Exchange(ref _leaseEnds, grant.ExpiresAt);
                        if (_parameters.Relay is { } relay)
                            await relay.RenewLeaseAsync(lease.GrantToken, _stop.Token).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            // The session ended, or the peer broke the control stream; the mux watcher ends it.
        }
    }

    private async Task SendControlAsync(ControlMessage message, CancellationToken cancellationToken)
    {
        if (!_control.Task.IsCompleted)
            return;
        var control = await _control.Task.ConfigureAwait(false);
        await _controlWrite.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteFrameAsync(control, message, ProtocolJsonContext.Default.ControlMessage, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _controlWrite.Release();
        }
    }

    /// <summary>
    /// Ends the session with LEASE_EXPIRED once the lease's end plus the grace has passed without
    /// a renewal.
    /// </summary>
    private async Task KeepLeaseAsync()
    {
        var time = _parameters.Time;
        try
        {
            while (true)
            {
                var ends = DateTimeOffset.FromUnixTimeSeconds(Interlocked.Read(ref _leaseEnds)) + _parameters.LeaseGrace;
                var left = ends - time.GetUtcNow();
                if (left <= TimeSpan.Zero)
                {
                    await EndAsync("LEASE_EXPIRED").ConfigureAwait(false);
                    return;
                }
                await Task.Delay(left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1), time, _stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The multiplexer ends when the peer closes or the path is lost. A reason the peer sent on
    /// the control stream just before it closed is read first, so both ends agree on it.
    /// </summary>
    private async Task WatchMuxAsync()
    {
        var reason = await _mux.Completion.ConfigureAwait(false);
        if (_completion.Task.IsCompleted)
            return;
        await Task.Delay(200).ConfigureAwait(false);
        await EndAsync(reason == "NORMAL" ? "SESSION_CLOSED" : reason).ConfigureAwait(false);
    }

    /// <summary>A JSON message with a 2-byte big-endian length in front.</summary>
    private static async Task WriteFrameAsync<T>(Stream stream, T message, JsonTypeInfo<T> type, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, type);
        var frame = new byte[2 + json.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)json.Length);
        json.CopyTo(frame, 2);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Null when the stream ends before a whole frame.</summary>
    private static async Task<T?> ReadFrameAsync<T>(Stream stream, JsonTypeInfo<T> type, CancellationToken cancellationToken)
    {
        var header = new byte[2];
        if (await stream.ReadAtLeastAsync(header, 2, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < 2)
            return default;
        var length = BinaryPrimitives.ReadUInt16BigEndian(header);
        if (length > MaxFrame)
            throw new IOException("The peer sent an oversized control frame.");
        var body = new byte[length];
        if (await stream.ReadAtLeastAsync(body, length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < length)
            return default;
        return JsonSerializer.Deserialize(body, type);
    }

    /// <summary>Counts what passes through the secure channel, for the session's byte counters.</summary>
    private sealed class CountingStream(Stream inner) : Stream
    {
        private long _read;
        private long _written;

        public long ReadCount => Interlocked.Read(ref _read);
        public long WrittenCount => Interlocked.Read(ref _written);

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var count = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            Interlocked.Add(ref _read, count);
            return count;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            Interlocked.Add(ref _written, buffer.Length);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override ValueTask DisposeAsync() => inner.DisposeAsync();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
