/*
 * Opens end-to-end tunnel sessions from an application to a device's services and keeps them
 * alive. ConnectAsync sends a connect request over signaling and validates the platform's grant.
 * It then waits for the device's answer, which OnSignalAsync delivers through a completion source
 * keyed by session id. After that it tries a direct UDP or TCP path and falls back to the relay
 * when allowed. Signaling is either shared through the options or owned and reopened here;
 * NoteLossAsync records a backoff when it closes, and WaitForTurnAsync honours that backoff before
 * the next connect. Each opened session gets a watcher that reports its end and a loop that renews
 * its lease until the session ends or the client is disposed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Platform;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Client.Sessions;
using Zendetec.Connectivitizer.Client.State;
using Zendetec.Connectivitizer.Client.Transport;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client;

/// <summary>
/// Application-side client: reaches device services through the platform, over a
/// direct path where possible.
/// </summary>
public sealed class ConnectivitizerClient : IAsyncDisposable
{
    /// <summary>
    /// Bounds three waits: the connect request reply, the device's answer and each lease renewal
    /// reply.
    /// </summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Time allowed for DirectAttempt.OpenAsync to open a direct path before the relay is
    /// considered.
    /// </summary>
    private static readonly TimeSpan DirectBudget = TimeSpan.FromSeconds(3);

    private readonly ConnectivitizerClientOptions _options;
    private readonly PlatformApi _api;
    private readonly GrantVerifier _grants;
    /// <summary>
    /// Lets one caller at a time open or replace this client's own signaling connection, so
    /// concurrent connects do not each open one.
    /// </summary>
    private readonly SemaphoreSlim _signalingGate = new(1, 1);
    /// <summary>
    /// Pending device answers by session id. Both ConnectAsync and OnSignalAsync use GetOrAdd, so
    /// an answer that arrives before ConnectAsync starts waiting is still picked up.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SignalConnectAnswer>> _answers = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending remote candidate blobs by session id, filled by OnSignalAsync and consumed by
    /// TryDirectAsync with the same GetOrAdd pattern.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> _candidates = new(StringComparer.Ordinal);
    /// <summary>
    /// Established sessions by id; entries are added by ConnectAsync and removed by
    /// WatchSessionAsync when a session completes.
    /// </summary>
    private readonly ConcurrentDictionary<string, TunnelSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set of session ids this client requested; the bool value itself is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _own = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Either a listener supplied with shared signaling or one this client creates and later
    /// disposes itself.
    /// </summary>
    private readonly TcpDirectListener? _tcpListener;
    private SignalingClient? _signaling;
    /// <summary>
    /// Count of ConnectAsync calls currently past signaling setup. OnSignalAsync reads it to decide
    /// whether to accept candidate blobs for unowned sessions on shared signaling.
    /// </summary>
    private int _requesting;
    /// <summary>
    /// 0 while usable and 1 once DisposeAsync has started, switched with Interlocked so disposal
    /// runs once.
    /// </summary>
    private int _disposed;
    private readonly object _backoffLock = new();
    private readonly ReconnectBackoff _backoff;
    private readonly TimeProvider _time;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Null until signaling is first lost. Otherwise it holds the TimeProvider timestamp of the
    /// loss and the backoff chosen then; it is guarded by _backoffLock.
    /// </summary>
    private (long At, TimeSpan Wait)? _retryAfter;
    private Task _lossNoted = Task.CompletedTask;

    /// <summary>
    /// Creates a client.
    /// </summary>
    /// <param name="options">Connection options.</param>
    public ConnectivitizerClient(ConnectivitizerClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Without shared signaling the client must get its own access token, so exactly one source
        // is required. The equality is true when both are null or both are set.
        if (options.Signaling is null && (options.ApiKey is null) == (options.TokenProvider is null))
        {
            throw new ArgumentException("Set exactly one of ApiKey and TokenProvider.", nameof(options));
        }
        if (options.Identity is null && options.SharedKeys.Count == 0)
        {
            // With neither key material option set there would be nothing to offer in the E2e list
            // of a connect request.
            throw new ArgumentException("An application needs a certificate identity, a shared key, or both: without either there is nothing to encrypt end to end with.", nameof(options));
        }
        _options = options;
        _api = new PlatformApi(options.ApiUrl, options.HttpClient);
        _grants = new GrantVerifier(_api);
        _backoff = new ReconnectBackoff(options.Random);
        // Time and delay can be injected through the options; the delay is used only by
        // WaitForTurnAsync.
        _time = options.Time ?? TimeProvider.System;
        _delay = options.Delay ?? Task.Delay;
        // With shared signaling the listener comes from the options as given. Otherwise one is
        // created only when direct paths are enabled and TCP is among the allowed transports, else
        // it is null.
        _tcpListener = options.Signaling is not null
            ? options.TcpListener
            : !options.DisableDirect && options.DirectTransports.HasFlag(DirectTransports.Tcp)
                ? new TcpDirectListener(options.TcpListenPort)
                : null;
    }

    /// <summary>
    /// True for sessions this client requested.
    /// </summary>
    internal bool Owns(string sessionId) => _own.ContainsKey(sessionId);

    /// <summary>
    /// Ends every live session.
    /// </summary>
    /// <param name="reason">Ended reason.</param>
    internal async Task EndAllAsync(string reason)
    {
        // Iterates over a snapshot, since ending a session removes it from _sessions through
        // WatchSessionAsync.
        foreach (var session in _sessions.Values.ToArray())
        {
            await session.EndAsync(reason).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Opens a session to a device's services: asks the platform for it, validates the grant,
    /// waits for the device's answer, and carries the session over a direct path where both ends
    /// allow one, else (or when none opens) through the relay.
    /// </summary>
    public async Task<TunnelSession> ConnectAsync(
        string device,
        IEnumerable<string> services,
        CancellationToken cancellationToken = default)
    {
        // Refuses new connects once disposal has begun.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Applies any backoff recorded after a signaling loss before reconnecting.
        await WaitForTurnAsync(cancellationToken).ConfigureAwait(false);
        var signaling = await SignalingAsync(cancellationToken).ConfigureAwait(false);
        // Incremented only after signaling is obtained, so failures before this line need no
        // matching decrement.
        Interlocked.Increment(ref _requesting);
        string? sessionId = null;
        try
        {
            // Picked before the request because it decides which end-to-end modes are offered.
            var sharedKey = SelectSharedKey(device);
            var reply = await signaling.RequestAsync("connect.request", new SignalConnectRequest
            {
                Device = device,
                Services = [.. services],
                Modes = _options.Modes,
                E2e = AcceptableE2e(device, sharedKey),
            }, ProtocolJsonContext.Default.SignalConnectRequest, AnswerTimeout, cancellationToken).ConfigureAwait(false);
            // The reply is read as a connect.grant message.
            var granted = SignalingClient.Read(reply, "connect.grant", ProtocolJsonContext.Default.SignalConnectGrant);
            // Validates the grant token with the platform; the flag here is true, while renewals
            // pass false.
            var validation = await _grants.ValidateAsync(granted.GrantToken, "cz-client", true, cancellationToken).ConfigureAwait(false);
            // A valid grant for a different session id than the reply names is rejected the same
            // way as an invalid one.
            if (validation.Grant is not { } grant || grant.SessionId != granted.SessionId)
            {
                var code = validation.ErrorCode ?? "GRANT_INVALID";
                throw new TunnelException(code, $"The platform's grant for this session is not valid ({code}).");
            }
            sessionId = grant.SessionId;
            // Marked as owned before waiting, so candidate blobs for this session are accepted on
            // shared signaling even between requests.
            _own[sessionId] = true;

            SignalConnectAnswer answer;
            try
            {
                // Either picks up an answer already stored by OnSignalAsync or waits for one,
                // limited by AnswerTimeout and the caller's token.
                answer = await _answers.GetOrAdd(sessionId, static _ => NewAnswerSource()).Task
                    .WaitAsync(AnswerTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new TunnelException("SIGNALING_TIMEOUT", $"The device '{device}' did not answer in time.");
            }
            finally
            {
                // Removes the entry whether the wait succeeded, timed out or was cancelled, so
                // stale answers do not linger.
                _answers.TryRemove(sessionId, out _);
            }
            if (!answer.Accept)
            {
                var code = answer.Error ?? "FORBIDDEN";
                throw new TunnelException(code, $"The device '{device}' refused the session ({code}).");
            }

            // May pin the platform-supplied device fingerprint before building the verifier.
            var verifier = SelectVerifier(device, granted.Peer, grant);
            // Only the one selected key is handed to the session, or none.
            IReadOnlyList<SharedKey> sessionKeys = sharedKey is null ? [] : [sharedKey];
            var peerLabel = granted.Peer.Name ?? device;
            // The relay needs both the mode in the grant and a relay URL.
            var relayPermitted = grant.Modes.Contains("e2e-relay") && grant.RelayUrl is not null;
            var direct = !_options.DisableDirect && grant.Modes.Contains("direct");
            // A direct transport is tried only if direct is enabled locally, granted, allowed by
            // this client's transports and declared in the peer's capabilities.
            var udp = direct && _options.DirectTransports.HasFlag(DirectTransports.Udp) && granted.Peer.Capabilities.Contains("path.udp-kcp");
            var tcp = direct && _options.DirectTransports.HasFlag(DirectTransports.Tcp) && granted.Peer.Capabilities.Contains("path.tcp");
            TunnelSession? session = null;
            string? reason = null;
            if (udp || tcp)
            {
                (session, reason) = await TryDirectAsync(signaling, granted, grant, verifier, sessionKeys, peerLabel,
                    relayPermitted, udp, tcp, cancellationToken).ConfigureAwait(false);
            }
            // Reached when no direct transport applied or the direct attempt failed; any failure
            // reason is carried into the relay session's info.
            if (session is null)
            {
                if (!relayPermitted)
                    throw new TunnelException("DIRECT_UNAVAILABLE", "No direct path opened and the grant does not permit the relay.");
                var relay = await RelayPath.ConnectAsync(new Uri(grant.RelayUrl!), granted.GrantToken, "initiator", cancellationToken).ConfigureAwait(false);
                session = await TunnelSession.EstablishAsync(new TunnelSessionParameters
                {
                    Path = relay.Stream,
                    Relay = relay,
                    Role = "initiator",
                    Mode = "e2e-relay",
                    Identity = CertificateIdentity,
                    Verifier = verifier,
                    SharedKeys = sessionKeys,
                    PeerLabel = peerLabel,
                    GrantToken = granted.GrantToken,
                    Grant = grant,
                    DirectFailureReason = reason,
                    Transport = "relay-ws",
                    ValidateRenewedGrant = (token, ct) => _grants.ValidateAsync(token, "cz-client", false, ct),
                }, cancellationToken).ConfigureAwait(false);
            }

            // Recorded before any report so the catch below keeps ownership if a later step
            // throws.
            _sessions[sessionId] = session;
            _options.Opened?.Invoke(sessionId);
            _options.Log?.Invoke($"session {sessionId} established with {session.Info.PeerName} ({session.Info.Mode}, {TrustLevels.Wire(session.Info.Trust)})");
            await ReportAsync(new SignalSessionUpdate
            {
                SessionId = sessionId,
                State = "established",
                Mode = session.Info.Mode,
                Trust = TrustLevels.Wire(session.Info.Trust),
                DirectFailureReason = session.Info.DirectFailureReason,
                Transport = session.Info.Transport,
            }).ConfigureAwait(false);
            // Both tasks run unawaited: one cleans up and reports when the session ends, the other
            // renews its lease.
            _ = WatchSessionAsync(session);
            _ = KeepLeaseAsync(session, grant);
            return session;
        }
        catch
        {
            // Ownership is dropped only for a session that never got stored; a stored session is
            // cleaned up by its watcher.
            if (sessionId is not null && !_sessions.ContainsKey(sessionId))
                _own.TryRemove(sessionId, out _);
            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _requesting);
        }
    }

    /// <summary>
    /// The shared signaling of the options, or this client's own: opened on first use with an
    /// access token from the API key, and again after it was lost.
    /// </summary>
    private async Task<SignalingClient> SignalingAsync(CancellationToken cancellationToken)
    {
        // With shared signaling, whatever the factory returns is also kept in _signaling so
        // ReportAsync can send through it.
        if (_options.Signaling is { } shared)
            return _signaling = await shared(cancellationToken).ConfigureAwait(false);
        await _signalingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An existing connection is reused while its Closed task has not completed.
            if (_signaling is { Closed.IsCompleted: false } open)
                return open;
            // A closed connection is disposed before being replaced.
            if (_signaling is not null)
                await _signaling.DisposeAsync().ConfigureAwait(false);
            // A token provider takes precedence; otherwise an app token is fetched with the API
            // key, which the constructor guarantees is set in that case.
            var token = _options.TokenProvider is { } provider
                ? await provider(cancellationToken).ConfigureAwait(false)
                : await _api.GetAppTokenAsync(_options.ApiKey!, CertificateIdentity, cancellationToken).ConfigureAwait(false);
            // Incoming messages go to OnSignalAsync, which resolves answers, candidates and
            // revocations.
            var signaling = new SignalingClient { OnMessage = OnSignalAsync };
            try
            {
                await signaling.ConnectAsync(_api.SignalingUrl, token.AccessToken, new SignalHello
                {
                    Capabilities = Capabilities(_options.DisableDirect, _options.DirectTransports),
                    Fingerprint = CertificateIdentity?.Fingerprint,
                }, cancellationToken, _options.GatewaySecret).ConfigureAwait(false);
            }
            catch
            {
                // A connection that failed to open is disposed so it is not left half open, and
                // the error propagates.
                await signaling.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            _signaling = signaling;
            // Starts watching this connection so its loss sets the reconnect backoff.
            _lossNoted = NoteLossAsync(signaling);
            return signaling;
        }
        finally
        {
            _signalingGate.Release();
        }
    }

    /// <summary>
    /// The direct transports an endpoint declares in its hello, which the other end reads from the
    /// peer's capabilities.
    /// </summary>
    internal static string[] Capabilities(bool disableDirect, DirectTransports transports) =>
    [
        .. !disableDirect && transports.HasFlag(DirectTransports.Udp) ? new[] { "path.udp-kcp" } : [],
        .. !disableDirect && transports.HasFlag(DirectTransports.Tcp) ? new[] { "path.tcp" } : [],
    ];

    /// <summary>
    /// Renews the session's lease through signaling at two thirds of what is left of it. A
    /// refused or failed renewal is tried again, until the lease runs out and the session ends.
    /// </summary>
    private async Task KeepLeaseAsync(TunnelSession session, SessionGrant grant)
    {
        var sessionId = grant.SessionId;
        try
        {
            while (true)
            {
                // Uses the grant current for this iteration; after a renewal it is the renewed
                // grant's expiry.
                var left = DateTimeOffset.FromUnixTimeSeconds(grant.ExpiresAt) - _time.GetUtcNow();
                // Example: 90 s left gives a 60 s wait. At 1.2 s left, two thirds is 0.8 s, so the
                // floor of 1 s is used; an expired lease also waits 1 s.
                var wait = left * 2 / 3 > TimeSpan.FromSeconds(1) ? left * 2 / 3 : TimeSpan.FromSeconds(1);
                // Wakes on session end or the delay; a delay cancelled by _stop completes WhenAny
                // without throwing, so the check below is needed.
                await Task.WhenAny(session.Completion, Task.Delay(wait, _stop.Token)).ConfigureAwait(false);
                // Stops once the session has ended or disposal has cancelled _stop.
                if (session.Completion.IsCompleted || _stop.IsCancellationRequested)
                    return;
                try
                {
                    // May reopen this client's own signaling if it was lost since the last
                    // renewal.
                    var signaling = await SignalingAsync(_stop.Token).ConfigureAwait(false);
                    var reply = await signaling.RequestAsync("lease.request", new SignalLeaseRequest { SessionId = sessionId },
                        ProtocolJsonContext.Default.SignalLeaseRequest, AnswerTimeout, _stop.Token).ConfigureAwait(false);
                    var lease = SignalingClient.Read(reply, "lease.grant", ProtocolJsonContext.Default.SignalLeaseGrant);
                    var validation = await _grants.ValidateAsync(lease.GrantToken, "cz-client", false, _stop.Token).ConfigureAwait(false);
                    // A renewed grant must validate and carry the same session id.
                    if (validation.Grant is not { } renewed || renewed.SessionId != sessionId)
                        throw new PlatformException(validation.ErrorCode ?? "GRANT_INVALID", "The renewed grant is not valid.");
                    await session.RenewLeaseAsync(lease.GrantToken, renewed, _stop.Token).ConfigureAwait(false);
                    // The next wait is computed from the renewed expiry.
                    grant = renewed;
                }
                catch (Exception exception) when (exception is PlatformException or IOException)
                {
                    _options.Log?.Invoke($"session {sessionId}: lease not renewed ({exception.Message})");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The client is being disposed.
        }
    }

    /// <summary>
    /// Gather, publish, punch, open. Returns (session, null) on success and
    /// (null, reason) on failure.
    /// </summary>
    private async Task<(TunnelSession? Session, string? Reason)> TryDirectAsync(
        SignalingClient signaling,
        SignalConnectGrant granted,
        SessionGrant grant,
        IPeerVerifier verifier,
        IReadOnlyList<SharedKey>? sessionKeys,
        string peerLabel,
        bool relayPermitted,
        bool udp,
        bool tcp,
        CancellationToken cancellationToken)
    {
        // The grant token both names the attempt and is placed in the session parameters.
        var sessionId = grant.SessionId;
        var token = granted.GrantToken;
        // Explicitly configured STUN servers win; otherwise the signaling welcome's list is used,
        // or none.
        var stun = _options.StunServers is { Count: > 0 }
            ? _options.StunServers
            : signaling.Welcome?.StunServers ?? [];
        var log = _options.Log;
        var attemptOptions = new DirectAttemptOptions
        {
            StunServers = udp ? await StunClient.ResolveAsync(stun, cancellationToken).ConfigureAwait(false) : [],
            IncludeLoopback = _options.IncludeLoopbackCandidates,
            Udp = udp,
            Tcp = tcp,
            TcpListener = _tcpListener,
            PublicTcpEndpoints = tcp ? await StunClient.ResolveAsync(_options.PublicTcpEndpoints, cancellationToken).ConfigureAwait(false) : [],
            PeerReflexive = DirectAttemptOptions.PeerReflexiveFor(grant),
            Log = log is not null ? message => log($"session {sessionId}: direct: {message}") : null,
        };
        var attempt = new DirectAttempt("initiator", sessionId, token, attemptOptions);
        try
        {
            // Register before gather+publish so a fast provider's blob cannot lose the race.
            _ = _candidates.GetOrAdd(sessionId, static _ => NewCandidateSource())
                .Task.ContinueWith(received => attempt.SetRemoteCandidates(received.Result), TaskContinuationOptions.OnlyOnRanToCompletion);
            // Local candidates are gathered and then published to the peer as base64.
            var blob = await attempt.GatherAsync(cancellationToken).ConfigureAwait(false);
            await signaling.SendAsync("path.candidates", new SignalPathCandidates
            {
                SessionId = sessionId,
                Blob = Convert.ToBase64String(blob),
            }, ProtocolJsonContext.Default.SignalPathCandidates, null, cancellationToken).ConfigureAwait(false);
            // A null path means nothing opened within DirectBudget.
            var path = await attempt.OpenAsync(DirectBudget, cancellationToken).ConfigureAwait(false);
            if (path is null)
            {
                var reason = attempt.FailureReason();
                // The peer is told of the fallback only when the relay will actually be used;
                // otherwise ConnectAsync fails with DIRECT_UNAVAILABLE.
                if (relayPermitted)
                {
                    await signaling.SendAsync("path.fallback", new SignalPathFallback
                    {
                        SessionId = sessionId,
                        Reason = reason,
                    }, ProtocolJsonContext.Default.SignalPathFallback, null, cancellationToken).ConfigureAwait(false);
                }
                return (null, reason);
            }
            // The session runs in direct mode over the opened stream and records both candidate
            // hashes and the dialed address.
            var session = await TunnelSession.EstablishAsync(new TunnelSessionParameters
            {
                Path = path.Stream,
                Role = "initiator",
                Mode = "direct",
                Identity = CertificateIdentity,
                Verifier = verifier,
                SharedKeys = sessionKeys,
                PeerLabel = peerLabel,
                GrantToken = granted.GrantToken,
                Grant = grant,
                LocalCandidatesHash = attempt.LocalCandidatesHash,
                RemoteCandidatesHash = attempt.RemoteCandidatesHash,
                PeerAddress = path.PeerAddress,
                Transport = path.Transport,
                DialedCandidate = path.DialedCandidate,
                LocalTcpCandidates = attempt.LocalTcpCandidates,
            }, cancellationToken).ConfigureAwait(false);
            return (session, null);
        }
        finally
        {
            // Runs on success, failure and cancellation: the candidate entry is dropped and the
            // attempt disposed.
            _candidates.TryRemove(sessionId, out _);
            await attempt.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the verifier for the peer. When nothing outside the platform already vouches for it,
    /// and the options allow it, the peer's fingerprint from the grant is pinned first.
    /// </summary>
    private IPeerVerifier SelectVerifier(string requestedDevice, SignalPeer peer, SessionGrant grant)
    {
        // Example: device "cam" answered by peer id "p1" named "Cam" gives ["cam", "p1", "Cam"];
        // with no name only the first two.
        string[] names = [requestedDevice, peer.Id, .. peer.Name is null ? Array.Empty<string>() : new[] { peer.Name }];
        // Pins only when no identity of non-platform origin matches any of the names
        // (case-insensitive), platform introductions are allowed and the grant carries a
        // fingerprint.
        if (!_options.Trust.Identities.Any(i => i.Origin != "platform" && names.Contains(i.Peer, StringComparer.OrdinalIgnoreCase)) &&
            _options.AllowPlatformIntroducedPeers &&
            grant.Device.Fingerprint is { } fingerprint)
        {
            // The pin is stored under the peer id with origin "platform", so it does not block
            // later pins in the check above.
            _options.Trust.Pin(fingerprint, peer.Id, "platform");
        }
        return _options.Trust.VerifierForPeer(names);
    }

    /// <summary>
    /// The certificate identity to present in a session; none while a token provider is configured.
    /// </summary>
    private EndpointIdentity? CertificateIdentity =>
        _options.TokenProvider is not null ? null : _options.Identity;

    /// <summary>
    /// Resolution order: a key named like the device; else the only key if there is one; else a key
    /// named "default"; else null. Example: keys "door" and "default" with device "gate" gives
    /// "default".
    /// </summary>
    private SharedKey? SelectSharedKey(string device)
    {
        var keys = _options.SharedKeys;
        return keys.FirstOrDefault(key => string.Equals(key.Name, device, StringComparison.OrdinalIgnoreCase)) ??
            (keys.Count == 1 ? keys[0] : keys.FirstOrDefault(key => string.Equals(key.Name, "default", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Returns the end-to-end modes to offer, most preferred first.
    /// </summary>
    private string[] AcceptableE2e(string device, SharedKey? sharedKey)
    {
        bool haveCert = CertificateIdentity is not null;
        // A peer counts as trusted when a certificate is present and platform introductions are
        // allowed or an identity already names this device.
        bool trustedPeer = haveCert &&
            (_options.AllowPlatformIntroducedPeers ||
             _options.Trust.Identities.Any(i => string.Equals(i.Peer, device, StringComparison.OrdinalIgnoreCase)));
        if (sharedKey is null)
        {
            // Without a shared key only TLS 1.3 is offered.
            return ["tls13"];
        }
        // With both, TLS leads for a trusted peer and the shared key leads otherwise; without a
        // certificate only the shared key is offered.
        return haveCert
            ? trustedPeer ? ["tls13", "shared-key"] : ["shared-key", "tls13"]
            : ["shared-key"];
    }

    private async Task WaitForTurnAsync(CancellationToken cancellationToken)
    {
        TimeSpan wait;
        lock (_backoffLock)
        {
            // Remaining backoff is the recorded wait minus time since the loss. Example: a 5 s
            // wait recorded 2 s ago leaves 3 s; after 6 s it is negative and no delay happens.
            wait = _retryAfter is { } retry ? retry.Wait - _time.GetElapsedTime(retry.At) : TimeSpan.Zero;
        }
        if (wait > TimeSpan.Zero)
        {
            // The delay honours the caller's token, so a cancelled connect stops waiting.
            await _delay(wait, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits for the signaling socket to close and records how long to back off before
    /// the next connect, with a separate bound after a CONFLICT.
    /// </summary>
    private async Task NoteLossAsync(SignalingClient signaling)
    {
        // The Closed task yields the close reason.
        var reason = await signaling.Closed.ConfigureAwait(false);
        // A close caused by disposal records no backoff.
        if (Volatile.Read(ref _disposed) == 0)
        {
            lock (_backoffLock)
            {
                // A CONFLICT close takes the conflict backoff and every other reason the ordinary
                // loss backoff. Each loss overwrites the previous record.
                _retryAfter = (_time.GetTimestamp(), reason == "CONFLICT" ? _backoff.Conflict() : _backoff.Lost());
            }
        }
    }

    /// <summary>
    /// Routes the signaling messages the client acts on itself: answers, candidate blobs
    /// and revocations.
    /// </summary>
    internal async Task OnSignalAsync(SignalEnvelope message)
    {
        switch (message.Type)
        {
            case "connect.answer":
            {
                var answer = Deserialize(message, ProtocolJsonContext.Default.SignalConnectAnswer);
                if (answer is null)
                {
                    break;
                }
                // TrySetResult keeps only the first answer per source; later duplicates are
                // ignored.
                _answers.GetOrAdd(answer.SessionId, static _ => NewAnswerSource()).TrySetResult(answer);
                break;
            }
            case "path.candidates":
            {
                var candidates = Deserialize(message, ProtocolJsonContext.Default.SignalPathCandidates);
                // On a shared signaling client, blobs for sessions this client does not own
                // are ignored while no request is in flight.
                if (candidates is null || (_options.Signaling is not null &&
                    !_own.ContainsKey(candidates.SessionId) && Volatile.Read(ref _requesting) == 0))
                {
                    break;
                }
                try
                {
                    // The first blob per session wins. The source completes asynchronously, which
                    // triggers the continuation registered in TryDirectAsync.
                    _candidates.GetOrAdd(candidates.SessionId, static _ => NewCandidateSource())
                        .TrySetResult(Convert.FromBase64String(candidates.Blob));
                }
                catch (FormatException)
                {
                    // Malformed blobs are dropped; the direct phase times out and falls back.
                }
                break;
            }
            case "revoke":
            {
                var revoke = Deserialize(message, ProtocolJsonContext.Default.SignalRevoke);
                if (revoke is null)
                {
                    break;
                }
                // A revoke without session ids ends every live session; otherwise only the listed
                // ones.
                var affected = _sessions.Values
                    .Where(s => revoke.SessionIds is null || revoke.SessionIds.Contains(s.Info.SessionId))
                    .ToArray();
                foreach (var session in affected)
                {
                    // Sessions are ended one after another with the revocation's reason.
                    await session.EndAsync(revoke.Reason).ConfigureAwait(false);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Malformed bodies are dropped, like malformed candidate blobs.
    /// </summary>
    private static T? Deserialize<T>(SignalEnvelope message, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo) where T : class
    {
        try
        {
            // A message without data yields null just like an unparsable one, and callers skip
            // both.
            return message.Data is { } data
                ? JsonSerializer.Deserialize(data, typeInfo)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asynchronous continuations keep a waiting ConnectAsync from running inline inside
    /// OnSignalAsync's TrySetResult.
    /// </summary>
    private static TaskCompletionSource<SignalConnectAnswer> NewAnswerSource() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Same for the candidate continuation registered in TryDirectAsync.
    /// </summary>
    private static TaskCompletionSource<byte[]> NewCandidateSource() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private async Task WatchSessionAsync(TunnelSession session)
    {
        // Completion yields the reason the session ended.
        var reason = await session.Completion.ConfigureAwait(false);
        // Removing both entries lets OnSignalAsync drop later blobs for this session on shared
        // signaling while no request is in flight.
        _sessions.TryRemove(session.Info.SessionId, out _);
        _own.TryRemove(session.Info.SessionId, out _);
        _options.Log?.Invoke($"session {session.Info.SessionId} ended ({reason})");
        // Best-effort final byte counters while the signaling socket is still up.
        await ReportAsync(new SignalSessionUpdate
        {
            SessionId = session.Info.SessionId,
            State = "ended",
            Error = reason,
            BytesSent = session.BytesSent,
            BytesReceived = session.BytesReceived,
        }).ConfigureAwait(false);
    }

    private async Task ReportAsync(SignalSessionUpdate update)
    {
        try
        {
            // Read once, so a concurrent reconnect cannot swap the instance between the check and
            // the send.
            var signaling = _signaling;
            // Skipped when there is no open signaling. Only PlatformException from the send is
            // swallowed below.
            if (signaling is not null && signaling.Closed is { IsCompleted: false })
            {
                await signaling.SendAsync("session.update", update, ProtocolJsonContext.Default.SignalSessionUpdate, null, default).ConfigureAwait(false);
            }
        }
        catch (PlatformException)
        {
            // Nowhere to report to.
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // A second or concurrent call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        // Sessions are disposed from a snapshot, since their watchers remove entries meanwhile.
        foreach (var session in _sessions.Values.ToArray())
        {
            await session.DisposeAsync().ConfigureAwait(false);
        }
        // A listener or signaling connection supplied with shared signaling is left to its owner.
        if (_tcpListener is not null && _options.Signaling is null)
        {
            await _tcpListener.DisposeAsync().ConfigureAwait(false);
        }
        // Pauses 50 ms before cancelling _stop.
        await Task.Delay(50).ConfigureAwait(false);
        // Cancelling _stop ends the lease loops and any renewal request in flight.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_signaling is not null && _options.Signaling is null)
        {
            await _signaling.DisposeAsync().ConfigureAwait(false);
        }
        // Disposed last, after every user of _stop has been cancelled.
        _stop.Dispose();
    }
}
