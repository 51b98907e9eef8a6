using System;
using System.IO;
using System.Security.Cryptography;

namespace Vellafen.Shared;

/// <summary>
/// The one drawing template that ships with the product: its name, its paper size and its content fingerprint, so every
/// check that recognises it compares against the same values.
/// </summary>
public static class ShippedDrawingTemplate
{
    /// <summary>The template's file name, without its extension.</summary>
    public const string Name = "VELLAFEN Template";

    /// <summary>The template's paper size.</summary>
    public const string PaperSize = "B";

    /// <summary>
    /// The content fingerprint (SHA-256, lower-case hex) of the template file as shipped. Re-pin it whenever the shipped
    /// file changes.
    /// </summary>
    public const string Fingerprint = "b6fa69bccef0f52082629ab47c2ee03ca5c123fa27e48bb45ba6c6445e7faa13";

    /// <summary>The SHA-256 fingerprint of a template's content, lower-case hex. A seekable stream is read from its start
    /// and left at the position it was found at.</summary>
    public static string FingerprintOf(Stream content)
    {
        // A non-seekable stream is hashed from wherever it stands and is left read to its end.
        long position = content.CanSeek ? content.Position : 0L;
        // Rewinding makes the hash cover the whole file, however far a caller had already read.
        if (content.CanSeek) content.Position = 0L;

        using SHA256 sha256 = SHA256.Create();
        string fingerprint = Convert.ToHexString(sha256.ComputeHash(content)).ToLowerInvariant();
        // The position is restored only after the hash has read to the end.
        if (content.CanSeek) content.Position = position;
        return fingerprint;
    }

    /// <summary>True when a content fingerprint is the shipped template's.</summary>
    /// <remarks>
    /// A comparison, not a security boundary.
    /// </remarks>
    public static bool Matches(string? fingerprint) => string.Equals(fingerprint, Fingerprint, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the path names the shipped template by its own file name.
    /// </summary>
    /// <remarks>
    /// The name decides, not the content: a copy of the file under another name is not the shipped template.
    /// </remarks>
    public static bool IsItsFile(string? path) => !string.IsNullOrWhiteSpace(path)
                                                  && string.Equals(Path.GetFileNameWithoutExtension(path), Name, StringComparison.OrdinalIgnoreCase);
}
