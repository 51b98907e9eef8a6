using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The standard read from a reference, together with the handedness notes
/// that were dropped from it and the sheet role it was read for.
/// </summary>
public sealed record ReferencePlanningStandard(
    CompanyDrawingStandard Standard,
    IReadOnlyList<string> DroppedHandednessNotes)
{
    /// <summary>
    /// Set apart from the constructor, so it stays at its default unless a caller supplies it.
    /// </summary>
    public LearnedSheetRole Role { get; init; }
}
