// Stand-in for the KcpSharp package (not served by the registry): the datagram transport a
// conversation sends its packets through.
namespace KcpSharp;

public interface IKcpTransport
{
    /// <summary>
    /// Sends one packet. Its first PreBufferSize bytes are left free for the transport's own use.
    /// </summary>
    ValueTask SendPacketAsync(Memory<byte> packet, CancellationToken cancellationToken);
}
