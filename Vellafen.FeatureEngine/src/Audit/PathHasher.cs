using System.Security.Cryptography;
using System.Text;

namespace Vellafen.FeatureEngine.Audit;

/// <summary>
/// Turns a path or an email into a stable, lowercase, prefixed digest, so one file always gives the
/// same token across logs.
/// </summary>
public static class PathHasher
{
    // The prefix is part of what makes a digest unmistakable in a log.
    private const string DocumentPrefix = "doc_";
    private const string EmailPrefix = "email_";

    // Backslashes are folded into forward slashes before hashing: the digest names
    // the same private path whichever separator a caller wrote, so a path spelled
    // with forward slashes and one spelled with backslashes cannot be told apart.
    public static string Hash(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path ?? string.Empty;

        // Case is folded as well, so "C:\A.sldprt" and "c:/a.SLDPRT" produce one digest.
        return Digest(DocumentPrefix, path.Trim().Replace('\\', '/').ToLowerInvariant());
    }

    public static string HashEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return email ?? string.Empty;

        return Digest(EmailPrefix, email.Trim().ToLowerInvariant());
    }

    private static string Digest(string prefix, string normalized)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));

        var hex = new StringBuilder(prefix, prefix.Length + 32);
        // Only the first 16 of SHA-256's 32 bytes are kept, giving 32 hex characters after the
        // prefix.
        for (var i = 0; i < 16; i++)
            hex.Append(bytes[i].ToString("x2"));

        return hex.ToString();
    }
}
