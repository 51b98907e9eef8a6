
namespace Vellafen.Drawings.Execution;

/// <summary>
/// A PURE DATA decision about what to do on the launch's way to a saved, loaded
/// ASSEMBLY document — the assembly counterpart to <see cref="OpenStep"/>, kept
/// pure for the same LAW-6 reason: the guard and the rebuild watchdog are the same
/// kind of early decision the part hand-off makes. Classified by
/// <see cref="AssemblyOpenClassifier"/> and dispatched by
/// <see cref="AssemblySaveExecutor"/>.
/// </summary>
public abstract record AssemblySaveStep
{
    /// <summary>
    /// The private constructor closes the hierarchy, so only the nested Draw, Stop and Ask records
    /// can derive from this step and a dispatcher can treat those three as the full set.
    /// </summary>
    private AssemblySaveStep()
    {
    }

    /// <summary>
    /// Draw the assembly's drawing sheet and stop (no save). Like
    /// <see cref="OpenStep.Draw"/> it carries the verdict that named it, so the
    /// executor dispatches on the STEP alone rather than holding the need and the
    /// step in a sync contract.
    /// </summary>
    public sealed record Draw(AssemblySaveAnswer Answer) : AssemblySaveStep;

    /// <summary>Refuse rather than auto-repair — reports the stopping need and stops.</summary>
    public sealed record Stop(AssemblySaveNeed.Stopping Why) : AssemblySaveStep;

    /// <summary>
    /// Ask the human, per the fix-mode contract, to re-author the assembly without
    /// the smallest stuck parts and then move on. <paramref name="WithoutParts"/> is
    /// the consent to act on once the human answers; absent, the step asks without
    /// making any edit — the same guarantee <see cref="OpenStep.Ask"/> gives for a
    /// part (so the DI-default observer cannot accidentally act if asked).
    /// </summary>
    public sealed record Ask(
        string AssemblyPath,
        AssemblySaveNeed.ConsentWithoutParts? WithoutParts = null) : AssemblySaveStep;
}
