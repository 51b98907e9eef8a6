/*
 * Declares the fixed description of the revert_build tool that the assistant is given. It covers
 * when to use the tool and when to prefer revert_last_step or delete_feature, its preconditions
 * and guarantees, and the output shape. It also lists the two error types with recovery advice and
 * gives an input schema with no properties. Nothing here enforces these sentences, so any change
 * in what the executor reports or how it decides success must be matched here by hand.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.RevertBuild;

/// <summary>
/// The schema's empty properties and required list make an empty object the only meaningful input,
/// as the usage note says. Success is promised only when every feature created this turn is removed
/// and no in-place edit remains. A partial revert therefore surfaces as ERROR with couldNotRevert
/// and notUndoable filled in. featureCountDelta is described as negative because a revert only
/// removes features.
/// </summary>
public static class RevertBuildContracts
{
    /// <summary>
    /// These sentences are what the assistant reads to decide when and how to call revert_build, so
    /// they must match what the executor actually reports.
    /// </summary>
    public static readonly NativeToolContract RevertBuild = new()
    {
        UseWhen = "Use to UNDO the build THIS TURN — delete every feature VELLAFEN created since this turn began — " +
                  "when the build went fundamentally wrong and restarting clean beats patching. The checkpoint is " +
                  "taken fresh at the start of every turn, so this CANNOT reach work from an earlier turn. For " +
                  "undoing only the most recent step use revert_last_step; for one specific feature use delete_feature.",
        RequiresSelection = false,
        StaticPreconditions = new[]
        {
            "A build checkpoint must be active: at least one mutating tool ran THIS TURN (else PRECONDITION_FAILED). The checkpoint is reset at the start of every turn and when the active document changes.",
            "Deletes features in reverse creation order (dependents before their parents), absorbed sketches included.",
            "In-place edits (set_dimension, set_material, edit_fillet, …) and deletes are NOT undone by this tool — the result names them explicitly and reports success=false when there are any."
        },
        Guarantees = new[]
        {
            "Every feature created during the run that could be deleted is deleted; EditRebuild3 runs afterwards.",
            "The result reports exactly: revertedFeatures, couldNotRevert, and notUndoable (in-place changes). success=true ONLY when every run-created feature was removed AND notUndoable is empty — a revert that left an in-place value standing did not restore the starting state, so it does not report success."
        },
        AfterSuccess = "Report what was reverted and what was not undoable, then await direction instead of rebuilding automatically.",
        AfterFailure = "Read userFacingMessage. If some features could not be deleted, remove them individually with delete_feature. If no run checkpoint was active there is nothing to undo — proceed normally.",
        OutputShape = "{ success: bool, featureCountDelta: int (negative), revertedFeatures: string[], couldNotRevert: string[], notUndoable: string[], userFacingMessage: string, durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("PRECONDITION_FAILED", "No document open, or no mutating tool has run THIS TURN (no checkpoint).",
                "There is nothing this tool can undo. If the user is asking you to undo work from an earlier turn, say that plainly and remove those features by name with delete_feature — do not report the precondition as though the work was already undone."),
            new ErrorTypeSpec("ERROR", "Some run-created features could not be deleted (PM page open, external references), or in-place value edits were made this run and deletion cannot restore them.",
                "Read notUndoable and couldNotRevert. Close any open PropertyManager page and delete remaining features by name via delete_feature; for each in-place edit, re-apply the original value with the matching edit tool, or tell the user which values you could not restore.")
        },
        UsageNotes = new[] { "No input fields — call with an empty object {}.", "Reverts the WHOLE run in one call. To peel back a single step, use revert_last_step instead.", "In-place value edits made this run persist; the result lists them under notUndoable." },
        RoutingHints = new[] { "One step back rather than the whole run → revert_last_step. One named feature → delete_feature." },
        InputSchema = new
        {
            type = "object",
            properties = new { },
            required = new string[] { }
        }
    };
}
