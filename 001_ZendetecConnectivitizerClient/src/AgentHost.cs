using System.Security.Cryptography;
using Zendetec.Connectivitizer.Client.Platform;
using Zendetec.Connectivitizer.Client.State;

namespace Zendetec.Connectivitizer.Client;

/// <summary>
/// Stateful assembly of a device agent around a <see cref="Zendetec.Connectivitizer.Client.State.StateDirectory"/>:
/// enrollment, the device-key login variant, and building the ready-to-start
/// <see cref="ConnectivitizerAgent"/> the other cz commands (service, expose, tunnel)
/// are built on.
/// </summary>
public static class AgentHost
{
/// <summary>
/// Same value EnrollAsync and LoginWithDeviceKeyAsync report to the platform and Create passes as
/// AgentVersion.
/// </summary>
public static string Version => Zendetec.Connectivitizer.Client.Platform.SdkInfo.Version;
/// <summary>
/// Enrolls a new device. A directory that already holds any registration is refused, including a
/// device-key login.
/// </summary>
public static async Task<DeviceRegistration> EnrollAsync(StateDirectory state, Uri apiUrl, string enrollmentToken, string name, CancellationToken cancellationToken = default)
{
if (state.LoadDevice() is { } existing)
{
throw new InvalidOperationException($"This state directory already belongs to device '{existing.Name}' ({existing.DeviceId}). Use another directory or remove it first.");
}

using var authKey = state.LoadOrCreateAuthKey();
var identity = state.LoadOrCreateIdentity(name);
try
{
var response = await new PlatformApi(apiUrl, null).EnrollAsync(enrollmentToken, name, authKey, identity, System.Runtime.InteropServices.RuntimeInformation.OSDescription, Version, cancellationToken).ConfigureAwait(false);
var registration = new DeviceRegistration { ApiUrl = apiUrl.ToString(), DeviceId = response.DeviceId, WorkspaceId = response.WorkspaceId, Name = response.Name, Slug = response.Slug };
// The registration is written only after the platform answered. A failed enrollment leaves no
// device record, so a retry passes the check above.
state.SaveDevice(registration);
return registration;
}
finally
{
// The identity object is released whether or not enrollment succeeded. Only ids and names are
// persisted in the registration.
identity?.Dispose();
}
}

/// <summary>Exchanges a shared device key for a short-lived agent token.</summary>
public static async Task<DeviceRegistration> LoginWithDeviceKeyAsync(StateDirectory state, Uri apiUrl, string deviceKey, string name, CancellationToken cancellationToken = default)
{
if (state.LoadDevice() is { } existing)
{
// Logging in again is allowed only for a device-key registration under the same name; it
// overwrites the record. An enrolled device or a different name is refused.
if (existing.DeviceKey is null || existing.Name != name)
{
throw new InvalidOperationException($"This state directory already belongs to device '{existing.Name}' ({existing.DeviceId}). Use another directory or remove it first.");
}
}

// In device-key mode an identity is optional: an existing one is sent, but none is created here.
var identity = state.HasIdentity ? state.LoadIdentity() : null;
try
{
var response = await new PlatformApi(apiUrl, null).GetDeviceKeyTokenAsync(deviceKey, name, identity, System.Runtime.InteropServices.RuntimeInformation.OSDescription, Version, cancellationToken).ConfigureAwait(false);
// Unlike enrollment, the name stored is the caller's, not one returned by the platform.
var registration = new DeviceRegistration { ApiUrl = apiUrl.ToString(), DeviceId = response.EndpointId, WorkspaceId = response.WorkspaceId, Name = name, Slug = response.Slug, DeviceKey = deviceKey };
state.SaveDevice(registration);
return registration;
}
finally
{
identity?.Dispose();
}

}

/// <summary>Builds the agent for this state directory (enrolled device or device-key login), ready to start.</summary>
/// <param name="extraSharedKey">An additional end-to-end key (e.g. an expose invitation code).</param>
/// <param name="log">Optional sink for connection diagnostics.</param>
public static ConnectivitizerAgent Create(StateDirectory state, Action<string>? log = null, bool allowPlatformIntroducedPeers = false, DirectSettings? direct = null, Security.SharedKey? extraSharedKey = null)
{
direct ??= DirectSettings.FromEnvironment();
var registration = state.LoadDevice() ?? throw new InvalidOperationException($"No device is set up in '{state.Path}'. Run 'cz device enroll' or 'cz device login' first.");
// The mode is decided solely by whether the stored registration carries a device key.
var login = registration.DeviceKey is not null;
var keys = state.LoadSharedKeys();
if (extraSharedKey is not null)
{
// Builds a new list rather than adding to the loaded one; the extra key goes last.
var combined = new List<Security.SharedKey>(1 + keys.Count);
combined.AddRange(keys);
combined.Add(extraSharedKey);
keys = combined;
}

// Login mode gets no auth key but sends its name. Enrolled mode always loads an auth key and
// identity.
return new ConnectivitizerAgent(new ConnectivitizerAgentOptions
{
ApiUrl = new Uri(registration.ApiUrl),
DeviceId = registration.DeviceId,
AuthKey = login ? null : state.LoadOrCreateAuthKey(),
DeviceKey = registration.DeviceKey,
DeviceName = login ? registration.Name : null,
Identity = login && !state.HasIdentity ? null : state.LoadIdentity(),
SharedKeys = keys,
Trust = state.OpenTrustStore(),
Services = state.LoadServices(),
AllowPlatformIntroducedPeers = allowPlatformIntroducedPeers,
AgentVersion = Version,
Log = log,
DisableDirect = direct.Transports == DirectTransports.None,
DirectTransports = direct.Transports,
TcpListenPort = direct.TcpListenPort,
PublicTcpEndpoints = direct.PublicTcpEndpoints
});
}
}

/// <summary>
/// How the direct path (GethDB/PeerLinkCore.md, sections 3.7-3.9) is configured for this
/// process: which transports it uses, the TCP port peers dial (CZ_TCP_PORT, 0 = any free port,
/// -1 = never listen for TCP), and externally reachable TCP endpoints to advertise next to
/// the automatically discovered ones (CZ_PUBLIC_TCP).
/// </summary>
public sealed record DirectSettings
{
public DirectTransports Transports { get; init; } = DirectTransports.All;
public int TcpListenPort { get; init; }
public IReadOnlyList<string> PublicTcpEndpoints { get; init; } = Array.Empty<string>();
/// <summary>Reads the direct-path configuration from the environment (CZ_DIRECT, CZ_TCP_PORT,
/// CZ_PUBLIC_TCP).</summary>
public static DirectSettings FromEnvironment()
=> Parse(
Environment.GetEnvironmentVariable("CZ_DIRECT"),
Environment.GetEnvironmentVariable("CZ_TCP_PORT"),
Environment.GetEnvironmentVariable("CZ_PUBLIC_TCP"));
/// <summary>Parses the three settings from their textual form; empty or null leaves a setting at
/// its default.</summary>
public static DirectSettings Parse(string? transports, string? tcpPort, string? publicTcp)
{
// Starts from the defaults: all transports, port 0 (any free port), no public endpoints.
var settings = new DirectSettings();
if (!string.IsNullOrWhiteSpace(transports))
{
settings = settings with
{
Transports = transports.Trim().ToLowerInvariant() switch
{
"all" => DirectTransports.All,
"udp" => DirectTransports.Udp,
"tcp" => DirectTransports.Tcp,
"none" => DirectTransports.None,
_ => throw new FormatException($"'{transports}' is not one of all, udp, tcp, none.")
}
};
}

if (!string.IsNullOrWhiteSpace(tcpPort))
{
// Accepted range is -1 through 65535. For example "-1" is kept, while "65536" or "abc" throws.
if (!int.TryParse(tcpPort, out var port) || port is < -1 or > 65535)
{
throw new FormatException($"'{tcpPort}' is not a TCP port (0 for any free port, -1 to never listen).");
}

settings = settings with { TcpListenPort = port };
}

if (!string.IsNullOrWhiteSpace(publicTcp))
{
// "a:1, ,b:2" yields ["a:1", "b:2"]. Input with only commas or blanks gives an empty list, same as
// the default.
var endpoints = publicTcp.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
foreach (var endpoint in endpoints)
{
// Parsed only to validate; the result is discarded and the original strings are kept. The first
// bad entry throws before any settings are returned.
_ = StateDirectory.ParseTarget(endpoint);
}

settings = settings with { PublicTcpEndpoints = endpoints };
}

return settings;
}

}
