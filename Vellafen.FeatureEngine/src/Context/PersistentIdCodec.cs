namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Reads the value of a <c>pid</c> (native SOLIDWORKS persistent id) field on the context wire.
///
/// A persistent id travels as Base64 text. The text may arrive with whitespace, with the
/// URL/filename-safe alphabet (<c>-</c> for <c>+</c>, <c>_</c> for <c>/</c>), without padding, or
/// with literal JSON <c>\uXXXX</c> escapes; all of these are undone before decoding.
///
/// A value that decodes is only accepted when its bytes re-encode to exactly the text that was read,
/// so a plain word that happens to be valid Base64 is not taken for a reference.
/// </summary>
public static class PersistentIdCodec
{
    /// <summary>Decode error when the canonical round-trip rejects a value that decoded cleanly.</summary>
    internal const string NotAMintedReference =
        "it decodes to bytes that re-encode to a different string, so it was never a reference "
        + "this add-in minted — a word or a geometric selector does exactly this. Nothing went stale.";

    /// <summary>The Base64 alphabet's quantum: every encoded value is a whole number of 4-character groups.</summary>
    private const int Base64Quantum = 4;

    /// <summary>
    /// The characters of a <c>\uXXXX</c> escape after its backslash: <c>u</c> or <c>U</c>, then four
    /// hex digits.
    /// </summary>
    private const int JsonEscapeBodyLength = 5;

    /// <summary>
    /// Encode and Normalize use the same pairs, so an encoded value always normalizes back to
    /// standard Base64.
    /// </summary>
    private const char Base64Plus = '+';
    private const char Base64Slash = '/';
    private const char UrlSafePlus = '-';
    private const char UrlSafeSlash = '_';

    /// <summary>Renders a persistent-id blob as the text form <see cref="TryDecode"/> accepts.</summary>
    /// <remarks>
    /// Standard Base64 with the URL/filename-safe substitution, so the text can be copied back out of
    /// a JSON string without a character needing escaping. Padding is kept.
    /// </remarks>
    public static string Encode(byte[] bytes)
        => Convert.ToBase64String(bytes)
            .Replace(Base64Plus, UrlSafePlus)
            .Replace(Base64Slash, UrlSafeSlash);

    /// <summary>
    /// Returns true only with non-empty bytes and a null reason; on false, bytes is empty and the
    /// reason is set.
    /// </summary>
    public static bool TryDecode(string raw, out byte[] bytes, out string? malformedReason)
    {
        bytes = [];
        if (string.IsNullOrWhiteSpace(raw))
        {
            malformedReason = "the value is empty";
            return false;
        }

        // Normalizing before the emptiness check catches input that is only escapes of whitespace.
        var cleaned = Normalize(raw);
        if (cleaned.Length == 0)
        {
            malformedReason = "the value contains no Base64 characters";
            return false;
        }

        try
        {
            var decoded = Convert.FromBase64String(cleaned);
            if (decoded.Length == 0)
            {
                malformedReason = "the value decodes to an empty blob";
                return false;
            }

            // The canonical round-trip: the bytes just decoded must spell out exactly the text that
            // was read, which a word that merely looks like Base64 does not.
            if (!string.Equals(Convert.ToBase64String(decoded), cleaned, StringComparison.Ordinal))
            {
                malformedReason = NotAMintedReference;
                return false;
            }

            bytes = decoded;
            malformedReason = null;
            return true;
        }
        catch (FormatException)
        {
            // FormatException is the only expected failure here; the description names the first
            // bad character or a length problem.
            malformedReason = DescribeMalformed(cleaned);
            return false;
        }
    }

    /// <summary>Reduces whatever arrived off the wire to strict Base64 text.</summary>
    internal static string Normalize(string raw)
    {
        // Literal escape sequences first, so every following character is back on its group boundary.
        var text = UnescapeJsonEscapes(raw);
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                continue; // whitespace from wrapping is dropped
            }

            builder.Append(c switch
            {
                UrlSafePlus => Base64Plus,
                UrlSafeSlash => Base64Slash,
                _ => c,
            });
        }

        var normalized = builder.ToString();
        // A remainder of 1 is left unpadded because no padding can complete a single leftover
        // character; decoding then fails.
        return (normalized.Length % Base64Quantum) switch
        {
            2 => $"{normalized}==",
            3 => $"{normalized}=",
            _ => normalized, // a multiple of four is complete; anything else is just malformed
        };
    }

    /// <summary>
    /// Replaces each literal JSON <c>\uXXXX</c> (or <c>\UXXXX</c>) escape by the character it stands
    /// for. A six-character escape for one character shifts every following character out of its
    /// Base64 group, so it has to go before decoding. Malformed or incomplete escapes pass through
    /// unchanged and are caught by decoding.
    /// </summary>
    private static string UnescapeJsonEscapes(string raw)
    {
        const char Backslash = '\\';
        const char UpperU = 'U';
        var start = raw.IndexOf(Backslash);
        if (start < 0)
        {
            return raw;
        }

        var builder = new System.Text.StringBuilder(raw.Length);
        builder.Append(raw, 0, start);
        for (var i = start; i < raw.Length; i++)
        {
            var invalid = raw[i] != Backslash
                || i + JsonEscapeBodyLength >= raw.Length
                || (raw[i + 1] != 'u' && raw[i + 1] != UpperU);
            if (invalid || !TryParseHex4(raw, i + 2, out var ch))
            {
                builder.Append(raw[i]);
                continue;
            }

            builder.Append(ch);
            // The loop increment adds one more, so the index moves past all six characters of the
            // escape.
            i += JsonEscapeBodyLength;
        }

        return builder.ToString();
    }

    private static bool TryParseHex4(string s, int start, out char value)
    {
        value = '\0';
        var code = 0;
        for (var i = start; i < start + 4; i++)
        {
            var digit = HexDigit(s[i]);
            if (digit < 0)
            {
                return false;
            }

            code = (code << 4) | digit;
        }

        // Four hex digits give at most 0xFFFF, which always fits in a char.
        value = (char)code;
        return true;
    }

    private static int HexDigit(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };

    /// <summary>
    /// Names the corruption in terms a caller can act on: the first character that is not Base64, or
    /// a length/padding problem.
    /// </summary>
    /// <remarks>
    /// Runs on the normalized text, so escapes have already been replaced by the characters they
    /// stand for.
    /// </remarks>
    internal static string DescribeMalformed(string normalized)
    {
        foreach (var c in normalized)
        {
            if (IsBase64Char(c))
            {
                continue;
            }

            return $"it is not valid Base64 — it contains {Describe(c)}, "
                + "which suggests the value was copied out of raw JSON text instead of the decoded "
                + "string, or was truncated";
        }

        return "it is not valid Base64 — the length or padding is wrong, which usually means "
            + "the value was truncated";
    }

    /// <summary>
    /// The URL-safe characters are absent because normalization has already replaced them.
    /// </summary>
    private static bool IsBase64Char(char c)
        => c is >= 'A' and <= 'Z'
            or >= 'a' and <= 'z'
            or >= '0' and <= '9'
            or Base64Plus or Base64Slash or '=';

    private static string Describe(char c) => c switch
    {
        '<' or '>' => $"a bracket ('{c}')",
        '\\' => "a backslash ('\\')",
        _ when char.IsControl(c) => $"a control character (U+{(int)c:X4})",
        _ => $"'{c}'",
    };
}
