/*
 * Implements one bidirectional stream multiplexed over a MuxSession, with credit-based flow
 * control in each direction. The session pushes incoming data through OnData into an in-memory
 * pipe that ReadAsync drains. Bytes handed to callers are returned to the peer as window updates
 * once 131072 have accumulated. WriteAsync sends data in chunks of at most 16384 bytes, each
 * reserved against a send window that OnWindowUpdate raises. Flag handling, session closure and
 * disposal complete the pipe, wake blocked writers and remove the stream from the session. _state
 * guards the flags and windows, and _inboundWrite serializes all access to the pipe writer.
 */
using System.Buffers;
using System.IO.Pipelines;

namespace Zendetec.Connectivitizer.Client.Mux;

public sealed class MuxStream : Stream
{
    private readonly MuxSession _session;
    /// <summary>
    /// Zero thresholds disable pipe backpressure, so the flush in OnData never waits on the reader;
    /// buffered data is bounded by _receiveWindow instead.
    /// </summary>
    private readonly Pipe _inbound = new(new PipeOptions(pauseWriterThreshold: 0, resumeWriterThreshold: 0, useSynchronizationContext: false));
    /// <summary>
    /// Serializes WriteAsync calls so the chunks of one write are never interleaved with another's.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Released on each window update and on reset, session close and disposal to wake a writer
    /// waiting for credit. Surplus releases only make ReserveSendWindowAsync re-check and wait
    /// again.
    /// </summary>
    private readonly SemaphoreSlim _windowSignal = new(0);
    private readonly Lock _state = new();
    private readonly Lock _inboundWrite = new();
    private bool _inboundCompleted;
    /// <summary>
    /// Both windows start at 262144. Reservations shrink the send window and OnWindowUpdate grows
    /// it. OnData shrinks the receive window and GrantReceiveWindowAsync grows it.
    /// </summary>
    private long _sendWindow = 262144;
    private long _receiveWindow = 262144;
    private long _consumedSinceUpdate;
    private bool _localFin;
    private bool _remoteFin;
    private bool _reset;
    /// <summary>
    /// True only for streams opened by the peer; TakeAckFlag attaches Ack to the first outgoing
    /// frame and then clears it.
    /// </summary>
    private bool _needsAck;
    private string? _closedReason;
    /// <summary>
    /// An int so Interlocked.Exchange can make disposal run once.
    /// </summary>
    private int _disposed;

    internal MuxStream(MuxSession session, uint id, bool openedByPeer = false)
    {
        _session = session;
        Id = id;
        _needsAck = openedByPeer;
    }

    public uint Id { get; }
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.IsEmpty) return 0;
        ReadResult result;
        try
        {
            // Reading after DisposeAsync has completed the pipe reader throws
            // InvalidOperationException, which is surfaced as IOException.
            result = await _inbound.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            throw new IOException("The stream is closed.", ex);
        }
        var source = result.Buffer;
        // Example: with 40000 bytes buffered and a 16384-byte buffer, 16384 are copied and
        // AdvanceTo leaves 23616 for the next read.
        var consumed = (int)Math.Min(source.Length, buffer.Length);
        source.Slice(0, consumed).CopyTo(buffer.Span);
        _inbound.Reader.AdvanceTo(source.GetPosition(consumed));
        // Zero bytes on a completed pipe means end of stream. After a remote FIN this is a clean
        // 0. After a session close it throws with the reason. A reset completes the pipe with an
        // error, which the pipe read itself throws.
        if (consumed == 0 && result.IsCompleted)
        {
            string? reason;
            using (_state.EnterScope())
                reason = _remoteFin ? null : _closedReason;
            if (reason is not null) throw new IOException($"The session is closed ({reason}).");
        }
        // Credit is returned only for bytes handed to the caller, so a slow reader keeps the peer
        // throttled. The bytes are already taken from the pipe, so neither they nor their credit
        // may be lost to the caller's cancellation.
        if (consumed > 0) await GrantReceiveWindowAsync(consumed, CancellationToken.None).ConfigureAwait(false);
        return consumed;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (!buffer.IsEmpty)
            {
                // Example: writing 40000 bytes with 20000 credit sends 16384, then 3616, then
                // waits for a window update before sending the remaining 20000.
                var chunk = await ReserveSendWindowAsync(Math.Min(buffer.Length, 16384), cancellationToken)
                    .ConfigureAwait(false);
                await _session.SendFrameAsync(0, TakeAckFlag(), Id, (uint)chunk, buffer[..chunk],
                    cancellationToken).ConfigureAwait(false);
                buffer = buffer[chunk..];
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async ValueTask CompleteWritesAsync(CancellationToken cancellationToken = default)
    {
        using (_state.EnterScope())
        {
            // Idempotent; no FIN is sent after a reset or session close.
            if (_localFin || _reset || _closedReason is not null) return;
            _localFin = true;
        }
        await _session.SendFrameAsync(1, MuxFlags.Fin | TakeAckFlag(), Id, 0, default, cancellationToken)
            .ConfigureAwait(false);
        RemoveIfFinished();
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    /// <summary>
    /// The synchronous members block on the async paths.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// Returns false only when the peer exceeds the receive window, e.g. a 1200-byte frame against
    /// 1000 bytes of credit. Data after FIN or reset is dropped but still reported as accepted.
    /// </summary>
    internal bool OnData(ReadOnlySpan<byte> data)
    {
        using (_state.EnterScope())
        {
            if (_remoteFin || _reset) return true;
            if (data.Length > _receiveWindow) return false;
            _receiveWindow -= data.Length;
        }
        // Credit is already deducted here, so data arriving for a disposed stream is discarded but
        // still consumes window.
        if (Volatile.Read(ref _disposed) != 0) return true;
        using (_inboundWrite.EnterScope())
        {
            if (_inboundCompleted) return true;
            var output = _inbound.Writer.GetSpan(data.Length);
            data.CopyTo(output);
            _inbound.Writer.Advance(data.Length);
            // The flush is not awaited; with backpressure disabled it only wakes the reader.
            _ = _inbound.Writer.FlushAsync();
        }
        return true;
    }

    internal void OnWindowUpdate(uint delta)
    {
        if (delta == 0) return;
        // Interlocked, so a concurrent compare-exchange in ReserveSendWindowAsync either sees the
        // new credit or retries.
        Interlocked.Add(ref _sendWindow, delta);
        _windowSignal.Release();
    }

    internal void OnFlags(MuxFlags flags)
    {
        // Rst takes precedence; a Fin in the same flags is ignored.
        if ((flags & MuxFlags.Rst) != 0)
        {
            using (_state.EnterScope()) _reset = true;
            CompleteInbound(new IOException("The stream was reset by the peer."));
            _windowSignal.Release();
            _session.RemoveStream(Id);
            return;
        }
        if ((flags & MuxFlags.Fin) != 0)
        {
            using (_state.EnterScope()) _remoteFin = true;
            CompleteInbound(null);
            RemoveIfFinished();
        }
    }

    /// <summary>
    /// Pending reads drain the buffered data; the next empty read then throws with the reason
    /// unless the peer had already sent FIN.
    /// </summary>
    internal void OnSessionClosed(string reason)
    {
        using (_state.EnterScope()) _closedReason = reason;
        CompleteInbound(null);
        _windowSignal.Release();
    }

    /// <summary>
    /// Checks the stream state, then takes up to wanted bytes of credit with a compare-exchange. If
    /// a concurrent update wins the race it retries, and with no credit it waits on _windowSignal.
    /// </summary>
    private async ValueTask<int> ReserveSendWindowAsync(int wanted, CancellationToken cancellationToken)
    {
        while (true)
        {
            using (_state.EnterScope())
            {
                if (_reset) throw new IOException("The stream was reset by the peer.");
                if (_closedReason is not null) throw new IOException($"The session is closed ({_closedReason}).");
                if (_localFin || Volatile.Read(ref _disposed) != 0) throw new IOException("The stream is closed for writing.");
            }
            var available = Interlocked.Read(ref _sendWindow);
            if (available > 0)
            {
                var reserved = (int)Math.Min(available, wanted);
                if (Interlocked.CompareExchange(ref _sendWindow, available - reserved, available) == available)
                    return reserved;
                continue;
            }
            await _windowSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Batches credit. Example: reads of 100000 and then 40000 bytes total 140000, which reaches
    /// 131072, so a 140000 update is sent, the receive window grows by the same amount, and the
    /// counter resets.
    /// </summary>
    private async ValueTask GrantReceiveWindowAsync(int consumed, CancellationToken cancellationToken)
    {
        long update;
        using (_state.EnterScope())
        {
            _consumedSinceUpdate += consumed;
            // No update is sent once the peer has finished, the stream is reset or the session is
            // closed.
            if (_consumedSinceUpdate < 131072 || _remoteFin || _reset || _closedReason is not null) return;
            update = _consumedSinceUpdate;
            _consumedSinceUpdate = 0;
            _receiveWindow += update;
        }
        try
        {
            // An IOException from the send is swallowed, so the read that triggered the grant
            // still returns its data.
            await _session.SendFrameAsync(1, TakeAckFlag(), Id, (uint)update, default,
                cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
    }

    private void CompleteInbound(Exception? error)
    {
        // Shares its lock with OnData, so nothing is written to the pipe after Complete, and
        // completion happens only once.
        using (_inboundWrite.EnterScope())
        {
            if (_inboundCompleted) return;
            _inboundCompleted = true;
            _inbound.Writer.Complete(error);
        }
    }

    private MuxFlags TakeAckFlag()
    {
        using (_state.EnterScope())
        {
            if (!_needsAck) return MuxFlags.None;
            _needsAck = false;
            return MuxFlags.Ack;
        }
    }

    private void RemoveIfFinished()
    {
        bool finished;
        using (_state.EnterScope()) finished = _localFin && _remoteFin;
        // The stream leaves the session only when both directions have sent FIN.
        if (finished) _session.RemoveStream(Id);
    }

    public override async ValueTask DisposeAsync()
    {
        // Runs once. It sends Rst if the peer has not finished, or Fin if only the local side is
        // still open, and sets _localFin so later writes fail.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        bool sendReset;
        bool sendFin;
        using (_state.EnterScope())
        {
            sendReset = !_reset && _closedReason is null && !_remoteFin;
            sendFin = !_reset && _closedReason is null && _remoteFin && !_localFin;
            _localFin = true;
        }
        try
        {
            if (sendReset)
                await _session.SendFrameAsync(1, MuxFlags.Rst, Id, 0,
                    default, CancellationToken.None).ConfigureAwait(false);
            else if (sendFin)
                await _session.SendFrameAsync(1, MuxFlags.Fin | TakeAckFlag(), Id, 0,
                    default, CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
        _session.RemoveStream(Id);
        CompleteInbound(null);
        // Completing the reader makes any later ReadAsync throw, which ReadAsync maps to
        // IOException.
        _inbound.Reader.Complete();
        _windowSignal.Release();
        await base.DisposeAsync().ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        // Blocks on DisposeAsync only if async disposal has not already run.
        if (disposing && Volatile.Read(ref _disposed) == 0)
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.Dispose(disposing);
    }
}
