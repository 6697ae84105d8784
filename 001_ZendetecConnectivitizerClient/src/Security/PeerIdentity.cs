namespace Zendetec.Connectivitizer.Client.Security;

/// <summary>
/// Who is at the other end of an end-to-end channel, exactly as the inner handshake established it.
/// </summary>
public sealed record PeerIdentity(string Fingerprint, string? Name, TrustLevel Trust, string CertificatePem);
