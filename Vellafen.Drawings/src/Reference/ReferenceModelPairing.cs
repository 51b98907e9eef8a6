using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Replica;
using System.IO;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Decide which of the uploaded source models a reference drawing was drawn from.
///
/// Every view of the drawing carries the file name of the model it was made
/// from. The uploaded model those names point at is the answer. Failing that,
/// the only model uploaded is the answer. Otherwise no model is chosen, and the
/// reason says why.
/// </summary>
public static class ReferenceModelPairing
{
    public static ReferenceModelMatch Resolve(
        DrawingStructure structure, IReadOnlyList<string> unclaimedModels)
    {
        // Null, empty and blank paths are dropped first, so a list of only blanks counts as no
        // upload.
        var models = (unclaimedModels ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (models.Count == 0)
        {
            // There is nothing to pair with.
            return new ReferenceModelMatch(null, "no source model was uploaded with it");
        }

        var referenced = ReferencedModelNames(structure);
        var drawn = models.Where(p => referenced.Contains(Path.GetFileName(p),
            StringComparer.OrdinalIgnoreCase)).ToList();
        if (drawn.Count == 1)
            return new ReferenceModelMatch(drawn[0],
                $"the drawing references '{Path.GetFileName(drawn[0])}'");
        // Two or more uploads named by the views leave the choice open rather than picking one;
        // the reason lists their file names.
        if (drawn.Count > 1)
        {
            return new ReferenceModelMatch(null, $"the drawing references {drawn.Count} of the uploaded models " +
                $"({string.Join(", ", drawn.Select(Path.GetFileName))}) — none was assumed");
        }

        // The single-upload fallback applies only when the views named none of the uploads, so it
        // never overrides a view's own reference.
        if (models.Count == 1)
            return new ReferenceModelMatch(models[0], $"'{Path.GetFileName(models[0])}' was the only source " +
                $"model uploaded without a drawing of its own" +
                (referenced.Count > 0 ? $", and the drawing's own reference ({string.Join(", ", referenced)}) " +
                $"was not among the uploads" : ""));

        return new ReferenceModelMatch(null, $"{models.Count} source models were uploaded and the " +
            $"drawing's own reference " +
            $"({(referenced.Count > 0 ? string.Join(", ", referenced) : "unreadable")}) matched none of them");
    }

    private static HashSet<string> ReferencedModelNames(DrawingStructure? structure)
    {
        // A null structure or null views yields an empty set, which later reads as an "unreadable"
        // reference.
        return (structure?.Views ?? new())
            .Select(v => v.RefModel).Where(p => !string.IsNullOrWhiteSpace(p!))
            .Select(p => Path.GetFileName(p!))
            .Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
