namespace Zendetec.Connectivitizer.Client.Security;

/// <summary>
/// X25519 (RFC 7748) for the shared-key handshake; .NET has no X25519, so the curve arithmetic is
/// BouncyCastle's.
/// </summary>
internal static class X25519
{
    public static byte[] PublicKey(ReadOnlySpan<byte> privateKey)
    {
        var result = new byte[32];
        Org.BouncyCastle.Math.EC.Rfc7748.X25519.ScalarMultBase(privateKey.ToArray(), 0, result, 0);
        return result;
    }

    /// <summary>The shared secret; all zeros for a low-order public key, which callers refuse.</summary>
    public static byte[] ScalarMult(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> publicKey)
    {
        var result = new byte[32];
        Org.BouncyCastle.Math.EC.Rfc7748.X25519.ScalarMult(privateKey.ToArray(), 0, publicKey.ToArray(), 0, result, 0);
        return result;
    }
}
