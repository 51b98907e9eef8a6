using System;
using System.Text;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Detects the create/revert churn loop: the agent builds a feature (an "add" / <c>create_*</c>),
/// finds that the target it was after does not exist, reverts that build, reasons that it looks wrong,
/// and builds it again.
/// <para>
/// Nudge / stop thresholds are against COMPLETED CREATE→REVERT cycles. A single isolated edit+revert
/// counts as one cycle; a new create without a revert in between resets the count so a
/// generally-chatty edit→revert→edit of unrelated features doesn't trip the stop.
/// </para>
/// </summary>
public static class CreateRevertChurnGuard
{
    public const int NudgeThreshold = 2;
    public const int HardStopThreshold = 3;

    public static bool IsEnabled()
    {
        // The guard is on unless the variable is set to a falsy value, so an unset variable keeps
        // it on.
        return !EnvFlags.IsFalsy(Environment.GetEnvironmentVariable("VELLAFEN_AGENT_CREATE_REVERT_GUARD")?.Trim());
    }

    /// <summary>
    /// Advances the cycle tracker after one assessed tool turn. <paramref name="isCreateSuccess"/> should be
    /// true for committed build / cut / rebuild / measurement construction mutations and false otherwise;
    /// <paramref name="isRevertSuccess"/> should only be true for an explicitly accepted revert/undo.
    /// Returns the updated flag state and the updated cycle count.
    /// </summary>
    public static (bool PendingCreate, int Cycles) Advance(bool pendingCreate, int cycles, bool isCreateSuccess, bool isRevertSuccess)
    {
        // A revert closes a cycle only when a create is pending; a revert with no create before it
        // leaves the count unchanged.
        if (isRevertSuccess)
        {
            return (false, pendingCreate ? cycles + 1 : cycles);
        }

        if (isCreateSuccess)
        {
            // A second create with no revert in between drops the count to 0 while staying
            // pending, so create, create, revert counts as one cycle.
            return (true, pendingCreate ? 0 : cycles);
        }

        // Neither a create nor a revert: reset both the flag and the cycle count because the churn
        // pattern is pairwise.
        return (false, 0);
    }

    /// <summary>
    /// With thresholds 2 and 3, two cycles nudge and three or more stop; the nudge band is only
    /// these two values apart.
    /// </summary>
    public static bool ShouldNudge(int cycles) => cycles >= NudgeThreshold && cycles < HardStopThreshold;

    public static bool ShouldHardStop(int cycles) => cycles >= HardStopThreshold;

    /// <summary>
    /// The nudge injected into the SW_RESULT when the agent has created and reverted a change repeatedly.
    /// The last option (ask the user) gives the agent an out that does not require knowing a target it does
    /// not have, so the model decides between "ask" and "try something different" rather than being told
    /// which tool to pick.
    /// </summary>
    public static string BuildNudge(int cycles)
    {
        var b = new StringBuilder();
        b.Append($"CREATE/REVERT CHURN — you have built a change and then reverted it {cycles} times. ");
        b.Append("That is the signature of an edit whose TARGET DOES NOT EXIST in the current model.\n");
        b.Append("Before trying again, PROVE the target exists: call list_features / get_body_topology and confirm the ");
        b.Append("specific feature or driving dimension you are trying to change is actually present.\n");
        b.Append("If it is NOT — e.g. the part has no separate 'lower leg' feature and no length dimension because the ");
        b.Append("leg is a single extrude — STOP and output [ANSWER] that plainly tells the user what is missing and what ");
        b.Append("the part would need (that segment modeled as its own feature, or a driving dimension). ");
        b.Append("Do NOT cut the geometry again and do NOT keep creating-and-reverting.");
        return b.ToString();
    }

    /// <summary>
    /// The clean exit surfaced when the guard hard-stops the loop. Worded as plain user-facing text
    /// (not a raw report of internal state) so it can be returned directly as the [ANSWER] content.
    /// </summary>
    public static string BuildExitSummary(int cycles)
    {
        var b = new StringBuilder();
        b.Append($"I stopped because I kept building this change and undoing it — I created and reverted it {cycles} times ");
        b.Append("without it working. Nothing was changed; everything already in the model is intact.\n\n");
        b.Append("This almost always means the change has no editable target in the current model — for example, asking to ");
        b.Append("shorten a segment that is not a separate feature and has no length dimension to drive. To make it, that ");
        b.Append("part of the model would need to be built as its own feature (or given a driving dimension). ");
        b.Append("Tell me how you'd like to proceed and I'll continue from the current state.");
        return b.ToString();
    }
}
