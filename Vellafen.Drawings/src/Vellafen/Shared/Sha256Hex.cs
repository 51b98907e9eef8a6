using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Vellafen.Shared;

/// <summary>
/// SHA-256 written as lower-case hex — the one spelling of a digest every caller uses.
/// </summary>
public static class Sha256Hex
{
    /// <summary>One digest, rendered: 32 bytes is 64 lower-case hex characters.</summary>
    private const int DigestHexChars = 64;

    /// <summary>The digest of these bytes as lower-case hex.</summary>
    public static string Of(byte[] bytes) => Hex(SHA256.HashData(bytes));

    /// <summary>The digest of the UTF-8 encoding of this text.</summary>
    public static string OfText(string text) => Of(Encoding.UTF8.GetBytes(text));

    /// <summary>The digest of a file's bytes, read in one pass while another writer may still have the file open.</summary>
    public static string OfFile(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // HashData reads the stream to its end, and the using statement closes the file after it.
        return Hex(SHA256.HashData(stream));
    }

    /// <summary>True when the text is a lower-case SHA-256 hex digest — 64 characters of lower-case hex.</summary>
    public static bool IsDigest(string? text) =>
        text is { Length: DigestHexChars } && text.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// ToHexString gives upper case, so the result is lowered to match what IsDigest accepts.
    /// </summary>
    private static string Hex(byte[] digest) => Convert.ToHexString(digest).ToLowerInvariant();
}
