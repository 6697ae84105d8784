/*
 * Tests the trust store's pin rules and the service directory's allow lists. Pins are checked for
 * normalisation, saving to a file, removal by peer, and the verdicts of per-peer and any-pin
 * verifiers. Lookups are checked against a list of open, fingerprint-limited and key-limited
 * services.
 */
using System.Security.Cryptography.X509Certificates;
using Zendetec.Connectivitizer.Client.Security;
using Zendetec.Connectivitizer.Client.Sessions;
using Zendetec.Connectivitizer.Client.State;

namespace Zendetec.Connectivitizer.Tests;

public class TrustAndServiceRulesTests
{
    /// <summary>
    /// Two well-formed fingerprints with 64 hex digits each, which differ so that each pin can be
    /// told apart.
    /// </summary>
    private const string App = "sha256:1111111111111111111111111111111111111111111111111111111111111111";
    private const string Other = "sha256:2222222222222222222222222222222222222222222222222222222222222222";

    /// <summary>
    /// The certificate argument is null, so the verdicts asserted below come from the fingerprint
    /// alone.
    /// </summary>
    private static PeerVerdict Verify(IPeerVerifier verifier, string fingerprint) =>
        verifier.Verify(null!, fingerprint);

    [Fact]
    public void PinsAreNormalisedSavedAndNarrowedByPeerOnRemoval()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "trust.json");
        var store = new TrustStore(file);
        // The hex is upper-cased and only the prefix is restored, so the assertion shows that Pin
        // stores lowercase hex.
        var pinned = store.Pin(App.ToUpperInvariant().Replace("SHA256", "sha256"), "app", "manual");
        Assert.Equal(App, pinned.Fingerprint);
        // Repinning the same fingerprint under a peer name that differs only in case returns the
        // same identity instead of adding one.
        Assert.Same(pinned, store.Pin(App, "APP", "pairing"));
        // The same fingerprint under a different peer makes a second identity, which is why the
        // reopened store counts two.
        store.Pin(App, "laptop", "pairing");
        // A fingerprint that is too short is refused.
        Assert.Throws<ArgumentException>(() => store.Pin("sha256:abc", "app", "manual"));

        // Reading the same file in a new store shows that the pins were saved.
        var reopened = new TrustStore(file);
        Assert.Equal(2, reopened.Identities.Count);
        // Naming a peer removes only that peer's pin, so the fingerprint stays pinned through
        // "app".
        Assert.True(reopened.Remove(App, "laptop"));
        Assert.False(reopened.Remove(Other));
        Assert.True(reopened.IsPinned(App));
        Assert.Equal("app", Assert.Single(new TrustStore(file).Identities).Peer);
    }

    [Fact]
    public void VerifierAcceptsOnlyThePinsOfThePeerItIsFor()
    {
        var store = new TrustStore();
        // With an empty store, even the any-pin verifier reports missing trust.
        Assert.Equal("E2E_TRUST_MISSING", Verify(store.VerifierForAnyPinned(), App).ErrorCode);
        store.Pin(App, "cabin", "manual");
        store.Pin(Other, "barn", "platform");

        // Any listed name may match, and it matches case-insensitively; the unknown "dev_9" does
        // not block it, and a "manual" pin gives LocalPinned.
        Assert.Equal(new PeerVerdict(true, TrustLevel.LocalPinned, null), Verify(store.VerifierForPeer(["dev_9", "Cabin"]), App));
        // Other is pinned, but for "barn", so it is untrusted for "cabin" rather than missing.
        Assert.Equal("E2E_PEER_UNTRUSTED", Verify(store.VerifierForPeer(["cabin"]), Other).ErrorCode);
        Assert.Equal("E2E_TRUST_MISSING", Verify(store.VerifierForPeer(["nobody"]), App).ErrorCode);
        // A pin saved with the source "platform" reports PlatformIntroduced.
        Assert.Equal(TrustLevel.PlatformIntroduced, Verify(store.VerifierForPeer(["barn"]), Other).Trust);
        Assert.True(Verify(store.VerifierForAnyPinned(), Other).Accepted);
    }

    [Fact]
    public void AllowListsNameFingerprintsOrSharedKeys()
    {
        // The "open" service has no allow list, "app-only" names a fingerprint, and "key-only"
        // names a shared key spelled in different case.
        var directory = StateDirectory.ToDirectory([
            new ServiceEntry { Name = "open", Target = "127.0.0.1:80" },
            new ServiceEntry { Name = "app-only", Target = "127.0.0.1:81", Allow = [App] },
            new ServiceEntry { Name = "key-only", Target = "db:5432", Allow = ["key:Home"] },
        ]);
        var app = new PeerIdentity(App, "app", TrustLevel.LocalPinned, "");
        var other = new PeerIdentity(Other, "other", TrustLevel.LocalPinned, "");
        // The lowercase key name still matches "key:Home", so shared-key entries compare without
        // case.
        var keyHolder = new PeerIdentity("key:home", "phone", TrustLevel.SharedKey, "");

        // With no allow list any peer is served, and the target is split at the colon into host
        // and port.
        Assert.Equal(new ServiceLookup("127.0.0.1", 80, null), directory.Resolve("open", other));
        Assert.Equal(81, directory.Resolve("app-only", app).Port);
        Assert.Equal("FORBIDDEN", directory.Resolve("app-only", other).ErrorCode);
        // A shared-key holder is refused by a list that names only a fingerprint.
        Assert.Equal("FORBIDDEN", directory.Resolve("app-only", keyHolder).ErrorCode);
        Assert.Equal(new ServiceLookup("db", 5432, null), directory.Resolve("key-only", keyHolder));
        Assert.Equal("FORBIDDEN", directory.Resolve("key-only", app).ErrorCode);
        // An unknown service name gives SERVICE_NOT_EXPOSED, not FORBIDDEN.
        Assert.Equal("SERVICE_NOT_EXPOSED", directory.Resolve("closed", app).ErrorCode);
    }
}
