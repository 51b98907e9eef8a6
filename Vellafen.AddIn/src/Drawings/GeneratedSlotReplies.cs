using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The wording of the work the generated drawing's slot costs, separate from where it is worked out and what is cited.
/// </summary>
internal static class GeneratedSlotReplies
{
    /// <summary>
    /// Only the file names are shown, so the reply carries no folder of the user's.
    /// </summary>
    public static string Asks(ProvenDrawing drawing, string modelPath)
    {
        // What Vellafen has agreed to draw and what will not be removed are the same drawing, so an answer that has to
        // leave the drawing in its place cannot be given — it tells the user the way round that does.
        return $"A drawing named `{Path.GetFileName(drawing.Path)}` already exists for {Path.GetFileNameWithoutExtension(modelPath)}, " +
               "so I won't overwrite it automatically. Open that drawing and ask me to edit it (move, rescale, add or remove views, edit notes and dimensions), " +
               "or delete or rename the existing file and ask me to generate it again.";
    }

    /// <summary>
    /// The 99 is the step text's numeric argument for a family with no free name left.
    /// </summary>
    public static LocalizedText Full(string modelPath) =>
        DrawingSteps.FamilyFull(Path.GetFileName(modelPath), 99);

    /// <summary>
    /// Notices are owed only once a drawing was written: with no written path the list is empty,
    /// whatever was replaced or kept.
    /// </summary>
    public static IReadOnlyList<LocalizedText> ExistingDrawings(
        GeneratedSlot.Write slot, IReadOnlyList<KeptDrawing> keptAtWrite, ProvenDrawing? replaced, string? written)
    {
        if (string.IsNullOrWhiteSpace(written)) return Array.Empty<LocalizedText>();
        // The replaced drawing comes first, then those passed over when the slot was chosen, then
        // those kept at write time, each naming the new file.
        return Replaced(replaced).Concat(slot.PassedOver.Concat(keptAtWrite).Select(kept => Kept(kept, Path.GetFileName(written)!))).ToList();
    }

    private static IEnumerable<LocalizedText> Replaced(ProvenDrawing? replaced) =>
        replaced is { } drawing ? [DrawingSteps.ReplacedOwnDrawing(Path.GetFileName(drawing.Path))] : [];

    /// <remarks>
    /// A named list rather than a default case, because a new reason these can be kept for is a new message owed.
    /// </remarks>
    private static LocalizedText Kept(KeptDrawing kept, string written) => kept.Why switch
    {
        WhyKept.NotProvenDrawing => DrawingSteps.KeptUnprovenDrawing(Path.GetFileName(kept.Path), written),
        WhyKept.LearnedReference => DrawingSteps.KeptLearnedReference(Path.GetFileName(kept.Path), written),
        WhyKept.OpenInSolidWorks => DrawingSteps.KeptOpenDrawing(Path.GetFileName(kept.Path), written),
        WhyKept.EditInProgress => DrawingSteps.KeptEditCopy(Path.GetFileName(kept.Path), written),
        WhyKept.AnotherModel => DrawingSteps.KeptAnotherModelsDrawing(Path.GetFileName(kept.Path), written),
        _ => throw new ArgumentOutOfRangeException(nameof(kept), kept.Why, "a reason a drawing was kept that has no notice"),
    };
}
