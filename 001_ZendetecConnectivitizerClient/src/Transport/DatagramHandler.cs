/*
 * Asynchronous callback that gets one datagram and a remote endpoint, which may be null.
 */
using System.Net;

namespace Zendetec.Connectivitizer.Client.Transport;

internal delegate ValueTask DatagramHandler(ReadOnlyMemory<byte> datagram, IPEndPoint? remote);
