using System.Linq;

namespace Vellafen.Shared;

/// <summary>Validates SHA-256 hex digests.</summary>
public static class InstallerDigest
{
    /// <summary>Length of one SHA-256 hex digest.</summary>
    public const int Sha256HexLength = 64;

    /// <summary>
    /// Exactly 64 ASCII hex characters, either case; null, surrounding whitespace or any other
    /// length fails.
    /// </summary>
    public static bool IsSha256Hex(string value) =>
        value is not null && value.Length == Sha256HexLength && value.All(char.IsAsciiHexDigit);
}
