/*
 * Drives both ends of a tunnel session against each other and checks the service streams, refusal
 * codes, lease expiry, and the direct UDP path. InitializeAsync starts a loopback echo listener
 * that every session's device end serves as "echo". PairAsync starts both handshakes at once over
 * a loopback TCP pair or over given streams. The shared 30-second token bounds every await. One
 * test drives MuxSession directly over an in-memory pipe so that it can stall the writer frame by
 * frame.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Mux;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Client.Sessions;
using Zendetec.Connectivitizer.Client.State;
using Zendetec.Connectivitizer.Client.Transport;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Tests;

public sealed class TunnelSessionTests : IAsyncLifetime
{
    private static readonly EndpointIdentity Device = EndpointIdentity.Create("device");
    private static readonly EndpointIdentity App = EndpointIdentity.Create("app");
    /// <summary>
    /// Both ends hold this key, and the device also holds a second key, so it has to pick the one
    /// that matches.
    /// </summary>
    private static readonly SharedKey Key = SharedKey.Generate("home");
    /// <summary>
    /// Port 0 lets the system choose a free port, which PairAsync reads back from LocalEndpoint to
    /// build the echo target.
    /// </summary>
    private readonly TcpListener _echo = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(30));

    public Task InitializeAsync()
    {
        _echo.Start();
        // The accept loop ends only when Stop makes the accept throw. Each connection copies its
        // stream back into itself and is disposed once the copy finishes.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _echo.AcceptTcpClientAsync();
                _ = client.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Dispose());
            }
        });
        return Task.CompletedTask;
    }

    public Task DisposeAsync()
    {
        _echo.Stop();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both ends of a session over the given paths, or a loopback TCP connection; the device serves "echo".
    /// </summary>
    private async Task<(Task<TunnelSession> Initiator, Task<TunnelSession> Device)> PairAsync(
        string e2e, SessionGrant? grant = null, IPeerVerifier? deviceVerifier = null, string deviceMode = "direct",
        (Stream Initiator, Stream Device)? paths = null)
    {
        // The accept is started before the connect, so the dialed connection is taken, and each
        // end gets one of the two streams.
        if (paths is null)
        {
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var accepted = listener.AcceptTcpClientAsync();
            var dialed = new TcpClient();
            await dialed.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
            paths = (dialed.GetStream(), (await accepted).GetStream());
        }
        // The default grant lists "echo" and "gone". Only "echo" is served, which lets the tests
        // tell an unserved service from an ungranted one.
        grant ??= Grants.Grant(e2e, services: ["echo", "gone"]);
        var token = new Grants().Sign(grant);
        // Neither handshake is awaited here, because each one needs the other end running; the
        // caller awaits the two tasks.
        var initiator = TunnelSession.EstablishAsync(new TunnelSessionParameters
        {
            Path = paths.Value.Initiator, Role = "initiator", Mode = "direct", Identity = App,
            Verifier = new PinnedPeerVerifier([Device.Fingerprint]), SharedKeys = [Key], PeerLabel = "cabin",
            GrantToken = token, Grant = grant,
        }, _timeout.Token);
        // Unless overridden, the device pins the app's fingerprint and serves "echo" on the echo
        // listener's port.
        var device = TunnelSession.EstablishAsync(new TunnelSessionParameters
        {
            Path = paths.Value.Device, Role = "device", Mode = deviceMode, Identity = Device,
            Verifier = deviceVerifier ?? new PinnedPeerVerifier([App.Fingerprint]),
            SharedKeys = [SharedKey.Generate("other"), Key], GrantToken = token, Grant = grant,
            Services = StateDirectory.ToDirectory([new ServiceEntry { Name = "echo", Target = "127.0.0.1:" + ((IPEndPoint)_echo.LocalEndpoint).Port }]),
        }, _timeout.Token);
        return (initiator, device);
    }

    [Theory]
    [InlineData("tls13", "sha256:")]
    [InlineData("shared-key", "key:home")]
    public async Task ServedServiceIsReachedAndOthersAreRefused(string e2e, string peerFingerprint)
    {
        var (connecting, serving) = await PairAsync(e2e);
        await using var initiator = await connecting;
        await using var device = await serving;
        // The peer fingerprint the initiator reports depends on the method: a "sha256:" value for
        // tls13, or the key name for shared-key.
        Assert.StartsWith(peerFingerprint, initiator.Info.PeerFingerprint);
        Assert.Equal(e2e, initiator.Info.E2eMethod);

        await using (var stream = await initiator.OpenStreamAsync("echo", _timeout.Token))
        {
            var message = Encoding.ASCII.GetBytes("hello through the tunnel");
            await stream.WriteAsync(message, _timeout.Token);
            var echoed = new byte[message.Length];
            await stream.ReadExactlyAsync(echoed, _timeout.Token);
            Assert.Equal(message, echoed);
        }

        // "gone" is granted but is not in the device's services.
        var unknown = await Assert.ThrowsAsync<TunnelException>(() => initiator.OpenStreamAsync("gone", _timeout.Token));
        Assert.Equal("SERVICE_NOT_EXPOSED", unknown.ErrorCode);
        // "admin" is not in the grant at all.
        var ungranted = await Assert.ThrowsAsync<TunnelException>(() => initiator.OpenStreamAsync("admin", _timeout.Token));
        Assert.Equal("FORBIDDEN", ungranted.ErrorCode);
        Assert.True(initiator.BytesSent > 0 && device.BytesReceived > 0);

        // The reason one end gives is the reason the other reports.
        await initiator.EndAsync("CREDENTIAL_REVOKED");
        Assert.Equal("CREDENTIAL_REVOKED", await device.Completion.WaitAsync(_timeout.Token));
    }

    [Fact]
    public async Task PeerOtherThanThePinnedOneIsRefused()
    {
        var (connecting, serving) = await PairAsync("tls13",
            deviceVerifier: new PinnedPeerVerifier(["sha256:" + new string('0', 64)]));
        var refused = await Assert.ThrowsAsync<SecureChannelException>(() => serving);
        Assert.Equal("E2E_PEER_UNTRUSTED", refused.ErrorCode);
        // The initiator fails once the device gives up, but the type of exception it gets is not
        // fixed.
        await Assert.ThrowsAnyAsync<Exception>(() => connecting);
    }

    [Fact]
    public async Task EndsThatDisagreeOnTheSessionAreRefused()
    {
        // The device runs in a different mode from the initiator's "direct", so the two ends do
        // not agree on the session.
        var (connecting, serving) = await PairAsync("tls13", deviceMode: "e2e-relay");
        var refused = await Assert.ThrowsAsync<TunnelException>(() => serving);
        Assert.Equal("E2E_SESSION_BIND_MISMATCH", refused.ErrorCode);
        await Assert.ThrowsAnyAsync<Exception>(() => connecting);
    }

    [Fact]
    public async Task SessionWithoutRenewalEndsWhenItsLeaseRunsOut()
    {
        // Expired longer ago than the grace, so the lease is already over.
        var grant = Grants.Grant("shared-key", expiresAt: DateTimeOffset.UtcNow.AddSeconds(-31).ToUnixTimeSeconds());
        var (connecting, serving) = await PairAsync("shared-key", grant);
        await using var initiator = await connecting;
        await using var device = await serving;
        // Both ends reach the same reason on their own, with no call to end the session.
        Assert.Equal("LEASE_EXPIRED", await initiator.Completion.WaitAsync(_timeout.Token));
        Assert.Equal("LEASE_EXPIRED", await device.Completion.WaitAsync(_timeout.Token));
    }

    [Fact]
    public async Task CancelledCallsOnAStalledPathLoseNoDataAndEndTheSession()
    {
        // The path takes each frame only once the test reads it, as a full send buffer would.
        var path = new Pipe(new PipeOptions(pauseWriterThreshold: 1, resumeWriterThreshold: 1));
        // Reads whatever the paused writer has flushed, copies it, and advances past all of it.
        // This frees the writer for its next frame, and each call is treated as one frame.
        async Task<byte[]> TakeAsync()
        {
            var taken = await path.Reader.ReadAsync(_timeout.Token);
            var frame = taken.Buffer.ToArray();
            path.Reader.AdvanceTo(taken.Buffer.End);
            return frame;
        }
        // MuxSession is used on its own so that the test controls every frame on the raw path.
        await using var mux = new MuxSession(path.Writer.AsStream(), isInitiator: true);
        var opening = mux.OpenStreamAsync(_timeout.Token).AsTask();
        // Taking the open frame off the path lets the open complete.
        await TakeAsync();
        var stream = await opening;
        // Half the receive window arrives from the peer, so reading it owes the peer a window update.
        stream.OnData(new byte[131072]);
        // Another frame waits on the path and holds the session's writes.
        var waiting = mux.OpenStreamAsync(_timeout.Token).AsTask();
        using (var impatient = new CancellationTokenSource(TimeSpan.FromMilliseconds(200)))
        {
            // The read's token fires at 200 ms, while its window update is stuck behind the
            // waiting open frame; the 500 ms delay makes sure the cancel comes first.
            var read = stream.ReadAsync(new byte[131072], impatient.Token).AsTask();
            await Task.Delay(500);
            // Taking the waiting frame frees the writer, so the open completes and the window
            // update can follow.
            await TakeAsync();
            await waiting;
            // The read keeps what it took, and the peer gets the credit for it.
            Assert.Equal(131072u, BinaryPrimitives.ReadUInt32BigEndian((await TakeAsync()).AsSpan(8)));
            Assert.Equal(131072, await read);
        }

        // A write given up halfway onto the path leaves the peer out of step: the session ends.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        // Nothing takes frames any more, so the 16-byte write stalls on the path, and its
        // cancellation surfaces as an IOException.
        await Assert.ThrowsAsync<IOException>(() => stream.WriteAsync(new byte[16], cancel.Token).AsTask());
        Assert.Equal("PATH_CLOSED", await mux.Completion.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task DirectUdpAttemptOpensAReliablePathBetweenBothEnds()
    {
        var token = new Grants().Sign(Grants.Grant());
        // Loopback candidates are included so that two attempts on the same machine can reach each
        // other.
        var options = new DirectAttemptOptions { IncludeLoopback = true };
        await using var initiator = new DirectAttempt("initiator", "ses_1", token, options);
        await using var device = new DirectAttempt("device", "ses_1", token, options);
        // Each side gathers its own candidates, and the test passes them across by hand.
        var offered = await initiator.GatherAsync(_timeout.Token);
        var answered = await device.GatherAsync(_timeout.Token);
        Assert.False(device.SetRemoteCandidates(answered), "an echo of its own announcement is refused");
        Assert.True(initiator.SetRemoteCandidates(answered));
        Assert.True(device.SetRemoteCandidates(offered));

        // The device's wait starts before the initiator opens the path and is awaited afterwards,
        // so both sides run at the same time.
        var selected = device.WaitForSelectionAsync(_timeout.Token);
        // The initiator tries for up to 10 seconds; the result is checked for null before use.
        await using var path = await initiator.OpenAsync(TimeSpan.FromSeconds(10), _timeout.Token);
        Assert.NotNull(path);
        await using var served = await selected;
        Assert.Equal("udp-kcp", path.Transport);

        // A session runs over the path as the client and agent run it. More than a window's worth
        // goes through, so retransmission and flow control are exercised.
        var (connecting, serving) = await PairAsync("shared-key", paths: (path.Stream, served.Stream));
        var app = await connecting;
        await using var agent = await serving;
        var data = new byte[600_000];
        Random.Shared.NextBytes(data);
        var received = new byte[data.Length];
        await using (var stream = await app.OpenStreamAsync("echo", _timeout.Token))
        {
            // The write is started and the echo is read at the same time, because awaiting the
            // write first could stall once the flow-control windows fill with unread echo.
            var sending = stream.WriteAsync(data, _timeout.Token).AsTask();
            await stream.ReadExactlyAsync(received, _timeout.Token);
            await sending;
        }
        Assert.Equal(data, received);

        // Ending the session disposes the path through more than one owner.
        await app.DisposeAsync();
        Assert.Equal("SESSION_CLOSED", await agent.Completion.WaitAsync(_timeout.Token));
    }
}
