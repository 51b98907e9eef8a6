/*
 * Declares the agent-facing contract for resizing, deepening or re-terminating an existing Hole
 * Wizard feature as one static NativeToolContract value, and holds no logic. The contract is data
 * only: free text that steers a caller towards this tool, then preconditions, guarantees, error
 * types with recovery advice, routing hints away from other tools, and an anonymous object shaped
 * like a JSON schema for the arguments. Its guarantees describe success by measuring the hole
 * after the rebuild. That matches the before/after measurement judged by HoleEditAcceptance and
 * the per-family diameter members listed in HoleDiameterMembers.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.HoleWizardEdit;

/// <summary>
/// Has no methods. Its only member is the EditHoleWizard field, which is set once by its static
/// initializer when the class is first used and is then read by whatever consumes contracts.
/// </summary>
public static class HoleWizardEditContracts
{
    /// <summary>
    /// The target is named by featureName alone, in PrimaryEntityField, EntityIdentityFields and
    /// the schema's one required property; featurePid only breaks a name tie and bindingToken is
    /// optional. The schema itself does not demand a change field, so "at least one change field"
    /// is stated only as a precondition. The relative fields are worked through against the hole's
    /// measured bore. On a 6 mm bore, increaseByPercent=50 gives 9 mm, reduceByPercent=10 gives 5.4
    /// mm, scaleBy=0.5 gives 3 mm and deltaMm=2 gives 8 mm. A value of 0 (or 1 for scaleBy) counts
    /// as unset, and a relative field outranks diameterMm.
    /// </summary>
    public static readonly NativeToolContract EditHoleWizard = new()
    {
        HonoursUnitHint = true,
        UseWhen =
            "Edit an EXISTING Hole Wizard hole in place — standard size (M6→M8), diameter, depth, or end condition. " +
            "Use when the user wants to change a hole that already exists as a Hole Wizard feature (type 'HoleWzd'): resize it, deepen it, or make it through-all. " +
            "A PERCENTAGE or relative resize ('50% bigger', 'half the diameter', '2 mm wider') is native here — send increaseByPercent / reduceByPercent / scaleBy / deltaMm and the executor measures this hole's own diameter and resolves the target. Never read the diameter first and compute it yourself. " +
            "For plain cut-extrude holes use set_hole_diameter/edit_extrude; for creating NEW holes use create_hole_wizard.",
        DocType = null,
        RequiresSelection = false,
        // The not-found error lists every HoleWzd feature, so don't pre-enumerate the catalog in the hint.
        PrimaryEntityField = "featureName",
        EntityIdentityFields = new[] { "featureName" },
        EntityResolutionHint =
            "• Call list_features() — Hole Wizard features have type 'HoleWzd' (names like 'M6 Tapped Hole1').\n" +
            "• In an assembly, also pass componentPath (list_components()).\n" +
            "• 'increase the hole sizes by 50%' → one call per hole with increaseByPercent=50 (no prior read).\n" +
            "• 'half the diameter' → scaleBy=0.5. '2 mm wider' → deltaMm=2. '10% smaller' → reduceByPercent=10.",
        StaticPreconditions = new[]
        {
            "featureName must name an existing Hole Wizard feature (type 'HoleWzd'); the not-found error lists the part's hole features.",
            "At least one change field: size, diameterMm, depthMm, endCondition, or a relative resize.",
            "Relative mode (instead of diameterMm): increaseByPercent / reduceByPercent / scaleBy / percentDelta / deltaMm. The target is resolved against THIS hole's measured bore diameter, so the same call works on holes of differing sizes. A relative field takes precedence over diameterMm. Send exactly one; 0 (1 for scaleBy), null, and absent all count as unused.",
            "STANDARD holes (taps, counterbores) are sized from a Toolbox row, so 'size' is the field that moves them. A diameterMm or relative write is still attempted first, across every diameter member the hole's family exposes, and is reported by what the geometry measures afterwards.",
            "Assembly context: componentPath is required (the hole lives in a component part)."
        },
        Guarantees = new[]
        {
            "The feature is edited IN PLACE via ModifyDefinition — no new feature, featureCountDelta: 0.",
            "A diameter change is written to every diameter member the hole exposes (tap-drill, minor/major/thread for taps; counterbore, counterdrill and countersink recesses) until the geometry moves.",
            "Success is decided by MEASURING the hole's cylindrical face after the rebuild, not by re-reading the member that was written. A hole that still measures its old diameter reports SILENT_FAILURE and names every member that was tried.",
            "Every recess the hole carries is rescaled by the same factor as the bore and CHECKED after the rebuild. If the bore grew but a counterbore/countersink did not follow, the call reports SILENT_FAILURE with each recess's before → after value — it is never reported as success.",
            "A rejected ModifyDefinition leaves the hole unchanged."
        },
        OutputShape =
            "{ success: bool, featureName: string, featureCountDelta: 0, userFacingMessage: string (e.g. \"Edited Hole Wizard feature **M6 Tapped Hole1**: size → M8.\") }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "featureName missing/not found (message lists available hole features); nothing to change; implausible diameter/depth; unknown endCondition; missing componentPath in assembly",
                "Read userFacingMessage, fix the named field, retry once. Use list_features to discover hole names."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "Every write committed but the measured bore did not reach the requested diameter, OR the bore moved and a counterbore/countersink recess did not follow it (message names the members tried and every measurement)",
                "Relay the measurement. For a Toolbox-sized hole try 'size' next; do NOT retry the same arguments."),
            new ErrorTypeSpec("VERIFICATION_INDETERMINATE",
                "The edit committed but no cylindrical face could be measured afterwards",
                "Report the change as unconfirmed and verify with get_feature_dimensions before building on it."),
            new ErrorTypeSpec("ERROR",
                "AccessSelections/ModifyDefinition failure or COM exception",
                "Report to user. Do NOT fall back to emit_solidworks_macro — the definition edit is the only safe path."),
        },
        UsageNotes =
        [
            "size='M8' is the right lever for tapped/standard holes; diameterMm or size for Hole Wizard Hole (Simple/swWzdHole) drill holes.",
            "A relative resize needs no prior read: edit_hole_wizard(featureName='...', increaseByPercent=50).",
            "depthMm implies endCondition='blind'; pass endCondition='through_all' to pierce everything.",
            "Verify with get_feature_dimensions or find_holes afterwards when the change feeds later steps.",
            "A percentage resize is native: pass increaseByPercent / reduceByPercent / scaleBy per hole. Never refuse one, and never pre-compute the target diameter.",
        ],
        RoutingHints =
        [
            "A plain or circular-patterned CUT hole is not a Hole Wizard feature → set_hole_diameter on its seed.",
            "No existing target feature — the request is to ADD a hole → create_hole_wizard.",
        ],
        Composition =
            """
            Typical flow:
              1. list_features() → find the 'HoleWzd' feature name.
              2. edit_hole_wizard(featureName='M6 Tapped Hole1', size='M8').
              3. [ANSWER].
            """,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                featureName = new { type = "string", description = "Exact Hole Wizard feature name from list_features (type 'HoleWzd'), e.g. 'M6 Tapped Hole1'." },
                size = new { type = "string", description = "New standard size callout (e.g. 'M8', 'M10x1.5'). The right lever for tapped/standard holes." },
                diameterMm = new { type = "number", description = "New hole diameter in MILLIMETRES. For Simple drilled holes; standard holes derive diameter from 'size'." },
                increaseByPercent = new { type = "number", description = "Grow this hole's measured diameter by N percent (50 = 50% bigger). Resolved against the hole's own bore — no prior read needed." },
                reduceByPercent = new { type = "number", description = "Shrink this hole's measured diameter by N percent (10 = 10% smaller)." },
                scaleBy = new { type = "number", description = "Multiply this hole's measured diameter by this factor (0.5 = half, 2 = double)." },
                deltaMm = new { type = "number", description = "Add this many MILLIMETRES to the hole's measured diameter; negative shrinks it." },
                depthMm = new { type = "number", description = "New hole depth in MILLIMETRES (implies a blind end condition)." },
                endCondition = new { type = "string", description = "'blind' (with depthMm) or 'through_all'." },
                componentPath = new { type = "string", description = "Assembly only: full component instance path holding the hole (from list_components)." },
                featurePid = new { type = "string", description = "Optional. Persistent id of the FEATURE, used only to break a name tie: send it with featureName when a previous call refused with TARGET_AMBIGUOUS, copying the featurePid of the candidate you meant from that result's `candidates`." },
                bindingToken = new { type = "object", description = "Optional durable target from a prior probe/dispatch; revalidated immediately before editing." },
            },
            required = new[] { "featureName" },
        },
    };
}
