using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;

namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>
/// A direct TCP connection alternative to UDP/P2P: both peers dial the candidates signaled for
/// the same session (signaling already intersects those of both sides), identify themselves with
/// a per-attempt hello, exchange a selection question/answer on the first verified connection,
/// and then hand it over to the direct channel. Mutual authentication takes place in the
/// security layer.
/// </summary>
internal sealed class TcpDirectAttempt : IAsyncDisposable
{
    /// <summary>Deadline for the peer's hello after connecting, and for its first answer.</summary>
    internal static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(2);

    private readonly bool _initiator;
    private readonly ulong _tag;
    private readonly TcpDirectListener? _listener;
    // The hello carries the magic byte, the per-attempt tag and the own role.
    private readonly byte[] _hello = new byte[10];
    private readonly Func<bool> _tryChoose;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TcpDirectConnection> _connections = [];
    private readonly TaskCompletionSource<TcpDirectConnection> _validated = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<TcpDirectConnection> _selected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TcpDirectConnection? _handedOver;

    public TcpDirectAttempt(string role, ReadOnlySpan<byte> tag, TcpDirectListener? listener,
        Func<bool> tryChoose)
    {
        // Any role string other than "initiator" makes this side the responder.
        _initiator = role == "initiator";
        _hello[0] = 198;
        // The tag needs at least 8 bytes; only the first 8 are put on the wire and used as the
        // registry key.
        tag[..8].CopyTo(_hello.AsSpan(1));
        _hello[9] = _initiator ? (byte)1 : (byte)2;
        _tag = BinaryPrimitives.ReadUInt64BigEndian(tag);
        _listener = listener;
        _tryChoose = tryChoose;
        // Registration runs last so the listener never sees an attempt that is only half built.
        ListenPort = listener?.Register(_tag, this) ?? 0;
    }

    /// <summary>The port to be advertised for this attempt: the transient listener's (shared
    /// across the session's attempts), or 0 if there is none.</summary>
    public int ListenPort { get; }

    /// <summary>The initiator: the first verified connection, still without knowledge of the
    /// result of the twin race on the responder.</summary>
    public Task<TcpDirectConnection> Validated => _validated.Task;

    /// <summary>The responder: the first connection on which the initiator pointed and confirmed
    /// the selection.</summary>
    public Task<TcpDirectConnection> Selected => _selected.Task;

    public void Dial(IEnumerable<IPEndPoint> candidates)
    {
        // At most 8 candidates are dialed per call, each one concurrently and detached.
        foreach (var candidate in candidates.Take(8))
            _ = DialAsync(candidate);
    }

    private async Task DialAsync(IPEndPoint candidate)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        { NoDelay = true };
        var kept = false;
        try
        {
            await socket.ConnectAsync(candidate, _stop.Token).ConfigureAwait(false);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(HelloTimeout);
            await socket.SendAsync(_hello, SocketFlags.None, timeout.Token).ConfigureAwait(false);
            var peerHello = new byte[10];
            await ReadExactAsync(socket, peerHello, timeout.Token).ConfigureAwait(false);
            // The peer has to echo the same magic and tag with the opposite role; a reply that
            // does not match, or a refusal from Add, closes the socket in finally.
            kept = peerHello.AsSpan(0, 9).SequenceEqual(_hello.AsSpan(0, 9)) && peerHello[9] == PeerRole
                && Add(new TcpDirectConnection(socket, candidate.ToString()));
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        finally { if (!kept) socket.Dispose(); }
    }

    /// <summary>Invoked by the listener for a connection that passed the magic and tag test.</summary>
    internal async Task<bool> OnAcceptedAsync(Socket socket, byte peerRole, CancellationToken cancellationToken)
    {
        // A role mismatch refuses before any bytes are sent, so the dialer receives no hello back.
        if (peerRole != PeerRole || _stop.IsCancellationRequested) return false;
        await socket.SendAsync(_hello, SocketFlags.None, cancellationToken).ConfigureAwait(false);
        return Add(new TcpDirectConnection(socket, null));
    }

    // The peer must have the opposite role.
    private byte PeerRole => _initiator ? (byte)2 : (byte)1;

    private bool Add(TcpDirectConnection connection)
    {
        lock (_connections)
        {
            // Once the attempt is stopped or holds 16 connections, Add refuses, and the caller
            // then disposes the socket.
            if (_stop.IsCancellationRequested || _connections.Count >= 16) return false;
            _connections.Add(connection);
        }
        connection.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        connection.Socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
        connection.Socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
        // The initiator surfaces only its first connection; later ones are kept until disposal,
        // with no selection exchange run on them.
        if (_initiator) _validated.TrySetResult(connection);
        else _ = AwaitSelectionAsync(connection);
        return true;
    }

    /// <summary>The initiator points at the chosen connection: the byte that makes the responder
    /// select would also unblock the connection the initiator did not choose, which therefore
    /// pretends, in the update of its stream, to have been selected by the peer. The
    /// acknowledgement then distinguishes the two cases.</summary>
    public async Task SelectAsync(TcpDirectConnection connection, CancellationToken cancellationToken)
    {
        var ask = new byte[] { 1 };
        await connection.Socket.SendAsync(ask, SocketFlags.None, cancellationToken).ConfigureAwait(false);
        var answer = new byte[1];
        await ReadExactAsync(connection.Socket, answer, cancellationToken).ConfigureAwait(false);
        // Any byte other than 1 means the responder chose a different connection; that connection
        // is then not handed over.
        if (answer[0] != 1) throw new IOException("The peer did not confirm the selected connection.");
        _handedOver = connection;
    }

    private async Task AwaitSelectionAsync(TcpDirectConnection connection)
    {
        try
        {
            var select = new byte[1];
            await ReadExactAsync(connection.Socket, select, _stop.Token).ConfigureAwait(false);
            // If _tryChoose refuses, no acknowledgement is sent and this connection is disposed,
            // which makes the initiator's read fail.
            if (select[0] == 1 && _tryChoose())
            {
                await connection.Socket.SendAsync(select, SocketFlags.None, _stop.Token).ConfigureAwait(false);
                _handedOver = connection;
                _selected.TrySetResult(connection);
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        // A connection that was handed over is left open for its new owner.
        if (!ReferenceEquals(_handedOver, connection))
            await connection.DisposeAsync().ConfigureAwait(false);
    }

    internal static async Task ReadExactAsync(Socket socket, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        while (buffer.Length > 0)
        {
            var read = await socket.ReceiveAsync(buffer, SocketFlags.None, cancellationToken).ConfigureAwait(false);
            // A zero-byte read means the peer closed the connection; it is reported as IOException
            // so the callers' filters catch it.
            if (read == 0) throw new IOException("The connection was closed.");
            buffer = buffer[read..];
        }
    }

    public async ValueTask DisposeAsync()
    {
        TcpDirectConnection[] remaining;
        lock (_connections)
        {
            // Disposal runs only once: the first caller cancels _stop, and after that every later
            // call returns early.
            if (_stop.IsCancellationRequested) return;
            _stop.Cancel();
            remaining = [.. _connections];
            _connections.Clear();
        }
        _listener?.Unregister(_tag);
        // Completion sources that already have a result are left unchanged, so an awaiter that has
        // won keeps its connection.
        _validated.TrySetCanceled();
        _selected.TrySetCanceled();
        foreach (var connection in remaining)
            if (!ReferenceEquals(connection, _handedOver))
                await connection.DisposeAsync().ConfigureAwait(false);
    }
}
