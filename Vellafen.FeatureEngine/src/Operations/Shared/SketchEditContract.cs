using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The "edit the existing sketch" family's machine-readable contract: the output shape and the error types with
/// their recovery hints.
///
/// <para>
/// The sibling sketch-EDIT operations
/// (<c>apply_sketch_transform</c>/<c>mirror_sketch</c>/<c>circular_pattern_sketch</c>/<c>delete_sketch_entities</c>/
/// <c>apply_sketch_dimension</c>/<c>fillet_sketch_corner</c>) share this shape and the error→recovery table.
/// </para>
///
/// <para>Nothing here is dispatched on — it is read by <see cref="SkillDocGenerator"/> for the generated
/// reference and by the failure trace.</para>
/// </summary>
public static class SketchEditContract
{
    /// <summary>Shared output shape: the edit ops only move/replace existing geometry and never add a
    /// model-tree row, so the count signal is always <c>0</c> (declared, not measured).</summary>
    public const string OutputShape =
        "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }";

    /// <summary>
    /// Error types the family can put in front of the agent. Note
    /// <c>PRECONDITION_FAILED</c> is a fixable input the caller supplied badly (a missing/stale <c>segmentPid</c> or
    /// an unresolvable sketch) — retry once the identifier is corrected. Only <c>VALIDATION_FAILED</c> is a business
    /// rule that retrying the same call cannot clear (out-of-range parameter, a no-op transform).
    /// </summary>
    public static readonly IReadOnlyList<ErrorTypeSpec> ErrorTypes =
    [
        new(
            "PRECONDITION_FAILED",
            "The sketch target is missing or unresolvable: no sketchName/sketchPid was sent, the name does not exist, or the segmentPids are stale.",
            "Send sketchName (list_features) or sketchPid, plus fresh segments[].pid from get_sketch_introspection, then retry. Never resend stale PIDs."),

        new(
            "VALIDATION_FAILED",
            "Parameter out of range or a no-op transform. NOT a missing identifier — that is PRECONDITION_FAILED and is worth retrying once the identifier is supplied.",
            "Relay to the user and fix the parameter; do not retry unchanged."),

        new(
            "SILENT_FAILURE",
            "Ran but geometry did not change — a clean no-op, nothing half-applied.",
            "Params did not apply (dest==source, or entities are not a valid chain). Re-read with get_sketch_introspection and confirm the edit would move geometry before retrying."),

        new(
            "ERROR",
            "A COM call threw; the sketch-edit session was aborted, so the sketch is unchanged.",
            "Report it; an identical throw will not clear on retry.")
    ];
}
