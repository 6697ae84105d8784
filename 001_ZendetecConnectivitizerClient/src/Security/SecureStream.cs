namespace Zendetec.Connectivitizer.Client.Security;

/// <summary>
/// An established end-to-end channel, together with the peer it authenticated. Instances are only
/// created by <see cref="SecureChannel"/>.
/// </summary>
public sealed class SecureStream : IAsyncDisposable
{
    /// <summary>
    /// Internal so a stream can only exist after a successful handshake.
    /// </summary>
    internal SecureStream(Stream stream, PeerIdentity peer)
    {
        Stream = stream;
        Peer = peer;
    }

    /// <summary>
    /// The authenticated stream.
    /// </summary>
    public Stream Stream { get; }

    /// <summary>
    /// Who is at the other end, exactly as the inner handshake established it.
    /// </summary>
    public PeerIdentity Peer { get; }

    /// <summary>
    /// Disposing closes the TLS stream and, through it, the underlying path.
    /// </summary>
    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}
