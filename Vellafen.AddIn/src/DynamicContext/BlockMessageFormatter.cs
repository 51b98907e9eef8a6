/*
 * Builds the fixed messages the host returns to the model instead of a tool result when it refuses
 * a call or flags a problem. Each method is a stateless string builder. It splices the caller's
 * tool name, target, reason or count into fixed wording that says what did or did not run and what
 * to try next. The three undo refusals share the "UNDO_BLOCKED" prefix. UndoBlocked lists the
 * dependents through Named, which caps how many names appear.
 */
namespace Vellafen.AddIn.Core.DynamicContext
{
    using Vellafen.FeatureEngine.Context;

    internal static class BlockMessageFormatter
    {
        /// <summary>
        /// Worded as a bare clause, so it reads naturally in the parenthesised why slot that
        /// UndoDependentsUnread builds.
        /// </summary>
        internal const string DependentsNotReadBeforeTheCall = "the host did not read them before this call";

        /// <summary>
        /// Caps the names Named prints. With 11 dependents, the first 8 are listed and then " and 3
        /// more" is added.
        /// </summary>
        private const int DependentsNamed = 8;

        /// <summary>
        /// blockReason is appended verbatim after a blank line, so the caller's wording stays a
        /// separate paragraph under the fixed header.
        /// </summary>
        internal static string RunnerBlocked(string toolName, string blockReason)
        {
            // Lead with the one fact the model most often assumes away: the call did not run.
            return
                $"REJECTED — your {toolName} call did NOT run. The CAD control loop refused it before execution, so it " +
                "changed NOTHING: no feature, sketch, or dimension exists as a result of this call. Do not refer to it " +
                "later as if it happened; re-issue it once the reason below is resolved.\n\n" + blockReason;
        }

        /// <summary>
        /// prior.Count is printed as given, so the caller decides what it counts.
        /// </summary>
        internal static string IdenticalCallAlreadyFailed(string toolName, FailedCall prior)
        {
            // A null, empty or whitespace-only error adds nothing. Otherwise the error is trimmed
            // and starts on its own line before the instructions.
            var lastError = string.IsNullOrWhiteSpace(prior.Error) ? "" : "\nIt returned: " + prior.Error.Trim();
            return
                $"IDENTICAL_CALL_ALREADY_FAILED — {toolName} has already been called {prior.Count} times this run " +
                "with exactly these arguments and nothing has changed in the model since, so running it again returns the same result." +
                $"{lastError}\n" +
                "Change at least one argument — a different sketch, face, plane, direction or value — and it runs; so does an alternate native " +
                "path to the same geometry. Anything you have not tried yet is allowed. If nothing is left to vary, output [ANSWER] naming this " +
                "step and what you tried.";
        }

        /// <summary>
        /// failureCount is printed as given. The text tells the model that a later successful model
        /// change restores one attempt on this target.
        /// </summary>
        internal static string ToolExhausted(string toolName, int failureCount, string lastError)
        {
            // This follows the same rule as IdenticalCallAlreadyFailed: a blank lastError drops
            // the whole "Most recent error" line rather than printing an empty one.
            var detail = string.IsNullOrWhiteSpace(lastError) ? "" : "\nMost recent error: " + lastError.Trim();
            return
                $"TOOL_EXHAUSTED — {toolName} has failed {failureCount} times this run on the SAME target, each " +
                $"time for a different reason, so the host is not running it against that target again right " +
                $"now.{detail}\n" +
                $"The same tool on a DIFFERENT target still runs, and every other tool is still available. The " +
                "next successful change to the model buys " + toolName + " one more attempt here, because the failures " +
                "were measured against a document that no longer exists. If nothing is left to try, output [ANSWER] naming " +
                "this step as the one that could not be built and what you tried.";
        }

        /// <summary>
        /// The text takes no arguments. It tells the model that the surrounding tool call still
        /// ran, so only the plan update needs resending.
        /// </summary>
        internal static string PlanCommitFailed()
        {
            return "PLAN_COMMIT_FAILED — your update_plan call in this batch was REJECTED, so the plan the user sees is not recorded. " +
                   "That is bookkeeping only: this tool call RAN normally, so read its own result and do NOT repeat the work. Fix the update_plan input " +
                   "(see its error result) and send it with your next tool call.";
        }

        /// <summary>
        /// The verb agrees with the count: one dependent gives "depends", and any other count,
        /// including zero, gives "depend". target is quoted twice, in the header and in the
        /// delete-first advice.
        /// </summary>
        internal static string UndoBlocked(string target, System.Collections.Generic.IReadOnlyList<string> dependents) => 
            "UNDO_BLOCKED" + $" - {Named(dependents)} {(dependents.Count == 1 ? "depends" : "depend")} " +
            "on '" + target + "', and the host does not delete a feature out from under what is built on it. " +
            "Change it by EDITING IT IN PLACE: to move or reposition it use sketch_move_entities / sketch_set_dimension, to resize it use edit_extrude / set_hole_diameter / edit_fillet — these change " +
            "the feature without removing it or its dependents. (If you were trying to relocate a bore so it " +
            "reaches another, MOVE its sketch — do not delete it.) If you were deleting a MIRROR or PATTERN " +
            "because you added geometry after it and the copies are missing that geometry, do NOT delete it: " +
            "call create_mirror_feature / create_linear_pattern / create_circular_pattern again naming ONLY " +
            "the NEW features, which copies them alongside the existing ones. If those dependents must go too, delete them first, newest first, then '" +
            target + "'. Or output [ANSWER] naming the blocked step and the features already created.";

        /// <summary>
        /// why is placed inside parentheses unchanged, and target is quoted into a ready-made
        /// get_dependencies call.
        /// </summary>
        internal static string UndoDependentsUnread(string target, string why) =>
            "UNDO_BLOCKED" + $" - what depends on '{target}' could not be read ({why}), and the host " +
            "does not delete a feature without knowing what is built on it. Check the name with list_features " +
            "and send it again; get_dependencies(featureName='" + target + "') shows what depends on it.";

        /// <summary>
        /// The message uses only toolName. It points the model to delete_feature for removing a
        /// named feature.
        /// </summary>
        internal static string NothingOfItsOwnToUndo(string toolName) =>
            "UNDO_BLOCKED" + " - " + toolName + " removes the newest feature in the tree, and " +
            "this run has no feature of its own left to remove, so it would take work that was in the model before " +
            "this run. To remove a particular feature, call delete_feature naming it; it runs when nothing depends on it.";

        /// <summary>
        /// Take returns every item when there are eight or fewer, so the " and N more" suffix
        /// appears only above the cap. Exactly 8 dependents prints all 8 names with no suffix.
        /// </summary>
        private static string Named(System.Collections.Generic.IReadOnlyList<string> dependents) =>
            string.Join(", ", System.Linq.Enumerable.Take(dependents, DependentsNamed)) +
            (dependents.Count > DependentsNamed ? $" and {dependents.Count - DependentsNamed} more" : "");

        /// <summary>
        /// outstanding is placed between two fixed sentences with a space after it. A caller's text
        /// should therefore end its own sentence.
        /// </summary>
        internal static string PostMutationVerifyRequired(string outstanding) =>
            "POST_MUTATION_VERIFY_REQUIRED — a PRIOR model-changing tool succeeded and this call was refused until it is settled. " +
            "(That prior tool is not this one: this call ran nothing, see above.) " + outstanding + " " +
            "Compare what you read to your [PLAN] and the drawing dimensions.";

        /// <summary>
        /// consumeHint is inserted as the next call to make. pendingSketchName is quoted into a
        /// delete_feature call offered as the way to start the sketch over.
        /// </summary>
        internal static string RevertLockedByPendingSketch(string consumeHint, string pendingSketchName) =>
            $"SEMANTIC_LOCK — revert_last_step is blocked: a closed sketch is ready but not yet consumed. Call " +
            $"{consumeHint} next — or, if the sketch itself is wrong, " +
            $"delete_feature(featureName='{pendingSketchName}') and re-sketch it correctly.";

        /// <summary>
        /// This differs from the revert lock in that deleting the pending sketch itself is stated
        /// as allowed, since that sketch is the one delete_feature would otherwise be blocked on.
        /// </summary>
        internal static string DeleteLockedByPendingSketch(string consumeHint, string pendingSketchName) =>
            $"SEMANTIC_LOCK — delete_feature is blocked: a closed sketch is ready but not yet consumed. Call " +
            $"{consumeHint} next — or, if that sketch is wrong, " +
            $"delete_feature(featureName='{pendingSketchName}') is allowed.";
    }
}
