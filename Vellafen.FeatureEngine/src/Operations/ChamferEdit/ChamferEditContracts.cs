/*
 * Declares, as static data, the contract for the edit_chamfer tool. It covers when to choose the
 * tool, how the target chamfer is identified, what the result looks like, which error types can
 * come back with their recovery advice, and the JSON input schema. Everything here is descriptive
 * text and schema. Nothing in this file reads input or touches a model, so the stated guarantees
 * hold only as far as the code that executes the tool keeps them.
 */
using SolidWorks.Interop.swconst;
using Dispatch = Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.ChamferEdit;

/// <summary>
/// Holds no state besides one static readonly contract instance, so it can be read from anywhere
/// without setup.
/// </summary>
public static class ChamferEditContracts
{
    /// <summary>
    /// DocType null and RequiresSelection false mean the contract fixes no document type and asks
    /// for no prior selection. The target is named by featureName, which is both the primary entity
    /// field and the only identity field. The schema's property dictionary uses an ordinal
    /// comparer, so its keys match only with the exact casing written here, while the featureName
    /// description says the name value itself is matched case-insensitively. featureName is the
    /// only required property, although the schema text also demands at least one change. Because 1
    /// counts as unused for scaleBy, scaleBy=1 alone changes nothing.
    /// </summary>
    public static readonly Dispatch.NativeToolContract EditChamfer = new()
    {
        UseWhen = "Change the distance or angle of an EXISTING chamfer feature, identified by its feature name, in a Part or in an assembly component. Creating a chamfer is create_chamfer.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = ["featureName"],
        EntityResolutionHint = "• User names the chamfer (e.g. 'Chamfer2', 'the 2mm chamfer') → pass that name as featureName; no get_selection call is needed.\n• User refers to 'this chamfer' / a selected edge → call get_selection or list_features(typeFilter='chamfer') first, then pass the resolved name.",
        Guarantees =
        [
            "Chamfer parameters are updated in-place via ModifyDefinition. No new feature is created.",
            "Only the fields you pass are changed — omitted fields keep their current values.",
            "featureName in the response is the same name that was edited.",
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new Dispatch.ErrorTypeSpec("PRECONDITION_FAILED",
                "featureName missing, or no values to change provided, or value implausibly large (>1 m), or assembly without componentPath",
                "Re-issue the call with correct field names and values. If featureName is unknown, call list_features(typeFilter='chamfer')."),
            new Dispatch.ErrorTypeSpec("VALIDATION_FAILED",
                "featureName is empty, distanceMm/angleDeg out of range",
                "Relay userFacingMessage to user. Stop."),
            new Dispatch.ErrorTypeSpec("ERROR",
                "Feature not found → wrong name. ModifyDefinition returned false → parameters out of geometric range.",
                "If userFacingMessage contains a near-match name hint, retry ONCE with that name. Otherwise report to user."),
        ],
        UsageNotes =
        [
            "Two or more chamfers: one call each, there is no batch field.",
            "Use the host MutationReceipt, not raw tool success, as completion authority.",
        ],
        InputSchema = new Dispatch.ToolInputSchema(
            "object",
            "Send at least one change: distanceMm, distance2Mm, angleDeg, or exactly one relative field (reduceByPercent, increaseByPercent, percentDelta, scaleBy, deltaMm). A relative field is resolved by the executor against the chamfer's CURRENT distance read from its definition, and D2 scales with D1 on a distance-distance chamfer — never pre-compute the target, and never send a relative field together with distanceMm/distance2Mm. 0 (1 for scaleBy), null, and absent all count as unused.",
            new(StringComparer.Ordinal)
            {
                ["featureName"] = new("string", "Feature name from the part feature tree (e.g. 'Chamfer1'). Case-insensitive. Typos get a 'did you mean' hint."),
                ["distanceMm"] = new("number", "New D1 distance in MILLIMETRES, never metres. Applies to all chamfer types; on a vertex chamfer it sets all three legs. Must be > 0."),
                ["distance2Mm"] = new("number", "New D2 distance in MILLIMETRES for distance-distance chamfers only. Must be > 0."),
                ["angleDeg"] = new("number", "New chamfer angle in DEGREES, never radians, for angle-distance chamfers only. Must be between 1° and 179°."),
                ["reduceByPercent"] = new("number", "Shrink the chamfer distance by this percent (10 = 10% smaller)."),
                ["increaseByPercent"] = new("number", "Grow the chamfer distance by this percent (20 = 20% larger)."),
                ["percentDelta"] = new("number", "Signed percent change (-10 = 10% smaller, +20 = 20% larger)."),
                ["scaleBy"] = new("number", "Multiplier applied to the current distance (0.9 = 10% smaller)."),
                ["deltaMm"] = new("number", "Signed MILLIMETRE offset added to the current distance (-1 = 1 mm smaller)."),
                ["componentPath"] = new("string", "Component instance name in an assembly (e.g. 'Shaft-1'), required for Assembly documents. Read it from list_components() or from get_selection items[0].componentName."),
            },
            ["featureName"]),
    };
}
