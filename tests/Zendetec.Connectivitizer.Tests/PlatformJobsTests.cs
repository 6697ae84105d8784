using System.Text.RegularExpressions;

namespace Zendetec.Connectivitizer.Tests;

/// <summary>Enrolling, logging in, linking and connecting, run as a user runs them against the stand-in.</summary>
public class PlatformJobsTests(PlatformFixture platform) : IClassFixture<PlatformFixture>
{
    [Fact]
    public async Task DeviceEnrollsWithASingleUseToken()
    {
        var token = await platform.MintAsync("enrollment-tokens");
        var device = new Cz();
        Assert.Contains("Enrolled 'cabin' as device dev_", await device.OkAsync("device", "enroll", "--token", token, "--name", "cabin", "--api", platform.ApiUrl));
        Assert.Contains("enrolled", await device.OkAsync("status"));

        var again = await new Cz().RunAsync("device", "enroll", "--token", token, "--name", "barn", "--api", platform.ApiUrl);
        Assert.Equal(1, again.Exit);
        Assert.Contains("Hint: Enrollment tokens are single-use", again.Error);
    }

    [Theory]
    [InlineData("approve", "Linked to the workspace 'Demo workspace' as 'laptop'.")]
    [InlineData("deny", "Hint: The link was refused in the web app.")]
    public async Task ToolIsLinkedOnceApprovedInTheWebApp(string decision, string printed)
    {
        using var link = new Cz().Start("link", "--name", "laptop", "--api", platform.ApiUrl);
        var code = Regex.Match(await link.WaitForAsync("Approve only if the page shows the code"), "[0-9A-F]{4}-[0-9A-F]{4}").Value;
        Assert.Contains("laptop", await platform.Http.GetStringAsync($"{platform.ApiUrl}/link?code={code}"));
        (await platform.Http.PostAsync($"{platform.ApiUrl}/link/{decision}", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code }))).EnsureSuccessStatusCode();
        await link.WaitForAsync(printed);
        Assert.Equal(decision == "approve" ? 0 : 1, await link.ExitAsync());
        if (decision == "approve")
            Assert.Matches("czk_[0-9a-f]{32}", link.Output);
    }

    [Theory]
    [InlineData(new string[0], new[] { "--direct", "udp" }, "direct, over udp-kcp")]
    [InlineData(new[] { "--direct", "tcp", "--tcp-port", "0" }, new[] { "--direct", "tcp" }, "direct, over tcp")]
    [InlineData(new string[0], new[] { "--direct", "none" }, "e2e-relay, over relay-ws")]
    public async Task ApplicationReachesTheServiceEndToEnd(string[] agentOptions, string[] connectOptions, string mode)
    {
        var (device, app, name, apiKey) = await platform.DeviceAndAppAsync();
        using var agent = await device.AgentAsync(agentOptions);
        using var connection = app.Start(["connect", name + "/web", "--api-key", apiKey, "--api", platform.ApiUrl, .. connectOptions]);
        var listening = await connection.WaitForAsync("listening on");
        await connection.WaitForAsync("mode                  " + mode);
        await connection.WaitForAsync("end-to-end encrypted  yes");
        Assert.Equal(PlatformFixture.Page, await platform.GetThroughAsync(listening));
    }

    [Fact]
    public async Task DeviceLoggedInWithADeviceKeyServesHoldersOfItsSharedKey()
    {
        var device = new Cz();
        await device.OkAsync("device", "login", "--key", await platform.MintAsync("device-keys"), "--name", "box", "--api", platform.ApiUrl);
        await device.OkAsync("service", "add", "web", platform.WebTarget);
        var key = Regex.Match(await device.OkAsync("key", "new"), "czs_[A-Za-z0-9_-]{43}").Value;
        using var agent = await device.AgentAsync();

        var app = new Cz();
        using var connection = app.Start("connect", "box/web", "--shared-key", key, "--api-key", await platform.MintAsync("api-keys"), "--api", platform.ApiUrl);
        var listening = await connection.WaitForAsync("listening on");
        await connection.WaitForAsync("peer proved to hold   shared key 'box' (shared-key)");
        Assert.Equal(PlatformFixture.Page, await platform.GetThroughAsync(listening));
    }

    [Theory]
    [InlineData("untrusted", "Hint: No identity is pinned for this peer.")]
    [InlineData("unknown-service", "Hint: The device has not declared this service.")]
    [InlineData("offline", "Hint: The device's agent is not connected.")]
    [InlineData("no-common-method", "Hint: The two endpoints have no way of encrypting in common")]
    public async Task RefusedConnectionsSayWhyWithTheirHint(string situation, string hint)
    {
        var (device, app, name, apiKey) = await platform.DeviceAndAppAsync(trusted: false);
        if (situation == "no-common-method")
        {
            // A device logged in with a device key has no certificate, and the application no shared key.
            device = new Cz();
            await device.OkAsync("device", "login", "--key", await platform.MintAsync("device-keys"), "--name", name + "-keys", "--api", platform.ApiUrl);
            await device.OkAsync("service", "add", "web", platform.WebTarget);
            await device.OkAsync("key", "new");
            name += "-keys";
        }
        using var agent = situation == "offline" ? null : await device.AgentAsync();

        var refused = await app.RunAsync("connect", name + (situation == "unknown-service" ? "/admin" : "/web"),
            "--api-key", apiKey, "--api", platform.ApiUrl);
        Assert.Equal(1, refused.Exit);
        Assert.Contains(hint, refused.Error);
    }
}
