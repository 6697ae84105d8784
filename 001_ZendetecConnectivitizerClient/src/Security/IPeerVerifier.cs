/*
 * Contract that returns a verdict for a peer certificate and its fingerprint.
 */
using System.Security.Cryptography.X509Certificates;

namespace Zendetec.Connectivitizer.Client.Security;

public interface IPeerVerifier
{
    PeerVerdict Verify(X509Certificate2 certificate, string fingerprint);
}
