using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>
/// A client's reliable conversation with a peer over its shared UDP port.
///
/// KcpConversation is used in stream mode. Every datagram has a one-byte type prefix: 195
/// carries KCP data, 193 and 194 are probes and their replies, 196 is a keep-alive and 197 a
/// close signal.
/// </summary>
internal sealed partial class KcpPath : KcpSharp.IKcpTransport, IAsyncDisposable
{
	/// <summary>
	/// Shared with other paths; disposed by this path only when _ownsPort is set.
	/// </summary>
	private readonly UdpPort _port;
	private readonly IPEndPoint _remote;
	private readonly KcpSharp.KcpConversation _conversation;
	private readonly KcpSharp.KcpStream _kcpStream;
	private readonly Task _maintenance;
	private readonly CancellationTokenSource _stop = new();

	// Activity timestamps for the path's liveness accounting. Any datagram received refreshes
	// _lastReceived; every send, keep-alives included, refreshes _lastSent.
	private long _lastReceived;
	private long _lastSent;
	private readonly bool _ownsPort;

	// Set once, when the path closes, with the reason that drove it. Only "PATH_CLOSED" reports
	// a clean end of stream; any other reason surfaces to readers as an error.
	private int _closeState;
	private volatile string? _closeReason;

	public KcpPath(UdpPort port, IPEndPoint remote, uint conversationId, bool ownsPort = false)
	{
		_ownsPort = ownsPort;
		_port = port;
		_remote = remote;
		// Both clocks start at construction, so a peer that never answers is dropped after the 45
		// second idle limit, not at once.
		_lastReceived = _lastSent = Environment.TickCount64;

		// The conversation id is reinterpreted bit for bit; ids above int.MaxValue become negative
		// rather than overflowing.
		_conversation = new KcpSharp.KcpConversation(this, unchecked((int)conversationId), new()
		{
			Mtu = 1200,
			PreBufferSize = 1,
			StreamMode = true,
			// Interactive profile: no Nagle delay and a fast 10 ms tick.
			NoDelay = true,
			UpdateInterval = 10,
			FastResend = 2,
			DisableCongestionControl = true,
			SendWindow = 256,
			ReceiveWindow = 256,
		});

		// The stream does not own the conversation, because DisposeAsync disposes it itself after
		// the close sequence.
		_kcpStream = new KcpSharp.KcpStream(_conversation, ownsConversation: false);
		Stream = new PathStream(this);

		// Bound before the maintenance loop starts, so datagrams arriving early already count
		// toward liveness.
		_port.BindPeer(remote, OnDatagramAsync);
		_maintenance = Task.Run(MaintenanceLoopAsync);
	}

	/// <summary>The path's reliable, ordered byte stream.</summary>
	public Stream Stream { get; }

	public IPEndPoint RemoteEndPoint => _remote;

	/// <summary>
	/// Receives this path's probe datagrams, which are not KCP.
	/// </summary>
	public DatagramHandler? ProbeHandler { get; init; }

	// A datagram is one KCP packet behind the leading type byte.
	ValueTask KcpSharp.IKcpTransport.SendPacketAsync(Memory<byte> packet, CancellationToken cancellationToken)
	{
		// The buffer reserves the first byte for the prefix (PreBufferSize = 1).
		packet.Span[0] = 195; // data
		// Data sends count as activity, so a busy path never needs a separate keep-alive.
		Volatile.Write(ref _lastSent, Environment.TickCount64);
		return _port.SendAsync(packet, _remote, cancellationToken);
	}

	private ValueTask OnDatagramAsync(ReadOnlyMemory<byte> datagram, IPEndPoint remote)
	{
		// Any datagram — data, probe, keep-alive or close — is proof the peer is alive.
		Volatile.Write(ref _lastReceived, Environment.TickCount64);

		// An empty datagram would throw here; the shown code does not check for one.
		switch (datagram.Span[0])
		{
			case 195: // data
				// Bytes that land after a close is decided are dropped rather than fed to a
				// conversation being torn down.
				if (Volatile.Read(ref _closeState) is not 0)
					return ValueTask.CompletedTask;
				// The type byte is stripped so KCP sees exactly the packet its peer's
				// SendPacketAsync produced.
				return _conversation.InputPakcetAsync(datagram[1..], _stop.Token);

			case 197: // close
				// Not awaited: the close waits on the drain, and holding up the port's receive
				// handler meanwhile would stall other peers on it.
				CloseAfterDrainAsync();
				return ValueTask.CompletedTask;

			case 193: // probe
			case 194: // probe reply
				var probe = ProbeHandler;
				// Read once into a local so the handler cannot change between the null check and
				// the call.
				return probe is null ? ValueTask.CompletedTask : probe(datagram, remote);

			// Keep-alives only refresh the idle clock above.
			default:
				return ValueTask.CompletedTask;
		}
	}

	private async Task MaintenanceLoopAsync()
	{
		using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

		// Pre-built keep-alive datagram: just the one-byte prefix.
		var keepAlive = new byte[] { 196 };

		try
		{
			// The one-second tick bounds how late the idle and keep-alive checks fire: up to about
			// 46 and 16 seconds.
			while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
			{
				var now = Environment.TickCount64;
				// Silent for more than 45 seconds: the peer is gone. Checked before keeping the
				// link warm below, so a dead peer is discarded rather than kept alive forever.
				if (now - Volatile.Read(ref _lastReceived) > 45_000)
				{
					Close("PATH_IDLE_TIMEOUT");
					break;
				}

				// Nothing sent for more than 15 seconds: send a keep-alive.
				if (now - Volatile.Read(ref _lastSent) > 15_000)
				{
					// Stamped before the send, so a slow send is not followed by a second
					// keep-alive on the next tick.
					Volatile.Write(ref _lastSent, now);
					await _port.SendAsync(keepAlive, _remote, _stop.Token).ConfigureAwait(false);
				}
			}
		}
		catch (OperationCanceledException) { }
	}

	/// <summary>
	/// True when the conversation holds received bytes no reader has taken yet; a conversation
	/// already torn down counts as empty.
	/// </summary>
	private bool HasUnreadData()
	{
		var result = default(KcpSharp.KcpConversationReceiveResult);
		try
		{
			// The peek only inspects; the bytes stay queued for the reader.
			return _conversation.TryPeek(ref result) && result.BytesReceived > 0;
		}
		catch (InvalidOperationException)
		{
			return false;
		}
	}

	private static readonly TimeSpan FlushOnCloseTimeout = TimeSpan.FromSeconds(2);
	/// <summary>
	/// Set a little above the two-second flush limit, giving the peer's own flush and close time to
	/// land.
	/// </summary>
	private static readonly TimeSpan DrainOnRemoteCloseTimeout = TimeSpan.FromSeconds(3);
	private static readonly TimeSpan CloseSpacing = TimeSpan.FromMilliseconds(50);

	/// <summary>
	/// The peer said it is done: whatever it sent before is already here or on its way, so the
	/// reader gets up to DrainOnRemoteCloseTimeout to take it before the path reports its end.
	/// </summary>
	private async Task CloseAfterDrainAsync()
	{
		var deadline = Environment.TickCount64 + (long)DrainOnRemoteCloseTimeout.TotalMilliseconds;
		try
		{
			while (HasUnreadData() && Environment.TickCount64 < deadline)
				await Task.Delay(10, _stop.Token).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
		{
			// Closed meanwhile for another reason.
		}
		Close("PATH_CLOSED");
	}

	/// <summary>
	/// Idempotent: only the first caller records its reason, so a later PATH_CLOSED from
	/// DisposeAsync cannot replace an idle timeout.
	/// </summary>
	private void Close(string reason)
	{
		if (Interlocked.Exchange(ref _closeState, 1) is not 0)
			return;

		// Recorded first: it is what a reader checks to learn why the path ended.
		_closeReason = reason;
		// Unbinding first stops new datagrams reaching a conversation about to be marked closed.
		_port.UnbindPeer(_remote);
		_conversation.SetTransportClosed();
		// Blocked readers return at once instead of waiting out the idle timeout.
		_stop.Cancel();
	}

	/// <summary>
	/// Ends the path. A path that is still open first flushes its pending data and sends the
	/// peer its close notice.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		// Skipped when the path is already closed: a dead or departed peer gets no flush and no
		// close notice.
		if (Volatile.Read(ref _closeState) is 0)
		{
			try
			{
				// Flushing hands buffered data to the wire before the close signal leaves.
				using var flush = new CancellationTokenSource(FlushOnCloseTimeout);
				await _conversation.FlushAsync(flush.Token).ConfigureAwait(false);
			}
			catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
			{
				// A drained-or-not path is closed either way.
			}

			// Repeated a few times, a few milliseconds apart: a datagram lost on a busy path must
			// not cost the peer a full idle timeout.
			var packet = new byte[] { 197 };

			// Four notices spaced 50 ms apart take about 150 ms plus send time before the local
			// close proceeds.
			for (var i = 0; i < 4; i++)
			{
				if (i > 0)
					await Task.Delay(CloseSpacing).ConfigureAwait(false);
				await _port.SendAsync(packet, _remote, CancellationToken.None).ConfigureAwait(false);
			}
		}

		// Runs even after a flush failure, so disposal always ends in the closed state.
		Close("PATH_CLOSED");

		try
		{
			// Close cancelled the loop's token, so this wait ends within one loop iteration.
			await _maintenance.ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is not OutOfMemoryException) { }

		_conversation.Dispose();
		_stop.Dispose();

		// The port is released here only when it was handed to this path.
		if (_ownsPort)
			await _port.DisposeAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// The byte stream over a reliable path. It adapts KcpStream rather than implementing its
	/// own reliability.
	/// </summary>
	private sealed class PathStream(KcpPath path) : Stream
	{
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
			if (buffer.IsEmpty)
				return 0;

			Exception? failure = null;
			int read;
			try
			{
				read = await path._kcpStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception exception) when ((exception is IOException or ObjectDisposedException)
				&& path._closeReason is not null)
			{
				// Close can tear the conversation down while a read is parked in it. If a close
				// reason was recorded, that is a close — not some unrelated socket fault.
				read = 0;
				failure = exception;
			}

			// A zero read counts as a close only through _closeReason; a close with no recorded
			// reason reads as clean end of stream.
			if (read is 0)
			{
				if (path._closeReason is { } reason and not "PATH_CLOSED")
				{
					// Any close other than an orderly one is not an end of stream: a caller
					// holding an already-open stream has to be told.
					throw new IOException($"The direct path was lost ({reason}).", failure);
				}

				// Clean end of stream — not an error.
				return 0;
			}
			return read;
		}

		public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
		{
			await path._kcpStream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
		}

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			=> ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

		public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			=> WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

		public override void Flush()
		{
		}

		public override Task FlushAsync(CancellationToken cancellationToken)
			=> Task.CompletedTask;

		public override int Read(byte[] buffer, int offset, int count)
			=> ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

		public override void Write(byte[] buffer, int offset, int count)
			=> WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

		public override long Seek(long offset, System.IO.SeekOrigin origin)
			=> throw new NotSupportedException();

		public override void SetLength(long value)
			=> throw new NotSupportedException();

		public override ValueTask DisposeAsync()
			=> path.DisposeAsync();

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				path.DisposeAsync().AsTask().GetAwaiter().GetResult();
			base.Dispose(disposing);
		}
	}
}
