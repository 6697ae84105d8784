/*
 * Trust levels with explicit values, from None at 0 to LocalPinned at 4.
 */
namespace Zendetec.Connectivitizer.Client.Security;

public enum TrustLevel
{
    None = 0,
    PlatformIntroduced = 1,
    SharedKey = 2,
    WorkspaceCa = 3,
    LocalPinned = 4
}
