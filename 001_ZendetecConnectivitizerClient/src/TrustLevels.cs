/*
 * Converts TrustLevel enum values into fixed lowercase, hyphenated string identifiers.
 */
using Zendetec.Connectivitizer.Client.Security;

namespace Zendetec.Connectivitizer.Client;

public static class TrustLevels
{
    /// <summary>
    /// Any value without its own arm, including integers cast to TrustLevel that match no member,
    /// yields "none" rather than throwing.
    /// </summary>
    public static string Wire(TrustLevel level) => level switch
    {
        TrustLevel.LocalPinned => "local-pinned",
        TrustLevel.WorkspaceCa => "workspace-ca",
        TrustLevel.SharedKey => "shared-key",
        TrustLevel.PlatformIntroduced => "platform-introduced",
        _ => "none",
    };
}
