using System.Net;
using System.Text.RegularExpressions;

namespace Zendetec.Connectivitizer.Tests;

/// <summary>Revocation, pinned links and compatibility sessions, run against the stand-in.</summary>
public class PlatformSessionsTests(PlatformFixture platform) : IClassFixture<PlatformFixture>
{
    [Fact]
    public async Task RevokedSessionEndsAtBothEndsAndARevokedKeyConnectsNoMore()
    {
        var (device, app, name, apiKey) = await platform.DeviceAndAppAsync();
        using var agent = await device.AgentAsync();
        using var connection = app.Start("connect", name + "/web", "--api-key", apiKey, "--api", platform.ApiUrl);
        await connection.WaitForAsync("Press Ctrl+C");
        var session = Regex.Match(await agent.WaitForAsync("established with"), "ses_[0-9a-f]+").Value;

        await platform.Http.PostAsync($"{platform.ApiUrl}/admin/revoke?session={session}", null);
        await connection.WaitForAsync("Session ended: SESSION_REVOKED");
        Assert.Equal(2, await connection.ExitAsync());
        await agent.WaitForAsync($"session {session} ended (SESSION_REVOKED)");

        await platform.Http.PostAsync($"{platform.ApiUrl}/admin/revoke?apiKey={apiKey}", null);
        var refused = await app.RunAsync("connect", name + "/web", "--api-key", apiKey, "--api", platform.ApiUrl);
        Assert.Equal(1, refused.Exit);
        Assert.Contains("Hint: This key was revoked in the workspace or has expired.", refused.Error);
    }

    [Fact]
    public async Task PinnedLinkFollowsTheOtherAgentAway()
    {
        var (cabin, barn, name, _) = await platform.DeviceAndAppAsync();
        // The linking side is a device too: it enrolls with the identity it already pinned under.
        await barn.OkAsync("device", "enroll", "--token", await platform.MintAsync("enrollment-tokens"), "--name", "barn", "--api", platform.ApiUrl);
        var port = FreePort();
        using var link = barn.Start("agent", "run", "--direct", "none", "--link", $"{name}/web=127.0.0.1:{port}");
        using (await cabin.AgentAsync())
        {
            await link.WaitForAsync($"link to {name}/web on 127.0.0.1:{port}");
            Assert.Equal(PlatformFixture.Page, await platform.Http.GetStringAsync($"http://127.0.0.1:{port}/"));
        }
        await link.WaitForAsync($"link to {name}/web ended");

        using var again = cabin.Start("agent", "run");
        await link.WaitForAsync($"link to {name}/web on 127.0.0.1:{port}", seconds: 45, times: 2);
        Assert.Equal(PlatformFixture.Page, await platform.Http.GetStringAsync($"http://127.0.0.1:{port}/"));
    }

    [Fact]
    public async Task GatewayReachesOnlyServicesThatAllowCompatibility()
    {
        var (device, _, name, _) = await platform.DeviceAndAppAsync();
        await device.OkAsync("service", "add", "open", platform.WebTarget, "--allow-compatibility");
        using var agent = await device.AgentAsync();

        Assert.Equal(PlatformFixture.Page, await platform.Http.GetStringAsync($"{platform.ApiUrl}/gateway/{name}/open/"));
        await agent.WaitForAsync("(compatibility, platform-introduced)");
        var refused = await platform.Http.GetAsync($"{platform.ApiUrl}/gateway/{name}/web/");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("COMPATIBILITY_NOT_ENABLED", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DeviceScreenIsShownOnlyToTheBrowserThatOpenedItsLaunchAddress()
    {
        var (device, app, name, apiKey) = await platform.DeviceAndAppAsync();
        using var agent = await device.AgentAsync();
        using var viewer = app.StartProgram("DeviceUi.dll", [name + "/web"],
            new() { ["CZ_API_KEY"] = apiKey, ["CZ_API_URL"] = platform.ApiUrl });
        var launch = new Uri(Regex.Match(await viewer.WaitForAsync("Thermostat of " + name + ": open"), @"http://\S+").Value);

        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        using var opened = await browser.GetAsync(launch);
        Assert.Equal(HttpStatusCode.Found, opened.StatusCode);
        var cookie = opened.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        Assert.Contains("HttpOnly", opened.Headers.GetValues("Set-Cookie").Single());

        async Task<HttpResponseMessage> GetAsync(string path, string? with = null, string? value = null, bool withCookie = true)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(launch, path));
            if (withCookie)
                request.Headers.Add("Cookie", cookie);
            if (with is not null)
                request.Headers.TryAddWithoutValidation(with, value);
            return await browser.SendAsync(request);
        }

        var page = await (await GetAsync(opened.Headers.Location!.ToString())).Content.ReadAsStringAsync();
        Assert.StartsWith("<script>", page);
        Assert.Contains("window.connectivitizer = bridge;", page);
        Assert.EndsWith(PlatformFixture.Page, page);
        Assert.Equal("served /status?room=1", await (await GetAsync("/status?room=1")).Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync("/status", "Host", "localhost:" + launch.Port)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync("/status", "Origin", "http://example.test")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync("/status", withCookie: false)).StatusCode);
    }

    private static int FreePort()
    {
        using var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>Sessions that outlive their grants by renewing their leases.</summary>
public class LeaseTests(ShortGrantPlatform platform) : IClassFixture<ShortGrantPlatform>
{
    [Fact]
    public async Task SessionsOutliveManyGrantLifetimesOnADirectPathAndOnTheRelay()
    {
        var (device, app, name, apiKey) = await platform.DeviceAndAppAsync();
        using var agent = await device.AgentAsync();
        using var direct = app.Start("connect", name + "/web", "--api-key", apiKey, "--api", platform.ApiUrl, "--direct", "udp");
        using var relayed = app.Start("connect", name + "/web", "--api-key", apiKey, "--api", platform.ApiUrl, "--direct", "none");
        var directPort = await direct.WaitForAsync("listening on");
        var relayPort = await relayed.WaitForAsync("listening on");
        await direct.WaitForAsync("over udp-kcp");

        // Three-second grants and a 30-second grace: past 36 seconds only renewals keep a session.
        for (var second = 0; second < 38; second += 2)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            Assert.DoesNotContain("Session ended", direct.Output + relayed.Output);
        }
        Assert.Equal(PlatformFixture.Page, await platform.GetThroughAsync(directPort));
        Assert.Equal(PlatformFixture.Page, await platform.GetThroughAsync(relayPort));
    }
}

public class LeaseRefusedTests(RefusingPlatform platform) : IClassFixture<RefusingPlatform>
{
    [Fact]
    public async Task SessionWhoseLeaseIsNotRenewedEndsWhenItRunsOut()
    {
        var (device, app, name, apiKey) = await platform.DeviceAndAppAsync();
        using var agent = await device.AgentAsync();
        using var connection = app.Start("connect", name + "/web", "--api-key", apiKey, "--api", platform.ApiUrl);
        await connection.WaitForAsync("Session ended: LEASE_EXPIRED", seconds: 60);
        Assert.Equal(2, await connection.ExitAsync());
        await agent.WaitForAsync("ended (LEASE_EXPIRED)");
    }
}
