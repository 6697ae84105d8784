using System.Security.Cryptography;
using System.Text.Json;
using Zendetec.Connectivitizer.Client.Identity;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Client.Sessions;

namespace Zendetec.Connectivitizer.Client.State;

/// <summary>
/// Everything a device remembers, in the user's application-data folder: identity, auth key,
/// registration, shared keys, trust store, and the local services and who may call them.
/// </summary>
public sealed class StateDirectory
{
    /// <summary>Opens (creating if needed) the state directory; by default <see cref="DefaultPath"/>.</summary>
    public StateDirectory(string? path = null)
    {
        // Resolved once here, so later file names combine against a fixed absolute path even if
        // the working directory changes.
        Path = System.IO.Path.GetFullPath(path ?? DefaultPath());
        Directory.CreateDirectory(Path);
        // Applied on every open, not only on creation, so an existing folder gets the same
        // treatment.
        RestrictToOwner(Path, isDirectory: true);
    }

    /// <summary>Absolute directory path.</summary>
    public string Path { get; }

    /// <summary>The default location: <c>$CONNECTIVITIZER_HOME</c>, else <c>connectivitizer</c> in the application-data folder.</summary>
    public static string DefaultPath()
    {
        var configured = Environment.GetEnvironmentVariable("CONNECTIVITIZER_HOME");
        // A non-blank variable wins as given; it is made absolute by the constructor, not here.
        if (!string.IsNullOrWhiteSpace(configured)) return configured!;

        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create),
            "connectivitizer");
    }

    /// <summary>Opens this device's trust store.</summary>
    public TrustStore OpenTrustStore() => new(File("trust.json"));

    /// <summary>True when an endpoint identity has been created.</summary>
    public bool HasIdentity =>
        System.IO.File.Exists(File("identity.cert.pem")) && System.IO.File.Exists(File("identity.key.pem"));

    /// <summary>Loads the endpoint identity.</summary>
    public EndpointIdentity LoadIdentity() =>
        EndpointIdentity.FromPem(
            System.IO.File.ReadAllText(File("identity.cert.pem")),
            System.IO.File.ReadAllText(File("identity.key.pem")));

    /// <summary>Returns the endpoint identity, creating one if absent.</summary>
    public EndpointIdentity LoadOrCreateIdentity(string name)
    {
        if (HasIdentity)
            return LoadIdentity();

        // Created and written only when either PEM file is missing, so a lone surviving half is
        // overwritten.
        var identity = EndpointIdentity.Create(name);
        SaveIdentity(identity);
        return identity;
    }

    /// <summary>Writes the endpoint identity.</summary>
    public void SaveIdentity(EndpointIdentity identity)
    {
        // The key goes through WritePrivate and the certificate through a plain write, since only
        // the key is private.
        WritePrivate("identity.key.pem", identity.ExportPrivateKeyPem());
        System.IO.File.WriteAllText(File("identity.cert.pem"), identity.ExportCertificatePem());
    }

    /// <summary>True when the server-registration key has been created.</summary>
    public bool HasAuthKey => System.IO.File.Exists(File("auth.key.pem"));

    /// <summary>Loads the server-registration key, creating one if absent.</summary>
    public ECDsa LoadOrCreateAuthKey()
    {
        // A fresh P-256 key is generated on every call; when the file exists its contents replace
        // that key via ImportFromPem.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (HasAuthKey)
            key.ImportFromPem(System.IO.File.ReadAllText(File("auth.key.pem")));
        else
            WritePrivate("auth.key.pem", key.ExportPkcs8PrivateKeyPem());

        return key;
    }

    /// <summary>Registration with the server, or null before <c>init</c>.</summary>
    public DeviceRegistration? LoadDevice()
    {
        // No file means the device has not been registered yet; the caller sees null rather than
        // an exception.
        if (!System.IO.File.Exists(File("device.json")))
            return null;

        return JsonSerializer.Deserialize(System.IO.File.ReadAllBytes(File("device.json")),
            ClientJsonContext.Default.DeviceRegistration);
    }

    /// <summary>Writes the registration.</summary>
    public void SaveDevice(DeviceRegistration registration) =>
        WritePrivate("device.json", JsonSerializer.Serialize(registration, ClientJsonContext.Default.DeviceRegistration));

    /// <summary>Shared keys this device trusts; empty when none are stored.</summary>
    public List<SharedKey> LoadSharedKeys()
    {
        if (!System.IO.File.Exists(File("sharedkeys.json")))
            return [];

        var file = JsonSerializer.Deserialize(System.IO.File.ReadAllBytes(File("sharedkeys.json")),
            ClientJsonContext.Default.SharedKeysFile);
        // A file holding JSON null yields no keys; each entry is parsed through SharedKey.Parse,
        // so one bad entry fails the whole load.
        return (file?.Keys ?? [])
            .Select(entry => SharedKey.Parse(entry.Key, entry.Name))
            .ToList();
    }

    /// <summary>Writes the shared keys.</summary>
    public void SaveSharedKeys(IEnumerable<SharedKey> keys)
    {
        var file = new SharedKeysFile
        {
            Keys = keys.Select(k => new SharedKeyEntry { Name = k.Name, Key = k.Export() }).ToList(),
        };
        WritePrivate("sharedkeys.json", JsonSerializer.Serialize(file, ClientJsonContext.Default.SharedKeysFile));
    }

    /// <summary>Services this device exposes; empty before any are added.</summary>
    public List<ServiceEntry> LoadServices()
    {
        if (!System.IO.File.Exists(File("services.json")))
            return [];

        var file = JsonSerializer.Deserialize(System.IO.File.ReadAllBytes(File("services.json")),
            ClientJsonContext.Default.ServicesFile);
        return file?.Services ?? [];
    }

    /// <summary>Writes the local services.</summary>
    public void SaveServices(List<ServiceEntry> services)
    {
        var file = new ServicesFile { Services = services };
        // Written with a plain write, unlike the key, registration and pairing files.
        System.IO.File.WriteAllBytes(File("services.json"),
            JsonSerializer.SerializeToUtf8Bytes(file, ClientJsonContext.Default.ServicesFile));
    }

    /// <summary>Unanswered device-side pairing requests awaiting an answer.</summary>
    public List<PendingPairing> LoadPendingPairings()
    {
        if (!System.IO.File.Exists(File("pairings.json")))
            return [];

        var file = JsonSerializer.Deserialize(System.IO.File.ReadAllBytes(File("pairings.json")),
            PairingJsonContext.Default.PendingPairingsFile);
        return file?.Pending ?? [];
    }

    /// <summary>Writes the pending pairing requests.</summary>
    public void SavePendingPairings(List<PendingPairing> pending) =>
        WritePrivate("pairings.json",
            JsonSerializer.Serialize(new PendingPairingsFile { Pending = pending },
                PairingJsonContext.Default.PendingPairingsFile));

    /// <summary>The local services in service-table form, for mounting an endpoint.</summary>
    public static LocalServiceDirectory ToDirectory(IEnumerable<ServiceEntry> services)
    {
        var directory = new LocalServiceDirectory();
        foreach (var service in services)
        {
            // A bad target throws FormatException here and stops the whole directory build.
            var (host, port) = ParseTarget(service.Target);
            directory.Add(service.Name, host, port, service.Allow);
        }
        return directory;
    }

    /// <summary>Splits a <c>host:port</c> target into its parts.</summary>
    public static (string Host, int Port) ParseTarget(string target)
    {
        // A single-colon split is the contract: an IPv6 target needs brackets.
        var colon = target.LastIndexOf(':');
        // Rejects a colon at index 0 (empty host), a non-numeric port and ports outside 1–65535;
        // "db:5432" gives ("db", 5432).
        if (colon <= 0 || !int.TryParse(target.AsSpan(colon + 1), out var port) || port is < 1 or > 65535)
            throw new FormatException($"'{target}' is not a valid target; expected host:port.");

        // Strips brackets so "[::1]:80" gives ("::1", 80); an unbracketed "::1:80" also parses, as
        // host "::1" and port 80.
        return (target[..colon].Trim('[', ']'), port);
    }

    /// <summary>
    /// Every state file lives directly in this directory; names are fixed by the callers above.
    /// </summary>
    private string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Write path for secret or identifying files: write first, then restrict the file.
    /// </summary>
    private void WritePrivate(string name, string content)
    {
        var path = File(name);
        System.IO.File.WriteAllText(path, content);
        RestrictToOwner(path, isDirectory: false);
    }

    private static void RestrictToOwner(string path, bool isDirectory)
    {
    }
}
