using System.Buffers.Binary;
using System.Net;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Tests;

public class StunTests
{
    private static readonly byte[] TransactionId = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];

    // A binding success with one attribute: an unknown 5-byte one (padded to 8) first when `unknownFirst` is set, then
    // XOR-MAPPED-ADDRESS for 203.0.113.7:40000.
    private static byte[] Response(bool unknownFirst = false, int? declaredValueLength = null)
    {
        var attributes = new List<byte>();
        if (unknownFirst)
            attributes.AddRange(new byte[] { 0x80, 0x22, 0, 5, (byte)'c', (byte)'z', (byte)'-', (byte)'1', (byte)'!', 0, 0, 0 });
        var value = new byte[8];
        value[1] = 0x01;
        BinaryPrimitives.WriteUInt16BigEndian(value.AsSpan(2), (ushort)(40000 ^ 0x2112));
        BinaryPrimitives.WriteUInt32BigEndian(value.AsSpan(4), BinaryPrimitives.ReadUInt32BigEndian([203, 0, 113, 7]) ^ 0x2112A442);
        var header = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(header, 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(declaredValueLength ?? 8));
        attributes.AddRange(header);
        attributes.AddRange(value);

        var datagram = new byte[20 + attributes.Count];
        BinaryPrimitives.WriteUInt16BigEndian(datagram, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(2), (ushort)attributes.Count);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(4), 0x2112A442);
        TransactionId.CopyTo(datagram, 8);
        attributes.CopyTo(datagram, 20);
        return datagram;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BindingSuccessYieldsTheMappedAddress(bool unknownFirst)
    {
        Assert.True(Stun.TryReadBindingSuccess(Response(unknownFirst), TransactionId, out var mapped));
        Assert.Equal(new IPEndPoint(IPAddress.Parse("203.0.113.7"), 40000), mapped);
    }

    [Fact]
    public void RequestIsAnsweredOnlyWithItsOwnTransactionId()
    {
        var request = new byte[20];
        Assert.Equal(20, Stun.WriteBindingRequest(request, TransactionId));
        Assert.Equal(TransactionId, request[8..20]);

        byte[] other = [.. TransactionId];
        other[11] ^= 0xff;
        Assert.False(Stun.TryReadBindingSuccess(Response(), other, out var mapped));
        Assert.Null(mapped);
    }

    [Fact]
    public void AttributeRunningPastTheDatagramIsRefused()
    {
        Assert.False(Stun.TryReadBindingSuccess(Response(declaredValueLength: 40), TransactionId, out _));
        // A message length larger than what arrived.
        var truncated = Response()[..^4];
        Assert.False(Stun.TryReadBindingSuccess(truncated, TransactionId, out _));
    }
}
