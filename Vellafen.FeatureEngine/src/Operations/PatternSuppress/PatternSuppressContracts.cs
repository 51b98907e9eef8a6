using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.PatternSuppress;

/// <summary>
/// Native MCP tool contracts for the Pattern Suppress family.
/// </summary>
public static class PatternSuppressContracts
{
    /// <summary>
    /// Contract for <c>suppress_pattern_instance</c> — native MCP tool for editing
    /// the instance suppression set of a circular or linear pattern.
    /// </summary>
    public static readonly NativeToolContract SuppressPatternInstance = new()
    {
        UseWhen =
            "Use after creating a pattern to skip specific instances " +
            "of it, or with unsuppress=true to re-enable instances skipped earlier.",

        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = ["featureName"],
        EntityResolutionHint =
            "• Use featureName from the create_circular_pattern or create_linear_pattern result.\n" +
            "• If unknown, call list_features to discover pattern feature names (look for 'CirPattern*' or 'LPattern*').",
        StaticPreconditions = [
            "featureName must be an existing circular or linear pattern feature."
        ],

        Guarantees =
        [
            "The specified instances are skipped in the pattern rebuild immediately.",
            "featureName in the response is the same pattern feature that was edited.",
            "Existing suppressions from prior calls are preserved when adding new ones.",
        ],

        OutputShape =
            "{ success: bool, featureName: string, featureCountDelta: int, " +
            "warnings: string[], durationMs: int }",

        ErrorTypes =
        [
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "featureName empty, instanceNumbers empty, or 0/negative instance index",
                "Relay userFacingMessage to user. Retry with corrected fields."),
            new ErrorTypeSpec("ERROR",
                "Feature not found, feature is not a pattern type, or ModifyDefinition returned false",
                "If the feature name is wrong, call list_features and retry with the correct name. If the feature is a Cut-Extrude, delete it and rebuild the ring as a pattern, then retry."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "ModifyDefinition succeeded but the pattern's skipped-instance set did not change",
                "Relay userFacingMessage. Confirm the instance numbers against the pattern's real instance count, then retry."),
            new ErrorTypeSpec("ERROR",
                "Unexpected COM exception",
                "Report to user."),
        ],

        Composition =
            "Typical usage: create_circular_pattern → suppress_pattern_instance. " +
            "create_bolt_circle's simple path emits ONE Cut-Extrude holding N holes and has no " +
            "instances to skip, so build any ring that needs a hole omitted as " +
            "create_hole_wizard + create_circular_pattern from the start.",

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                featureName = new
                {
                    type = "string",
                    description = "Name of the pattern feature to edit (e.g. \"CirPattern1\")."
                },
                instanceNumbers = new
                {
                    type = "array",
                    items = new { type = "integer" },
                    description = "1-based instance numbers, at least one positive integer. Instance 1 = seed, instance 2 = first copy. " +
                                  "Example: [3] targets the 3rd instance."
                },
                unsuppress = new
                {
                    type = "boolean",
                    description = "False (default) = suppress the specified instances. True = re-enable (unsuppress) them."
                },
                componentPath = new
                {
                    type = "string",
                    description = "Optional. Component instance name in an assembly (e.g. \"Shaft-1\"). Required when the active document is an Assembly."
                }
            },
            required = new[] { "featureName", "instanceNumbers" }
        }
    };
}
