using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What a model's normal drawing amounts to, and how it ended.
///
/// Ending unwritten, early, or falling back to planning is an outcome, not a
/// failure, so each is one of these rather than an exception for the caller to
/// catch a different way.
/// </summary>
internal abstract record StoredDrawingDrawn
{
    /// <summary>
    /// The private constructor keeps the outcomes closed to the nested records, so a switch over
    /// them can treat any other type as an error.
    /// </summary>
    private StoredDrawingDrawn()
    {
    }

    /// <summary>
    /// Shared instance for a plain plan with no miss behind it; the Plan choice always returns this
    /// one rather than a new record.
    /// </summary>
    public static StoredDrawingDrawn NothingStored { get; } = new Planned(null);

    /// <summary>
    /// The drawing is left to planning, with the miss that led there if any.
    /// </summary>
    public sealed record Planned(ReplicaMiss Miss) : StoredDrawingDrawn;

    /// <summary>
    /// The user said no, or an own question was unanswered. Carry that as an
    /// answer, not a retry.
    /// </summary>
    public sealed record Stopped(LocalizedText Said) : StoredDrawingDrawn;

    /// <summary>
    /// The slot for the drawing could not be written.
    /// </summary>
    public sealed record Unwritten(GeneratedSlot Slot) : StoredDrawingDrawn;

    /// <summary>
    /// The drawing was recreated from the stored copy, with the answer for the user.
    /// </summary>
    public sealed record Recreated(
        ReplicaRecreated.Recreated Made, LocalizedText Answer) : StoredDrawingDrawn;
}
