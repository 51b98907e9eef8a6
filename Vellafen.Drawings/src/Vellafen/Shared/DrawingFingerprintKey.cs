using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Shared;

/// <summary>
/// Two spellings of one file's fingerprint — the bare hex digest and the <c>sha256:</c>-prefixed form — read as one,
/// and the count of drawings a set of fingerprints names.
/// </summary>
public static class DrawingFingerprintKey
{
    /// <summary>The prefix that names a SHA-256 fingerprint.</summary>
    public const string Sha256Prefix = "sha256:";

    /// <summary>A fingerprint in its bare hex spelling — trimmed, lower-case, prefix dropped — the one form comparison works in.</summary>
    public static string Bare(string? fingerprint)
    {
        // Null and blank input both normalise to "".
        string trimmed = (fingerprint ?? "").Trim();
        if (trimmed.Length == 0) return "";

        // The prefix is matched case-insensitively, so "SHA256:AB" and "ab" both give "ab". Only
        // one leading prefix is removed.
        return trimmed.StartsWith(Sha256Prefix, StringComparison.OrdinalIgnoreCase)
            ? trimmed[Sha256Prefix.Length..].ToLowerInvariant()
            : trimmed.ToLowerInvariant();
    }

    /// <summary>True when two spellings name one file — one drawing in two spellings is one drawing, not two.</summary>
    public static bool Matches(string? left, string? right)
    {
        // Two empty fingerprints never match, so two files that could not be fingerprinted are not
        // taken for one file.
        string key = Bare(left);
        return key.Length > 0 && string.Equals(key, Bare(right), StringComparison.Ordinal);
    }

    /// <summary>
    /// How many drawings a library holds, given the fingerprint each standard read off.
    /// </summary>
    /// <remarks>
    /// A standard whose drawing could not be fingerprinted counts as its own rather than being folded onto the empty
    /// answer — four such standards are four drawings, not one.
    /// </remarks>
    public static int DrawingsAmong(IEnumerable<string?> fingerprints)
    {
        // For example, "sha256:AB", "ab", "" and null give two empty keys plus one distinct key,
        // which is three drawings.
        var keys = fingerprints.Select(Bare).ToList();
        return keys.Count(key => key.Length == 0)
            + keys.Where(key => key.Length > 0).Distinct(StringComparer.Ordinal).Count();
    }
}
