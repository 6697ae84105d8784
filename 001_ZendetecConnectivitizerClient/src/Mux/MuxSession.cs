/*
 * Multiplexes many logical streams over one byte-stream transport by framing every write with a
 * fixed header and demultiplexing incoming frames on a single background read loop. Outgoing
 * frames from callers, streams and the read loop all pass through one write lock, which also
 * assigns new local stream IDs so they reach the wire in order. The read loop dispatches data,
 * window-update, ping and go-away frames, creating peer streams on SYN and queueing them for
 * AcceptStreamAsync. Close is the single point that ends the session: it records the reason,
 * cancels the loop, completes the accept queue and notifies every registered stream and pending
 * ping. Start must be called before any incoming frames are processed.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Zendetec.Connectivitizer.Client.Mux;

/// <summary>
/// One Link Frame Mux session multiplexing streams over a single path (MUX.md).
/// Writes are framed and serialized by a write lock; one read loop demultiplexes
/// incoming frames.
/// </summary>
public sealed class MuxSession : IAsyncDisposable
{
    private readonly Stream _transport;
    private readonly bool _isInitiator;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Holds both locally opened and peer-opened streams; its count is what the 256-stream limit in
    /// TryResolveStream checks against.
    /// </summary>
    private readonly ConcurrentDictionary<uint, MuxStream> _streams = new();
    private readonly Channel<MuxStream> _incoming = Channel.CreateUnbounded<MuxStream>();
    /// <summary>
    /// Cancelled by Close so a read loop blocked on the transport stops; disposed only at the end
    /// of DisposeAsync, after the loop has finished with its token.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Set only through TrySetResult in Close, so the first reason wins and the task never faults;
    /// continuations run asynchronously so Close does not run caller code inline.
    /// </summary>
    private readonly TaskCompletionSource<string> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Pending pings keyed by the opaque value echoed back in an ACK ping.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource> _pings = new();
    private Task? _readLoop;
    /// <summary>
    /// Only changed inside the allocation callback that SendFrameAsync runs under the write lock,
    /// so increments by two never race.
    /// </summary>
    private uint _nextStreamId;
    /// <summary>
    /// Touched only from the read loop, so it needs no lock.
    /// </summary>
    private uint _lastRemoteStreamId;
    /// <summary>
    /// Int rather than bool so Interlocked.Exchange can make DisposeAsync run once.
    /// </summary>
    private int _disposed;

    public MuxSession(Stream transport, bool isInitiator)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _isInitiator = isInitiator;
        _nextStreamId = isInitiator ? 1u : 2u; // odd for the initiator, even for the responder
    }

    /// <summary>Resolves with the close reason once the session terminates.</summary>
    public Task<string> Completion => _completion.Task;

    /// <summary>Starts the read loop.</summary>
    public void Start()
    {
        // The null-coalescing assignment keeps a second call from starting another loop.
        _readLoop ??= Task.Run(ReadLoopAsync);
    }

    /// <summary>Opens a new stream (both ends may open streams concurrently).</summary>
    public async ValueTask<MuxStream> OpenStreamAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfClosed();

        MuxStream? stream = null;
        try
        {
            // A stream is opened by a window-update frame carrying SYN and a zero delta; the ID is
            // chosen by the callback only once the write lock is held.
            await SendFrameAsync(MuxCodec.FrameWindowUpdate, MuxFlags.Syn, () =>
            {
                var id = _nextStreamId;
                _nextStreamId += 2;
                stream = new MuxStream(this, id, openedByPeer: false);
                _streams[id] = stream;
                return id;
            }, 0, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The stream is null when the session closed before the callback ran, so there is
            // nothing to unregister.
            if (stream is not null)
            {
                _streams.TryRemove(stream.Id, out _);
            }

            throw;
        }

        return stream!;
    }

    /// <summary>Accepts the next pushed stream.</summary>
    public async ValueTask<MuxStream> AcceptStreamAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await _incoming.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // Close completes the channel, so a pending or later accept surfaces as an IOException
            // carrying the session's close reason.
            throw new IOException($"The session is closed ({CloseReason}).");
        }
    }

    /// <summary>
    /// Falls back to SESSION_CLOSED while the session is still open.
    /// </summary>
    internal string CloseReason =>
        _completion.Task.IsCompletedSuccessfully ? _completion.Task.Result : "SESSION_CLOSED";

    internal ValueTask SendFrameAsync(
        byte type,
        MuxFlags flags,
        uint streamId,
        uint length,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken) =>
        SendFrameAsync(type, flags, () => streamId, length, payload, cancellationToken);

    private async ValueTask SendFrameAsync(
        byte type,
        MuxFlags flags,
        Func<uint> streamId,
        uint length,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        // The rented array may be longer than needed, so only the header plus payload length is
        // written out below.
        var frame = ArrayPool<byte>.Shared.Rent(MuxCodec.HeaderSize + payload.Length);
        try
        {
            // Header layout: byte 0 version, byte 1 frame type, bytes 2 to 3 flags, bytes 4 to 7
            // stream ID, bytes 8 to 11 the length or value field, all big-endian; the stream ID is
            // left until the lock is held.
            frame[0] = MuxCodec.Version;
            frame[1] = type;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), (ushort)flags);
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(8), length);
            payload.CopyTo(frame.AsMemory(MuxCodec.HeaderSize));

            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again under the lock because the session may have closed while this call
                // waited.
                ThrowIfClosed();

                // Allocate the stream ID under the write-lock so IDs reach the wire
                // in increasing order.
                BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), streamId());
                await _transport.WriteAsync(
                    frame.AsMemory(0, MuxCodec.HeaderSize + payload.Length),
                    cancellationToken).ConfigureAwait(false);

                // Some transports only transmit buffered data on Flush.
                await _transport.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
                when (exception is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
            {
                // A broken or cancelled write ends the whole session, because a partially written
                // frame leaves the byte stream out of sync for the peer.
                Close("PATH_CLOSED");
                // The session is closed before the lock is released, so a queued writer sees the
                // close in its own ThrowIfClosed instead of appending after a torn frame.
                throw new IOException($"The session is closed ({CloseReason}).", exception);
            }
            finally
            {
                _writeLock.Release();
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(frame);
        }
    }

    internal void RemoveStream(uint id)
    {
        _streams.TryRemove(id, out _);
    }

    private async Task ReadLoopAsync()
    {
        // A single scratch buffer is reused for every data payload; payloads longer than it are
        // read in several chunks.
        var scratch = ArrayPool<byte>.Shared.Rent(MuxCodec.MaxFramePayload);
        // Read only when the loop is not blocked elsewhere, so one header buffer is reused across
        // iterations.
        var header = new byte[MuxCodec.HeaderSize];
        try
        {
            while (true)
            {
                // A clean end of stream, even partway through a header, ends the session as
                // SESSION_CLOSED.
                if (!await TryReadExactlyAsync(header, _closed.Token).ConfigureAwait(false))
                {
                    Close("SESSION_CLOSED");
                    return;
                }

                if (header[0] != MuxCodec.Version)
                {
                    Close("PROTOCOL_VIOLATION");
                    return;
                }

                // The third header field is interpreted per type: payload length for data, credit
                // delta for window updates, opaque value for pings, error code for go-away.
                var flags = (MuxFlags)BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                var streamId = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
                var value = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8));

                switch (header[1])
                {
                    case MuxCodec.FrameData:
                        if (!await HandleDataAsync(flags, streamId, value, scratch, _closed.Token)
                                .ConfigureAwait(false))
                        {
                            Close("PROTOCOL_VIOLATION");
                            return;
                        }

                        break;

                    case MuxCodec.FrameWindowUpdate:
                        if (!await HandleWindowUpdateAsync(
                                flags, streamId, value, _closed.Token).ConfigureAwait(false))
                        {
                            Close("PROTOCOL_VIOLATION");
                            return;
                        }

                        break;

                    case MuxCodec.FramePing:
                        if (!await HandlePingAsync(flags, value, _closed.Token).ConfigureAwait(false))
                        {
                            Close("PROTOCOL_VIOLATION");
                            return;
                        }

                        break;

                    case MuxCodec.FrameGoAway:
                        // Any go-away ends the session; only the normal code is reported as
                        // NORMAL.
                        Close(value == MuxCodec.CodeGoAwayNormal ? "NORMAL" : "PROTOCOL_VIOLATION");
                        return;

                    default:
                        // Unknown frame types are ignored (MUX.md section 6).
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when Close cancelled the token; that Close already fixed the reason, so this
            // call does nothing.
            Close("SESSION_CLOSED");
        }
        catch (IOException)
        {
            // Transport failures end the session as PATH_CLOSED unless a reason was already
            // recorded.
            Close("PATH_CLOSED");
        }
        catch (InvalidOperationException)
        {
            Close("PATH_CLOSED");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(scratch);
        }
    }

    private async ValueTask<bool> HandleDataAsync(
        MuxFlags flags,
        uint streamId,
        uint length,
        byte[] scratch,
        CancellationToken cancellationToken)
    {
        // Stream 0 is reserved for session-level frames, and payloads above 262144 bytes count as
        // a protocol violation before any payload is read.
        if (streamId == 0 || length > 262144)
        {
            return false;
        }

        if (!TryResolveStream(flags, streamId, out var stream, out var refused))
        {
            return false;
        }

        // The reset goes out before the payload is drained, but the payload is still read below so
        // the next header starts at the correct offset.
        if (refused)
        {
            // Refused streams still consume their payload (to stay in sync)
            // and are reset.
            await SendFrameAsync(
                MuxCodec.FrameWindowUpdate, MuxFlags.Rst, streamId, 0,
                ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
        }

        var remaining = length;
        while (remaining > 0)
        {
            // Example: with a 65536-byte scratch and a length of 150000, chunks of 65536, 65536
            // and 18928 are read.
            var chunk = (int)Math.Min(remaining, (uint)scratch.Length);
            if (!await TryReadExactlyAsync(scratch.AsMemory(0, chunk), cancellationToken)
                    .ConfigureAwait(false))
            {
                return false;
            }

            // A data frame for an unknown stream without SYN leaves stream null, so its bytes are
            // read and discarded; OnData returning false is treated as a protocol violation.
            if (stream is not null && !stream.OnData(scratch.AsSpan(0, chunk)))
            {
                return false;
            }

            remaining -= (uint)chunk;
        }

        // Flags such as FIN or RST are applied only after the whole payload is delivered, so data
        // precedes the close.
        stream?.OnFlags(flags);

        return true;
    }

    private async ValueTask<bool> HandleWindowUpdateAsync(
        MuxFlags flags, uint streamId, uint delta, CancellationToken cancellationToken)
    {
        if (streamId == 0)
        {
            return false;
        }

        if (!TryResolveStream(flags, streamId, out var stream, out var refused))
        {
            return false;
        }

        if (refused)
        {
            await SendFrameAsync(
                MuxCodec.FrameWindowUpdate, MuxFlags.Rst, streamId, 0,
                ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
            // A refused window update has no payload, so the reset is all that is needed.
            return true;
        }

        if (stream is not null)
        {
            // Credit is applied before flags, so a frame carrying both a delta and a close flag
            // grants the credit first.
            stream.OnWindowUpdate(delta);
            stream.OnFlags(flags);
        }

        return true;
    }

    private async ValueTask<bool> HandlePingAsync(
        MuxFlags flags, uint value, CancellationToken cancellationToken)
    {
        // A SYN ping is echoed with ACK on stream 0 carrying the same value; an ACK for an unknown
        // value is ignored, and no ping ever fails the session.
        if ((flags & MuxFlags.Syn) != 0)
        {
            await SendFrameAsync(
                MuxCodec.FramePing, MuxFlags.Ack, 0, value,
                ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
        }
        else if ((flags & MuxFlags.Ack) != 0 &&
                 _pings.TryGetValue(value, out var pending))
        {
            pending.TrySetResult();
        }

        return true;
    }

    private bool TryResolveStream(
        MuxFlags flags, uint streamId, out MuxStream? stream, out bool refused)
    {
        refused = false;

        // Frames without SYN just look up the stream; a missing ID yields a null stream but still
        // counts as valid.
        if ((flags & MuxFlags.Syn) == 0)
        {
            _streams.TryGetValue(streamId, out stream);
            return true;
        }

        stream = null;

        // Remote streams must use the remote role's ID parity and strictly
        // increase (MUX.md section 5.1).
        var parityOk = _isInitiator ? streamId % 2 == 0 : streamId % 2 == 1;
        if (!parityOk || streamId <= _lastRemoteStreamId)
        {
            return false;
        }

        // Recorded before the limit check, so a refused ID cannot be reused by the peer either.
        _lastRemoteStreamId = streamId;

        // The limit counts streams opened by both sides.
        if (_streams.Count >= 256)
        {
            refused = true;
            return true;
        }

        stream = new MuxStream(this, streamId, openedByPeer: true);
        _streams[streamId] = stream;
        // The channel is unbounded, so TryWrite fails only once Close has completed the writer;
        // the stream is then unregistered and refused.
        if (!_incoming.Writer.TryWrite(stream))
        {
            _streams.TryRemove(streamId, out _);
            stream = null;
            refused = true;
        }

        return true;
    }

    private async ValueTask<bool> TryReadExactlyAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        // Loops because ReadAsync may return fewer bytes than requested; a zero read mid-buffer
        // returns false and the partial bytes are discarded.
        while (total < buffer.Length)
        {
            var read = await _transport.ReadAsync(buffer[total..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }

    private void Close(string reason)
    {
        // TrySetResult is the single close authority.
        if (!_completion.TrySetResult(reason))
        {
            return;
        }

        // Cancelling first unblocks the read loop before streams and pings are notified.
        _closed.Cancel();
        _incoming.Writer.TryComplete();

        foreach (var stream in _streams.Values)
        {
            stream.OnSessionClosed(reason);
        }

        // Streams are cleared after notification, so later RemoveStream calls for them find
        // nothing.
        _streams.Clear();
        foreach (var ping in _pings.Values)
        {
            ping.TrySetException(new IOException($"The session is closed ({reason})."));
        }
    }

    private void ThrowIfClosed()
    {
        if (_completion.Task.IsCompleted)
        {
            throw new IOException($"The session is closed ({CloseReason}).");
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // A go-away is attempted only while the session is still open, bounded by a two-second
        // timeout so an unresponsive transport cannot stall disposal.
        if (!_completion.Task.IsCompleted)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await SendFrameAsync(
                    MuxCodec.FrameGoAway, MuxFlags.None, 0, 0,
                    ReadOnlyMemory<byte>.Empty, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception)
                when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // Best effort.
            }
        }

        // Runs even when the go-away failed; if the peer or a failure closed the session first,
        // its reason is kept.
        Close("SESSION_CLOSED");

        try
        {
            // Disposing the transport before awaiting the loop frees any read still blocked on it.
            await _transport.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Already gone.
        }
        if (_readLoop is { } loop)
        {
            try
            {
                await loop.ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Read loop already completed or failed.
            }
        }

        // Disposed last because the read loop observes this token until it returns.
        _closed.Dispose();
    }
}
