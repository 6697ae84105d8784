/*
 * Drives identity, shared-key, service, trust, pairing and status commands through Cz and checks
 * their printed text and exit codes, plus one direct statistical check of SharedKey.Generate.
 * Within a test, earlier commands build up state that later commands read back, so the order of
 * calls matters. The pairing tests pass tokens between separate Cz values, cutting them out of the
 * output with regular expressions.
 */
using System.Text.RegularExpressions;
using Zendetec.Connectivitizer.Client.Security;

namespace Zendetec.Connectivitizer.Tests;

public class CliLocalJobsTests
{
    /// <summary>
    /// Has the same shape the identity test extracts: "sha256:" followed by 64 lowercase hex
    /// digits.
    /// </summary>
    private const string Fingerprint = "sha256:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

    [Fact]
    public async Task IdentityIsCreatedOnceAndShown()
    {
        var cz = new Cz();
        var created = await cz.OkAsync("identity", "create", "--name", "cabin");
        var fingerprint = Regex.Match(created, "sha256:[0-9a-f]{64}").Value;
        var shown = await cz.OkAsync("identity", "show", "--certificate");
        Assert.Contains("Name:        cabin", shown);
        Assert.Contains(fingerprint, shown);
        Assert.Contains("-----BEGIN CERTIFICATE-----", shown);
        // Once an identity exists, a second create is refused with exit 1, even without --name.
        Assert.Equal(1, (await cz.RunAsync("identity", "create")).Exit);
    }

    [Fact]
    public async Task SharedKeysAreCreatedAddedListedAndRemoved()
    {
        var cz = new Cz();
        // 32 bytes in unpadded base64url take exactly 43 characters, the count this pattern
        // expects after czs_.
        var key = Regex.Match(await cz.OkAsync("key", "new"), "czs_[A-Za-z0-9_-]{43}").Value;
        await cz.OkAsync("key", "add", "phone", key);
        // The listing below expects the first unnamed key under "default", so a second unnamed key
        // new must exit with 1.
        Assert.Equal(1, (await cz.RunAsync("key", "new")).Exit);
        Assert.Equal(["default", "phone"], (await cz.OkAsync("key", "list")).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        // Given in capitals, PHONE still removes the key added as phone, so key names must match
        // without regard to case.
        await cz.OkAsync("key", "remove", "PHONE");
        Assert.DoesNotContain("phone", await cz.OkAsync("key", "list"));

        // A new key is 32 uniformly random bytes: over 10,000 keys every value turns up at every position.
        var seen = new bool[32, 256];
        // With 10,000 draws, one position misses one value with probability (255/256)^10000, about
        // e^-39, so a failure here points to bias rather than chance.
        for (var drawn = 0; drawn < 10_000; drawn++)
        {
            var bytes = SharedKey.Generate().Bytes;
            for (var position = 0; position < bytes.Length; position++)
                seen[position, bytes[position]] = true;
        }
        // Cast<bool> flattens the 32×256 array into 8,192 flags, and every one must be set.
        Assert.All(seen.Cast<bool>(), Assert.True);
    }

    [Fact]
    public async Task SharedKeyIsShownAsQrCodeInTheTerminalAndAsSvg()
    {
        var cz = new Cz();
        await cz.OkAsync("key", "new", "home");
        Assert.Contains("▀", await cz.OkAsync("key", "qr", "home"));
        var svg = Path.Combine(cz.Home, "home.svg");
        await cz.OkAsync("key", "qr", "home", "--svg", svg);
        Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\"", File.ReadAllText(svg));
        // Asking for a key that was never created exits with 1.
        Assert.Equal(1, (await cz.RunAsync("key", "qr", "other")).Exit);
    }

    [Fact]
    public async Task ServicesAreDeclaredWithTheirAllowListsAndRemoved()
    {
        var cz = new Cz();
        // ToUpperInvariant then Replace gives "sha256:AAAA…"; the listing below expects the
        // lowercase form, so hex digits in an allow entry are lower-cased.
        await cz.OkAsync("service", "add", "web", "127.0.0.1:8080", "--allow", Fingerprint.ToUpperInvariant().Replace("SHA", "sha"),
            "--allow", "key:home", "--allow-compatibility");
        await cz.OkAsync("service", "add", "db", "localhost:5432");
        var listed = await cz.OkAsync("service", "list");
        // Both allow entries are joined by a bare comma, then two spaces and the compatibility
        // marker.
        Assert.Contains($"{Fingerprint},key:home  [compatibility allowed", listed);
        // The db service, added with no --allow, is listed as open to any trusted peer.
        Assert.Contains("any trusted peer", listed);
        Assert.NotEqual(0, (await cz.RunAsync("service", "add", "bad", "no-port")).Exit);
        // An address with no port only needs a nonzero exit, while an allow value that is neither
        // a fingerprint nor key:<name> must exit with 2, as the usage tests below do.
        Assert.Equal(2, (await cz.RunAsync("service", "add", "bad", "127.0.0.1:1", "--allow", "someone")).Exit);
        await cz.OkAsync("service", "remove", "db");
        Assert.DoesNotContain("db", await cz.OkAsync("service", "list"));
    }

    [Fact]
    public async Task PeersArePinnedListedAndUnpinned()
    {
        var cz = new Cz();
        await cz.OkAsync("trust", "add", Fingerprint, "--peer", "app");
        Assert.Contains($"app                      {Fingerprint}  manual", await cz.OkAsync("trust", "list"));
        // The pin is kept when --peer names another peer; the next remove, without --peer, takes
        // it away.
        Assert.Contains("No such pin.", await cz.OkAsync("trust", "remove", Fingerprint, "--peer", "other"));
        Assert.Contains("Removed.", await cz.OkAsync("trust", "remove", Fingerprint));
        Assert.Contains("Nothing is trusted", await cz.OkAsync("trust", "list"));
    }

    [Fact]
    public async Task TwoEndpointsPairInPersonAndTrustEachOther()
    {
        var first = new Cz();
        var second = new Cz();
        // The token runs up to the first whitespace, so each one must be printed on a single line.
        var invitation = Regex.Match(await first.OkAsync("pair", "create", "--name", "first"), @"czp1\.\S+").Value;
        var response = Regex.Match(await second.OkAsync("pair", "accept", invitation, "--name", "second"), @"czr1\.\S+").Value;
        await first.OkAsync("pair", "complete", response);

        // Each side trusts the other only after complete has taken the response back to the first
        // endpoint.
        Assert.Contains("second ", await first.OkAsync("trust", "list"));
        Assert.Contains("first ", await second.OkAsync("trust", "list"));
    }

    [Fact]
    public async Task PairingRefusesDamagedInvitationsAndForeignResponses()
    {
        var first = new Cz();
        var stranger = new Cz();
        var invitation = Regex.Match(await first.OkAsync("pair", "create"), @"czp1\.\S+").Value;
        // Cutting the last four characters off the invitation must make accept reject it as not an
        // invitation.
        Assert.Contains("not a pairing invitation", (await stranger.RunAsync("pair", "accept", invitation[..^4])).Error);
        var response = Regex.Match(await stranger.OkAsync("pair", "accept", invitation), @"czr1\.\S+").Value;
        // A third Cz, which never created this invitation, must refuse to complete the response
        // with exit 1.
        var refused = await new Cz().RunAsync("pair", "complete", response);
        Assert.Equal(1, refused.Exit);
        Assert.Contains("does not belong to an open invitation", refused.Error);
    }

    [Fact]
    public async Task StatusShowsThisEndpointsState()
    {
        var cz = new Cz();
        Assert.Contains("Identity:        none", await cz.OkAsync("status"));
        await cz.OkAsync("service", "add", "web", "127.0.0.1:8080");
        await cz.OkAsync("trust", "add", Fingerprint, "--peer", "app");
        var status = await cz.OkAsync("status");
        Assert.Contains($"State directory: {cz.Home}", status);
        Assert.Contains("Services:        web -> 127.0.0.1:8080", status);
        Assert.Contains("Trusted peers:   app [manual]", status);
    }

    [Theory]
    [InlineData(new string[0], "Usage: cz <command>")]
    [InlineData(new[] { "frobnicate" }, "Unknown command 'frobnicate'.")]
    [InlineData(new[] { "service", "add", "web", "--allow" }, "Option --allow needs a value.")]
    public async Task WrongCommandLinesAreRefusedWithUsage(string[] args, string message)
    {
        var result = await new Cz().RunAsync(args);
        Assert.Equal(2, result.Exit);
        // The message may appear on either output stream, so the two are joined before the check.
        Assert.Contains(message, result.Out + result.Error);
    }
}
