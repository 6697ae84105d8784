/*
 * Parses the command line into positional words, switch flags and valued options, then dispatches
 * on the first one or two words to one handler. Some handlers edit local state: identity, shared
 * keys, services, trust pins and pairing. Others talk to the platform: enrollment, login, app
 * linking, the agent and connect. Every handler reads from the same Arguments instance and
 * advances its positional cursor, so each must consume words in order. Handlers fail by throwing;
 * Main maps ArgumentException to exit code 2, turns known error codes into Hints, and returns 1
 * for anything else. Ctrl+C cancels one shared token watched by the long-running commands.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using Zendetec.Connectivitizer.Client;
using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Platform;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Client.Sessions;
using Zendetec.Connectivitizer.Client.State;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Cli;

/// <summary>
/// The endpoint tool. One binary serves both sides of a narrow bridge: a device
/// exposes local services and runs an agent; an application connects to any exposed
/// service and the tool opens the local port its software is already configured for.
/// Everything runs on the machine that invokes it: state, keys and privacy decisions
/// live here, not in the web app.
/// </summary>
public static class Program
{
    /// <summary>
    /// Looked up by the ErrorCode of a platform, tunnel, secure-channel or path exception in Main's
    /// last catch. A code with no entry prints only the exception message. The dictionary uses the
    /// default ordinal comparer, so keys must match the code's case exactly.
    /// </summary>
    private static readonly Dictionary<string, string> Hints = new()
    {
        ["E2E_TRUST_MISSING"] = "No identity is pinned for this peer. On the calling side: "
            + "cz trust add <device fingerprint> --peer <device>. "
            + "On the device: cz trust add <application fingerprint> --peer <label>.",
        ["E2E_PEER_UNTRUSTED"] = "The peer presented an identity other than the pinned one. "
            + "Compare fingerprints with 'cz identity show' on the other machine before changing any pin.",
        ["DEVICE_OFFLINE"] = "The device's agent is not connected. Start it with 'cz agent run' on the device.",
        ["SERVICE_NOT_EXPOSED"] = "The device has not declared this service. On the device: "
            + "cz service add <name> <host:port>, then restart the agent.",
        ["SERVICE_DISABLED"] = "The service is switched off in the workspace settings.",
        ["FORBIDDEN"] = "The credential has no access rule for this device and service.",
        ["TARGET_UNREACHABLE"] = "The agent could not connect to the local application. "
            + "Check that it is running on the configured host:port.",
        ["ENROLLMENT_TOKEN_INVALID"] = "Enrollment tokens are single-use and expire. "
            + "Create a new one in the workspace.",
        ["CREDENTIAL_REVOKED"] = "This key was revoked in the workspace or has expired.",
        ["E2E_SHARED_KEY_MISMATCH"] = "The two endpoints do not hold the same shared key. "
            + "Check 'cz key list' on both; on the calling side the key must be named like the device, or "
            + "be the only one.",
        ["E2E_NO_COMMON_METHOD"] = "The two endpoints have no way of encrypting in common: one only has "
            + "certificates, the other only shared keys. Give both the same shared key "
            + "('cz key new', 'cz key add'), or pair their certificates ('cz pair').",
        ["DEVICE_REVOKED"] = "This device was revoked in the workspace and has to be enrolled again.",
        ["LINK_DENIED"] = "The link was refused in the web app.",
        ["LINK_EXPIRED"] = "Nobody approved the link in time. Run 'cz link' again.",
        ["PROTOCOL_UNSUPPORTED"] = "This cz is too old for the platform. Download the current one from the "
            + "web app (Docs, cz) and run it again; its state directory stays as it is.",
    };

    /// <summary>Parsed command line: the first non-option words, plus <c>--name value</c> options.</summary>
    private sealed class Arguments
    {
        // Options that carry no value. Anything else after a name is expected to be its value.
        private static readonly HashSet<string> Switches =
        [
            "--allow-platform-introduced", "--allow-compatibility", "--certificate", "--no-open", "--plain", "--open",
        ];

        /// <summary>
        /// Words not starting with "--", in command-line order; handlers take them one at a time
        /// through Next.
        /// </summary>
        private readonly List<string> _positionals = [];
        /// <summary>
        /// A list rather than a dictionary, so a repeated option such as --allow or --link keeps
        /// every value in order.
        /// </summary>
        private readonly List<(string Name, string Value)> _options = [];
        /// <summary>
        /// Only names listed in Switches land here; any other "--" word is treated as taking a
        /// value.
        /// </summary>
        private readonly HashSet<string> _flags = [];
        /// <summary>
        /// Cursor into _positionals shared by Next and Peek; it only moves forward.
        /// </summary>
        private int _index;

        /// <summary>
        /// Throws ArgumentException for an option left without a value; Main reports that as a
        /// usage error with exit code 2.
        /// </summary>
        public Arguments(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                // Only the "--" prefix marks an option, so a single-dash word such as "-v" is kept
                // as a positional.
                if (!args[i].StartsWith("--", StringComparison.Ordinal))
                {
                    _positionals.Add(args[i]);
                }
                else if (Switches.Contains(args[i]))
                {
                    _flags.Add(args[i]);
                }
                else if (i + 1 < args.Length)
                {
                    // The pre-increment consumes the value so the loop skips it. The value is
                    // taken unchecked, so "--name --api" gives --name the value "--api".
                    _options.Add((args[i], args[++i]));
                }
                else
                {
                    // Only reached when a valued option is the very last word.
                    throw new ArgumentException($"Option {args[i]} needs a value.");
                }
            }
        }

        /// <summary>
        /// True when no positional was given even if options were, so Main prints the usage text in
        /// that case too.
        /// </summary>
        public bool IsEmpty => _positionals.Count == 0;

        /// <summary>
        /// Returns null once the words run out; callers turn that into a usage error with "??
        /// throw".
        /// </summary>
        public string? Next() => _index < _positionals.Count ? _positionals[_index++] : null;

        /// <summary>
        /// Same lookup as Next, but the cursor stays in place.
        /// </summary>
        public string? Peek() => _index < _positionals.Count ? _positionals[_index] : null;

        /// <summary>
        /// LastOrDefault on a tuple list yields the default tuple when nothing matches, whose Value
        /// is null, so a missing option reads as null. When an option is repeated, the last
        /// occurrence wins.
        /// </summary>
        public string? Option(string name) => _options.LastOrDefault(o => o.Name == name).Value;

        /// <summary>
        /// Every value given for the name, in order; empty when the option is absent.
        /// </summary>
        public IEnumerable<string> Options(string name) =>
            from o in _options where o.Name == name select o.Value;

        /// <summary>
        /// True only for names in Switches that appeared on the command line.
        /// </summary>
        public bool Flag(string name) => _flags.Contains(name);
    }

    private static Uri ApiUrl(Arguments arguments)
    {
        // The --api option takes precedence over CZ_API_URL.
        var url = arguments.Option("--api") ?? Environment.GetEnvironmentVariable("CZ_API_URL");
        // An empty variable falls back to the default like an unset one. A malformed value throws
        // from the Uri constructor, which is not an ArgumentException, so Main exits with 1.
        return string.IsNullOrEmpty(url) ? ConnectivitizerDefaults.ApiUrl : new Uri(url);
    }

    private static async Task<int> EnrollAsync(StateDirectory state, Arguments arguments, CancellationToken cancellationToken)
    {
        // The URL is resolved before the token check, so a bad --api fails first.
        var apiUrl = ApiUrl(arguments);
        var token = arguments.Option("--token") ?? throw new ArgumentException("--token <enrollment token> is required.");
        // Without --name the device is registered under this machine's name.
        var name = arguments.Option("--name") ?? Environment.MachineName;
        var registration = await AgentHost.EnrollAsync(state, apiUrl, token, name, cancellationToken);
        // The identity is read back from the state directory so the printed fingerprint is the one
        // peers must pin with "cz trust add".
        using var identity = state.LoadIdentity();
        Console.WriteLine($"Enrolled '{registration.Name}' as device {registration.DeviceId} (slug: {registration.Slug}).");
        Console.WriteLine("Identity fingerprint: " + identity.Fingerprint);
        Console.WriteLine("The device exposes nothing yet. Next:");
        Console.WriteLine("  cz service add <name> <host:port>      expose a local service");
        Console.WriteLine("  cz trust add <fingerprint> --peer app  trust the application that will connect");
        Console.WriteLine("  cz agent run");
        return 0;
    }

    private static async Task<int> LoginAsync(StateDirectory state, Arguments arguments, CancellationToken cancellationToken)
    {
        var apiUrl = ApiUrl(arguments);
        var key = arguments.Option("--key") ?? throw new ArgumentException("--key <device key> is required.");
        // Unlike enroll, login has no default name, because the name is what the device is
        // addressed by.
        var name = arguments.Option("--name") ?? throw new ArgumentException(
            "--name <name> is required: it is what the device is called and addressed by.");
        // The device key is handed to AgentHost together with the state directory; the printed
        // text tells the user it is kept there.
        var registration = await AgentHost.LoginWithDeviceKeyAsync(state, apiUrl, key, name, cancellationToken);
        Console.WriteLine($"Logged in as '{registration.Name}' (device {registration.DeviceId}, addressed as: {registration.Slug}).");
        Console.WriteLine("The device key is stored in this machine's state directory. The device exposes nothing yet. Next:");
        Console.WriteLine("  cz service add <name> <host:port>      expose a local service");
        Console.WriteLine("  cz key add <name> <czs_...>            the key the applications that connect also hold (or: cz key new)");
        Console.WriteLine("  cz agent run");
        return 0;
    }

    private static int Key(StateDirectory state, Arguments arguments)
    {
        // The whole key list is loaded once, changed in memory and written back with
        // SaveSharedKeys. Key names are compared case-insensitively throughout.
        var keys = state.LoadSharedKeys();
        switch (arguments.Next())
        {
            case "new":
            {
                // Without a name the key is called "default", the same name RunAgentAsync and
                // CreateClient use for a key passed with --shared-key.
                var name = arguments.Next() ?? "default";
                // "new" refuses a clash, whereas "add" below silently replaces a key of the same
                // name.
                if (keys.Any(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException(
                        $"A key named '{name}' already exists here. Remove it first, or choose another name.");
                }

                var key = SharedKey.Generate(name);
                keys.Add(key);
                state.SaveSharedKeys(keys);
                Console.WriteLine($"Created shared key '{key.Name}'. Put the same key on the other endpoint:");
                Console.WriteLine();
                // The exported text is printed only here; afterwards "key qr" can still render it
                // from the stored list.
                Console.WriteLine(key.Export());
                Console.WriteLine();
                Console.WriteLine($"It is shown as text only now (`cz key qr {key.Name}` shows it as a QR code for the app). Whoever has it");
                Console.WriteLine("can talk to the endpoints that hold it, so pass it over a channel you trust. It is never sent to the platform.");
                Console.WriteLine("Restart a running agent for it to take effect.");
                return 0;
            }
            case "add":
            {
                var name = arguments.Next() ?? throw new ArgumentException("Usage: cz key add <name> <czs_...>");
                var value = arguments.Next() ?? throw new ArgumentException("Usage: cz key add <name> <czs_...>");
                // The key is named when parsed, so the removal below matches on the parsed key's
                // name rather than the raw argument.
                var key = SharedKey.Parse(value, name);
                // Replaces any existing key whose name differs only in case, for example "Cabin"
                // is replaced by "cabin".
                keys.RemoveAll(k => string.Equals(k.Name, key.Name, StringComparison.OrdinalIgnoreCase));
                keys.Add(key);
                state.SaveSharedKeys(keys);
                Console.WriteLine($"Shared key '{key.Name}' stored. Restart a running agent for it to take effect.");
                return 0;
            }
            case "remove":
            {
                var name = arguments.Next() ?? throw new ArgumentException("Usage: cz key remove <name>");
                // RemoveAll returns the number removed, which chooses the message. The list is
                // saved even when nothing matched.
                var removed = keys.RemoveAll(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
                Console.WriteLine(removed > 0 ? $"Shared key '{name}' removed." : $"No shared key '{name}'.");
                state.SaveSharedKeys(keys);
                return 0;
            }
            case "list":
                foreach (var key in keys)
                {
                    Console.WriteLine(key.Name);
                }

                if (keys.Count == 0)
                {
                    Console.WriteLine("No shared keys here.");
                }

                return 0;
            case "qr":
                // The remaining positionals and options are handed on unchanged, so the key name
                // is the next word.
                return KeyQr(keys, arguments);
            default:
                throw new ArgumentException("Usage: cz key new|add|list|remove|qr");
        }
    }

    /// <summary>
    /// Shows a shared key for the app to scan. The code in the terminal is enough for
    /// almost every terminal; where it is not, --svg writes a file the browser can open, and
    /// --plain shows the code without colours.
    /// </summary>
    private static int KeyQr(List<SharedKey> keys, Arguments arguments)
    {
        // Usage is the first positional after "qr"; --svg and --open are read as options.
        var name = arguments.Next()
            ?? throw new ArgumentException("Usage: cz key qr <name> [--plain] [--svg <file> [--open]]");
        // The name lookup is case-insensitive, matching how "key add" and "key new" treat names.
        var key = keys.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No shared key '{name}' here (cz key list shows the names).");
        // The code carries the same exported text that "key new" prints, so scanning it transfers
        // the full secret.
        var qr = QrCode.Encode(key.Export());
        var svgPath = arguments.Option("--svg");
        if (svgPath != null)
        {
            // The path is made absolute so the printed location is unambiguous and the Uri below
            // is an absolute file URI.
            var path = Path.GetFullPath(svgPath);
            File.WriteAllText(path, qr.ToSvg());
            Console.WriteLine($"The QR code of shared key '{key.Name}' is in {path}. Delete the file once the app has scanned it.");
            // Opening is attempted only after the file is written; if it fails, the file stays and
            // a message is printed instead.
            if (arguments.Flag("--open") && !OpenBrowser(new Uri(path)))
            {
                Console.WriteLine("It could not be opened here; open it yourself.");
            }

            return 0;
        }

        // Reached only without --svg, so --open on its own is rejected instead of being ignored.
        if (arguments.Flag("--open"))
        {
            throw new ArgumentException("--open needs --svg <file>.");
        }

        // Set before writing so the '›' in the instruction and any non-ASCII characters in the
        // terminal rendering are encoded correctly.
        Console.OutputEncoding = Encoding.UTF8;
        Console.WriteLine($"Shared key '{key.Name}': in the Connectivitizer app, Account › Keys › Add a key, scan this code.");
        Console.WriteLine();
        Console.WriteLine(qr.ToTerminal(arguments.Flag("--plain")));
        Console.WriteLine();
        Console.WriteLine("If it does not scan: --plain (without colours), or --svg key.svg --open.");
        return 0;
    }

    private static int Service(StateDirectory state, Arguments arguments)
    {
        // Same load, change and save pattern as Key, but service names are compared
        // case-sensitively.
        var services = state.LoadServices();
        switch (arguments.Next())
        {
            case "add":
            {
                var name = arguments.Next() ?? throw new ArgumentException("Usage: cz service add <name> <host:port>");
                var target = arguments.Next() ?? throw new ArgumentException("Usage: cz service add <name> <host:port>");
                // The parsed host and port are discarded; the call only makes a malformed target
                // fail before anything is saved.
                StateDirectory.ParseTarget(target); // reject a bad target now, not at request time
                var allow = arguments.Options("--allow").Select(f =>
                {
                    // "key:<name>" is a named shared key, usable instead of a fingerprint.
                    if (f.StartsWith("key:", StringComparison.Ordinal) && f.Length > "key:".Length)
                    {
                        // Kept verbatim with its "key:" prefix; a bare "key:" falls through to the
                        // fingerprint check.
                        return f;
                    }

                    // Each fingerprint is stored in normalized form. One bad --allow value aborts
                    // the whole command before the service list is touched.
                    if (!Fingerprints.TryNormalize(f, out var normalized))
                    {
                        throw new ArgumentException($"'{f}' is neither a fingerprint nor key:<name of a shared key>.");
                    }

                    return normalized;
                }).ToList();
                // An existing service with exactly the same name is replaced, not duplicated.
                services.RemoveAll(s => s.Name == name);
                var compatibility = arguments.Flag("--allow-compatibility");
                // Allow is stored as null rather than as an empty list when no --allow was given,
                // and the list output reads null as "any trusted peer". Protocol defaults to
                // "tcp".
                services.Add(new ServiceEntry
                {
                    Name = name,
                    Target = target,
                    Protocol = arguments.Option("--protocol") ?? "tcp",
                    Allow = allow.Count == 0 ? null : allow,
                    Compatibility = compatibility,
                });
                state.SaveServices(services);
                Console.WriteLine($"Service '{name}' -> {target} saved. Restart the agent for it to take effect.");
                Console.WriteLine(allow.Count == 0
                    ? "Reachable by every peer this device trusts (pinned identities and holders of its shared keys)."
                    : "Reachable only by: " + string.Join(", ", allow));
                // Compatibility is also stored as false when the switch is absent, so re-adding a
                // service without it switches it off.
                if (compatibility)
                {
                    Console.WriteLine("Compatibility mode is allowed for this service: applications can reach it through the Connectivitizer");
                    Console.WriteLine("gateway with a plain HTTPS request. That traffic is NOT end-to-end encrypted - the gateway can read it.");
                    Console.WriteLine("It must also be enabled for the service in the web app; end-to-end sessions are not affected.");
                }

                return 0;
            }
            case "remove":
            {
                var name = arguments.Next() ?? throw new ArgumentException("Usage: cz service remove <name>");
                var removed = services.RemoveAll(s => s.Name == name);
                Console.WriteLine(removed > 0 ? $"Service '{name}' removed." : $"No service '{name}'.");
                // Saved even when nothing was removed, like key removal.
                state.SaveServices(services);
                return 0;
            }
            case "list":
                foreach (var service in services)
                {
                    // The fixed column widths only pad; longer values push later columns to the
                    // right.
                    Console.WriteLine(
                        $"{service.Name,-20} {service.Target,-24} {service.Protocol,-5} " +
                        $"{(service.Allow is null ? "any trusted peer" : string.Join(",", service.Allow))}" +
                        (service.Compatibility ? "  [compatibility allowed: gateway can read]" : ""));
                }

                if (services.Count == 0)
                {
                    Console.WriteLine("No services declared: this device exposes nothing.");
                }

                return 0;
            default:
                throw new ArgumentException("Usage: cz service add|remove|list");
        }
    }

    private static int Trust(StateDirectory state, Arguments arguments)
    {
        // The pin store is opened before the subcommand is checked.
        var store = state.OpenTrustStore();
        switch (arguments.Next())
        {
            case "add":
            {
                var fingerprint = arguments.Next()
                    ?? throw new ArgumentException("Usage: cz trust add <fingerprint> --peer <label>");
                var peer = arguments.Option("--peer")
                    ?? throw new ArgumentException("--peer <device id, device slug or label> is required.");
                // Pins are recorded with origin "manual", which "trust list" and "status" print
                // next to each peer.
                var entry = store.Pin(fingerprint, peer, "manual");
                Console.WriteLine($"Pinned {entry.Fingerprint} for '{entry.Peer}'.");
                return 0;
            }
            case "remove":
            {
                var fingerprint = arguments.Next() ?? throw new ArgumentException("Usage: cz trust remove <fingerprint>");
                // --peer is optional and passed through as null when absent, leaving Remove to
                // match on the fingerprint alone.
                Console.WriteLine(store.Remove(fingerprint, arguments.Option("--peer")) ? "Removed." : "No such pin.");
                return 0;
            }
            case "list":
                foreach (var entry in store.Identities)
                {
                    Console.WriteLine($"{entry.Peer,-24} {entry.Fingerprint}  {entry.Origin,-8} {entry.AddedAt:yyyy-MM-dd}");
                }

                if (store.Identities.Count == 0)
                {
                    // Printed even when shared keys exist; it reflects only the pin list.
                    Console.WriteLine("Nothing is trusted: no session can be established with this endpoint.");
                }

                return 0;
            default:
                throw new ArgumentException("Usage: cz trust add|remove|list");
        }
    }

    private static int Identity(StateDirectory state, Arguments arguments)
    {
        switch (arguments.Next())
        {
            case "create":
            {
                // Refuses to overwrite, since peers pin this identity's fingerprint and a new key
                // would no longer match their pins.
                if (state.HasIdentity)
                {
                    throw new InvalidOperationException(
                        "An identity already exists here. Removing it would break every pin other endpoints hold for this machine.");
                }

                // LoadOrCreateIdentity is used after the check above, so here it always creates.
                using var created = state.LoadOrCreateIdentity(arguments.Option("--name") ?? Environment.MachineName);
                Console.WriteLine($"Created identity '{created.Name}'.");
                Console.WriteLine("Fingerprint: " + created.Fingerprint);
                Console.WriteLine("The private key stays in this machine's state directory and is never sent anywhere.");
                return 0;
            }
            case "show":
            {
                if (!state.HasIdentity)
                {
                    throw new InvalidOperationException(
                        "No identity here yet. Create one with 'cz identity create' or 'cz device enroll'.");
                }

                using var identity = state.LoadIdentity();
                Console.WriteLine("Name:        " + identity.Name);
                Console.WriteLine("Fingerprint: " + identity.Fingerprint);
                // The validity end is shown as a date only.
                Console.WriteLine($"Valid until: {identity.NotAfter:yyyy-MM-dd}");
                if (arguments.Flag("--certificate"))
                {
                    // --certificate additionally prints the certificate in PEM form.
                    Console.WriteLine(identity.ExportCertificatePem());
                }

                return 0;
            }
            default:
                throw new ArgumentException("Usage: cz identity create|show");
        }
    }

    private static int Pair(StateDirectory state, Arguments arguments)
    {
        // The local name is the enrolled device's slug if one exists, then --name, then the
        // lower-cased machine name.
        var name = state.LoadDevice()?.Slug ?? arguments.Option("--name") ?? Environment.MachineName.ToLowerInvariant();
        // The identity is loaded, or created, before the subcommand word is checked.
        using var identity = state.LoadOrCreateIdentity(name);
        var trust = state.OpenTrustStore();
        switch (arguments.Next())
        {
            case "create":
            {
                // With an enrolled device, --name changes only the name shown in the invitation,
                // not the identity name chosen above.
                var displayName = arguments.Option("--name") ?? name;
                Console.WriteLine(
                    $"Invitation from '{displayName}' (valid for {Pairing.InvitationLifetime.TotalMinutes:F0} minutes, usable once):");
                Console.WriteLine();
                // The state directory is passed in, and "pair complete" later receives the same
                // directory to verify the response.
                Console.WriteLine(Pairing.CreateInvitation(state, identity, displayName));
                Console.WriteLine();
                Console.WriteLine("On the other endpoint run:  cz pair accept <invitation>");
                Console.WriteLine("The invitation contains a secret: pass it over a channel you trust.");
                return 0;
            }
            case "accept":
            {
                var invitation = arguments.Next() ?? throw new ArgumentException("Usage: cz pair accept <invitation>");
                // Accept pins the inviter in this trust store and returns the response text;
                // --peer overrides the label the pin is stored under.
                var (response, pinned) = Pairing.Accept(
                    invitation, identity, arguments.Option("--name") ?? name, trust, arguments.Option("--peer"));
                Console.WriteLine($"Pinned {pinned.Fingerprint} for '{pinned.Peer}'.");
                Console.WriteLine("Response to hand back to the first endpoint:");
                Console.WriteLine();
                Console.WriteLine(response);
                Console.WriteLine();
                Console.WriteLine("There run:  cz pair complete <response>");
                return 0;
            }
            case "complete":
            {
                var response = arguments.Next() ?? throw new ArgumentException("Usage: cz pair complete <response>");
                // Complete checks the response against this machine's state and identity, then
                // pins the accepting endpoint.
                var pinned = Pairing.Complete(response, state, identity, trust);
                Console.WriteLine($"Verified. Pinned {pinned.Fingerprint} for '{pinned.Peer}'.");
                Console.WriteLine("Both endpoints now trust each other's identity. Restart a running agent for it to take effect.");
                return 0;
            }
            default:
                throw new ArgumentException("Usage: cz pair create|accept|complete");
        }
    }

    /// <summary>
    /// For each of the three settings the option wins over its environment variable; null is passed
    /// when neither is set, and DirectSettings.Parse decides the defaults.
    /// </summary>
    private static DirectSettings Direct(Arguments arguments) => DirectSettings.Parse(
        arguments.Option("--direct") ?? Environment.GetEnvironmentVariable("CZ_DIRECT"),
        arguments.Option("--tcp-port") ?? Environment.GetEnvironmentVariable("CZ_TCP_PORT"),
        arguments.Option("--public-tcp") ?? Environment.GetEnvironmentVariable("CZ_PUBLIC_TCP"));

    private static async Task<int> RunAgentAsync(StateDirectory state, Arguments arguments, CancellationToken cancellationToken)
    {
        // The word after "agent" is consumed but not compared, so any second word starts the
        // agent.
        arguments.Next(); // "run"
        // Timestamps use local time, hours to seconds.
        Action<string> log = message => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");
        // All --link values are parsed before the agent is created, so a malformed link fails
        // without starting anything.
        var links = arguments.Options("--link").Select(ParseLink).ToList();
        // A key given here or in CZ_SHARED_KEY is named "default"; otherwise null is passed.
        var sharedKey = arguments.Option("--shared-key") ?? Environment.GetEnvironmentVariable("CZ_SHARED_KEY");
        var agent = AgentHost.Create(
            state,
            log,
            arguments.Flag("--allow-platform-introduced"),
            Direct(arguments),
            string.IsNullOrEmpty(sharedKey) ? null : SharedKey.Parse(sharedKey, "default"));
        // The agent is disposed only after the finally block below has stopped every link.
        await using (agent)
        {
            // Linked to Ctrl+C, and also cancelled on its own in the finally block, so links stop
            // whether RunAsync ends by cancellation, by returning or by throwing.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // ToArray starts every KeepLinkAsync loop at once, in parallel with the agent.
            var forwards = links.Select(link => KeepLinkAsync(
                agent, link.Device, link.Service, link.ListenOn, log, linked.Token)).ToArray();
            try
            {
                // The agent itself gets the outer token, not the linked one.
                await agent.RunAsync(cancellationToken);
            }
            finally
            {
                // Cancelling before waiting is needed because each link loop otherwise keeps
                // reconnecting forever. WhenAll rethrows if a link task faulted with an exception
                // that KeepLinkAsync does not catch.
                await linked.CancelAsync();
                await Task.WhenAll(forwards);
            }
        }

        return 0;
    }

    /// <summary>device/service=host:port</summary>
    private static (string Device, string Service, System.Net.IPEndPoint ListenOn) ParseLink(string link)
    {
        var equals = link.LastIndexOf('=');
        // With no '=', or one at index 0, slash becomes -1 and the check below rejects the link.
        var slash = equals > 0 ? link.LastIndexOf('/', equals) : -1;
        // The three conditions reject an empty device, an empty service and an empty address. The
        // device part may itself contain '/'.
        if (slash <= 0 || slash == equals - 1 || equals == link.Length - 1)
        {
            throw new ArgumentException(
                "A link is <device>/<service>=<host:port>, for example --link cabin/api=127.0.0.1:8081.");
        }

        var (host, port) = StateDirectory.ParseTarget(link[(equals + 1)..]);
        // IPAddress.Parse needs a literal address, so a host name such as "localhost" throws
        // FormatException, which Main reports with exit code 1.
        return (link[..slash], link[(slash + 1)..equals], new System.Net.IPEndPoint(
            System.Net.IPAddress.Parse(host), port));
    }

    /// <summary>
    /// A pinned link. A connection does not outlive a network change, a device reboot
    /// or a platform restart by itself, so it is opened again until the agent stops.
    /// The port is only bound after a session exists.
    /// </summary>
    private static async Task KeepLinkAsync(
        ConnectivitizerAgent agent, string device, string service, System.Net.IPEndPoint listenOn,
        Action<string> log, CancellationToken cancellationToken)
    {
        // Each pass opens one session; it ends by cancellation or goes on to the ten-second pause
        // and retries.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // ConnectAsync is called on the agent, so the link travels through the agent's own
                // platform connection and state.
                await using var session = await agent.ConnectAsync(device, [service], cancellationToken);
                // Created after the session exists, so the local port is bound only while the peer
                // is reachable.
                await using var forward = new LocalPortForward(session, service, listenOn);
                log($"link to {device}/{service} on {forward.LocalEndPoint}");
                // Completion yields the session's end reason; the cancellation token only cuts the
                // wait short.
                var end = await session.Completion.WaitAsync(cancellationToken);
                log($"link to {device}/{service} ended ({end})");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (
                ex is PlatformException or TunnelException or SecureChannelException or IOException or
                    System.Net.Sockets.SocketException)
            {
                log($"link to {device}/{service}: {ex.Message}");
            }

            try
            {
                // The pause also follows a session that ended normally, so reconnects happen at
                // most once every ten seconds.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private static async Task<int> LinkAsync(Arguments arguments, CancellationToken cancellationToken)
    {
        var apiUrl = ApiUrl(arguments);
        // Without --name the platform is shown "cz on" followed by this machine's name.
        var displayName = arguments.Option("--name") ?? "cz on " + Environment.MachineName;
        // No state directory is involved: the result is printed, not stored.
        var result = await AppLinking.LinkAsync(
            apiUrl,
            displayName,
            link =>
            {
                Console.WriteLine("Open this page, sign in and approve:   " + link.VerificationUrlComplete);
                Console.WriteLine("  or open " + link.VerificationUrl + " (web app: Link an app) and enter the code "
                    + link.UserCode);
                // Comparing the code on the page with the printed code ties the approval to this
                // run of the tool.
                Console.WriteLine("Approve only if the page shows the code " + link.UserCode + ".");
                Console.WriteLine("Waiting for the approval ...");
                return Task.CompletedTask;
            },
            RuntimeInformation.OSDescription,
            cancellationToken: cancellationToken);
        Console.WriteLine($"Linked to the workspace '{result.WorkspaceName}' as '{result.Client}'.");
        Console.WriteLine("This is the API key of this tool. It is shown only now; keep it where only you can read it:");
        // Printed only here; connect later needs it through --api-key or CZ_API_KEY.
        Console.WriteLine(result.ApiKey);
        Console.WriteLine("Use it with:  cz connect <device>/<service> --api-key <key>   (or CZ_API_KEY)");
        return 0;
    }

    private static ConnectivitizerClient CreateClient(
        StateDirectory state, Arguments arguments, string device, EndpointIdentity identity)
    {
        var apiUrl = ApiUrl(arguments);
        // The option wins over CZ_API_KEY; without either, the command fails as a usage error.
        var apiKey = arguments.Option("--api-key") ?? Environment.GetEnvironmentVariable("CZ_API_KEY")
            ?? throw new ArgumentException("--api-key <czk_...> (or CZ_API_KEY) is required.");
        // --shared-key takes the key itself, named like the target device; without it
        // the shared keys stored here are used.
        var sharedKey = arguments.Option("--shared-key") ?? Environment.GetEnvironmentVariable("CZ_SHARED_KEY");
        // An explicit key replaces every stored key and is named after the target device. For "cz
        // connect cabin/api --shared-key czs_...", the key is named "cabin".
        var sharedKeys = string.IsNullOrEmpty(sharedKey)
            ? state.LoadSharedKeys()
            : [SharedKey.Parse(sharedKey, device)];
        var direct = Direct(arguments);
        return new ConnectivitizerClient(new ConnectivitizerClientOptions
        {
            ApiUrl = apiUrl,
            ApiKey = apiKey,
            Identity = identity,
            SharedKeys = sharedKeys,
            Trust = state.OpenTrustStore(),
            AllowPlatformIntroducedPeers = arguments.Flag("--allow-platform-introduced"),
            DisableDirect = direct.Transports == DirectTransports.None,
            DirectTransports = direct.Transports,
            TcpListenPort = direct.TcpListenPort,
            PublicTcpEndpoints = direct.PublicTcpEndpoints,
        });
    }

    private static async Task<int> ConnectAsync(StateDirectory state, Arguments arguments, CancellationToken cancellationToken)
    {
        // The target is the first positional after "connect".
        var target = arguments.Next()
            ?? throw new ArgumentException("Usage: cz connect <device>/<service> --listen <host:port>");
        // The split is on the last '/', so "site/cabin/api" gives the device "site/cabin" and the
        // service "api".
        var slash = target.LastIndexOf('/');
        if (slash <= 0 || slash == target.Length - 1)
        {
            throw new ArgumentException("The target must be <device>/<service>.");
        }

        var device = target[..slash];
        var service = target[(slash + 1)..];
        var (host, port) = arguments.Option("--listen") is { } listen ? StateDirectory.ParseTarget(listen) : ("127.0.0.1", 0);

        // An identity named after the machine is created on first use, so connect works on a
        // machine that never ran "identity create".
        using var identity = state.LoadOrCreateIdentity(Environment.MachineName);
        await using var client = CreateClient(state, arguments, device, identity);
        await using var session = await client.ConnectAsync(device, [service], cancellationToken);
        // The host must be a literal IP address; IPAddress.Parse throws FormatException for a
        // name.
        await using var forward = new LocalPortForward(
            session, service, new System.Net.IPEndPoint(System.Net.IPAddress.Parse(host), port));

        var info = session.Info;
        Console.WriteLine($"Connected to {info.PeerName} ({device}/{service}).");
        Console.WriteLine($"  listening on          {forward.LocalEndPoint}");
        // The reason is shown only when the direct path was tried and not used.
        Console.WriteLine($"  mode                  {info.Mode}, over {info.Transport}"
            + (info.DirectFailureReason is null ? "" : $" (direct not used: {info.DirectFailureReason})"));
        if (info.PeerAddress != null)
        {
            Console.WriteLine($"  peer address          {info.PeerAddress}" +
                " (in a direct session each side sees the other's public address)");
        }

        Console.WriteLine("  end-to-end encrypted  " + (info.EndToEndEncrypted ? "yes" : "NO"));
        Console.WriteLine("  platform can read     " + (info.PlatformCanReadPayload ? "YES" : "no"));
        // For shared-key sessions the "key:" prefix is cut from the peer fingerprint, so
        // "key:default" prints as "default".
        Console.WriteLine(info.E2eMethod == "shared-key"
            ? $"  peer proved to hold   shared key '{info.PeerFingerprint["key:".Length..]}' ({TrustLevels.Wire(info.Trust)})"
            : $"  peer identity         {info.PeerFingerprint} ({TrustLevels.Wire(info.Trust)})");
        Console.WriteLine("Press Ctrl+C to disconnect.");
        // Ctrl+C cancels this wait; Main catches the resulting OperationCanceledException and
        // exits with 0.
        var reason = await session.Completion.WaitAsync(cancellationToken);
        Console.WriteLine("Session ended: " + reason);
        // Exit code 0 only for a session closed normally; any other end reason gives 2, the same
        // code as a usage error.
        return reason == "SESSION_CLOSED" ? 0 : 2;
    }

    /// <summary>
    /// Opens an address in the default browser. Returns whether a browser was asked to
    /// open; a machine without one still has the printed path.
    /// </summary>
    private static bool OpenBrowser(Uri address)
    {
        try
        {
            // UseShellExecute lets the operating system pick the handler for the path or URL
            // instead of running it as a program.
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(address.ToString()) { UseShellExecute = true });
            // Start may return null when no new process was started, which also counts as not
            // opened.
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    private static int Status(StateDirectory state)
    {
        // Read-only: loads each kind of state and prints one line for it, without contacting the
        // platform.
        Console.WriteLine($"State directory: {state.Path}");
        var device = state.LoadDevice();
        Console.WriteLine(device != null
            ? $"Device:          {device.Name} ({device.DeviceId}, slug {device.Slug}) at {device.ApiUrl}, " +
              (device.DeviceKey != null ? "logs in with a device key" : "enrolled")
            : "Device:          not set up");
        if (state.HasIdentity)
        {
            // Loaded only when present, so status never creates an identity.
            using var identity = state.LoadIdentity();
            Console.WriteLine($"Identity:        {identity.Fingerprint} (valid until {identity.NotAfter:yyyy-MM-dd})");
        }
        else
        {
            Console.WriteLine("Identity:        none");
        }

        var services = state.LoadServices();
        Console.WriteLine("Services:        " + (services.Count == 0
            ? "none (nothing is exposed)"
            : string.Join(", ", services.Select(s => s.Name + " -> " + s.Target))));
        var keys = state.LoadSharedKeys();
        Console.WriteLine("Shared keys:     " + (keys.Count == 0
            ? "none"
            : string.Join(", ", keys.Select(k => k.Name))));
        var trusted = state.OpenTrustStore().Identities;
        Console.WriteLine("Trusted peers:   " + (trusted.Count == 0
            ? "none"
            : string.Join(", ", trusted.Select(t => t.Peer + " [" + t.Origin + "]"))));
        return 0;
    }

    /// <summary>
    /// Printed when no command word is given; error messages point back to it.
    /// </summary>
    private const string Usage = """
        Usage: cz <command> [options]

          device enroll --token <enrollment token> [--name N] [--api URL]
          device login --key <device key> --name N [--api URL]
          identity create [--name N] | identity show [--certificate]
          key new [name] | key add <name> <czs_...> | key list | key remove <name>
          key qr <name> [--plain] [--svg <file> [--open]]
          service add <name> <host:port> [--allow <fingerprint or key:name>]... [--protocol P] [--allow-compatibility]
          service list | service remove <name>
          trust add <fingerprint> --peer <label> | trust list | trust remove <fingerprint> [--peer P]
          pair create | pair accept <invitation> [--peer P] | pair complete <response>
          status
          agent run [--allow-platform-introduced] [--shared-key czs_...] [--direct all|udp|tcp|none]
                    [--tcp-port P] [--public-tcp host:port] [--link <device>/<service>=<host:port>]...
          link [--name N] [--api URL]
          connect <device>/<service> --api-key <czk_...> [--listen host:port] [--shared-key czs_...]
                  [--direct all|udp|tcp|none] [--allow-platform-introduced]

        The state directory is CONNECTIVITIZER_HOME, else 'connectivitizer' in the application-data folder.
        """;

    public static async Task<int> Main(string[] args)
    {
        // One source for the whole run; every long-running command observes its token.
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // The first Ctrl+C ends the command in order; the process is not killed mid-way.
            e.Cancel = true;
            cancellation.Cancel();
        };
        try
        {
            // Parsing happens inside the try so an option without a value becomes a usage error
            // with exit code 2.
            var arguments = new Arguments(args);
            if (arguments.IsEmpty)
            {
                Console.WriteLine(Usage);
                // Exit code 2 marks a usage problem, the same as an ArgumentException below.
                return 2;
            }

            // Created only once a command word is present.
            var state = new StateDirectory();
            var cancellationToken = cancellation.Token;
            // The first positional picks the command; "device" reads a second word, and a missing
            // one (null) falls to its default arm.
            return arguments.Next() switch
            {
                "device" => arguments.Next() switch
                {
                    "enroll" => await EnrollAsync(state, arguments, cancellationToken),
                    "login" => await LoginAsync(state, arguments, cancellationToken),
                    _ => throw new ArgumentException("Usage: cz device enroll|login"),
                },
                "identity" => Identity(state, arguments),
                "key" => Key(state, arguments),
                "service" => Service(state, arguments),
                "trust" => Trust(state, arguments),
                "pair" => Pair(state, arguments),
                "agent" => await RunAgentAsync(state, arguments, cancellationToken),
                "link" => await LinkAsync(arguments, cancellationToken),
                "connect" => await ConnectAsync(state, arguments, cancellationToken),
                "status" => Status(state),
                var command => throw new ArgumentException($"Unknown command '{command}'."),
            };
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return 0;
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine("Run cz without arguments for the list of commands.");
            return 2;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            // Only these four exception types carry an error code; for anything else the code is
            // null and no hint is printed.
            var code = exception switch
            {
                PlatformException platform => platform.ErrorCode,
                TunnelException tunnel => tunnel.ErrorCode,
                SecureChannelException secure => secure.ErrorCode,
                Zendetec.Connectivitizer.Client.Transport.PathException path => path.ErrorCode,
                _ => null,
            };
            if (code is not null && Hints.TryGetValue(code, out var hint))
            {
                Console.Error.WriteLine("Hint: " + hint);
            }

            // Exit code 1 marks a failure at run time, as opposed to 2 for usage.
            return 1;
        }
    }
}
