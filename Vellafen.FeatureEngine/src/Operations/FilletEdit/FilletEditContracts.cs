/*
 * Declares the one static contract for the edit_fillet tool. It is plain data that tells a calling
 * agent when to use the tool, how to name the target fillet, what input to send and how to react
 * to each error type. Nothing here runs. FilletEditInputNormalizer and FilletEditExecutor enforce
 * the rules it describes, including millimetre radii, a single relative field, the 1 m upper limit
 * and returning the edited name in the response.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// A static class with no instance state, so the contract is read directly as
/// FilletEditContracts.EditFillet. FilletEditFeatureTool.Contract returns this same object, so an
/// edit here changes what every caller of the tool is told.
/// </summary>
public static class FilletEditContracts
{
    /// <summary>
    /// DocType is left null while the executor's CheckPreconditions does its own part-or-assembly
    /// check. Only featureName is required in the schema because a relative field can replace the
    /// radius. PRECONDITION_FAILED matches the normalizer's refusals (missing name or radius,
    /// non-positive, above 1 m) and the executor's refusal of an unresolvable relative change.
    /// VALIDATION_FAILED matches ValidateSpec's blank-name check and the normalizer's conflict
    /// refusals. The two ERROR entries match the not-found or non-fillet paths and a false Commit.
    /// </summary>
    public static readonly NativeToolContract EditFillet = new()
    {
        UseWhen =
            "Change the radius of an existing fillet feature, identified by name. "
          + "Works in Part and Assembly documents.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = new[] { "featureName" },
        EntityResolutionHint =
            "• User names the fillet (e.g. \"Fillet2\", \"fillet 2\", \"the 3 mm fillet\") → pass that name as featureName. Do NOT call get_selection first.\n"
          + "• User refers to \"this fillet\" / a selected edge → call get_selection or list_features(typeFilter=\"fillet\") first, then pass the resolved name.",
        StaticPreconditions = new[]
        {
            "Feature must be a constant-radius fillet (ISimpleFilletFeatureData2). Variable-radius "
          + "fillets are not supported.",
        },
        Guarantees = new[]
        {
            "Radius is updated in-place via ModifyDefinition. No new feature is created.",
            "featureName in the response is the same name that was edited.",
        },
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, warnings: string[], durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "featureName missing, or radius missing/non-positive, or value implausibly large (>1 m)",
                "Re-issue the call ONCE using the canonical fields shown in userFacingMessage. "
              + "If still failing, relay to user. Stop."),
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "featureName is empty after normalization",
                "Relay userFacingMessage to user. Stop."),
            new ErrorTypeSpec(
                "ERROR",
                "Feature not found → wrong name, or feature is not a constant-radius fillet",
                "Report to user. If userFacingMessage suggests a near-match name (e.g. \"Did you mean 'Fillet2'?\"), retry ONCE with that name."),
            new ErrorTypeSpec(
                "ERROR",
                "ModifyDefinition returned false or unexpected COM exception",
                "Report to user."),
        },
        UsageNotes = new[] { "Use the host MutationReceipt, not raw tool success, as completion authority." },
        RoutingHints = new[]
        {
            "Two or more fillets, or a set whose names are not known yet → "
              + "edit_fillet_batch.",
            "A few already-named violators (≤ ~4) across components → edit_fillet once "
              + "each, rather than an edit_fillet_batch maxRadiusMm sweep that re-reads "
              + "every part.",
            "The target is named, so get_selection adds nothing — call this directly.",
        },
        InputSchema = new
        {
            type = "object",
            description =
                "Give the radius at most one way: radius or radiusMm (identical, MILLIMETRES), "
              + "a metre alias (radiusM / radius_m / radiusMeters, e.g. radiusM=0.015 == radius=15), "
              + "or exactly one relative field (reduceByPercent, increaseByPercent, percentDelta, scaleBy, deltaMm). "
              + "A relative field is resolved by the executor against this fillet's CURRENT radius — "
              + "never pre-compute the target, and never send a relative field together with radius/radiusMm "
              + "or a metre alias. 0 (1 for scaleBy), null, and absent all count as unused.",
            properties = new
            {
                featureName = new { type = "string", description = "Feature name from the part feature tree (e.g. \"Fillet2\"). Case-insensitive; typos get a 'did you mean' hint." },
                radius = new { type = "number", description = "New fillet radius in MILLIMETRES (e.g. 15 for 15 mm) — a bare number is mm, the same convention as every other tool. Must be > 0." },
                radiusMm = new { type = "number", description = "Alternate radius input in MILLIMETRES (e.g. 15 for 15 mm)." },
                reduceByPercent = new { type = "number", description = "Shrink this fillet's radius by this percent (10 = 10% smaller)." },
                increaseByPercent = new { type = "number", description = "Grow this fillet's radius by this percent (50 = 50% larger)." },
                percentDelta = new { type = "number", description = "Signed percent change (-10 = 10% smaller, +20 = 20% larger)." },
                scaleBy = new { type = "number", description = "Multiplier applied to the current radius (0.5 = half)." },
                deltaMm = new { type = "number", description = "Signed MILLIMETRE offset added to the current radius (-2 = 2 mm smaller)." },
                componentPath = new { type = "string", description = "Component instance name in an assembly (e.g. 'Shaft-1'). Required when the active document is an Assembly. Use list_components() to discover names." },
            },
            required = new[] { "featureName" },
        },
    };
}
