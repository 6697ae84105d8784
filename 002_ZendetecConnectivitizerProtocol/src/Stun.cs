/*
 * Builds a STUN Binding request and parses a Binding success response to get the mapped IPv4
 * endpoint. Both sides use the 20-byte header with the magic cookie and a 12-byte transaction ID.
 * A response counts only if its type, cookie and ID all match.
 */
using System.Buffers.Binary;
using System.Net;

namespace Zendetec.Connectivitizer.Protocol;

/// <summary>
/// Minimal STUN Binding helpers (RFC 5389).
/// </summary>
public static class Stun
{
    /// <summary>
    /// Writes a header with no attributes. The destination needs at least 20 bytes and the
    /// transaction ID at least 12, or the writes and slices throw.
    /// </summary>
    public static int WriteBindingRequest(Span<byte> destination, ReadOnlySpan<byte> transactionId)
    {
        BinaryPrimitives.WriteUInt16BigEndian(destination, 0x0001);
        BinaryPrimitives.WriteUInt16BigEndian(destination[2..], 0);
        BinaryPrimitives.WriteUInt32BigEndian(destination[4..], 0x2112A442);
        transactionId[..12].CopyTo(destination[8..]);
        return 20;
    }

    public static bool TryReadBindingSuccess(
        ReadOnlySpan<byte> datagram,
        ReadOnlySpan<byte> expectedTransactionId,
        out IPEndPoint? mapped)
    {
        mapped = null;
        if (datagram.Length < 20 ||
            BinaryPrimitives.ReadUInt16BigEndian(datagram) != 0x0101 ||
            BinaryPrimitives.ReadUInt32BigEndian(datagram[4..]) != 0x2112A442 ||
            !datagram.Slice(8, 12).SequenceEqual(expectedTransactionId[..12]))
        {
            return false;
        }

        var length = BinaryPrimitives.ReadUInt16BigEndian(datagram[2..]);
        // The declared attribute length must fit after the header. Any bytes past that length are
        // ignored.
        if (length > datagram.Length - 20)
        {
            return false;
        }

        var attrs = datagram.Slice(20, length);
        while (attrs.Length >= 4)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(attrs);
            var valueLength = BinaryPrimitives.ReadUInt16BigEndian(attrs[2..]);
            if (valueLength > attrs.Length - 4)
            {
                return false;
            }

            var value = attrs.Slice(4, valueLength);
            // Only an IPv4 XOR-MAPPED-ADDRESS is decoded. The port is XORed with the cookie's top
            // 16 bits and the address with the whole cookie.
            if (type == 0x0020 && valueLength >= 8 && value[1] == 0x01)
            {
                var port = (ushort)(BinaryPrimitives.ReadUInt16BigEndian(value[2..]) ^ 0x2112);
                var ip = BinaryPrimitives.ReadUInt32BigEndian(value[4..]) ^ 0x2112A442;
                Span<byte> raw = stackalloc byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(raw, ip);
                mapped = new IPEndPoint(new IPAddress(raw), port);
                return true;
            }

            // Values are padded to 4 bytes, so a 5-byte value advances 4+8=12 bytes. If the
            // padding runs past the end, the loop stops and the method returns false.
            var padded = 4 + ((valueLength + 3) & ~3);
            if (padded > attrs.Length)
            {
                break;
            }

            attrs = attrs[padded..];
        }

        return false;
    }
}
