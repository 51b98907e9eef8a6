using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Replica;

/// <summary>The outcome of a <c>replica</c> run: whether it succeeded, the drawing it wrote, its message
/// and the steps it took.</summary>
public sealed record ReplicaResult(
    bool Success,
    string? DrawingPath,
    string? Message,
    IReadOnlyList<ReplicaStep> Steps,
    // SolidWorks held in a dialog no driver could dismiss.
    bool HostHung = false)
{
    /// <summary>The drawing this run left open, if any.</summary>
    public DrawingHeldOpen? HeldOpen { get; init; }
    /// <summary>Drawings the run passed over; empty when there are none.</summary>
    public IReadOnlyList<KeptDrawing> PassedOver { get; init; } = [];
    /// <summary>The run was abandoned while still running.</summary>
    public bool StillRunning { get; init; }
    /// <summary>Where the replica stopped, when it did.</summary>
    public ReplicaStop? Stop { get; init; }
    /// <summary>The edit this run reproduced, if any.</summary>
    public ProvenDrawing? Replaced { get; init; }
    /// <summary>Text on the replica's sheets that still names its build; empty when there is none.</summary>
    public IReadOnlyList<SheetText> StillPrintsItsBuildName { get; init; } = [];
    /// <summary>
    /// Set when the replica was rebuilt but not saved afterwards; null when the save followed the
    /// rebuild.
    /// </summary>
    public string? NotSavedAfterItsRebuild { get; init; }
    /// <summary>What the comparison left unchecked.</summary>
    public ReplicaUnchecked? Unchecked { get; init; }

    /// <summary>
    /// A hung run carries no drawing path and no steps, since SolidWorks stopped answering before
    /// either could be reported.
    /// </summary>
    public static ReplicaResult Hung(string message) =>
        new(false, null, message, [], HostHung: true);

    /// <summary>A hung replica whose process was abandoned still running.</summary>
    public static ReplicaResult Abandoned(string message) =>
        Hung(message) with { StillRunning = true };
}
