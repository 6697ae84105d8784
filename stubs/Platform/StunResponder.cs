// Stand-in for the Connectivitizer platform: its STUN responder. It answers a Binding request
// with a Binding success that carries the sender's address as XOR-MAPPED-ADDRESS.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Zendetec.Connectivitizer.Platform;

public sealed class StunResponder : IDisposable
{
    private const uint MagicCookie = 0x2112A442;
    private readonly UdpClient _udp;

    public StunResponder(IPAddress address)
    {
        _udp = new UdpClient(new IPEndPoint(address, 0));
        Address = ((IPEndPoint)_udp.Client.LocalEndPoint!).ToString();
        _ = Task.Run(AnswerAsync);
    }

    /// <summary>host:port, as the welcome lists it.</summary>
    public string Address { get; }

    private async Task AnswerAsync()
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await _udp.ReceiveAsync();
            }
            catch (SocketException)
            {
                continue;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            var request = received.Buffer;
            var sender = received.RemoteEndPoint;
            if (request.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(request) != 0x0001
                || BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(4)) != MagicCookie
                || sender.AddressFamily != AddressFamily.InterNetwork)
                continue;
            var response = new byte[32];
            BinaryPrimitives.WriteUInt16BigEndian(response, 0x0101);
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), 12);
            BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(4), MagicCookie);
            request.AsSpan(8, 12).CopyTo(response.AsSpan(8));
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(20), 0x0020);
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(22), 8);
            response[25] = 0x01;
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(26), (ushort)(sender.Port ^ (MagicCookie >> 16)));
            BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(28),
                BinaryPrimitives.ReadUInt32BigEndian(sender.Address.GetAddressBytes()) ^ MagicCookie);
            try
            {
                await _udp.SendAsync(response, sender);
            }
            catch (SocketException)
            {
                // The sender is gone; nothing to answer.
            }
        }
    }

    public void Dispose() => _udp.Dispose();
}
