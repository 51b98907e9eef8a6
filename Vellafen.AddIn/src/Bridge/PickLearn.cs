using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What teaching one pick's references did: the outcome of the act and the state it left, kept apart.
/// </summary>
internal sealed record PickLearn(
    DrawingReferenceLearnOutcome Outcome,
    DrawingReferenceLearnState State)
{
    /// <summary>
    /// One shared instance; both the outcome and the state say the learn was never tried, and it
    /// left no parts modified.
    /// </summary>
    public static PickLearn NotAttempted { get; } =
        new(DrawingReferenceLearnOutcome.NotAttempted, DrawingReferenceLearnState.NotAttempted);

    /// <summary>
    /// The parts the learn left modified; they are applied to the pick's rows when they are written.
    /// </summary>
    public IReadOnlyList<SavedSheetMetalPart> LeftModified { get; init; } =
        Array.Empty<SavedSheetMetalPart>();
}
