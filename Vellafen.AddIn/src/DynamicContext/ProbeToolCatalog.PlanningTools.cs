/*
 * Declares update_plan, the single tool through which the model authors and revises its build
 * plan; Probes lists this group first. Its schema carries two arrays: steps authors or revises
 * steps, and progress changes statuses by id. Step statuses, step kinds and the step-count range
 * come from ActivePlanState.ModelSettableStatuses, PlanStepKind.Tokens and
 * ActivePlanState.StepRange, so the description and the enums follow those sources.
 */
using Vellafen.AddIn.Core.Registry;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using System.Linq;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static partial class ProbeToolCatalog
{
    /// <summary>
    /// New array per call holding this one tool. The rule that a call carries steps or progress,
    /// not both, is stated only in the description. The schema declares both arrays optional, with
    /// no exclusivity constraint.
    /// </summary>
    private static ProbeToolContract[] PlanningTools()
    {
        // Each step needs text, status and kind, and id is omitted for a new step. steps is capped
        // at 32 items and each text at 300 characters. spec.boundsMm holds six numbers per body,
        // concatenated: a step building two bodies sends [0,10,0,5,0,2,20,30,0,5,0,2], xMin..zMax
        // for the first body and then the second. Progress items require only id and status and
        // reuse the same status enum.
        return
        [
            Tool(
                "update_plan",
                "Author and maintain your build plan.\n" +
                "NEVER THE ONLY CALL IN A ROUND. Send it in the same round as the work it records: the first plan rides with the first geometry, every later progress update rides with the next step's calls. A round carrying only this tool buys a whole model round trip and builds nothing.\n" +
                "TWO MODES, ONE PER CALL: `steps` authors or adds to the plan; `progress` marks committed steps by id. Put content in exactly one; two non-empty arrays are rejected.\n" +
                "FIRST call: send `steps` — the full plan, every step status=pending.\n" +
                "EVERY UPDATE AFTER THAT is a delta: `progress` [{id, status, note?}] for the steps that CHANGED, or `steps` with ONLY the steps you add (no id) or revise (with id). Steps you leave out keep their place; a new step lands after the committed step it follows.\n" +
                "Statuses: completed in the SAME round as the tool call that finishes it, including the last step, before you have seen its result; in_progress for the step the calls riding with this update build, in the same update that completes the step before it; blocked when you honestly cannot proceed. An unbacked completion or a step past the cap is HELD and reported in `adjustments` — the revision still applies. The result is a receipt: {revision, allStepsResolved} and, on a `steps` call, the `ids` to send back in `progress`. `scope` prices the open steps in rounds against what this run can still afford; act on its note. A step CANNOT be removed. A step's TEXT is the requirement: never rewrite it to describe its outcome; for work you did not do, set status='blocked'. " + ActivePlanState.StepRange + " short, user-facing steps (what will be built — no tool, API or code names), each ONE deliverable: a feature, a part, an assembly or an inspection. The run cannot end while steps are unfinished: finish them or mark them blocked.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        steps = new
                        {
                            type = "array",
                            description = "The whole plan on the first call; after that only the steps you add or revise.",
                            maxItems = 32,
                            items = new
                            {
                                type = "object",
                                properties = new
                                {
                                    id = new { type = "integer", description = "Stable step id from a previous update_plan result; omit for new steps." },
                                    text = new { type = "string", maxLength = 300, description = "Short user-facing step description (≤300 chars)." },
                                    status = new { type = "string", @enum = ActivePlanState.ModelSettableStatuses, description = "\"completed\" means the change is in the model and was verified, not that you attempted it." },
                                    kind = new { type = "string", @enum = PlanStepKind.Tokens, description = "What this step delivers. A completion backed by work of another kind is HELD: a part is built by any work in its document, an assembly by its inserts, mates and document work such as parameters and saves, an inspection by a verification read, a document by the save that writes its file." },
                                    note = new { type = "string", description = "As progress[].note." },
                                    dependsOn = new { type = "array", description = "Ids of the steps that must be finished before this one. A completion sent while a prerequisite is still open is HELD.", items = new { type = "integer" } },
                                    spec = new
                                    {
                                        type = "object",
                                        description = "The numbers this step commits to, in the host's units. Kept out of `text` so the step stays a user-facing line.",
                                        properties = new
                                        {
                                            plane = new { type = "string", description = "Plane or face the feature lands on." },
                                            dimensionsMm = new { type = "array", description = "Driving dimensions in mm.", items = new { type = "number" } },
                                            boundsMm = new { type = "array", description = "[xMin,xMax,yMin,yMax,zMin,zMax] mm of each body this step builds, boxes back to back. A body measuring outside every box re-opens the step.", items = new { type = "number" } },
                                            instances = new { type = "integer", minimum = 1, description = "Copies this step builds or places; the host prices the plan from it." }
                                        }
                                    }
                                },
                                required = new[] { "text", "status", "kind" }
                            }
                        },
                        progress = new
                        {
                            type = "array",
                            description = "Status-only delta for the committed plan: only the steps that changed.",
                            items = new
                            {
                                type = "object",
                                properties = new
                                {
                                    id = new { type = "integer", description = "Step id from the plan you committed." },
                                    status = new { type = "string", @enum = ActivePlanState.ModelSettableStatuses, description = "As steps[].status." },
                                    note = new { type = "string", description = "Why it is blocked (required, else held), or what a tool result made you change." }
                                },
                                required = new[] { "id", "status" }
                            }
                        }
                    }
                })
        ];
    }
}
