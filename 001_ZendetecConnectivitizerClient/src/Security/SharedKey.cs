using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Zendetec.Connectivitizer.Client.Security;

/// <summary>
/// A named secret key shared between peers, written as a prefix followed by 43 base64url characters
/// that decode to 32 bytes.
/// </summary>
public sealed class SharedKey
{
    private const string Prefix = "czs_";
    /// <summary>
    /// Prefix of 4 plus 43 characters; 43 base64url characters carry 258 bits, enough for 32 bytes.
    /// </summary>
    private const int MaxEncodedLength = 47;
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

    private readonly byte[] _key;

    private SharedKey(string name, byte[] key)
    {
        Name = name;
        _key = key;
    }

    /// <summary>
    /// The name the key is known under.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The secret. Left as a span rather than copied out.
    /// </summary>
    internal ReadOnlySpan<byte> Bytes => _key;

    public static SharedKey Generate(string name = "default") => Parse(GenerateText(), name);

    /// <summary>
    /// Draws a new key and returns its text form.
    /// </summary>
    public static string GenerateText()
    {
        // One random byte per character: 43 bytes for 43 characters.
        byte[] random = RandomNumberGenerator.GetBytes(MaxEncodedLength - Prefix.Length);

        // Every character comes from the base64url alphabet, so the text always decodes. The last
        // character may only set bits that land inside the 32 decoded bytes.
        char[] characters = new char[MaxEncodedLength - Prefix.Length];

        for (int index = 0; index < characters.Length - 1; index++)
        {
            // The mask keeps 6 bits, an index from 0 to 63 into the 64-character alphabet.
            characters[index] = Alphabet[random[index] & 0b_111111];
        }

        // 42 characters carry 252 bits, so the last one holds the remaining 4 in the top of its 6;
        // its 2 low bits stay clear.
        characters[^1] = Alphabet[(random[^1] & 0b_1111) << 2];

        return Prefix + new string(characters);
    }

    public static SharedKey Parse(string text, string name = "default")
    {
        if (!TryParse(text, name, out SharedKey? key))
        {
            // Never include the offending text: it holds the secret.
            throw new FormatException($"A shared key looks like {Prefix} followed by {MaxEncodedLength - Prefix.Length} characters.");
        }

        return key;
    }

    public static bool TryParse(string? text, string name, out SharedKey? key)
    {
        key = null;
        // Null stays null and fails the prefix check below.
        text = text?.Trim();

        // Surrounding whitespace is tolerated, since keys are often copied by hand.
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The whole text must decode to exactly 32 bytes.
        byte[] buffer = new byte[36];
        // The buffer is larger than 32 so an overlong text is decoded and then rejected by the
        // written count.
        OperationStatus status = Base64Url.DecodeFromChars(text.AsSpan(Prefix.Length), buffer, out int consumed, out int written);

        // Requiring all characters consumed rejects trailing data or padding that would otherwise
        // be ignored.
        if (status is not OperationStatus.Done || consumed != text.Length - Prefix.Length || written != 32)
        {
            return false;
        }

        // A null or blank name throws here rather than returning false.
        key = new SharedKey(Normalize(name), buffer[..32]);
        return true;
    }

    /// <summary>
    /// The printable form of the key.
    /// </summary>
    public string Export() => Prefix + Base64Url.EncodeToString(_key);

    /// <summary>
    /// Identifies the key in an allow list by name only, never by its secret.
    /// </summary>
    public string AllowListEntry => "key:" + Name;

    /// <summary>
    /// Shows only the name so logging the key never prints the secret.
    /// </summary>
    public override string ToString() => $"shared key '{Name}'";

    private static string Normalize(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return name.Trim();
    }
}
