using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;

namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>An established direct TCP connection: the remote endpoint and, on the dialing side,
/// the candidate that was dialed (<c>null</c> for an accepted connection).</summary>
internal sealed class TcpDirectConnection : IAsyncDisposable
{
    /// <summary>
    /// Disposing this object closes the socket too, because the stream is created with socket
    /// ownership; callers dispose the connection, never the socket alone.
    /// </summary>
    public TcpDirectConnection(Socket socket, string? dialedCandidate)
    {
        Socket = socket;
        Stream = new NetworkStream(socket, ownsSocket: true);
        // The socket must already be connected, otherwise RemoteEndPoint is null and the cast
        // fails here.
        Remote = (IPEndPoint)socket.RemoteEndPoint!;
        DialedCandidate = dialedCandidate;
    }

    public Socket Socket { get; }
    public NetworkStream Stream { get; }
    public IPEndPoint Remote { get; }
    /// <summary>The signaled candidate that was dialed, or <c>null</c> if the connection was accepted.</summary>
    public string? DialedCandidate { get; }

    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}

/// <summary>
/// A transient TCP listener for the direct connection, like the one for P2P: it binds lazily to
/// the first attempt on the profile's port and is shared by the session's attempts. Each
/// connection identifies itself with a hello carrying the attempt tag, so a peer's concurrent
/// or overlapping attempts cannot mix.
/// </summary>
internal sealed class TcpDirectListener(int port = 0) : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<ulong, TcpDirectAttempt> _attempts = [];
    private Socket? _socket;
    private CancellationTokenSource? _stop;
    private int _pending;
    private bool _disposed;

    /// <summary>Registers the attempt for its tag and returns the local port of the listener,
    /// or 0 if listening is disabled or the bind failed.</summary>
    public int Register(ulong tag, TcpDirectAttempt attempt)
    {
        lock (_gate)
        {
            // A negative port disables listening; port 0 binds an ephemeral port that is then
            // shared by every attempt until the last one unregisters.
            if (_disposed || port < 0) return 0;
            if (_socket is null)
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.Bind(new IPEndPoint(IPAddress.Any, port));
                    // A backlog of 16 pending connections is asked for; the accept loop drains it
                    // without waiting on each hello.
                    socket.Listen(16);
                }
                catch (SocketException) { socket.Dispose(); return 0; }
                _socket = socket;
                _stop = new CancellationTokenSource();
                _ = AcceptLoopAsync(socket, _stop.Token);
            }
            // Registering a tag that is already present replaces the previous attempt, so the
            // later attempt receives every accept for that tag.
            _attempts[tag] = attempt;
            return ((IPEndPoint)_socket.LocalEndPoint!).Port;
        }
    }

    public void Unregister(ulong tag)
    {
        lock (_gate)
        {
            // The listener stays open while any attempt is still registered; removing an unknown
            // tag never closes it.
            if (!_attempts.Remove(tag) || _attempts.Count > 0) return;
            // After Close a later Register binds a new socket and starts a new accept loop, since
            // _socket is null again.
            Close();
        }
    }

    private void Close()
    {
        _stop?.Cancel();
        _stop?.Dispose();
        _stop = null;
        _socket?.Dispose();
        _socket = null;
    }

    private async Task AcceptLoopAsync(Socket socket, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            Socket accepted;
            try { accepted = await socket.AcceptAsync(stop).ConfigureAwait(false); }
            catch (SocketException ex) when ((uint)((int)ex.SocketErrorCode - 10053) <= 1) { continue; }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { return; }

            // A flood from unknown sources must not pass through.
            if (Interlocked.Increment(ref _pending) > 32) { Interlocked.Decrement(ref _pending); accepted.Dispose(); continue; }
            // The counter is decremented in HandleAsync's finally, so at most 32 handshakes are in
            // progress at once; anything past that is closed without being read.
            _ = HandleAsync(accepted, stop); // deliberately detached; bounded by the timeout
        }
    }

    private async Task HandleAsync(Socket accepted, CancellationToken stop)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // The hello deadline also bounds OnAcceptedAsync, which receives the same token.
            timeout.CancelAfter(TcpDirectAttempt.HelloTimeout);
            // Hello layout: byte 0 magic, bytes 1–8 the big-endian tag, byte 9 the role; only the
            // tag is looked up here, and the role check happens in the attempt.
            var hello = new byte[10];
            await TcpDirectAttempt.ReadExactAsync(accepted, hello, timeout.Token).ConfigureAwait(false);
            TcpDirectAttempt? attempt;
            lock (_gate)
                _attempts.TryGetValue(
                    BinaryPrimitives.ReadUInt64BigEndian(hello.AsSpan(1)), out attempt);
            // No attempt with this tag (bad token or already closed): do not answer.
            if (attempt is null || !await attempt.OnAcceptedAsync(accepted, hello[9], timeout.Token).ConfigureAwait(false))
                accepted.Dispose();
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            accepted.Dispose();
        }
        finally { Interlocked.Decrement(ref _pending); }
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate) { _disposed = true; _attempts.Clear(); Close(); }
        return default;
    }
}
