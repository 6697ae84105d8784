using System.Net;
using Microsoft.AspNetCore.Builder;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Zendetec.Connectivitizer.Tests;

/// <summary>
/// The platform stand-in on 127.0.0.1, and a small local HTTP server for the devices to expose.
/// </summary>
public class PlatformFixture : IAsyncLifetime
{
    private readonly string[] _options;

    public PlatformFixture() : this([])
    {
    }

    protected PlatformFixture(params string[] options) => _options = options;

    public const string Page = "hello from the device";

    private readonly TcpListener _web = new(IPAddress.Loopback, 0);
    private WebApplication? _platform;

    public string ApiUrl { get; private set; } = "";
    public string WebTarget => "127.0.0.1:" + ((IPEndPoint)_web.LocalEndpoint).Port;
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task InitializeAsync()
    {
        _platform = Zendetec.Connectivitizer.Platform.Program.Build(["--urls", "http://127.0.0.1:0", .. _options]);
        await _platform.StartAsync();
        ApiUrl = _platform.Urls.First();
        _web.Start();
        _ = ServeAsync();
    }

    public async Task DisposeAsync()
    {
        _web.Stop();
        if (_platform is not null)
            await _platform.DisposeAsync();
    }

    /// <summary>An admin call of the workspace: a new enrollment token, device key or API key.</summary>
    public async Task<string> MintAsync(string what) =>
        (await (await Http.PostAsync(ApiUrl + "/admin/" + what, null)).Content.ReadAsStringAsync()).Trim();

    /// <summary>An enrolled device named <paramref name="name"/> that exposes the web server and trusts the application.</summary>
    public async Task<(Cz Device, string Fingerprint)> EnrollAsync(string name, Cz? trusting = null)
    {
        var device = new Cz();
        var enrolled = await device.OkAsync("device", "enroll", "--token", await MintAsync("enrollment-tokens"), "--name", name, "--api", ApiUrl);
        await device.OkAsync("service", "add", "web", WebTarget);
        if (trusting is not null)
            await device.OkAsync("trust", "add", await FingerprintAsync(trusting), "--peer", "app");
        return (device, Regex.Match(enrolled, "sha256:[0-9a-f]{64}").Value);
    }

    /// <summary>
    /// An enrolled device and an application that pin each other, and an API key for the
    /// application.
    /// </summary>
    public async Task<(Cz Device, Cz App, string Name, string ApiKey)> DeviceAndAppAsync(bool trusted = true)
    {
        var app = new Cz();
        var name = "dev-" + Guid.NewGuid().ToString("N")[..8];
        var (device, fingerprint) = await EnrollAsync(name, trusted ? app : null);
        await app.OkAsync("trust", "add", fingerprint, "--peer", name);
        return (device, app, name, await MintAsync("api-keys?client=app"));
    }

    public static async Task<string> FingerprintAsync(Cz endpoint)
    {
        var shown = await endpoint.RunAsync("identity", "show");
        if (shown.Exit != 0)
            shown = new(0, await endpoint.OkAsync("identity", "create", "--name", "app"), "");
        return Regex.Match(shown.Out, "sha256:[0-9a-f]{64}").Value;
    }

    /// <summary>What the service answers through a local port.</summary>
    public async Task<string> GetThroughAsync(string listening) =>
        await Http.GetStringAsync("http://" + Regex.Match(listening, @"127\.0\.0\.1:\d+").Value + "/");

    private async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _web.AcceptTcpClientAsync();
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var request = new byte[4096];
                    var read = 0;
                    while (!Encoding.ASCII.GetString(request, 0, read).Contains("\r\n\r\n") && read < request.Length)
                    {
                        var count = await stream.ReadAsync(request.AsMemory(read));
                        if (count == 0)
                            return;
                        read += count;
                    }
                    // The page at /, a screen's manifest that points at it, and the path of anything else.
                    var path = Encoding.ASCII.GetString(request, 0, read).Split(' ')[1];
                    var body = path switch
                    {
                        "/" => Page,
                        "/.cz/ui.json" => """{"name":"Thermostat","entry":"/","version":"1"}""",
                        _ => "served " + path,
                    };
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                }
            });
        }
    }
}

/// <summary>A platform whose grants last three seconds.</summary>
public sealed class ShortGrantPlatform() : PlatformFixture("--GrantLifetimeSeconds", "3");

/// <summary>A platform whose grants last two seconds and that renews none.</summary>
public sealed class RefusingPlatform() : PlatformFixture("--GrantLifetimeSeconds", "2", "--RefuseLeases", "true");
