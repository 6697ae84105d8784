/*
 * Runs a pre-shared-key Noise handshake over an existing stream, then wraps that stream in an
 * encrypted, length-framed transport. ConnectAsync (initiator) sends a 48-byte first message and
 * waits for a 48-byte reply, while AcceptAsync (responder) tries each offered key against the
 * first message and answers. NoiseHandshake holds the chaining key, the hash and the handshake
 * cipher state that both messages update, so every call must happen in the same order on both
 * sides. Split then gives each side two keys that NoiseStream uses for sending and receiving. On
 * failure the path is disposed; on success the returned NoiseStream owns it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client.Security;

public static class SharedKeyChannel
{
    /// <summary>
    /// Both ends must build identical bytes, because the prologue is mixed into the hash that
    /// authenticates the first message. A different session id or grant hash fails that check on
    /// the responder, which the initiator then reports as a key mismatch.
    /// </summary>
    public static byte[] Prologue(string sessionId, string grantHashHex) =>
        Encoding.ASCII.GetBytes("cz-e2e-shared-key/1|" + sessionId + "|" + grantHashHex);

    /// <summary>
    /// Initiator side: one write of message 1, one read of message 2, then the transport keys.
    /// Throws SecureChannelException with a code that separates a key mismatch from a broken
    /// handshake.
    /// </summary>
    public static async Task<SecureStream> ConnectAsync(
        Stream path, SharedKey key, byte[] prologue, string peerLabel,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(key);
        // This runs before the try, so a PlatformNotSupportedException leaves path open for the
        // caller.
        EnsureSupported();

        try
        {
            // A fresh 32-byte ephemeral private key is used for each connection, and ReadSecond
            // zeroes it.
            var handshake = NoiseHandshake.StartInitiator(prologue, key.Bytes, RandomNumberGenerator.GetBytes(32));
            // With an empty payload, message 1 is the 32-byte ephemeral public key plus a 16-byte
            // tag, 48 bytes in all.
            await WriteFrameAsync(path, handshake.WriteFirst([]), cancellationToken).ConfigureAwait(false);

            // ReadFrameAsync returns null when the path ends, an empty array for a zero-length
            // frame, and throws for anything over 48 bytes.
            var response = await ReadFrameAsync(path, 48, cancellationToken).ConfigureAwait(false);
            // A zero-length frame is the explicit answer AcceptAsync sends when none of its keys
            // matched.
            if (response is { Length: 0 })
                throw new SecureChannelException("E2E_SHARED_KEY_MISMATCH", "The device does not hold this shared key.");
            // The pattern also rejects null, so a closed path and a wrong-sized reply both land
            // here.
            if (response is not { Length: 48 })
                throw new SecureChannelException("E2E_HANDSHAKE_FAILED", "The peer ended the end-to-end handshake.");
            if (!handshake.ReadSecond(response, out _))
                throw new SecureChannelException("E2E_SHARED_KEY_MISMATCH", "The device answered with a different shared key.");

            // The first key encrypts initiator-to-responder traffic and the second key the
            // reverse. AcceptAsync passes them to NoiseStream in swapped order.
            var (send, receive) = handshake.Split();
            return new SecureStream(new NoiseStream(path, send, receive), PeerOf(key, peerLabel));
        }
        catch (IOException error)
        {
            // The path is closed on any failure, so the caller never gets back a half-handshaken
            // stream.
            await path.DisposeAsync().ConfigureAwait(false);
            throw new SecureChannelException("E2E_HANDSHAKE_FAILED", "The path ended during the end-to-end handshake.", error);
        }
        catch
        {
            // Other exceptions, including the SecureChannelExceptions thrown above, pass through
            // unchanged after the path is disposed.
            await path.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Responder side: it reads message 1 and finds which shared key produced it, then answers with
    /// message 2. The key that matched becomes the peer's identity.
    /// </summary>
    public static async Task<SecureStream> AcceptAsync(
        Stream path, IReadOnlyList<SharedKey> keys, byte[] prologue, string peerLabel,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(keys);
        EnsureSupported();

        try
        {
            var first = await ReadFrameAsync(path, 48, cancellationToken).ConfigureAwait(false);
            if (first is not { Length: 48 })
                throw new SecureChannelException("E2E_HANDSHAKE_FAILED", "The peer ended the end-to-end handshake.");

            NoiseHandshake? handshake = null;
            SharedKey? used = null;
            // Keys are tried in list order, each with a fresh handshake, and the first whose tag
            // verifies wins. An empty list always ends in a mismatch.
            foreach (var key in keys)
            {
                handshake = NoiseHandshake.TryStartResponder(prologue, key.Bytes, first, out _);
                if (handshake is not null) { used = key; break; }
            }
            if (handshake is null || used is null)
            {
                // Send a deliberately empty answer so the initiator can name the failure
                // instead of reporting a generic hang-up.
                await WriteFrameAsync(path, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
                throw new SecureChannelException("E2E_SHARED_KEY_MISMATCH", "The initiator used a shared key this endpoint does not hold.");
            }

            // Message 2 is also 48 bytes: the responder's ephemeral public key plus the tag over
            // an empty payload.
            await WriteFrameAsync(path, handshake.WriteSecond(RandomNumberGenerator.GetBytes(32), []), cancellationToken).ConfigureAwait(false);

            var (send, receive) = handshake.Split();
            // The keys are swapped compared with ConnectAsync, so this side sends with the second
            // key and receives with the first.
            return new SecureStream(new NoiseStream(path, receive, send), PeerOf(used, peerLabel));
        }
        catch (IOException error)
        {
            await path.DisposeAsync().ConfigureAwait(false);
            throw new SecureChannelException("E2E_HANDSHAKE_FAILED", "The path ended during the end-to-end handshake.", error);
        }
        catch
        {
            await path.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The peer identity comes from the matched key's AllowListEntry and the caller's label, always
    /// with TrustLevel.SharedKey.
    /// </summary>
    private static PeerIdentity PeerOf(SharedKey key, string peerLabel) =>
        new(key.AllowListEntry, peerLabel, TrustLevel.SharedKey, string.Empty);

    private static void EnsureSupported()
    {
        if (!ChaCha20Poly1305.IsSupported)
        {
            throw new PlatformNotSupportedException(
                "Shared-key sessions need ChaCha20-Poly1305, which this operating system does not provide (Windows 11 / Server 2022, or OpenSSL 1.1 and later).");
        }
    }

    /// <summary>
    /// Frames are a 2-byte big-endian length followed by the message. For example, a 48-byte
    /// message goes out as 0x00 0x30 plus 48 bytes, 50 bytes in all.
    /// </summary>
    private static async Task WriteFrameAsync(Stream path, ReadOnlyMemory<byte> message, CancellationToken cancellationToken)
    {
        var frame = new byte[2 + message.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)message.Length);
        message.CopyTo(frame.AsMemory(2));
        await path.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        // The flush pushes each handshake message out before this side blocks waiting for the
        // reply.
        await path.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null means the stream ended before a full header or body arrived. A zero-length frame
    /// returns an empty array instead, so callers can tell the two apart.
    /// </summary>
    private static async Task<byte[]?> ReadFrameAsync(Stream path, int maxLength, CancellationToken cancellationToken)
    {
        var header = new byte[2];
        if (await path.ReadAtLeastAsync(header, 2, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < 2)
            return null;
        var length = BinaryPrimitives.ReadUInt16BigEndian(header);
        if (length > maxLength)
            throw new SecureChannelException("E2E_HANDSHAKE_FAILED", "The peer sent a message that is too long for this protocol.");
        var message = new byte[length];
        if (length > 0 && await path.ReadAtLeastAsync(message, length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < length)
            return null;
        return message;
    }

    /// <summary>
    /// Builds the 12-byte nonce as four zero bytes followed by the counter in little-endian order.
    /// For example, counter 1 gives 00 00 00 00 01 00 00 00 00 00 00 00.
    /// </summary>
    internal static void WriteNonce(Span<byte> nonce, ulong counter)
    {
        nonce.Clear();
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], counter);
    }

    /// <summary>
    ///     Length-prefixed AEAD stream. Each message carries up to 4096 bytes of payload; the 2-byte
    ///     prefix counts the ciphertext and its 16-byte tag. Both sides send at most 4096-byte messages,
    ///     so neither side ever accepts more than 4112 bytes at a time.
    /// </summary>
    private sealed class NoiseStream : Stream
    {
        private Stream _inner;
        private readonly ChaCha20Poly1305 _send;
        private readonly ChaCha20Poly1305 _receive;
        private readonly byte[] _header, _ciphertext, _plaintext, _outgoing;
        /// <summary>
        /// The two directions keep separate counters that start at 0, and each frame uses one.
        /// Frames must therefore be decrypted in the order they were sent; a dropped or reordered
        /// frame fails its tag.
        /// </summary>
        private ulong _sendNonce, _receiveNonce;
        /// <summary>
        /// These track the part of _plaintext not yet handed out, so one decrypted message can be
        /// read over several ReadAsync calls.
        /// </summary>
        private int _available, _offset;
        private bool _ended;

        /// <summary>
        /// The buffers are sized for the largest frame, 4096 payload bytes plus the 16-byte tag,
        /// and every read and write reuses them.
        /// </summary>
        public NoiseStream(Stream inner, byte[] sendKey, byte[] receiveKey)
        {
            _inner = inner;
            _send = new ChaCha20Poly1305(sendKey);
            _receive = new ChaCha20Poly1305(receiveKey);
            _header = new byte[2];
            _ciphertext = new byte[4096 + 16];
            _plaintext = new byte[4096];
            _outgoing = new byte[2 + 4096 + 16];
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// It only reads a new frame once the buffered plaintext is used up. A zero-length buffer
        /// returns 0 without touching the inner stream.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (_available is 0)
            {
                if (_ended || buffer.Length is 0)
                    return 0;
                if (await _inner.ReadAtLeastAsync(_header, 2, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < 2)
                {
                    _ended = true;
                    return 0;
                }
                var length = BinaryPrimitives.ReadUInt16BigEndian(_header);
                // The lower bound of 16 is a bare tag, meaning an empty payload. The upper bound
                // of 4112 is what _ciphertext can hold.
                if (length is < 16 or > 4112)
                    throw new IOException("The peer sent a malformed encrypted message.");
                if (await _inner.ReadAtLeastAsync(_ciphertext.AsMemory(0, length), length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < length)
                    throw new IOException("The path ended inside an encrypted message.");
                // A 16-byte frame decrypts to zero bytes, which leaves _available at 0. The loop
                // then reads the next frame rather than returning 0, which callers would take as
                // end of stream.
                Decrypt(length);
            }
            var count = Math.Min(buffer.Length, _available);
            _plaintext.AsSpan(_offset, count).CopyTo(buffer.Span);
            _offset += count;
            _available -= count;
            return count;
        }

        /// <summary>
        /// It decrypts in place from _ciphertext into _plaintext and turns a tag failure into an
        /// IOException. The nonce counter advances even when decryption fails.
        /// </summary>
        private void Decrypt(int length)
        {
            Span<byte> nonce = stackalloc byte[12];
            WriteNonce(nonce, _receiveNonce++);
            var cipherLength = length - 16;
            try
            {
                _receive.Decrypt(nonce, _ciphertext.AsSpan(0, cipherLength), _ciphertext.AsSpan(cipherLength, 16), _plaintext.AsSpan(0, cipherLength));
            }
            catch (AuthenticationTagMismatchException error)
            {
                throw new IOException("An encrypted message was altered on the way.", error);
            }
            _offset = 0;
            _available = cipherLength;
        }

        /// <summary>
        /// Writes are split into chunks of up to 4096 bytes, each its own frame. For example, 10000
        /// bytes become chunks of 4096, 4096 and 1808, sent as frames of 4114, 4114 and 1826 bytes.
        /// An empty buffer writes nothing.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (buffer.Length > 0)
            {
                var size = Math.Min(buffer.Length, 4096);
                Encrypt(buffer.Span.Slice(0, size));
                await _inner.WriteAsync(_outgoing.AsMemory(0, 2 + size + 16), cancellationToken).ConfigureAwait(false);
                buffer = buffer[size..];
            }
        }

        /// <summary>
        /// It fills _outgoing with the length prefix, the ciphertext and then the tag. Because that
        /// buffer and _sendNonce are shared, writes must not overlap.
        /// </summary>
        private void Encrypt(ReadOnlySpan<byte> plaintext)
        {
            Span<byte> nonce = stackalloc byte[12];
            WriteNonce(nonce, _sendNonce++);
            BinaryPrimitives.WriteUInt16BigEndian(_outgoing, (ushort)(plaintext.Length + 16));
            _send.Encrypt(nonce, plaintext, _outgoing.AsSpan(2, plaintext.Length), _outgoing.AsSpan(2 + plaintext.Length, 16));
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// The synchronous members block on the async versions.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
        public override void Flush() => _inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Disposing the stream also disposes both ciphers and the wrapped path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _send.Dispose();
                _receive.Dispose();
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            _send.Dispose();
            _receive.Dispose();
            await _inner.DisposeAsync().ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }
    }
}

/// <summary>
///     Noise_NNpsk0 over X25519, ChaCha20-Poly1305 and SHA-256 — the same construction as
///     Noise_NNpsk0_25519_ChaChaPoly_SHA256. No serialization library: both messages are a key
///     (or a key plus an authenticated, possibly empty payload) and nothing else.
/// </summary>
internal sealed class NoiseHandshake
{
    private const int TagLength = 16;

    /// <summary>
    /// The hash h starts as the SHA-256 of this name, and the chaining key starts as a copy of it.
    /// </summary>
    private static readonly byte[] ProtocolName = Encoding.ASCII.GetBytes("Noise_NNpsk0_25519_ChaChaPoly_SHA256");

    private byte[] _chainingKey;
    private byte[] _hash;
    private byte[]? _key;
    private ulong _nonce;
    private byte[]? _ephemeral;     // initiator only: our private key, until the second message
    private byte[]? _remotePublic;  // the peer's, responder only: needed to finish the handshake

    /// <summary>
    /// Both roles run the same start: the prologue is mixed into h, then the shared key goes into
    /// ck and h and sets the first cipher key. As a result, message 1's tag depends on both the
    /// prologue and the key.
    /// </summary>
    private NoiseHandshake(ReadOnlySpan<byte> prologue, ReadOnlySpan<byte> sharedKey)
    {
        _hash = SHA256.HashData(ProtocolName);
        _chainingKey = (byte[])_hash.Clone();
        MixHash(prologue);
        MixKeyAndHash(sharedKey);
    }

    /// <summary>
    /// Only the initiator keeps its ephemeral private key in the object. The responder passes its
    /// own to WriteSecond.
    /// </summary>
    public static NoiseHandshake StartInitiator(ReadOnlySpan<byte> prologue, ReadOnlySpan<byte> sharedKey, byte[] ephemeralPrivate) =>
        new(prologue, sharedKey) { _ephemeral = ephemeralPrivate };

    /// <summary>Message 1: token "e", then the payload (empty) sealed with the h hash as AAD.</summary>
    public byte[] WriteFirst(ReadOnlySpan<byte> payload)
    {
        // The ephemeral public key is mixed into both h and ck, so the key that seals message 1
        // depends on it.
        var ephemeralPublic = X25519.PublicKey(_ephemeral!);
        MixHash(ephemeralPublic);
        MixKey(ephemeralPublic);
        var message = new byte[32 + payload.Length + TagLength];
        ephemeralPublic.CopyTo(message, 0);
        EncryptAndHash(payload, message.AsSpan(32));
        return message;
    }

    /// <summary>Initiator: reads message 2 and finishes the handshake. False also when the responder's key was wrong.</summary>
    public bool ReadSecond(ReadOnlySpan<byte> message, out byte[] payload)
    {
        payload = [];
        if (message.Length < 32 + TagLength)
            return false;
        var remotePublic = message[..32];
        MixHash(remotePublic);
        MixKey(remotePublic);
        // The Diffie-Hellman result from the two ephemeral keys is mixed into ck. This is the same
        // value WriteSecond mixes on the responder.
        MixKey(Agree(_ephemeral!, remotePublic));
        // The private key is no longer needed after agreement. Zeroing it clears the array that
        // ConnectAsync passed in.
        CryptographicOperations.ZeroMemory(_ephemeral!);
        payload = new byte[message.Length - 32 - TagLength];
        return DecryptAndHash(message[32..], payload);
    }

    /// <summary>Reads message 1 on the responder and starts the responder's handshake. Null if the message is too short or the PSK is wrong.</summary>
    public static NoiseHandshake? TryStartResponder(ReadOnlySpan<byte> prologue, ReadOnlySpan<byte> sharedKey, ReadOnlySpan<byte> firstMessage, out byte[] payload)
    {
        payload = [];
        if (firstMessage.Length < 32 + TagLength)
            return null;
        // The responder repeats the initiator's steps from WriteFirst in the same order, so h and
        // ck match if the prologue and key are the same.
        var handshake = new NoiseHandshake(prologue, sharedKey);
        var remotePublic = firstMessage[..32];
        handshake.MixHash(remotePublic);
        handshake.MixKey(remotePublic);
        payload = new byte[firstMessage.Length - 32 - TagLength];
        // A wrong key or prologue yields a different cipher key or associated data, so the tag
        // check fails and the caller moves on to its next key.
        if (!handshake.DecryptAndHash(firstMessage[32..], payload))
            return null;
        handshake._remotePublic = remotePublic.ToArray();
        return handshake;
    }

    /// <summary>Message 2: token "e, ee", then the payload (empty) sealed.</summary>
    public byte[] WriteSecond(byte[] ephemeralPrivate, ReadOnlySpan<byte> payload)
    {
        // These steps mirror ReadSecond on the initiator: mix the public key, mix it into ck, then
        // mix the ephemeral-ephemeral agreement.
        var ephemeralPublic = X25519.PublicKey(ephemeralPrivate);
        MixHash(ephemeralPublic);
        MixKey(ephemeralPublic);
        MixKey(Agree(ephemeralPrivate, _remotePublic!));
        CryptographicOperations.ZeroMemory(ephemeralPrivate);
        var message = new byte[32 + payload.Length + TagLength];
        ephemeralPublic.CopyTo(message, 0);
        EncryptAndHash(payload, message.AsSpan(32));
        return message;
    }

    /// <summary>Transport keys: ck expanded with empty input produces two 32-byte keys, one per direction.</summary>
    public (byte[] FirstKey, byte[] SecondKey) Split()
    {
        // The same expansion as MixKey, applied to the final ck. The caller assigns the first
        // output to initiator-to-responder traffic.
        var temp = Hmac(_chainingKey, []);
        var first = Expand(temp, [], 0x01);
        var second = Expand(temp, first, 0x02);
        return (first, second);
    }

    /// <summary>
    /// Throws SecureChannelException when the X25519 result equals 32 zero bytes. That exception
    /// passes out of WriteSecond or ReadSecond to the channel methods.
    /// </summary>
    private static byte[] Agree(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> remotePublic)
    {
        var shared = X25519.ScalarMult(privateKey, remotePublic);
        if (CryptographicOperations.FixedTimeEquals(shared, new byte[32]))
            throw new SecureChannelException("E2E_HANDSHAKE_FAILED", "The peer sent an invalid key-agreement value.");
        return shared;
    }

    /// <summary>
    /// It sets h to the SHA-256 of the old h followed by the data, replacing the array rather than
    /// changing it.
    /// </summary>
    private void MixHash(ReadOnlySpan<byte> data)
    {
        var combined = new byte[_hash.Length + data.Length];
        _hash.CopyTo(combined, 0);
        data.CopyTo(combined.AsSpan(_hash.Length));
        _hash = SHA256.HashData(combined);
    }

    /// <summary>
    /// It derives two outputs from HMAC of ck and the input. The first becomes the new ck and the
    /// second becomes the cipher key, which resets the nonce to 0.
    /// </summary>
    private void MixKey(ReadOnlySpan<byte> inputKeyMaterial)
    {
        var temp = Hmac(_chainingKey, inputKeyMaterial);
        var first = Expand(temp, [], 0x01);
        var second = Expand(temp, first, 0x02);
        _chainingKey = first;
        SetKey(second);
    }

    /// <summary>
    /// It derives three outputs: the first becomes ck, the second is mixed into h, and the third
    /// becomes the cipher key.
    /// </summary>
    private void MixKeyAndHash(ReadOnlySpan<byte> inputKeyMaterial)
    {
        var temp = Hmac(_chainingKey, inputKeyMaterial);
        var first = Expand(temp, [], 0x01);
        var second = Expand(temp, first, 0x02);
        var third = Expand(temp, second, 0x03);
        _chainingKey = first;
        MixHash(second);
        SetKey(third);
    }

    private void EncryptAndHash(ReadOnlySpan<byte> plaintext, Span<byte> output)
    {
        Span<byte> nonce = stackalloc byte[12];
        // SetKey resets this counter, so each cipher key here starts at nonce 0.
        SharedKeyChannel.WriteNonce(nonce, _nonce++);
        using var aead = new ChaCha20Poly1305(_key!);
        // The tag is appended right behind the ciphertext, so one Span carries both.
        aead.Encrypt(nonce, plaintext, output[..plaintext.Length], output.Slice(plaintext.Length, TagLength), _hash);
        // The ciphertext and tag are hashed, not the plaintext, so both sides mix the same bytes.
        MixHash(output[..(plaintext.Length + TagLength)]);
    }

    private bool DecryptAndHash(ReadOnlySpan<byte> ciphertext, Span<byte> plaintext)
    {
        Span<byte> nonce = stackalloc byte[12];
        SharedKeyChannel.WriteNonce(nonce, _nonce++);
        using var aead = new ChaCha20Poly1305(_key!);
        try
        {
            // The current h is the associated data, so any earlier difference in mixed data fails
            // this check. The plaintext span must be exactly ciphertext length minus 16.
            aead.Decrypt(nonce, ciphertext[..^TagLength], ciphertext[^TagLength..], plaintext, _hash);
        }
        catch (AuthenticationTagMismatchException)
        {
            return false;
        }
        // h is updated only on success. A failed attempt leaves h as it was but still uses up a
        // nonce.
        MixHash(ciphertext);
        return true;
    }

    /// <summary>
    /// The constructor's MixKeyAndHash calls this, so _key is set before any encrypt or decrypt.
    /// </summary>
    private void SetKey(byte[] key)
    {
        _key = key;
        _nonce = 0;
    }

    private static byte[] Hmac(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data)
    {
        var output = new byte[32];
        HMACSHA256.HashData(key, data, output);
        return output;
    }

    /// <summary>
    /// It returns HMAC(key, previous followed by counter). The first step passes an empty previous,
    /// so its input is the single counter byte.
    /// </summary>
    private static byte[] Expand(ReadOnlySpan<byte> key, ReadOnlySpan<byte> previous, byte counter)
    {
        Span<byte> input = stackalloc byte[previous.Length + 1];
        previous.CopyTo(input);
        input[^1] = counter;
        return Hmac(key, input);
    }
}
