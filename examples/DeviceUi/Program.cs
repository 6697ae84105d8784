// Shows a device's own screen in the browser: connects to <device>/<service> with the identity,
// trust and shared keys of the state directory (CONNECTIVITIZER_HOME) and the API key in
// CZ_API_KEY, reads the screen's manifest, starts the viewer and prints its launch address until
// Ctrl+C.   dotnet run --project examples/DeviceUi -- <device>/<service>
using Zendetec.Connectivitizer.Client;
using Zendetec.Connectivitizer.Client.State;

var target = args.Length == 1 ? args[0].Split('/', 2) : [];
if (target is not [{ Length: > 0 } device, { Length: > 0 } service])
{
    Console.Error.WriteLine("Usage: DeviceUi <device>/<service>  (with CZ_API_KEY, and CZ_API_URL for another platform)");
    return 2;
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};
var state = new StateDirectory();
using var identity = state.LoadOrCreateIdentity(Environment.MachineName);
await using var client = new ConnectivitizerClient(new ConnectivitizerClientOptions
{
    ApiUrl = Environment.GetEnvironmentVariable("CZ_API_URL") is { Length: > 0 } api ? new Uri(api) : ConnectivitizerDefaults.ApiUrl,
    ApiKey = Environment.GetEnvironmentVariable("CZ_API_KEY"),
    Identity = identity,
    SharedKeys = state.LoadSharedKeys(),
    Trust = state.OpenTrustStore(),
});
await using var session = await client.ConnectAsync(device, [service], stop.Token);
Func<CancellationToken, Task<Stream>> openStream = cancellationToken => session.OpenStreamAsync(service, cancellationToken);
var manifest = await DeviceUiViewer.ReadManifestAsync(openStream, stop.Token);
await using var viewer = new DeviceUiViewer(openStream, manifest,
    new DeviceUiSessionInfo(device, session.Info.Mode == "direct", session.Info.EndToEndEncrypted));
Console.WriteLine($"{manifest.Name} of {device}: open {viewer.LaunchUrl}");
try
{
    Console.WriteLine("Session ended: " + await session.Completion.WaitAsync(stop.Token));
}
catch (OperationCanceledException)
{
}
return 0;
