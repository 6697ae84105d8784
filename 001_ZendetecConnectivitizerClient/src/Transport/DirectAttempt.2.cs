using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>
/// One attempt at a path where the endpoints reach each other directly:
/// UDP probing that ends in a KCP transport, and direct TCP alongside it.
/// </summary>
sealed class DirectAttempt : IAsyncDisposable
{
    static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(100);
    static readonly TimeSpan StunTimeout = TimeSpan.FromMilliseconds(1500);

    // How long a validated learned address waits before it is handed on.
    static readonly TimeSpan LearnedGrace = TimeSpan.FromMilliseconds(500);

    const byte ProbeFrame = 0xC1;
    const byte AnswerFrame = 0xC2;

    readonly UdpPort _port = new();
    readonly string _role;
    readonly string _sessionId;
    readonly byte[] _tag;
    readonly uint _conversation;
    readonly DirectAttemptOptions _options;
    readonly TcpDirectAttempt? _tcp;
    readonly TaskCompletionSource<IPEndPoint> _validated =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // The return path proven from the other direction: an answer from an
    // address that was not announced.
    readonly TaskCompletionSource<IPEndPoint> _validatedLearned =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Lock _learnedGate = new();
    IPEndPoint[] _learned = [];

    readonly TaskCompletionSource<IPEndPoint> _selectedByPeer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource _selectAcknowledged =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource _remoteKnown =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    int _chosen;
    IPEndPoint? _selected;

    KcpPath? _path;
    bool _portHandedOver;
    IPEndPoint[] _remoteCandidates = [];
    StunResult _stun = new(null, false, false);
    string _remoteNat = "unknown";
    readonly long _started = Stopwatch.GetTimestamp();

    // The announcement this side made: local addresses, then the STUN mapping.
    public IReadOnlyList<string> LocalTcpCandidates { get; private set; } = [];

    // SHA-256 of the exact serialised announcement sent to the peer, and that
    // of the peer's announcement as received. Exposed so that hash agreement
    // can be read off a log directly rather than inferred from failures.
    public string? LocalCandidatesHash { get; private set; }
    public string? RemoteCandidatesHash { get; private set; }

    public DirectAttempt(string role, string sessionId, string grantToken, DirectAttemptOptions options)
    {
        _role = role;
        _sessionId = sessionId;
        _options = options;
        byte[] Material = SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(grantToken));
        // The first eight hash bytes tag every probe and answer, and set this session's datagrams
        // apart from all others on the port.
        _tag = Material[..8];
        // Both ends derive the same KCP conversation id from the grant token, so it needs no
        // exchange. The id is bytes 8 to 11 of the hash, read big-endian, with the low bit forced
        // on, so it is always odd and never zero. For example, bytes 00 00 00 04 give 5.
        _conversation = BinaryPrimitives.ReadUInt32BigEndian(Material.AsSpan(8)) | 1;
        if (options.Udp) _port.UnboundPeerHandler = OnProbeAsync;
        _port.Start();
        if (options.Tcp)
        {
            _tcp = new TcpDirectAttempt(role, _tag, options.TcpListener, () => TryChoose());
        }
    }

    /// <summary>
    /// UDP selection and the TCP connection race through this one flag. Only the first caller gets
    /// true, and the flag is never reset, so at most one path is ever chosen.
    /// </summary>
    bool TryChoose() => Interlocked.CompareExchange(ref _chosen, 1, 0) == 0;

    // Gathers this side's announcement: the UDP port, as seen through a STUN
    // server when one is configured, and the local candidates. The serialised
    // announcement's SHA-256 is kept.
    public async Task<byte[]> GatherAsync(CancellationToken cancellationToken)
    {
        var UdpCandidates = new List<string>();
        StunResult stun;
        if (_options.Udp)
        {
            stun = await StunClient.DiscoverAsync(
                _port, _options.StunServers, StunTimeout, cancellationToken).ConfigureAwait(false);
            _stun = stun;
            Log($"UDP socket on port {_port.LocalEndPoint!.Port}, IPv6 {(_port.SupportsIPv6 ? "yes" : "no")}; STUN: "
                + (stun.Mapped is { } Mapped
                   ? $"{UdpPort.Plain(Mapped)} ({(stun.Symmetric ? "symmetric NAT" : "cone")})"
                   : "no answer"));
            foreach (IPAddress Address in LocalAddresses(_port.SupportsIPv6))
            {
                UdpCandidates.Add(new IPEndPoint(Address, _port.LocalEndPoint!.Port).ToString());
            }
            // The STUN mapping goes last, unless it is already a local address.
            if (stun.Mapped is { } KnownMapped && !UdpCandidates.Contains(UdpPort.Plain(KnownMapped).ToString()!))
                UdpCandidates.Add(UdpPort.Plain(KnownMapped).ToString()!);
            if (_options.AnnounceFilter is { } Filter)
                UdpCandidates = Filter(UdpCandidates).ToList();
        }

        // TCP needs a port to be reachable at, which this side has only when
        // it listens; without one it announces no TCP candidates.
        List<string>? TcpCandidates = null;
        if (_tcp is not null)
        {
            TcpCandidates = [];
            // A listen port of 0 means this side does not listen for TCP.
            if (_tcp.ListenPort != 0)
            {
                foreach (IPAddress Address in LocalAddresses(false))
                {
                    TcpCandidates.Add(new IPEndPoint(Address, _tcp.ListenPort).ToString());
                }
                // Configured public endpoints are added after the local ones and only once each.
                foreach (IPEndPoint Endpoint in _options.PublicTcpEndpoints)
                {
                    if (!TcpCandidates.Contains(Endpoint.ToString()!)) TcpCandidates.Add(Endpoint.ToString()!);
                }
            }
            LocalTcpCandidates = TcpCandidates;
        }

        // The NAT field reads "unknown" when STUN got no answer. The peer's FailureReason depends
        // on this value.
        var Json = JsonSerializer.SerializeToUtf8Bytes(
            new CandidateList
            {
                SessionId = _sessionId,
                Role = _role,
                Udp = [.. UdpCandidates],
                Nat = !_stun.Reachable ? "unknown" : _stun.Symmetric ? "symmetric" : "cone",
                Tcp = TcpCandidates is { Count: > 0 } ? [.. TcpCandidates] : null,
            },
            TransportJsonContext.Default.CandidateList);
        // The hash is taken over these exact bytes, which are the ones sent, so both logs can
        // compare equal values.
        LocalCandidatesHash = Convert.ToHexStringLower(SHA256.HashData(Json));
        Log($"announcing {Join(UdpCandidates)}"
            + (TcpCandidates is { Count: > 0 } ? $"; TCP {Join(TcpCandidates)}" : ""));
        return Json;
    }

    // Returns false for a malformed announcement, which the caller reports as
    // a protocol error rather than a probing failure.
    public bool SetRemoteCandidates(ReadOnlySpan<byte> blob)
    {
        CandidateList? Announced;
        try
        {
            Announced = JsonSerializer.Deserialize(blob, TransportJsonContext.Default.CandidateList);
        }
        catch (JsonException)
        {
            return false;
        }
        // An announcement is rejected when it is for another session or carries this side's own
        // role, such as an echo of its own announcement. It is also rejected when it has more than
        // 16 UDP or 16 TCP candidates.
        if (Announced is null || Announced.SessionId != _sessionId
            || Announced.Role == _role || Announced.Udp.Length > 16
            || Announced.Tcp is { Length: > 16 })
        {
            return false;
        }
        // The hash covers the bytes exactly as received, so it matches the sender's
        // LocalCandidatesHash only when nothing was altered in transit.
        RemoteCandidatesHash = Convert.ToHexStringLower(SHA256.HashData(blob));
        _remoteNat = Announced.Nat;
        // With UDP off, the peer's UDP candidates are ignored, and answers from them then never
        // count as announced.
        _remoteCandidates = _options.Udp ? Parse(Announced.Udp, _port.SupportsIPv6) : [];
        _remoteKnown.TrySetResult();
        if (_options.Log is not null)
        {
            // Both addresses of every probe, so losing paths show which
            // addresses were tried. Logged once per announcement, not once
            // per probe.
            Log($"peer announces {Join(Announced.Udp)}; NAT {Announced.Nat}; after {Elapsed()} ms");
            Log("probing them from: " + Join(_remoteCandidates.Select(
                target => $"{target.Address} <- {SourceFor(target)?.ToString() ?? "no route"}")));
        }
        // TCP dialing is started even with an empty list, and TcpDirectAttempt decides what to do
        // with it.
        _tcp?.Dial(Parse(Announced.Tcp ?? [], false));
        return true;
    }

    // The announced candidates, normalised: an IPv4-mapped IPv6 literal names
    // the same peer as the plain address. Addresses this side cannot reach
    // are ignored, and duplicates dropped so an address is not probed more
    // than once a round.
    static IPEndPoint[] Parse(string[] candidates, bool ipv6)
    {
        var Targets = new List<IPEndPoint>();
        foreach (string Candidate in candidates)
        {
            if (IPEndPoint.TryParse(Candidate, out IPEndPoint? Endpoint) && Endpoint.Port != 0)
            {
                Endpoint = UdpPort.Plain(Endpoint);
                // IPv6 targets are used only when this socket supports IPv6, and never link-local,
                // multicast or unspecified ones, since a probe sent there could not reach the
                // peer.
                bool UsableFamily = Endpoint.AddressFamily == AddressFamily.InterNetwork
                    || (ipv6 && Endpoint.AddressFamily == AddressFamily.InterNetworkV6
                        && !Endpoint.Address.IsIPv6LinkLocal && !Endpoint.Address.IsIPv6Multicast
                        && !Endpoint.Address.Equals(IPAddress.IPv6Any));
                if (UsableFamily && !Targets.Contains(Endpoint))
                {
                    Targets.Add(Endpoint);
                }
            }
        }
        return [.. Targets];
    }

    bool IsLearned(IPEndPoint remote)
    {
        using (_learnedGate.EnterScope()) return _learned.Contains(remote);
    }

    // Remembers a peer address that was not announced but from which a valid
    // datagram arrived: the return path of a candidate that the peer's NAT
    // has remapped. Only once the peer's announcement is known, and at most
    // four of them.
    void Learn(IPEndPoint remote)
    {
        // Nothing is learned before the announcement is known, since before then every sender
        // would look unannounced. Announced addresses are never learned twice over as learned
        // ones.
        if (!_options.PeerReflexive || !_remoteKnown.Task.IsCompleted
            || _remoteCandidates.Contains(remote))
            return;
        using (_learnedGate.EnterScope())
        {
            // The array is replaced rather than changed, so a copy read under the lock stays valid
            // without the lock.
            if (_learned.Length < 4 && !_learned.Contains(remote))
                _learned = [.. _learned, remote];
        }
    }

    // The announced addresses, then the learned ones.
    IPEndPoint[] ProbeTargets()
    {
        IPEndPoint[] Learned;
        using (_learnedGate.EnterScope()) Learned = _learned;
        // When nothing has been learned, the announced array is returned as it is, without a new
        // array.
        return Learned.Length == 0 ? _remoteCandidates : [.. _remoteCandidates, .. Learned];
    }

    // A learned address that has validated, handed on only after the grace.
    async Task<IPEndPoint> LearnedFallbackAsync(CancellationToken cancellationToken)
    {
        IPEndPoint Learned = await _validatedLearned.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        // An announced path that validates within the grace can still win, and a learned one only
        // takes over after it.
        await Task.Delay(LearnedGrace, cancellationToken).ConfigureAwait(false);
        return Learned;
    }

    // The address this machine routes toward the target from: the address a
    // probe for it goes out from, read off a routing lookup.
    static IPAddress? SourceFor(IPEndPoint target)
    {
        try
        {
            using Socket Route = new(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            Route.Connect(target);
            return (Route.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (Exception Problem) when (Problem is SocketException or NotSupportedException or ObjectDisposedException)
        {
            return null;
        }
    }

    IEnumerable<IPAddress> LocalAddresses(bool ipv6)
    {
        // IPv4 first, at most six; then up to four global IPv6 addresses.
        var ForV4 = new List<IPAddress>();
        var ForV6 = new List<IPAddress>();
        // Deprecated addresses go last: one keeps working for the connections
        // already using it (RFC 4862), so it stays as a fallback.
        var Deprecated = new List<IPAddress>();
        try
        {
            foreach (NetworkInterface Interface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback only when the options ask for it.
                if (Interface.OperationalStatus != OperationalStatus.Up
                    || (Interface.NetworkInterfaceType == NetworkInterfaceType.Loopback && !_options.IncludeLoopback))
                    continue;
                foreach (UnicastIPAddressInformation Address in Interface.GetIPProperties().UnicastAddresses)
                {
                    if (Address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // An address seen on several interfaces is announced once.
                        if (!ForV4.Contains(Address.Address)) ForV4.Add(Address.Address);
                    }
                    else if (ipv6 && IsGlobalIPv6(Address.Address) && !ForV6.Contains(Address.Address))
                    {
                        if (IsDeprecated(Address)) Deprecated.Add(Address.Address);
                        else ForV6.Add(Address.Address);
                    }
                }
            }
        }
        catch (NetworkInformationException) { }
        // The outgoing IPv6 address goes first.
        return ForV4.Take(6).Concat(OrderIPv6(ipv6 ? OutgoingIPv6Address() : null, ForV6, Deprecated).Take(4));
    }

    // The IPv6 candidates in order: the outgoing address first (the one
    // RFC 6724 source selection picks), then the usable ones, then the
    // deprecated ones, without duplicates.
    internal static IEnumerable<IPAddress> OrderIPv6(
        IPAddress? outgoing, IReadOnlyList<IPAddress> usable, IReadOnlyList<IPAddress> deprecated)
        => (outgoing is not null && IsGlobalIPv6(outgoing) ? new[] { outgoing } : Array.Empty<IPAddress>())
           .Concat(usable).Concat(deprecated).Distinct();

    // The source the operating system would use for its own IPv6 traffic,
    // read off a routing lookup toward a documentation address; connecting a
    // UDP socket sends nothing.
    static IPAddress? OutgoingIPv6Address()
    {
        try
        {
            using Socket Route = new(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
            // Port 9 and a documentation address are used only for the route lookup. Connecting a
            // UDP socket sends no datagram.
            Route.Connect(new IPEndPoint(IPAddress.Parse("2001:db8::1"), 9));
            return (Route.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (Exception Problem) when (Problem is SocketException or NotSupportedException or ObjectDisposedException)
        {
            return null;
        }
    }

    // Platforms that cannot say keep every address as a usable candidate.
    static bool IsDeprecated(UnicastIPAddressInformation address)
    {
        try
        {
            return address.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Deprecated;
        }
        catch (Exception Problem) when (Problem is PlatformNotSupportedException or NotImplementedException)
        {
            return false;
        }
    }

    // Global unicast (2000::/3) only.
    internal static bool IsGlobalIPv6(IPAddress address)
        => address.AddressFamily == AddressFamily.InterNetworkV6
            && !address.IsIPv4MappedToIPv6
            && (address.GetAddressBytes()[0] & 0xE0) == 0x20;

    long _probesSent, _probesReceived, _answersReceived, _foreignDatagrams;
    int _firstProbeSeen, _firstAnswerSeen;
    long Elapsed() => (long)Stopwatch.GetElapsedTime(_started).TotalMilliseconds;

    void Log(string message) => _options.Log?.Invoke(message);

    static string Join(IEnumerable<string> items) => string.Join(", ", items.DefaultIfEmpty("(none)"));

    // Whether the peer announced the address or it is a learned return path.
    string Known(IPEndPoint remote) => _remoteCandidates.Contains(remote) ? "announced" : IsLearned(remote) ? "learned" : "not announced";

    // Sends a probe to each target every interval until cancelled; the
    // answers prove the return path before it is relied on.
    async Task ProbeLoopAsync(byte flags, Func<IPEndPoint[]> targets, CancellationToken cancellationToken)
    {
        // The layout is the frame byte, the 8-byte tag, a flags byte (0 for ordinary, 1 for
        // selecting) and an 8-byte nonce, 18 bytes in all. OnProbeAsync accepts only this exact
        // length.
        var Probe = new byte[1 + 8 + 1 + 8];
        Probe[0] = ProbeFrame;
        _tag.CopyTo(Probe, 1);
        Probe[9] = flags;
        using var Tick = new PeriodicTimer(ProbeInterval);
        // One probe toward each target per round.
        while (true)
        {
            // A fresh nonce per round; the answer echoes it.
            RandomNumberGenerator.Fill(Probe.AsSpan(10, 8));
            // The targets are read again each round, so addresses learned while probing join the
            // next round.
            foreach (IPEndPoint PeerEndpoint in targets())
            {
                await _port.SendAsync(Probe, PeerEndpoint, cancellationToken).ConfigureAwait(false);
                Interlocked.Increment(ref _probesSent);
            }
            // This returns false once the timer is disposed, which ends the loop without an
            // exception.
            if (!await Tick.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) break;
        }
    }

    // Runs on the socket's receive loop. A probe is answered from the same
    // socket, and on the device side a selecting probe is the selection. An
    // answer arriving at the initiator validates that path.
    ValueTask OnProbeAsync(ReadOnlyMemory<byte> datagram, IPEndPoint remote)
    {
        var Span = datagram.Span;
        // Anything other than exactly 18 bytes, the right tag and a known frame byte counts as
        // foreign.
        if (Span.Length != 1 + 8 + 1 + 8 || !Span[1..9].SequenceEqual(_tag)
            || (Span[0] != ProbeFrame && Span[0] != AnswerFrame))
        {
            // Noise, or a datagram of another session.
            Interlocked.Increment(ref _foreignDatagrams);
            return default;
        }
        // Before the announcement checks: the peer's NAT may have remapped
        // one of its announced addresses.
        Learn(remote);
        var Flags = Span[9];
        if (Span[0] == ProbeFrame)
        {
            Interlocked.Increment(ref _probesReceived);
            // Logged once per attempt, so a candidate set that never sees a
            // probe is visible in a log without counting datagrams.
            if (Interlocked.Exchange(ref _firstProbeSeen, 1) == 0)
            {
                Log($"first probe from {remote} ({Known(remote)}) after {Elapsed()} ms");
            }
        }
        else
        {
            Interlocked.Increment(ref _answersReceived);
            if (Interlocked.Exchange(ref _firstAnswerSeen, 1) == 0)
            {
                Log($"first answer from {remote} ({Known(remote)}) after {Elapsed()} ms");
            }
        }
        if (Span[0] == ProbeFrame)
        {
            if (Flags == 1)
            {
                // Only the device takes a selection, and only from an
                // announced or learned address.
                if (_role != "device" || (!_remoteCandidates.Contains(remote) && !IsLearned(remote)))
                {
                    return default;
                }
                // The first accepted selecting probe creates the path. Later selecting probes from
                // the same address are answered again, so the initiator still gets its
                // acknowledgement if an earlier answer was lost. Selecting probes from any other
                // address are dropped unanswered.
                if (_path is null)
                {
                    // This fails when TCP has already won the race, and then the selection is not
                    // answered.
                    if (!TryChoose()) return default;
                    _selected = remote;
                    // From here on, the KcpPath owns the socket, and DisposeAsync leaves the port
                    // alone.
                    _portHandedOver = true;
                    // KcpPath hands tagged probe datagrams back here, so probes are still answered
                    // after KCP has taken over the socket.
                    _path = new KcpPath(_port, remote, _conversation, true)
                    {
                        ProbeHandler = OnProbeAsync,
                    };
                    Log($"the peer selected {remote} after {Elapsed()} ms");
                    _selectedByPeer.TrySetResult(remote);
                }
                else if (!remote.Equals(_selected)) return default;
            }
            // The answer is a copy, because the received memory is read-only. Only the frame byte
            // changes, so the tag, flags and nonce come back unchanged.
            byte[] UdpAnswer = [.. datagram.Span];
            UdpAnswer[0] = AnswerFrame;
            // The answer echoes the probe, nonce included.
            return _port.SendAsync(UdpAnswer, remote);
        }
        bool Announced = _remoteCandidates.Contains(remote);
        // Only the initiator acts on answers, and only from an announced or learned address. The
        // device never validates a path itself.
        if (Span[0] == AnswerFrame && _role == "initiator" && (Announced || IsLearned(remote)))
        {
            if (Flags == 0)
            {
                // An answer to an ordinary probe validates the path; an
                // answer to a selecting probe from the selected address
                // acknowledges the selection.
                (Announced ? _validated : _validatedLearned).TrySetResult(remote);
            }
            else if (remote.Equals(_selected))
            {
                _selectAcknowledged.TrySetResult();
            }
        }
        return default;
    }

    public string Summary()
    {
        // These are sends the system refused, counted apart from probes that went out but were not
        // answered.
        string UdpFailure = _port.SendFailures == 0 ? ""
            : $" ({_port.SendFailures} not sent by the system, first {_port.FirstSendFailure})";
        string Foreign = _foreignDatagrams == 0 ? "" : $", {Interlocked.Read(ref _foreignDatagrams)} other datagrams";
        return $"after {Elapsed()} ms: sent {Interlocked.Read(ref _probesSent)} probes{UdpFailure} to {Join(ProbeTargets().Select(target => target.ToString()))}; "
               + $"received {Interlocked.Read(ref _probesReceived)} probes and {Interlocked.Read(ref _answersReceived)} answers{Foreign}";
    }

    // Waits for the peer to select a path: over UDP by a selecting probe, or
    // over TCP by a direct connection.
    public async Task<DirectPath> WaitForSelectionAsync(CancellationToken cancellationToken)
    {
        using var StopProbing = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task Probing = _options.Udp
            ? ProbeLoopAsync(0, ProbeTargets, StopProbing.Token)
            : Task.CompletedTask;
        try
        {
            Task<TcpDirectConnection> TcpSelected = _tcp?.Selected
                ?? new TaskCompletionSource<TcpDirectConnection>().Task;
            if (await Task.WhenAny(_selectedByPeer.Task, TcpSelected)
                    .WaitAsync(cancellationToken).ConfigureAwait(false) == TcpSelected)
            {
                TcpDirectConnection Connection = await TcpSelected.ConfigureAwait(false);
                // A TCP win can arrive before the peer's announcement. The result is returned only
                // once the announcement has been set, or the wait is cancelled.
                await _remoteKnown.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                return new DirectPath(
                    Connection.Stream, Connection.Remote.ToString(), "tcp", Connection.DialedCandidate, Connection);
            }
            await _selectedByPeer.Task.ConfigureAwait(false);
            return new DirectPath(_path!.Stream, _path.RemoteEndPoint.ToString()!, "udp-kcp", null, _path);
        }
        finally
        {
            // Probing stops on every exit, whether by success, failure or cancellation.
            await StopProbing.CancelAsync().ConfigureAwait(false);
            // The probe loop ends with cancellation here, which is expected, so that exception is
            // swallowed. Any other exception from the loop still propagates.
            await Quiet(Probing).ConfigureAwait(false);
        }
    }

    // The initiator's half: probes the announced (and learned) addresses, takes the first
    // validated UDP answer or, after its grace, a learned return path, and selects it with
    // selecting probes until the device acknowledges; a validated TCP connection races it. Null
    // when nothing opens within the budget.
    public async Task<DirectPath?> OpenAsync(TimeSpan budget, CancellationToken cancellationToken)
    {
        using var Deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Deadline.CancelAfter(budget);
        using var StopProbing = CancellationTokenSource.CreateLinkedTokenSource(Deadline.Token);
        Task Probing = _options.Udp ? ProbeLoopAsync(0, ProbeTargets, StopProbing.Token) : Task.CompletedTask;
        try
        {
            Task<IPEndPoint> Udp = _options.Udp
                ? Task.WhenAny(_validated.Task, LearnedFallbackAsync(Deadline.Token)).Unwrap()
                : new TaskCompletionSource<IPEndPoint>().Task;
            Task<TcpDirectConnection> Tcp = _tcp?.Validated ?? new TaskCompletionSource<TcpDirectConnection>().Task;
            if (await Task.WhenAny(Udp, Tcp).WaitAsync(Deadline.Token).ConfigureAwait(false) == Tcp)
            {
                TcpDirectConnection Connection = await Tcp.ConfigureAwait(false);
                if (!TryChoose()) return null;
                await _tcp!.SelectAsync(Connection, Deadline.Token).ConfigureAwait(false);
                // A connection the device dialed can win before its announcement has arrived;
                // the session binds to both announcements, so it waits for it as the device does.
                await _remoteKnown.Task.WaitAsync(Deadline.Token).ConfigureAwait(false);
                Log($"selected TCP {Connection.Remote} after {Elapsed()} ms");
                return new DirectPath(Connection.Stream, Connection.Remote.ToString(), "tcp", Connection.DialedCandidate!, Connection);
            }
            IPEndPoint Remote = await Udp.ConfigureAwait(false);
            if (!TryChoose()) return null;
            await StopProbing.CancelAsync().ConfigureAwait(false);
            _selected = Remote;
            // The path exists before the selection is acknowledged, so data the device sends
            // right after it is not lost; from here on it owns the socket.
            _portHandedOver = true;
            _path = new KcpPath(_port, Remote, _conversation, true) { ProbeHandler = OnProbeAsync };
            using var StopSelecting = CancellationTokenSource.CreateLinkedTokenSource(Deadline.Token);
            Task Selecting = ProbeLoopAsync(1, () => [Remote], StopSelecting.Token);
            try
            {
                await _selectAcknowledged.Task.WaitAsync(Deadline.Token).ConfigureAwait(false);
            }
            finally
            {
                await StopSelecting.CancelAsync().ConfigureAwait(false);
                await Quiet(Selecting).ConfigureAwait(false);
            }
            Log($"selected {Remote} after {Elapsed()} ms");
            return new DirectPath(_path.Stream, Remote.ToString(), "udp-kcp", null!, _path);
        }
        catch (Exception Problem) when (!cancellationToken.IsCancellationRequested
            && Problem is OperationCanceledException or IOException or SocketException)
        {
            // An unacknowledged selection leaves nothing behind: the path owns the socket and closes it.
            if (_path is not null) await _path.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        finally
        {
            await StopProbing.CancelAsync().ConfigureAwait(false);
            await Quiet(Probing).ConfigureAwait(false);
        }
    }

    // Why a failed attempt failed, from what is locally observable: TCP only,
    // symmetric NAT on both sides, no STUN answer on this side, no NAT type
    // announced by the peer, or otherwise a probing timeout.
    public string FailureReason()
    {
        if (!_options.Udp) return "tcp_unreachable";
        // Symmetric NAT on both sides is checked first, because it is reported even when STUN and
        // the peer's announcement look fine otherwise.
        if (_stun.Symmetric && _remoteNat == "symmetric")
            return "symmetric_nat_both";
        if (!_stun.Reachable)
            return _options.StunServers.Count > 0 ? "udp_blocked_local" : "stun_unreachable";
        // A peer that announced no NAT type got no STUN answer itself, so the blockage is put on
        // its side.
        return _remoteNat == "unknown" ? "udp_blocked_remote" : "probe_timeout";
    }

    static async Task Quiet(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Waiters still pending on selection or validation are released as cancelled rather than
        // left hanging.
        _selectedByPeer.TrySetCanceled();
        _validated.TrySetCanceled();
        if (_tcp is not null) await _tcp.DisposeAsync().ConfigureAwait(false);
        // KcpPath (when handed over) owns the socket until it is disposed.
        if (!_portHandedOver) await _port.DisposeAsync().ConfigureAwait(false);
    }
}
