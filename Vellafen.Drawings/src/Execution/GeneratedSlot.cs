using System.Collections.Generic;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// How one generated drawing's slot is to be opened or kept during a run.
/// </summary>
/// <remarks>
/// A closed record of five cases: <see cref="Write"/>, <see cref="Asks"/>,
/// <see cref="Kept"/>, <see cref="Full"/>, and <see cref="Held"/>. The
/// private constructor keeps every case nested here, so matching on them
/// is exhaustive.
/// </remarks>
public abstract record GeneratedSlot
{
    /// <summary>
    /// Only the nested records can call this constructor, so no other type can derive from the slot
    /// and add a case.
    /// </summary>
    private GeneratedSlot()
    {
    }

    /// <summary>
    /// Open by fresh save, together with the drawings that were passed over
    /// and kept.
    /// </summary>
    public sealed record Write(
        DrawingWriteTarget.Generated Target,
        IReadOnlyList<KeptDrawing> PassedOver) : GeneratedSlot;

    /// <summary>
    /// Open by file, after asking about the drawing already there.
    /// </summary>
    public sealed record Asks(ProvenDrawing Drawing) : GeneratedSlot;

    /// <summary>
    /// The drawing already there is kept as it is.
    /// </summary>
    public sealed record Kept(ProvenDrawing Drawing) : GeneratedSlot;

    /// <summary>Open by full resolution of the model.</summary>
    public sealed record Full(string ModelPath) : GeneratedSlot;

    /// <summary>
    /// The drawing is held open.
    /// </summary>
    public sealed record Held(DrawingHeldOpen Drawing) : GeneratedSlot;
}
