/*
 * Derives an identity and a listing for a reference drawing package from the fingerprints of its
 * learnable files that have a local path. Create joins the sorted fingerprints with newlines and
 * hashes them to SHA-256 hex, or returns null when there are none. The AttachedReferences
 * overloads pair each learnable file's name with its fingerprint, taking files either from a
 * package or from raw paths.
 */
using System.IO;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Reference;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

internal static class DrawingStandardAttachmentIdentity
{
    public static string Create(ReferenceDrawingPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var references = ReferenceFingerprints(package);
        // A package with no learnable local files gets no identity at all, rather than the hash of
        // an empty join.
        if (references.Count == 0)
        {
            return null;
        }

        // Because the fingerprints are sorted, the same files give the same hash whatever their
        // order. Duplicate files stay in the list and so change the hash.
        return Sha256Hex.OfText(string.Join("\n", references));
    }

    /// <summary>
    /// Fingerprints of the learnable reference files, sorted ordinally rather than
    /// returned in folder order.
    /// </summary>
    public static IReadOnlyList<string> ReferenceFingerprints(ReferenceDrawingPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Learnability is tested on LocalPath first, falling back to FileName. AttachedReferences
        // tests FileName first, so the two lists can differ for the same package.
        return package.Files
            .Where(file => DrawingReferenceKinds.IsLearnable(file.LocalPath ?? file.FileName))
            .Where(file => !string.IsNullOrWhiteSpace(file.LocalPath))
            .Select(file => DrawingFingerprint.FromFile(file.LocalPath))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The learnable reference files of a package, by file name and fingerprint.
    /// </summary>
    public static IReadOnlyList<AttachedReference> AttachedReferences(ReferenceDrawingPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Files without a local path are dropped, because a fingerprint needs a file on disk.
        return package.Files
            .Where(file => !string.IsNullOrWhiteSpace(file.LocalPath))
            .Where(file => DrawingReferenceKinds.IsLearnable(file.FileName ?? file.LocalPath))
            .Select(file => Reference(file.FileName ?? file.LocalPath, file.LocalPath))
            .ToArray();
    }

    public static IReadOnlyList<AttachedReference> AttachedReferences(IEnumerable<string> localPaths)
    {
        ArgumentNullException.ThrowIfNull(localPaths);

        // Each raw path serves both as the display name and as the source of the fingerprint.
        return localPaths
            .Where(path => !string.IsNullOrWhiteSpace(path) && DrawingReferenceKinds.IsLearnable(path))
            .Select(path => Reference(path, path))
            .ToArray();
    }

    /// <summary>
    /// Only the last segment of the display path is kept as the name.
    /// </summary>
    private static AttachedReference Reference(string displayPath, string localPath) =>
        new(Path.GetFileName(displayPath), DrawingFingerprint.FromFile(localPath));
}
