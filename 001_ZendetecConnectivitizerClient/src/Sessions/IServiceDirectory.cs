/*
 * Contract that resolves a service name for a given peer identity.
 */
using Zendetec.Connectivitizer.Client.Security;

namespace Zendetec.Connectivitizer.Client.Sessions;

public interface IServiceDirectory
{
    ServiceLookup Resolve(string service, PeerIdentity peer);
}
