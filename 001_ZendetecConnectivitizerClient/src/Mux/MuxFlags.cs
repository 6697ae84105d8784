/*
 * Combinable control flags stored in a 16-bit unsigned value.
 */
namespace Zendetec.Connectivitizer.Client.Mux;

[Flags]
internal enum MuxFlags : ushort
{
    None = 0,
    Syn = 1 << 0,
    Ack = 1 << 1,
    Fin = 1 << 2,
    Rst = 1 << 3
}
