using System.Net;
using System.Net.Sockets;

namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>
/// Receives the agent's UDP datagrams and routes them: STUN replies, TURN control responses, and
/// UDP-encapsulated application datagrams (the first byte of which lies in the 193–197 band;
/// see <c>protocol.md</c>, section 6). Each band has its own registry: peer associations
/// must not seize TURN control responses, which travel from the server, so never from a
/// peer's source endpoint.
/// </summary>
internal sealed class UdpPort : IAsyncDisposable
{
    private readonly Socket _socket;
    private readonly Lock _gate = new();
    private readonly Dictionary<IPEndPoint, DatagramHandler> _peerHandlers = [];
    private Task? _receiveLoop;
    private readonly CancellationTokenSource _stop = new();
    private int _disposed;

    // An IPv6 socket in dual mode receives IPv4 source datagrams
    // as mapped addresses; see Plain.
    public UdpPort(IPEndPoint? bind = null)
    {
        // A null bind on a stack with IPv6 gives a dual-mode IPv6 socket; anything else gives
        // IPv4, using the explicit bind when one is given.
        _socket = Open(bind, out var dual);
        SupportsIPv6 = dual;
        // Suppress the WSAECONNRESET that ICMP port unreachables produce for a UDP socket; the
        // control code exists on Windows only.
        if (OperatingSystem.IsWindows()) _socket.IOControl((IOControlCode)(-1744830452), [0], null);
        LocalEndPoint = (IPEndPoint)_socket.LocalEndPoint!;
    }

    // The default port: an IPv6 socket in dual mode (one like that accepts IPv4 as well), which
    // lets the device be reached also over another device's point-to-point IPv6-only tunnel;
    // plain IPv4 where the stack offers no IPv6 at all. An explicit bind is IPv4:
    // protocol tests force NAT by pinning an address.
    private static Socket Open(IPEndPoint? bind, out bool dualStack)
    {
        if (bind is null && Socket.OSSupportsIPv6)
        {
            var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.DualMode = true;
                socket.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
                dualStack = true;
                return socket;
            }
            catch (SocketException) { socket.Dispose(); }
        }
        var fallback = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // If the dual-mode bind failed, a null bind falls back to IPv4 on any address with an
        // ephemeral port.
        fallback.Bind(bind ?? new IPEndPoint(IPAddress.Any, 0));
        dualStack = false;
        return fallback;
    }

    public IPEndPoint LocalEndPoint { get; }
    /// <summary>
    /// Whether the port accepts IPv6 destinations as well (the default).
    /// Protocol tests bind explicit IPv4 ports to force NAT; see Open.
    /// </summary>
    public bool SupportsIPv6 { get; }

    /// <summary>
    /// IPv4 form (without the IPv4-in-IPv6 mapping) of an endpoint, for comparison,
    /// registries, and configuration persistence: a dual-mode socket reports
    /// the address of a communicating party as mapped, which is not comparable
    /// with the candidate from signaling.
    /// </summary>
    public static IPEndPoint Plain(IPEndPoint endpoint) =>
        endpoint.Address.IsIPv4MappedToIPv6
            ? new(endpoint.Address.MapToIPv4(), endpoint.Port)
            : endpoint;

    public DatagramHandler? StunHandler { get; set; }
    /// <summary>
    /// Handler for peer datagrams (bytes 193–197) from a source
    /// that has not been bound yet; see protocol.md, section 5.
    /// </summary>
    public DatagramHandler? UnboundPeerHandler { get; set; }

    /// <summary>Outgoing datagram filter for blackhole tests
    /// (cz-send-filter): datagrams rejected by it are neither
    /// sent nor counted. Absent in production.</summary>
    internal Func<ReadOnlyMemory<byte>, bool>? SendFilter { get; }

    // Plain counters on the port, read without blocking the sender.
    private long _datagramsSent;
    private long _datagramsReceived;
    private long _sendFailures;

    /// <summary>Sending errors reported by <c>sendto</c>: the datagram was not sent (ENETUNREACH
    /// while the overlay is coming up), unlike a loss on a path that is not known. The first
    /// message is kept for the session log.</summary>
    public long SendFailures => Interlocked.Read(ref _sendFailures);
    public string? FirstSendFailure { get; private set; }

    public void Start()
    {
        using (_gate.EnterScope())
            _receiveLoop ??= Task.Run(ReceiveLoopAsync);
    }

    /// <summary>Routes datagrams from this peer source to the session that owns them.</summary>
    public void BindPeer(IPEndPoint remote, DatagramHandler handler)
    {
        using (_gate.EnterScope())
            _peerHandlers[remote] = handler;
    }

    public void UnbindPeer(IPEndPoint remote)
    {
        using (_gate.EnterScope())
            _peerHandlers.Remove(remote);
    }

    public async ValueTask SendAsync(ReadOnlyMemory<byte> datagram, IPEndPoint remote, CancellationToken cancellationToken = default)
    {
        // Filtered datagrams return before the counter is touched, so they are counted neither as
        // sent nor as failed.
        if (SendFilter is not null && !SendFilter(datagram)) return;
        Interlocked.Increment(ref _datagramsSent);
        try
        {
            await _socket.SendToAsync(datagram, SocketFlags.None, remote, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException ex)
        {
            Interlocked.Increment(ref _sendFailures);
            // Only the first failure message is kept; later failures only increase the count.
            FirstSendFailure ??= ex.Message;
        }
    }

    private async Task ReceiveLoopAsync()
    {
        // One pinned buffer is reused for every datagram, so handlers must finish with or copy the
        // memory before they return; datagrams longer than 2048 bytes are discarded.
        var buffer = GC.AllocateUninitializedArray<byte>(2048, pinned: true);
        EndPoint any = new IPEndPoint(SupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        var stop = _stop.Token;
        while (!stop.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.MessageSize or SocketError.ConnectionReset)
            {
                // A datagram that does not fit in the buffer is discarded (it is not ours),
                // and an ICMP error from an unreachable destination is known
                // directly: allowed for a send, not fatal for UDP listening.
                continue;
            }
            catch (SocketException) { break; }

            if (result.ReceivedBytes <= 0) continue;
            Interlocked.Increment(ref _datagramsReceived);
            var remote = Plain((IPEndPoint)result.RemoteEndPoint);
            var datagram = buffer.AsMemory(0, result.ReceivedBytes);
            var handler = SelectHandler(datagram.Span[0], remote);
            if (handler is null) continue;
            try
            {
                // Handlers are awaited one after another, so a slow handler holds up every other
                // session's traffic.
                await handler(datagram, remote).ConfigureAwait(false);
            }
            // A handler must not stop receiving from the other sessions' traffic.
            catch (Exception ex) when (ex is not OutOfMemoryException) { continue; }
        }
    }

    private DatagramHandler? SelectHandler(byte first, IPEndPoint remote)
    {
        // Bytes 0–3 are routed to the STUN handler without regard to the source.
        if (first <= 3) return StunHandler;
        if (first is < 193 or > 197) return null;
        // Datagrams from a bound source go to their session; every other peer datagram goes to the
        // unbound handler, or is dropped if it is null.
        lock (_gate) return _peerHandlers.TryGetValue(remote, out var handler) ? handler : UnboundPeerHandler;
    }

    public async ValueTask DisposeAsync()
    {
        // A path that owns the port may be disposed by more than one of its owners.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _stop.CancelAsync().ConfigureAwait(false);
        // Disposing the socket ends a ReceiveFromAsync that is still pending, so awaiting the loop
        // cannot hang.
        _socket.Dispose();
        if (_receiveLoop is not null)
        {
            try { await _receiveLoop.ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        _stop.Dispose();
    }

}
