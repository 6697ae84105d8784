using System.ComponentModel;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Zendetec.Connectivitizer.Client.Identity;

namespace Zendetec.Connectivitizer.Client.Security;

/// <summary>
/// Thrown when the end-to-end channel cannot be established. It exists, rather than letting the TLS
/// layer's own exception out, so that every refusal carries a named error code.
/// </summary>
public sealed class SecureChannelException : Exception
{
    public SecureChannelException(string errorCode, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}

/// <summary>
/// The inner handshake: TLS 1.3 alone on top of the path, producing an end-to-end channel between
/// two authenticated peers.
/// </summary>
/// <remarks>
/// Both sides present a certificate, and the peer's certificate is judged by the <see cref="IPeerVerifier"/>
/// through its fingerprint rather than by a certificate chain. Resumption and renegotiation are disabled,
/// and the negotiated protocol and application protocol are checked again once the handshake completes.
/// </remarks>
public static class SecureChannel
{
    /// <summary>
    /// A private application protocol for the inner channel.
    /// </summary>
    private static readonly List<SslApplicationProtocol> ApplicationProtocols = [new SslApplicationProtocol("cz-tunnel/1")];

    /// <summary>
    /// The client side of the handshake; both sides must share the verifier's list to accept each
    /// other.
    /// </summary>
    public static Task<SecureStream> ConnectAsync(
        Stream path, EndpointIdentity local, IPeerVerifier verifier, CancellationToken cancellationToken = default) =>
        HandshakeAsync(path, local, verifier, isServer: false, cancellationToken);

    public static Task<SecureStream> AcceptAsync(
        Stream path, EndpointIdentity local, IPeerVerifier verifier, CancellationToken cancellationToken = default) =>
        HandshakeAsync(path, local, verifier, isServer: true, cancellationToken);

    /// <summary>
    /// Any failure disposes the TLS stream before throwing, so the caller never owns a half-open
    /// channel.
    /// </summary>
    private static async Task<SecureStream> HandshakeAsync(
        Stream path, EndpointIdentity local, IPeerVerifier verifier, bool isServer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(verifier);

        PeerValidation validation = new(verifier);
        // Passing false makes disposing the TLS stream also dispose the underlying path.
        SslStream tls = new(path, false);

        try
        {
            // The inner handshake: TLS 1.3 alone, without resumption or renegotiation.
            System.Net.Security.SslStreamCertificateContext context =
                System.Net.Security.SslStreamCertificateContext.Create(local.Certificate, additionalCertificates: null, offline: true);

            if (isServer)
            {
                // Requiring a client certificate makes the authentication mutual; without it the
                // callback would see no certificate.
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificateContext = context,
                    ClientCertificateRequired = true,
                    EnabledSslProtocols = SslProtocols.Tls13,
                    ApplicationProtocols = ApplicationProtocols,
                    RemoteCertificateValidationCallback = validation.Validate,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    AllowRenegotiation = false,
                    AllowTlsResume = false,
                }, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The target host is a fixed label because peers are judged by fingerprint, not by
                // name.
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "cz-tunnel",
                    ClientCertificateContext = context,
                    EnabledSslProtocols = SslProtocols.Tls13,
                    ApplicationProtocols = ApplicationProtocols,
                    RemoteCertificateValidationCallback = validation.Validate,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    AllowRenegotiation = false,
                    AllowTlsResume = false,
                }, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
            when (exception is AuthenticationException or IOException or InvalidOperationException or Win32Exception)
        {
            // The TLS stream is closed before the error code is chosen, so every exit leaves
            // nothing open.
            await tls.DisposeAsync().ConfigureAwait(false);

            // The validation callback's own reason is authoritative about a rejected peer; the layer-level
            // exception only says that the negotiation somewhere failed.
            string errorCode = validation.Verdict is { Accepted: false, ErrorCode: not null } rejected
                ? rejected.ErrorCode
                : "E2E_HANDSHAKE_FAILED";
            // The original exception is kept as the inner exception for diagnosis, while the code
            // names the cause.
            throw new SecureChannelException(errorCode, $"The end-to-end handshake failed ({errorCode}).", exception);
        }
        catch
        {
            // Other exceptions, such as cancellation, pass through unchanged after cleanup.
            await tls.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // A peer the verifier refused is never handed to the caller, even if the TLS layer
        // completed without it.
        if (validation.Verdict is not { Accepted: true }
            || validation.Peer is null
            || tls.SslProtocol != SslProtocols.Tls13
            || tls.NegotiatedApplicationProtocol != ApplicationProtocols[0])
        {
            // Reached when the handshake succeeded but the verdict, peer, protocol or application
            // protocol do not match.
            await tls.DisposeAsync().ConfigureAwait(false);

            // A recorded refusal takes precedence; otherwise the mismatch is in the protocol or
            // application protocol.
            string errorCode = validation.Verdict is { Accepted: false, ErrorCode: not null } refused
                ? refused.ErrorCode
                : "E2E_PROTOCOL_MISMATCH";
            throw new SecureChannelException(errorCode, $"The end-to-end channel was not established as required ({errorCode}).");
        }

        // Ownership of the TLS stream moves to the returned SecureStream.
        return new SecureStream(tls, validation.Peer);
    }

    /// <summary>
    /// Carries the verifier's verdict out of the synchronous TLS callback so that a refusal can be reported
    /// by name instead of as a generic transport failure.
    /// </summary>
    private sealed class PeerValidation
    {
        private readonly IPeerVerifier _verifier;

        public PeerValidation(IPeerVerifier verifier) => _verifier = verifier;

        public PeerVerdict? Verdict { get; private set; }

        public PeerIdentity? Peer { get; private set; }

        /// <summary>
        /// Chain and policy errors are ignored on purpose: trust rests on the fingerprint and
        /// validity dates alone.
        /// </summary>
        public bool Validate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        {
            // Every rejection records a verdict before returning false so the handshake error can
            // name it.
            if (certificate is null)
            {
                Verdict = PeerVerdict.Reject("E2E_PEER_NO_CERTIFICATE");
                return false;
            }

            // The raw certificate is reloaded when the runtime hands over a plain X509Certificate,
            // since fingerprinting needs an X509Certificate2.
            X509Certificate2 certificate2 = certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());

            DateTime now = DateTime.UtcNow;

            // Validity dates are checked here because chain validation, which would otherwise
            // enforce them, is not relied on.
            if (now < certificate2.NotBefore.ToUniversalTime() || now > certificate2.NotAfter.ToUniversalTime())
            {
                Verdict = PeerVerdict.Reject("E2E_PEER_CERTIFICATE_EXPIRED");
                return false;
            }

            string fingerprint = Fingerprints.OfCertificate(certificate2);
            PeerVerdict verdict = _verifier.Verify(certificate2, fingerprint);

            Verdict = verdict;

            if (!verdict.Accepted)
            {
                return false;
            }

            // Peer is set only on acceptance, so a non-null Peer implies an accepted verdict.
            Peer = new PeerIdentity(fingerprint, certificate2.GetNameInfo(X509NameType.SimpleName, false), verdict.Trust, certificate2.ExportCertificatePem());
            return true;
        }
    }
}
