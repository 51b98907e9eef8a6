using System;
using System.IO;
using Vellafen.Shared;

namespace Vellafen.Drawings.Reference
{
    /// <summary>A drawing file as the caller named it — its content when it can be
    /// read, its name when it cannot.</summary>
    /// <remarks>
    /// The prefix keeps the two namespaces apart: 64 hex nibbles can
    /// "look" like any fixed-width digest in shorthand, and a file renamed to
    /// <c>sha256:…</c> must not pass for one read from a document.
    /// </remarks>
    public static class DrawingFingerprint
    {
        const string NameFingerprintPrefix = "name:";

        /// <summary>The file's content fingerprint, or its name-derived one when
        /// the file cannot be read.</summary>
        public static string FromFile(string path)
        {
            // Blank paths are refused outright rather than fingerprinted, since they would yield
            // the bare name prefix.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("path required", nameof(path));

            try
            {
                // The "sha256:" prefix marks content fingerprints, keeping them apart from the
                // "name:" form below.
                return "sha256:" + Sha256Hex.OfFile(path);
            }
            catch
            {
                // Any failure to read the file falls back to the name form, so this method only
                // throws for a blank path.
                return NameOf(path);
            }
        }

        /// <summary>The name fingerprint of a path: its file name, lower-cased,
        /// behind the name prefix.</summary>
        public static string NameOf(string path)
        {
            // Lower-casing makes the name fingerprint independent of case: "Bracket.SLDDRW" and
            // "bracket.slddrw" both give "name:bracket.slddrw".
            return NameFingerprintPrefix + Path.GetFileName(path).ToLowerInvariant();
        }

        /// <summary>Whether a caller's fingerprint is the name fingerprint of
        /// the named presented path.</summary>
        public static bool NamesFile(string fingerprint, string path)
        {
            // A null fingerprint never matches; surrounding whitespace and letter case in the
            // caller's value are ignored.
            return string.Equals(fingerprint?.Trim(), NameOf(path), StringComparison.OrdinalIgnoreCase);
        }
    }
}
