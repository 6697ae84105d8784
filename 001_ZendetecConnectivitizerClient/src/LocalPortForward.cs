using System.Net;
using System.Net.Sockets;
using Zendetec.Connectivitizer.Client.Sessions;

namespace Zendetec.Connectivitizer.Client;

/// <summary>
/// `cz expose`: a local port that accepts connections (bound to 127.0.0.1 by the caller)
/// and relays each of them through a LocalLink listen session to a published service.
/// </summary>
public sealed class LocalPortForward : IAsyncDisposable
{
	private readonly TcpListener _listener;
	private readonly TunnelSession _session;
	private readonly string _service;
	private readonly Task _acceptLoop;
	private readonly CancellationTokenSource _stop = new();

	public LocalPortForward(TunnelSession session, string service, IPEndPoint listenOn)
	{
		_session = session;
		_service = service;
		_listener = new TcpListener(listenOn);
		// Started in the constructor so LocalEndPoint reports the real port when port 0 was
		// requested.
		_listener.Start();
		LocalEndPoint = (IPEndPoint)_listener.LocalEndpoint;
		_acceptLoop = Task.Run(AcceptLoopAsync);
	}

	/// <summary>The local address that was actually bound (interesting when the configured port was 0).</summary>
	public IPEndPoint LocalEndPoint { get; }

	private async Task AcceptLoopAsync()
	{
		try
		{
			while (!_stop.IsCancellationRequested)
			{
				var client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
				// Each connection runs on its own unawaited task, so a long-lived stream never
				// blocks further accepts.
				_ = Task.Run(() => ForwardAsync(client));
			}
		}
		catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
		{
		}

	}

	private async Task ForwardAsync(TcpClient client)
	{
		using (client)
		{
			try
			{
				client.NoDelay = true;
				await using var remote = await _session.OpenStreamAsync(_service, _stop.Token).ConfigureAwait(false);
				var network = client.GetStream();
				var outbound = network.CopyToAsync(remote, _stop.Token);
				var inbound = remote.CopyToAsync(network, _stop.Token);
				// Once either direction ends, leaving the block disposes both streams, which stops
				// the other copy.
				await Task.WhenAny(outbound, inbound).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
			{
			}

		}
	}

	public async ValueTask DisposeAsync()
	{
		// Cancelling ends the pending accept and the running copies; stopping the listener closes
		// the socket.
		await _stop.CancelAsync().ConfigureAwait(false);
		_listener.Stop();
		try
		{
			await _acceptLoop.ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
		}

		// Disposed only after the accept loop has returned.
		_stop.Dispose();
	}
}
