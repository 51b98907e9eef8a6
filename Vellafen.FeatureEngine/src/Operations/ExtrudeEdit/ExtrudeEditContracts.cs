/*
 * Declares the caller-facing contract for editing an existing Boss-Extrude or Cut-Extrude in
 * place: its depth, end condition, Direction 2 depth or direction flip. The one static
 * NativeToolContract combines identity rules, preconditions, guarantees, two error categories with
 * recovery advice, routing hints and an anonymous-object input schema. The schema's direction enum
 * is read from ExtrudeDirectionVocabulary.Accepted. That list holds the same eleven tokens that
 * ExtrudeDirectionVocabulary.Read maps to true or false, so every offered value parses. Read also
 * lowercases and trims its input first, so it accepts case and whitespace variants that the enum
 * does not list.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.ExtrudeEdit;

/// <summary>
/// The edit-existing-extrude tool contract.
/// </summary>
public static class ExtrudeEditContracts
{
    /// <summary>
    /// The feature is found by featureName alone. DocType is null and RequiresSelection is false,
    /// so no selection step comes first. Only featureName is required. Absolute depthMm and
    /// relative deltaMm depend on the feature being Blind or Mid Plane, and the schema lets
    /// endCondition be sent in the same call to switch first. Proportional fields use neutral
    /// values: 0, or 1 for scaleBy, counts as unused just like null or absent. For example,
    /// increaseByPercent 20 on a 20 mm depth describes 24 mm. On Mid Plane, depthMm 10 is the total
    /// thickness, which is 5 mm on each side.
    /// </summary>
    public static readonly NativeToolContract EditExtrude = new()
    {
        HonoursUnitHint = true,
        UseWhen =
            "Edit an existing Boss-Extrude or Cut-Extrude in place: its depth (absolute, relative or " +
            "proportional), its end condition, its Direction 2 depth, or its direction flip.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = ["featureName"],
        EntityResolutionHint =
            "• Resolves by feature name only — never call get_selection before this tool.\n" +
            "• 'shaft length' / 'tube length' / 'part length' with no feature name: " +
            "list_component_features(componentName=...) for the Boss-Extrude features, then " +
            "get_component_feature_details on each and take the one with the LARGEST depth.",
        StaticPreconditions =
        [
            "Absolute (depthMm) and relative (deltaMm) depth changes require the feature's current end " +
            "condition to be Blind or Mid Plane.",
        ],
        Guarantees =
        [
            "Depth is updated in-place via ModifyDefinition. No new feature is created.",
            "EditRebuild3 runs automatically after ModifyDefinition. Do not call rebuild separately.",
            "userFacingMessage includes feature kind, before/after values (both directions when D2 is set), " +
            "and component name when relevant.",
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: 0, " +
                      "userFacingMessage: string (e.g. \"Boss-Extrude **Boss-Extrude1** depth changed: 20 mm → 35 mm.\"), " +
                      "durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "featureName missing; no depth/delta/flip/endCondition supplied; delta would result in depth ≤ 0; " +
                "end condition is not Blind or Mid Plane; unrecognised endCondition string; " +
                "assembly doc without componentPath; componentPath not found",
                "Read userFacingMessage — it gives the corrective action. For end condition mismatch: " +
                "add endCondition='blind' to the same call. Retry once with corrections; then relay to user and stop."),
            new ErrorTypeSpec("ERROR",
                "Feature name not found (wrong name); feature is not an extrude (wrong type); ModifyDefinition returned false (geometry conflict); component suppressed or unresolved",
                "If userFacingMessage includes 'Did you mean', retry ONCE with that name. Otherwise call list_features() or list_component_features()."),
        },
        UsageNotes =
        [
            "A change stated relative to what is there now (deeper, taller, a percentage, halved) goes in the delta " +
            "or percent field. Never read the depth and compute the new one yourself.",
        ],
        RoutingHints =
        [
            "Nothing is in the tree yet — only a sketch or a face is staged → the request is to CREATE, so " +
            "create_cut_extrude or create_boss_extrude.",
            "A fillet radius → edit_fillet. A sketch dimension → set_dimension.",
        ],
        InputSchema = new
        {
            type = "object",
            description =
                "endCondition can be combined with depthMm to switch to Blind AND set a new depth in one call. " +
                "Send at most one proportional field (increaseByPercent, reduceByPercent, percentDelta, scaleBy), " +
                "never alongside depthMm; 0 (1 for scaleBy), null and absent all count as unused.",
            properties = new
            {
                featureName = new { type = "string", description = "Name of the Boss-Extrude or Cut-Extrude feature (e.g. 'Boss-Extrude1'). Case-insensitive. Use list_features() or list_component_features() to discover names." },
                depthMm = new { type = "number", description = "New absolute depth for Direction 1 in MILLIMETRES (e.g. 35 for 35 mm). Must be > 0. On a Mid Plane feature this is the TOTAL thickness — SolidWorks splits it symmetrically about the sketch plane, so pass the finished thickness, never double it." },
                deltaMm = new { type = "number", description = "Signed relative change in MILLIMETRES (e.g. +10 to add 10 mm, -5 to subtract 5 mm). Executor reads the current depth and adds this value. Use for 'make the boss taller by 10 mm' or 'deepen by 5 mm'. Signed aliases: changeBy, byMm, changeMm, addMm. 'increaseBy' and 'decreaseBy' are magnitude-only — they always add and always subtract, so send a positive number and pick the field that matches the intent." },
                increaseByPercent = new { type = "number", description = "Proportional: grow the current depth by N percent (20 = 20% taller). Resolved against the depth the executor reads from the feature — no prior read needed." },
                reduceByPercent   = new { type = "number", description = "Proportional: shrink the current depth by N percent (10 = 10% shallower)." },
                percentDelta      = new { type = "number", description = "Proportional: signed percent change (-10 = 10% shallower, +20 = 20% taller)." },
                scaleBy           = new { type = "number", description = "Proportional: multiplier applied to the current depth (0.5 = half, 2 = double)." },
                depth2Mm = new { type = "number", description = "Absolute depth for Direction 2 in MILLIMETRES. Enables Direction 2 automatically if the feature only had one; Direction 2 requires end condition Blind. Pass alongside depthMm to update both directions in one call." },
                componentPath = new { type = "string", description = "Optional. Component instance name in an assembly (e.g. 'Crank Shaft final-1'). Required when the active document is an Assembly. Use list_components() to discover names." },
                direction = new
                {
                    type = "string",
                    @enum = ExtrudeDirectionVocabulary.Accepted,
                    description = "Optional. Which direction to target for absolute/delta depth: 'forward'/'d1' (default, Direction 1) or 'backward'/'d2' (Direction 2). A value outside this list is REFUSED, never read as Direction 1. Prefer depth2Mm for bidirectional updates.",
                },
                endCondition = new
                {
                    type = "string",
                    @enum = new[] { "blind", "throughAll", "midPlane" },
                    description =
                        "Change the feature's end condition. 'blind' is a fixed depth (send depthMm with it), " +
                        "'throughAll' cuts or grows through the entire body and ignores depthMm, " +
                        "'midPlane' is symmetric about the sketch plane.",
                },
                flipDirection = new { type = "boolean", description = "Set to true to toggle the Direction 1 reversal flag. No depth field needed. Works on all end conditions." },
            },
            required = new[] { "featureName" },
        },
    };
}
