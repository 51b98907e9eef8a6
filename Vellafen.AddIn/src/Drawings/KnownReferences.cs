using System;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Learning;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Knowledge already held, taken back out of what is put in front of the user: a reference that is familiar no longer
/// needs a person's eye, and a package whose every reference is familiar is not shown at all.
/// </summary>
internal static class KnownReferences
{
    /// <summary>
    /// Whether <paramref name="pair"/> is one the standard already holds, for the type the user settled on. A pair
    /// whose model is attached consults the standard's per-model pages; one with none does not.
    /// </summary>
    public static bool IsKnown(CompanyDrawingStandard standard, ReferencePatternLearner.PairToLearn pair) =>
        LearnedReferences.HoldsWithItsTypeRead(standard, pair.Fingerprint, pair.Pair.ModelPath is not null);

    /// <summary>
    /// Takes the references <paramref name="known"/> already holds — and for which either a learning is set or a
    /// replica is held — out of <paramref name="package"/>'s files, and answers how many were taken.
    /// </summary>
    public static int DropFrom(ReferenceDrawingPackage package, CompanyDrawingStandard known, ReplicaStore replicas)
    {
        // All three are needed: the package is changed in place, and the standard and replicas
        // decide what leaves it.
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(known);
        ArgumentNullException.ThrowIfNull(replicas);

        // A pair whose drawing file is no longer on disk is never dropped, because it cannot be
        // fingerprinted here.
        var candidates = ReferencePatternLearner.Fingerprinted(ReferencePatternLearner.PairFiles(package)
                .Where(pair => File.Exists(pair.DrawingPath)))
            .Where(pair => IsKnown(known, pair) && (pair.Pair.Learning is not DrawingReferenceLearning.None || HoldsReplica(replicas, known.StandardId, pair.Fingerprint)))
            .ToList();
        // Matched without regard to case, as Windows paths are, so a path in different casing is
        // still dropped.
        var settled = candidates.Select(pair => pair.DrawingPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Files with no local path are never removed; the count returned is of files, so
        // duplicates of one path each count.
        return package.Files.RemoveAll(file => file.LocalPath is { } path && settled.Contains(path));
    }

    /// <summary>
    /// Whether the published standard has a stored replica of <paramref name="fingerprint"/> at the version it holds.
    /// </summary>
    public static bool HoldsReplica(ReplicaStore replicas, string standardId, string fingerprint)
    {
        ArgumentNullException.ThrowIfNull(replicas);
        var holding = replicas.Holds(standardId, fingerprint);

        // A copy that could not be read, or that belongs to another standard version, does not count as held, and
        // each is logged.
        foreach (var unreadable in holding.Unreadable) Logger.Warn($"[RefLearn] a stored replica could not be read, so its reference is read again — {unreadable}");
        // An outdated copy is only informational, unlike an unreadable one, since reading again is
        // the expected outcome.
        foreach (var outdated in holding.Outdated) Logger.Info($"[RefLearn] {outdated}, so its reference is read again");
        return holding.Held;
    }
}
