/*
 * Declares, as static data, the tool contract for editing an existing circular or linear pattern.
 * It covers when a planner should pick the tool, how the target feature is identified, the
 * preconditions and guarantees it advertises, the result shape, and the error categories with
 * recovery advice, plus the JSON input schema. Nothing here performs the edit. The schema requires
 * only featureName, so the rule that at least one change field must be sent exists only in the
 * precondition text and is not enforced by the schema.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.PatternEdit;

/// <summary>
/// Holds no state besides the one contract field, which every reader shares. The field reference is
/// readonly and initialised before first use, but whether the contract's own members can change
/// afterwards is up to NativeToolContract, not this class.
/// </summary>
public static class PatternEditContracts
{
    /// <summary>
    /// Identity rests on featureName alone: componentPath appears only in the resolution hint and
    /// preconditions, not in EntityIdentityFields. Input fields split by pattern kind:
    /// spacingAngleDeg and equalSpacing are circular-only, and spacingMm, instances2, spacing2Mm
    /// and reverseDirection2 are linear-only. Two fields serve both kinds: reverseDirection, and
    /// instances, which means the total including the seed on a circular pattern but the
    /// direction-1 count on a linear one. skipInstances replaces the whole skip set, so [] clears
    /// it; to drop one hole, the composition text points to suppress_pattern_instance instead.
    /// </summary>
    public static readonly NativeToolContract EditPattern = new()
    {
        UseWhen =
            "Change an EXISTING circular or linear pattern: instance count, spacing, "
            + "direction, or which instances are skipped. 'make that bolt circle six holes "
            + "instead of four', 'space the rib pattern 30 mm apart', 'flip the pattern the "
            + "other way'. A pattern's instance count is not a dimension, so set_dimension "
            + "cannot reach it. NOT for creating one — that is create_circular_pattern / "
            + "create_linear_pattern.",
        HonoursUnitHint = true,
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = ["featureName"],
        EntityResolutionHint =
            "• Take featureName from list_features(typeFilter=\"pattern\") or from the "
            + "create_*_pattern result (e.g. 'CirPattern1', 'LPattern1').\n"
            + "• In an assembly also pass componentPath — never ask the user for it.",
        StaticPreconditions =
        [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm).",
            "featureName must name an existing 'CirPattern' (circular) or 'LPattern' (linear) feature.",
            "At least one of instances / spacingMm / spacingAngleDeg / equalSpacing / "
                + "reverseDirection / instances2 / spacing2Mm / reverseDirection2 / skipInstances "
                + "must be supplied.",
            "spacingAngleDeg applies to a circular pattern, spacingMm to a linear one; the "
                + "wrong one is refused.",
            "In assembly context, componentPath is required.",
        ],
        Guarantees =
        [
            "Only the fields you send are written; everything else keeps the value the "
                + "pattern already had.",
            "The new instance count and spacing are read back off the feature after the "
                + "rebuild; an instance that does not solve is reported as a failure, not a success.",
            "A refused or unverified edit restores the pattern's prior count, spacing and direction.",
        ],
        OutputShape =
            "{ success: bool, featureName: string, featureCountDelta: 0, "
            + "details: { requestedInstances, patternedInstances, solvedInstances, skippedInstances, "
            + "spacingAngleDeg | d1SpacingMm, d2SpacingMm }, userFacingMessage: string, durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec("VALIDATION_FAILED",
                "Nothing to change, an instance count below 1, a spacing that is not positive, a "
                + "1-based skip index below 1, or an angle sent to a linear pattern (or a distance "
                + "to a circular one).",
                "Read userFacingMessage — it names the field. Retry with the field that matches "
                + "the pattern kind."),
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "Feature not found, not a pattern feature, or skipInstances beyond the instance count.",
                "Call list_features(typeFilter=\"pattern\") to confirm the name and the current "
                + "count, then retry."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "SolidWorks accepted the write but the pattern solved fewer instances than requested, "
                + "or the spacing read back differs from the one asked for.",
                "Measure the body with get_body_topology: count times spacing must stay on the "
                + "material. Retry with a count or spacing that fits."),
            new ErrorTypeSpec("ERROR",
                "ModifyDefinition returned false, or a COM exception while reading or writing the "
                + "definition.",
                "The pattern is unchanged. Retry with a smaller count or spacing."),
        ],
        Composition =
            "list_features(typeFilter=\"pattern\") → edit_pattern. To remove one hole from a ring "
            + "without changing the count, use suppress_pattern_instance.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                featureName = new { type = "string", description =
                    "Pattern feature to change, e.g. \"CirPattern1\" or \"LPattern1\"." },
                instances = new { type = "integer", description =
                    "New total instance count including the seed (circular), or direction-1 count "
                    + "(linear)." },
                spacingAngleDeg = new { type = "number", description =
                    "CIRCULAR only. Step angle in degrees between instances. Turns equal spacing off." },
                equalSpacing = new { type = "boolean", description =
                    "CIRCULAR only. True spreads the instances evenly over 360°, deriving the step "
                    + "from the count." },
                spacingMm = new { type = "number", description =
                    "LINEAR only. Direction-1 spacing in millimetres." },
                reverseDirection = new { type = "boolean", description = "Flip direction 1 to the "
                    + "other side of the seed." },
                instances2 = new { type = "integer", description =
                    "LINEAR only. Direction-2 instance count; 1 collapses the pattern to a single row." },
                spacing2Mm = new { type = "number", description =
                    "LINEAR only. Direction-2 spacing in millimetres." },
                reverseDirection2 = new { type = "boolean", description = "LINEAR only. Flip direction 2." },
                skipInstances = new { type = "array", items = new { type = "integer" }, description =
                    "1-based instance numbers to leave out; replaces the pattern's skip set. An empty "
                    + "array puts every skipped instance back." },
                componentPath = new { type = "string", description =
                    "Component instance name when the active document is an Assembly (e.g. \"Cover-1\")." }
            },
            required = new[] { "featureName" }
        }
    };
}
