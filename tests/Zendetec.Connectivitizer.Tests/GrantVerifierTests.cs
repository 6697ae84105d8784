using System.Security.Cryptography;

namespace Zendetec.Connectivitizer.Tests;

public class GrantVerifierTests
{
    [Fact]
    public async Task SignedGrantIsAcceptedForItsAudienceOnly()
    {
        var platform = new Grants();
        var verifier = platform.Verifier();
        var token = platform.Sign(Grants.Grant());

        var accepted = await verifier.ValidateAsync(token, "cz-agent", true, default);
        Assert.Equal("ses_1", accepted.Grant?.SessionId);
        Assert.Equal("GRANT_INVALID", (await verifier.ValidateAsync(token, "cz-gateway", false, default)).ErrorCode);
    }

    [Fact]
    public async Task ForgedTamperedOrExpiredGrantsAreRefused()
    {
        var platform = new Grants();
        var verifier = platform.Verifier();
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Equal("GRANT_INVALID", (await verifier.ValidateAsync(platform.Sign(Grants.Grant(), forger), "cz-agent", true, default)).ErrorCode);
        var parts = platform.Sign(Grants.Grant()).Split('.');
        var tampered = parts[0] + "." + platform.Sign(Grants.Grant(services: ["admin"])).Split('.')[1] + "." + parts[2];
        Assert.Equal("GRANT_INVALID", (await verifier.ValidateAsync(tampered, "cz-agent", true, default)).ErrorCode);
        Assert.Equal("GRANT_INVALID", (await verifier.ValidateAsync("not.a-grant", "cz-agent", true, default)).ErrorCode);
        var expired = platform.Sign(Grants.Grant(expiresAt: DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeSeconds()));
        Assert.Equal("GRANT_EXPIRED", (await verifier.ValidateAsync(expired, "cz-agent", true, default)).ErrorCode);
    }
}
