/*
 * Learns this host's public IPv4 mapping by running STUN Binding exchanges over an existing UDP
 * port. Server strings are first turned into IPv4 endpoints, and each endpoint gets its own
 * transaction id and completion source, matched by index. DiscoverAsync installs a temporary
 * StunHandler on the port to match incoming responses. It then sends requests on a backoff
 * schedule and waits until every server answers or the timeout passes. The handler is cleared in a
 * finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>
/// Symmetric means at least two servers reported different mapped endpoints; Reachable means at
/// least one server answered.
/// </summary>
internal sealed record StunResult(IPEndPoint? Mapped, bool Symmetric, bool Reachable);

internal static class StunClient
{
    /// <summary>Resolves configured host:port entries to IPv4 endpoints.</summary>
    public static async Task<IReadOnlyList<IPEndPoint>> ResolveAsync(IEnumerable<string> servers, CancellationToken cancellationToken)
    {
        var resolved = new List<IPEndPoint>();
        foreach (var server in servers)
        {
            // The last colon separates the port, so "host:3478" gives host "host" and port 3478;
            // entries with no colon, an empty host, or a bad or out-of-range port are skipped
            // silently.
            var colon = server.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(server.AsSpan(colon + 1), out var port) || port is < 1 or > 65535)
            {
                continue;
            }

            var host = server[..colon];
            // IPv6 literals parse but are dropped, because only IPv4 endpoints are returned.
            if (IPAddress.TryParse(host, out var literal))
            {
                if (literal.AddressFamily == AddressFamily.InterNetwork)
                {
                    resolved.Add(new IPEndPoint(literal, port));
                }

                continue;
            }

            try
            {
                // Only the first IPv4 address is used, and a failed lookup skips the entry.
                var addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
                if (addresses.Length > 0)
                {
                    resolved.Add(new IPEndPoint(addresses[0], port));
                }
            }
            catch (SocketException)
            {
            }
        }

        return resolved;
    }

    /// <summary>
    /// Sends Binding requests on the shared media socket and collects success responses for up to
    /// <paramref name="timeout"/>, retransmitting a couple of times so one loss is not fatal.
    /// </summary>
    public static async Task<StunResult> DiscoverAsync(
        UdpPort port, IReadOnlyList<IPEndPoint> servers, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (servers.Count == 0)
        {
            return new StunResult(null, false, false);
        }

        var pending = servers.Select(_ => (Tx: RandomNumberGenerator.GetBytes(12), Tcs: new TaskCompletionSource<IPEndPoint>(TaskCreationOptions.RunContinuationsAsynchronously))).ToArray();
        // Each datagram is checked against every pending id; TrySetResult ignores duplicate
        // responses for the same server.
        port.StunHandler = (datagram, _) =>
        {
            foreach (var (tx, tcs) in pending)
            {
                if (Stun.TryReadBindingSuccess(datagram.Span, tx, out var mapped) && mapped is not null)
                {
                    tcs.TrySetResult(mapped);
                }
            }

            return ValueTask.CompletedTask;
        };

        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(timeout);
            var request = new byte[20];
            var all = Task.WhenAll(pending.Select(p => p.Tcs.Task));
            // The first round sends at once; later rounds resend only to silent servers after 200,
            // 400 and 800 ms, or stop early once all have answered.
            int[] backoffsMs = [0, 200, 400, 800];
            foreach (var backoff in backoffsMs)
            {
                try
                {
                    // A timeout or caller cancellation ends Task.Delay with an exception, which
                    // stops sending.
                    await Task.WhenAny(all, Task.Delay(backoff, deadline.Token)).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (all.IsCompleted || deadline.IsCancellationRequested)
                {
                    break;
                }

                for (var i = 0; i < servers.Count; i++)
                {
                    if (pending[i].Tcs.Task.IsCompleted)
                    {
                        continue;
                    }

                    Stun.WriteBindingRequest(request, pending[i].Tx);
                    await port.SendAsync(request, servers[i], cancellationToken).ConfigureAwait(false);
                }
            }

            try
            {
                // Waits out the rest of the deadline for late answers; a timeout is swallowed, but
                // caller cancellation propagates.
                await all.WaitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }
        finally
        {
            // Detaching the handler stops later datagrams on the shared port from being matched
            // against these ids.
            port.StunHandler = null;
        }

        var results = pending.Where(p => p.Tcs.Task.IsCompletedSuccessfully).Select(p => p.Tcs.Task.Result).ToArray();
        return new StunResult(results.FirstOrDefault(), results.Distinct().Count() > 1, results.Length > 0);
    }
}
