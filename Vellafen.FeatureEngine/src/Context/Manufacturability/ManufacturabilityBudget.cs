using System;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// One clock and the limits it bounds: the wall clock and the ray-cast face cap.
///
/// The ray-cast cap is what keeps one pathological part to a bounded number of
/// host ray casts. A face past it keeps its wall thickness unset and its undercut
/// verdict Unreadable, which means not measured rather than zero.
/// </summary>
internal sealed class ManufacturabilityBudget
{
    /// Wall-clock ceiling on reading the faces.
    internal static readonly TimeSpan Limit = TimeSpan.FromSeconds(6);

    /// How many faces take the host's ray path.
    internal const int MaxRayCastFaces = 200;

    /// <summary>
    /// The budget clock, injected rather than reached for, so HasTimeLeft stays
    /// testable with a clock that jumps past Limit.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly long _startedAt;
    private int _rayCastFacesUsed;

    internal ManufacturabilityBudget(TimeProvider time)
    {
        _time = time ?? throw new ArgumentNullException(nameof(time));
        // The start is taken when the budget is built, so all time spent before a face asks for
        // rays counts against the 6 s limit.
        _startedAt = _time.GetTimestamp();
    }

    /// <summary>Faces that carry no draft verdict.</summary>
    internal int FacesWithoutDraft { get; private set; }

    /// <summary>Faces that carry no ray-cast verdicts — wall thickness and undercut both.</summary>
    internal int FacesWithoutRays { get; private set; }

    /// <summary>
    /// The clock is only checked when a face asks for rays, so reading faces never stops on time;
    /// only their ray casts are refused.
    /// </summary>
    internal bool HasTimeLeft => _time.GetElapsedTime(_startedAt) < Limit;

    /// <summary>A face came back without a draft verdict.</summary>
    internal void NoteFaceWithoutDraft() => FacesWithoutDraft++;

    /// <summary>
    /// Whether this face still gets its rays cast. A face refused for the ray cap
    /// or the clock is counted here.
    /// </summary>
    internal bool TryTakeRayCastFace()
    {
        // The ray cap is counted across all bodies of the call, not per body.
        if (_rayCastFacesUsed >= MaxRayCastFaces || !HasTimeLeft)
        {
            FacesWithoutRays++;
            return false;
        }
        // A slot is taken when rays are granted, before the cast runs, so a cast that later fails
        // still uses up one of the 200.
        _rayCastFacesUsed++;
        return true;
    }

    /// <summary>
    /// A face kept without its ray-cast verdicts (wall thickness, undercut) because
    /// there was nothing to cast from or into.
    /// </summary>
    internal void NoteFaceWithoutRays() => FacesWithoutRays++;

    /// <summary>
    /// One reason for every face left without verdicts, or null when none was.
    /// </summary>
    internal string? Caveat =>
        FacesWithoutDraft == 0 && FacesWithoutRays == 0 ? null :
            $"{FacesWithoutDraft} face(s) carry no draft verdict and {FacesWithoutRays} " +
            "carry no wall thickness or undercut verdict: the " +
            $"{Limit.TotalSeconds:0.#} s geometry budget, the {MaxRayCastFaces}-face ray cap, " +
            "or an unreadable tessellation stopped short of them. Absent there means " +
            "NOT MEASURED, never no problem. Re-run against one body at a time to reach them.";
}
