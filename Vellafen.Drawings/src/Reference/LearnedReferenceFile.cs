using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Whether a drawing is the one a company standard was written from. Both ways are needed:
/// fingerprinting locates the drawing anywhere the file has moved to, and naming it confirms what
/// fingerprinting found is what it seems to be rather than an unrelated drawing that happens to
/// share its pages.
/// </summary>
public static class LearnedReferenceFile
{
    /// <summary>
    /// Whether any of these standards was learned from the drawing with this fingerprint. A
    /// fingerprint that names nothing matches nothing, since no two absent ones are the same
    /// drawing.
    /// </summary>
    public static bool Fingerprinted(
        IReadOnlyCollection<string> standardFingerprints,
        string candidateFingerprint)
    {
        // With no standards to compare against, nothing can match, so this returns false before
        // the candidate is looked at.
        if (standardFingerprints == null || standardFingerprints.Count == 0)
        {
            return false;
        }

        // A blank candidate never matches, even against a blank known fingerprint, because two
        // absent fingerprints do not name the same drawing.
        if (string.IsNullOrWhiteSpace(candidateFingerprint))
        {
            return false;
        }

        return standardFingerprints.Any(known => DrawingFingerprintKey.Matches(
            known, candidateFingerprint));
    }

    /// <summary>
    /// Whether any of these standards was learned from the drawing at this path. The fingerprint
    /// is read first; the name is what identifies the file when that reading has nothing in
    /// common with what was learned.
    /// </summary>
    public static bool Holds(IReadOnlyCollection<string> standardFingerprints, string drawingPath)
    {
        if (standardFingerprints == null || standardFingerprints.Count == 0)
        {
            return false;
        }

        // A path to a file that does not exist cannot be fingerprinted or named, so it is rejected
        // before either test runs.
        if (string.IsNullOrWhiteSpace(drawingPath) || !File.Exists(drawingPath))
        {
            return false;
        }

        string fingerprint = DrawingFingerprint.FromFile(drawingPath);
        // The name test runs only when the fingerprint finds no match, so a moved file is still
        // found by its contents and a changed file by its name.
        return Fingerprinted(standardFingerprints, fingerprint)
               || standardFingerprints.Any(known => DrawingFingerprint.NamesFile(known, drawingPath));
    }

    /// <summary>
    /// Whether a drawing is one this standard was written from.
    /// </summary>
    public static bool IsOneOf(CompanyDrawingStandard standard, string drawingPath)
    {
        ArgumentNullException.ThrowIfNull(standard);
        // Only the keys of the recorded fingerprints take part; the values stored with them play
        // no part in this test.
        return Holds(standard.ReferenceFingerprints.Keys, drawingPath);
    }

    /// <summary>
    /// Whether a drawing is the one a standard's stored reference replica was cut from, by the
    /// fingerprint that the standard recorded for it and by the name of the file that the replica
    /// was cut from.
    /// </summary>
    public static bool NamesTheStoredReference(
        CompanyDrawingStandard standard,
        string drawingPath,
        StoredReplica stored)
    {
        ArgumentNullException.ThrowIfNull(standard);
        // All three must hold: a replica exists, its recorded fingerprint is one the standard
        // learned, and its source file has the same name as this drawing, compared without folders
        // and ignoring case.
        return stored != null
               && Fingerprinted(standard.ReferenceFingerprints.Keys, stored.Fingerprint)
               && string.Equals(
                   Path.GetFileName(stored.Reference.File),
                   Path.GetFileName(drawingPath),
                   StringComparison.OrdinalIgnoreCase);
    }
}
