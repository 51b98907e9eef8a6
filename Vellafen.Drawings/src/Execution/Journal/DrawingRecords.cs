using System.Security.Cryptography;
using System.Text;

namespace Vellafen.Drawings.Execution.Journal;

/// <summary>
/// Where the add-in's own records of a drawing are kept — one place, so the verbs that
/// are about a drawing's history agree about where that history lives.
/// </summary>
/// <remarks>
/// <para>
/// The records sit in a folder of the add-in's own, outside the drawing, one file per
/// drawing, keyed by the drawing's path.
/// </para>
/// <para>
/// <b>The root is a parameter, not a constant</b>, so the composition root chooses it
/// and a test can point the store at a scratch folder.
/// </para>
/// </remarks>
public sealed class DrawingRecords
{
    /// <summary>
    /// 32 hex characters keep the first 16 bytes of the SHA-256 digest, which keeps file names
    /// short while keeping collisions between drawings unlikely.
    /// </summary>
    private const int KeyHexChars = 32;

    public DrawingRecords(string root)
    {
        // A blank root is refused here so that a misconfigured store fails when it is built, not
        // on its first write.
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("a drawing's records are kept in a folder of the add-in's own", nameof(root));
        Root = root;
    }

    /// <summary>The folder the records live in.</summary>
    public string Root { get; }

    /// <summary>
    /// Where one drawing's record of <paramref name="suffix"/> is kept.
    /// </summary>
    /// <remarks>
    /// Keyed by the full path, not the file name: two drawings called the same thing in
    /// two folders are two drawings. The key is normalised through
    /// <see cref="Path.GetFullPath(string)"/> and upper-cased, because Windows paths are
    /// case-insensitive.
    /// </remarks>
    public string PathFor(string drawingPath, string suffix)
        => Path.Combine(Root, KeyOf(drawingPath) + suffix);

    private static string KeyOf(string drawingPath)
    {
        if (string.IsNullOrWhiteSpace(drawingPath))
            throw new ArgumentException("a drawing's records are keyed by the drawing's path", nameof(drawingPath));
        // The path is made full before upper-casing, so a relative path and an absolute path to
        // the same file give the same key.
        var full = Path.GetFullPath(drawingPath).ToUpperInvariant();
        // The path is hashed rather than used as the name, so separators and drive colons never
        // reach the record's file name.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(full));
        // A key is always 32 lower-case hex characters, so one drawing maps to a single name such
        // as "3f…a1.written" under Root.
        return Convert.ToHexString(digest).ToLowerInvariant()[..KeyHexChars];
    }
}
