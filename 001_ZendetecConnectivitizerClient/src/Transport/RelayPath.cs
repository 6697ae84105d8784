using System.Net.WebSockets;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>
/// A relay path: the tunnel's bytes carried as WebSocket binary frames through the relay.
/// </summary>
internal sealed class RelayPath : IAsyncDisposable
{
	private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

	private readonly ClientWebSocket _socket;
	/// <summary>
	/// WebSocket allows one send at a time; data chunks and lease renewals both go through this
	/// lock.
	/// </summary>
	private readonly SemaphoreSlim _sendLock = new(1, 1);

	private RelayPath(ClientWebSocket socket)
	{
		_socket = socket;
		Stream = new RelayStream(this);
	}

	public Stream Stream { get; }

	/// <summary>
	/// Sends a replacement grant token over the already-attached tunnel WebSocket. The same
	/// lock as the data path keeps control and data frames from interleaving.
	/// </summary>
	public async Task RenewLeaseAsync(string grantToken, CancellationToken cancellationToken)
	{
		var message = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
			new RelayLeaseRenewal { GrantToken = grantToken }, ProtocolJsonContext.Default.RelayLeaseRenewal);
		await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await _socket.SendAsync(message, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
		}
		finally { _sendLock.Release(); }
	}

	public static async Task<RelayPath> ConnectAsync(Uri relayUrl, string grantToken, string role, CancellationToken cancellationToken)
	{
		var builder = new UriBuilder(relayUrl) { Path = "/v1/tunnels" };
		// Secure schemes map to wss and everything else to ws, so an http relay URL gets an
		// unencrypted socket.
		builder.Scheme = builder.Scheme is "https" or "wss" ? "wss" : "ws";
		builder.Query =
			$"grant={Uri.EscapeDataString(grantToken)}" +
			$"&channel={ProtocolLimits.ChannelTunnel}" +
			$"&peer={Uri.EscapeDataString(role)}" +
			$"&wire={ProtocolVersion.Current}";
		var uri = builder.Uri;
		var socket = new ClientWebSocket();
		// Protocol-level pings keep idle relay connections and intermediaries from timing out.
		socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);

		try
		{
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			timeout.CancelAfter(ConnectTimeout);
			// Only the connect and the attach reply are limited to ten seconds; the attach send uses
			// the caller's token alone.
			await socket.ConnectAsync(uri, timeout.Token).ConfigureAwait(false);

			await socket.SendAsync(
				System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
					new TunnelAttach { Version = ProtocolVersion.Current },
					ProtocolJsonContext.Default.TunnelAttach),
				WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);

			// The attach response, so that a grant that fails validation surfaces here rather than
			// on the first read of the tunnel.
			var buffer = new byte[16 * 1024];
			// Reads a single receive; an attach reply over 16 KiB or split across frames would be
			// parsed truncated.
			var result = await socket.ReceiveAsync(buffer.AsMemory(), timeout.Token).ConfigureAwait(false);
			if (result.MessageType == WebSocketMessageType.Close)
			{
				if (socket.CloseStatus == (WebSocketCloseStatus)RelayCloseCodes.PathRefused)
					throw new PathException(PathErrorCodes.PathRefused,
						$"The relay refused the tunnel ({socket.CloseStatusDescription}).");
				throw new System.IO.IOException(
					$"The relay closed before accepting the tunnel ({socket.CloseStatusDescription ?? "no reason given"}).");
			}
			if (result.MessageType != WebSocketMessageType.Text)
				throw new System.IO.IOException("The relay sent binary data before completing the tunnel handshake.");

			var envelope = System.Text.Json.JsonSerializer.Deserialize(
				buffer.AsSpan(0, result.Count), ProtocolJsonContext.Default.Envelope);
			if (envelope?.Type != MessageTypes.TunnelResponse)
				throw new System.IO.IOException("The relay sent an unexpected message while completing the tunnel handshake.");

			var accepted = (TunnelAccepted?)System.Text.Json.JsonSerializer.Deserialize(
				envelope.Payload, ProtocolJsonContext.Default.TunnelAccepted);
			// A missing reply and a non-Ok status both become PathException, defaulting the code to
			// PathRefused.
			if (accepted is null or not { Status: PathStatus.Ok })
				throw new PathException(accepted?.ErrorCode ?? PathErrorCodes.PathRefused,
					$"The relay did not open the tunnel ({accepted?.ErrorCode ?? "no response"}).");

			return new RelayPath(socket);
		}
		catch
		{
			// A refused or failed handshake releases the socket and its connection.
			socket.Dispose();
			throw;
		}
	}

	public async ValueTask DisposeAsync()
	{
		// The close handshake is tried only while open and capped at two seconds; Abort then
		// releases the socket whatever state it is in.
		if (_socket.State is WebSocketState.Open)
		{
			using var close = new CancellationTokenSource(TimeSpan.FromSeconds(2));
			try
			{
				await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "tunnel_closed", close.Token).ConfigureAwait(false);
			}
			catch (Exception) { }
		}
		_socket.Abort();
		_socket.Dispose();
		_sendLock.Dispose();
	}

	/// <summary>
	/// The path as a stream. Reads treat a close as end of stream unless the relay named a
	/// reason for it; writes surface any loss as an error.
	/// </summary>
	private sealed class RelayStream(RelayPath path) : Stream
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
			try
			{
				while (true)
				{
					// One frame may span several reads; each read returns whatever part fits in
					// the caller's buffer.
					var result = await path._socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
					switch (result.MessageType)
					{
						case WebSocketMessageType.Close:
							// A close in the application range that names a reason is a refusal,
							// and has to surface as an error rather than as end-of-stream: a
							// caller holding an already-open stream has to be told.
							if (path._socket.CloseStatus is { } status
								&& (int)status >= 4000
								&& path._socket.CloseStatusDescription is { Length: > 0 } refusal
								&& refusal != "PATH_CLOSED")
							{
								throw new PathException(refusal, $"The relay ended the session ({refusal}).");
							}
							// Any other close is end of stream.
							return 0;
						case WebSocketMessageType.Binary when result.Count > 0:
							return result.Count;
						default:
							// Text frames and empty binary frames carry no tunnel data.
							continue;
					}
				}
			}
			catch (WebSocketException exception)
			{
				throw new IOException("The connection to the relay was lost.", exception);
			}
		}

		public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
		{
			await path._sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				// The WebSocket only carries so much per frame; chunk rather than require
				// callers to know the transport's limit.
				while (!buffer.IsEmpty)
				{
					// Each chunk goes out as its own complete message, so a 70,000 byte write
					// becomes frames of 32,768, 32,768 and 4,464 bytes.
					var chunk = Math.Min(buffer.Length, 32 * 1024);
					await path._socket.SendAsync(buffer.Slice(0, chunk), WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false);
					buffer = buffer.Slice(chunk);
				}
			}
			catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException)
			{
				throw new IOException("The connection to the relay was lost.", exception);
			}
			finally { path._sendLock.Release(); }
		}

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			=> ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

		public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			=> WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

		public override int Read(byte[] buffer, int offset, int count)
			=> ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

		public override void Write(byte[] buffer, int offset, int count)
			=> WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

		public override void Flush() { }
		public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override ValueTask DisposeAsync() => path.DisposeAsync();

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				path.DisposeAsync().AsTask().GetAwaiter().GetResult();
			base.Dispose(disposing);
		}
	}
}
