using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One reference learned before its reading was stored: the stored
/// drawing, the models stored with it, and — when none is — the path of
/// its model on this computer.
/// </summary>
internal sealed record EarlierReference(
    ListedArtifact Drawing,
    IReadOnlyList<ListedArtifact> StoredModels,
    string? ModelOnThisComputer);

internal static class EarlierReferences
{
    /// <summary>
    /// The native drawings of a listing that the learned standard holds
    /// and that have no stored record beside them; none when there is no
    /// learned standard.
    /// </summary>
    public static IReadOnlyList<ListedArtifact> WithoutAStoredReading(
        IReadOnlyList<ListedArtifact> listed,
        CompanyDrawingStandard? learned)
    {
        ArgumentNullException.ThrowIfNull(listed);

        if (learned is null)
            return Array.Empty<ListedArtifact>();

        // Record file names are compared without case, so a record listed in another case still
        // counts as stored.
        var stored = listed
            .Where(artifact => artifact.ArtifactType == "reference_record")
            .Select(artifact => artifact.FileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A drawing counts only when it is native, the learned standard holds its fingerprint, and
        // no record named after its file stem is listed.
        return listed
            .Where(artifact =>
                DrawingReferenceKinds.IsNativeDrawing(artifact.FileName)
                && LearnedReferences.Holds(learned, artifact.Fingerprint)
                && !stored.Contains(ReferenceRecordFiles.RecordFileName(
                    Path.GetFileNameWithoutExtension(artifact.FileName))))
            .ToList();
    }

    /// <summary>
    /// Which of <paramref name="listed"/>'s drawings are read in the next
    /// learn: those with a model stored with them or found on this
    /// computer. <paramref name="modelOnThisComputer"/> is asked only for
    /// a drawing that has no model stored with it.
    /// </summary>
    public static IReadOnlyList<EarlierReference> ReadInTheNextLearn(
        IReadOnlyList<ListedArtifact> listed,
        CompanyDrawingStandard? learned,
        Func<ListedArtifact, string?> modelOnThisComputer)
    {
        ArgumentNullException.ThrowIfNull(modelOnThisComputer);

        // A drawing with neither a stored model nor a local one is dropped, not failed, so a later
        // learn finds it again.
        return [.. WithoutAStoredReading(listed, learned)
            .Select(drawing => WithItsModel(listed, drawing, modelOnThisComputer))
            .Where(reference =>
                reference.StoredModels.Count > 0 || reference.ModelOnThisComputer is not null)];
    }

    private static EarlierReference WithItsModel(
        IReadOnlyList<ListedArtifact> listed,
        ListedArtifact drawing,
        Func<ListedArtifact, string?> modelOnThisComputer)
    {
        var models = ListedArtifacts
            .DrawingWithItsModels(listed, drawing.ArtifactId)
            .Skip(1) // the drawing itself heads the group
            .ToList();

        return new EarlierReference(
            drawing,
            models,
            models.Count > 0 ? null : modelOnThisComputer(drawing));
    }
}
