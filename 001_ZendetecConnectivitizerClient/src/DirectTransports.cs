/*
 * Combinable flags for direct transports; All sets both Udp and Tcp.
 */
namespace Zendetec.Connectivitizer.Client;

[Flags]
public enum DirectTransports
{
    None = 0,
    Udp = 1 << 0,
    Tcp = 1 << 1,
    All = Udp | Tcp
}
