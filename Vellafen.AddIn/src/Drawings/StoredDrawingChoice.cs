using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The live conversation turn in the shape the model's stored drawings answer from.</summary>
/// <param name="Request">What the user asked for, without the part choice.</param>
/// <param name="UserWords">The words of the user's current request.</param>
/// <param name="Attached">The references attached to the turn.</param>
/// <param name="WhenItsDrawingExists">What is done when VELLAFEN's drawing of the model exists.</param>
/// <param name="Consent">The user's consent to replace it.</param>
internal sealed record StoredDrawingTurn(
    DrawingRequest? Request,
    string? UserWords,
    IReadOnlyList<AttachedReference> Attached,
    WhenVellafensDrawingExists WhenItsDrawingExists,
    ReplaceConsent Consent)
{
    /// <summary>True when the user's own words ask for the drawing to be recreated.</summary>
    public bool Asked => ReplicaPolicy.AskedToRecreate(Request, UserWords);
}

/// <summary>What is done with a model's stored drawing: plan a new one, stop, leave it unwritten, or recreate it.</summary>
internal abstract record StoredDrawingChoice
{
    private StoredDrawingChoice()
    {
    }

    /// <summary>The drawing is planned; nothing stored answers it.</summary>
    public static StoredDrawingChoice Planned { get; } = new Plan();

    public sealed record Plan : StoredDrawingChoice;

    /// <summary>The turn stops with what was said.</summary>
    public sealed record Stop(LocalizedText Said) : StoredDrawingChoice;

    /// <summary>The slot the drawing would go in is not written.</summary>
    public sealed record Unwritten(GeneratedSlot Slot) : StoredDrawingChoice;

    /// <summary>The stored drawing is recreated into the slot.</summary>
    public sealed record Recreate(StoredReplica Replica, GeneratedSlot.Write Slot) : StoredDrawingChoice;
}
