// Stand-in for the KcpSharp package (not served by the registry): a reliable, ordered byte stream
// over an unreliable datagram transport. Every data segment carries the conversation id and a
// sequence number; the receiver acknowledges each one together with the next number it expects,
// and the sender retransmits what stays unacknowledged past its timeout, with at most SendWindow
// segments in flight and at most ReceiveWindow segments buffered at the receiver.
using System.Buffers.Binary;

namespace KcpSharp;

public sealed class KcpConversationOptions
{
    public int Mtu { get; set; } = 1400;
    public int PreBufferSize { get; set; }
    /// <summary>
    /// Never read in this stub. Every write is cut into payload-sized segments and reads return any
    /// part of them in either mode, unlike KcpSharp, where message mode keeps message boundaries.
    /// </summary>
    public bool StreamMode { get; set; }
    public bool NoDelay { get; set; }
    public int UpdateInterval { get; set; } = 100;
    /// <summary>Acknowledgements of later segments after which a missing one is sent again; 0 never.</summary>
    public int FastResend { get; set; }
    /// <summary>
    /// Never read here. Sending is limited only by SendWindow, with no congestion window and no
    /// window advertised by the peer, both of which KCP applies.
    /// </summary>
    public bool DisableCongestionControl { get; set; }
    public int SendWindow { get; set; } = 32;
    public int ReceiveWindow { get; set; } = 128;
}

public struct KcpConversationReceiveResult
{
    public int BytesReceived { get; set; }
}

public sealed class KcpConversation : IDisposable
{
    // conv(4) cmd(1) sn(4) una(4) len(2), little endian, behind the transport's pre-buffer.
    private const int HeaderSize = 15;
    private const byte CommandPush = 81;
    private const byte CommandAck = 82;
    /// <summary>
    /// KCP's retransmission timeout goes up to 60000 ms; this stub caps it at 2000 ms.
    /// </summary>
    private const int MaxRto = 2000;

    private sealed class Segment(uint sn, byte[] packet)
    {
        public uint Sn { get; } = sn;
        public byte[] Packet { get; } = packet;
        public long SentAt;
        public long ResendAt;
        public int Rto;
        public int Transmissions;
        public int SkippedAcks;
    }

    private readonly IKcpTransport _transport;
    private readonly int _conversationId;
    private readonly KcpConversationOptions _options;
    private readonly int _maxPayload;
    private readonly object _lock = new();
    private readonly LinkedList<Segment> _inFlight = new();
    private readonly SortedDictionary<uint, byte[]> _outOfOrder = new();
    private readonly Queue<byte[]> _received = new();
    private readonly CancellationTokenSource _stop = new();
    private TaskCompletionSource _changed = NewSignal();
    private int _receivedOffset;
    private uint _nextSendSn;
    private uint _nextReceiveSn;
    private int _rto;
    private double _smoothedRtt;
    private bool _closed;

    public KcpConversation(IKcpTransport transport, int conversationId, KcpConversationOptions? options)
    {
        _transport = transport;
        _conversationId = conversationId;
        _options = options ?? new KcpConversationOptions();
        _maxPayload = _options.Mtu - _options.PreBufferSize - HeaderSize;
        _rto = _options.NoDelay ? 30 : 100;
        _ = Task.Run(UpdateLoopAsync);
    }

    /// <summary>Feeds one packet from the transport, without its pre-buffer.</summary>
    public async ValueTask InputPakcetAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken)
    {
        if (packet.Length < HeaderSize)
            return;
        var header = packet.Span;
        if (BinaryPrimitives.ReadInt32LittleEndian(header) != _conversationId)
            return;
        var command = header[4];
        var sn = BinaryPrimitives.ReadUInt32LittleEndian(header[5..]);
        var una = BinaryPrimitives.ReadUInt32LittleEndian(header[9..]);
        var length = BinaryPrimitives.ReadUInt16LittleEndian(header[13..]);
        // Only one segment is read per packet, and any bytes after its payload are ignored. KCP
        // reads segments packed back to back in one packet.
        if (length > packet.Length - HeaderSize)
            return;

        byte[]? ack = null;
        lock (_lock)
        {
            if (_closed)
                return;
            if (command == CommandAck)
            {
                Acknowledge(sn, una);
            }
            else if (command == CommandPush)
            {
                // A push carries the peer's cumulative acknowledgement too.
                Acknowledge(null, una);
                var free = _options.ReceiveWindow - _received.Count;
                // Beyond the window the segment is dropped unacknowledged; the sender repeats it.
                if (sn - _nextReceiveSn < (uint)Math.Max(free, 0) || IsBefore(sn, _nextReceiveSn))
                {
                    if (!IsBefore(sn, _nextReceiveSn))
                        _outOfOrder.TryAdd(sn, packet.Slice(HeaderSize, length).ToArray());
                    while (_outOfOrder.Remove(_nextReceiveSn, out var data))
                    {
                        _received.Enqueue(data);
                        _nextReceiveSn++;
                    }
                    // Each accepted push is acknowledged at once in its own packet, where KCP
                    // gathers acknowledgements and sends them on its next update.
                    ack = Build(CommandAck, sn, ReadOnlySpan<byte>.Empty);
                }
            }
            Signal();
        }
        if (ack is not null)
            await SendAsync(ack, cancellationToken).ConfigureAwait(false);
    }

    public bool TryPeek(ref KcpConversationReceiveResult result)
    {
        lock (_lock)
        {
            if (_received.Count == 0)
                return false;
            result.BytesReceived = _received.Sum(data => data.Length) - _receivedOffset;
            return true;
        }
    }

    /// <summary>Ends the conversation: readers drain what is buffered and then read 0, writers fail.</summary>
    public void SetTransportClosed()
    {
        lock (_lock)
        {
            // Closing again (or disposing after closing) has nothing left to do.
            if (_closed)
                return;
            _closed = true;
            Signal();
        }
        _stop.Cancel();
    }

    /// <summary>Waits until everything written has been acknowledged; false when the conversation closed first.</summary>
    public async ValueTask<bool> FlushAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task changed;
            lock (_lock)
            {
                if (_inFlight.Count == 0)
                    return true;
                if (_closed)
                    return false;
                changed = _changed.Task;
            }
            await changed.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reading and writing are internal here. KcpSharp's public calls for these are ReceiveAsync
    /// and SendAsync on the conversation.
    /// </summary>
    internal async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        while (true)
        {
            Task changed;
            lock (_lock)
            {
                if (_received.TryPeek(out var data))
                {
                    var count = Math.Min(buffer.Length, data.Length - _receivedOffset);
                    data.AsSpan(_receivedOffset, count).CopyTo(buffer.Span);
                    _receivedOffset += count;
                    if (_receivedOffset == data.Length)
                    {
                        _received.Dequeue();
                        _receivedOffset = 0;
                    }
                    return count;
                }
                if (_closed)
                    return 0;
                changed = _changed.Task;
            }
            await changed.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    internal async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
    {
        while (!buffer.IsEmpty)
        {
            Task changed;
            byte[]? packet = null;
            lock (_lock)
            {
                if (_closed)
                    throw new IOException("The KCP conversation is closed.");
                if (_inFlight.Count < _options.SendWindow)
                {
                    var chunk = buffer[..Math.Min(buffer.Length, _maxPayload)];
                    buffer = buffer[chunk.Length..];
                    var segment = new Segment(_nextSendSn, Build(CommandPush, _nextSendSn, chunk.Span));
                    _nextSendSn++;
                    segment.Rto = _rto;
                    Stamp(segment);
                    _inFlight.AddLast(segment);
                    packet = segment.Packet;
                }
                changed = _changed.Task;
            }
            if (packet is not null)
                await SendAsync(packet, cancellationToken).ConfigureAwait(false);
            else
                await changed.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        SetTransportClosed();
        _stop.Dispose();
    }

    private void Acknowledge(uint? sn, uint una)
    {
        var now = Environment.TickCount64;
        for (var node = _inFlight.First; node is not null;)
        {
            var next = node.Next;
            var segment = node.Value;
            if (segment.Sn == sn || IsBefore(segment.Sn, una))
            {
                // Only a segment sent once gives an unambiguous round-trip sample.
                if (segment.Sn == sn && segment.Transmissions == 1)
                    SampleRtt(now - segment.SentAt);
                _inFlight.Remove(node);
            }
            else if (sn is { } acknowledged && IsBefore(segment.Sn, acknowledged))
            {
                segment.SkippedAcks++;
            }
            node = next;
        }
    }

    private void SampleRtt(long rtt)
    {
        _smoothedRtt = _smoothedRtt == 0 ? rtt : (_smoothedRtt * 7 + rtt) / 8;
        _rto = (int)Math.Clamp(_smoothedRtt * 2 + _options.UpdateInterval, 2 * _options.UpdateInterval, MaxRto);
    }

    private void Stamp(Segment segment)
    {
        segment.SentAt = Environment.TickCount64;
        segment.ResendAt = segment.SentAt + segment.Rto;
        segment.Transmissions++;
        segment.SkippedAcks = 0;
    }

    private async Task UpdateLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(Math.Max(_options.UpdateInterval, 1)));
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                var due = new List<byte[]>();
                lock (_lock)
                {
                    var now = Environment.TickCount64;
                    foreach (var segment in _inFlight)
                    {
                        var fast = _options.FastResend > 0 && segment.SkippedAcks >= _options.FastResend;
                        if (now < segment.ResendAt && !fast)
                            continue;
                        if (!fast)
                            segment.Rto = Math.Min(_options.NoDelay ? segment.Rto * 3 / 2 : segment.Rto * 2, MaxRto);
                        Stamp(segment);
                        due.Add(segment.Packet);
                    }
                }
                foreach (var packet in due)
                    await SendAsync(packet, _stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or IOException)
        {
        }
    }

    private byte[] Build(byte command, uint sn, ReadOnlySpan<byte> payload)
    {
        var packet = new byte[_options.PreBufferSize + HeaderSize + payload.Length];
        var header = packet.AsSpan(_options.PreBufferSize);
        BinaryPrimitives.WriteInt32LittleEndian(header, _conversationId);
        header[4] = command;
        BinaryPrimitives.WriteUInt32LittleEndian(header[5..], sn);
        BinaryPrimitives.WriteUInt32LittleEndian(header[9..], _nextReceiveSn);
        BinaryPrimitives.WriteUInt16LittleEndian(header[13..], (ushort)payload.Length);
        payload.CopyTo(header[HeaderSize..]);
        return packet;
    }

    private async ValueTask SendAsync(byte[] packet, CancellationToken cancellationToken)
    {
        // The transport writes into the pre-buffer, so every send gets its own copy.
        var copy = (byte[])packet.Clone();
        await _transport.SendPacketAsync(copy, cancellationToken).ConfigureAwait(false);
    }

    private void Signal()
    {
        _changed.TrySetResult();
        _changed = NewSignal();
    }

    private static bool IsBefore(uint a, uint b) => (int)(a - b) < 0;

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
