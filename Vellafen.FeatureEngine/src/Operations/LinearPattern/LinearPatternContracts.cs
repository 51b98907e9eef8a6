/*
 * Declares the static contract for the create_linear_pattern tool. It is a single
 * NativeToolContract value that holds the routing text, preconditions, guarantees, error codes,
 * usage notes and JSON input schema describing the tool to its caller. Nothing here runs
 * SolidWorks: the tool adapter returns this value as its Contract, and LinearPatternExecutor
 * enforces the numeric rules it states. The schema lists twelve properties but requires only four.
 * The second-direction fields and componentPath are optional at schema level and are checked by
 * the executor only for grids or through its assembly component-path precondition.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;
using SwDocType = SolidWorks.Interop.swconst.swDocumentTypes_e;

namespace Vellafen.FeatureEngine.Operations.LinearPattern;

/// <summary>
/// This class only holds the contract. Because it is static, the value is built once and shared by
/// every reader. The strings here are text for the contract's consumer and do not change behaviour.
/// Tightening a limit such as totalInstances1 ≥ 2 or spacingMm1 &gt; 0 therefore has no effect
/// unless the matching check in LinearPatternExecutor.ValidateSpec and CheckPreconditions changes
/// with it, and the reverse also holds.
/// </summary>
public static class LinearPatternContracts
{
    /// <summary>
    /// Keep this prose in step with the executor. ValidateSpec rejects an empty seedFeatureName or
    /// direction1, totalInstances1 below 2, and non-positive or non-finite spacings.
    /// CheckPreconditions adds totalInstances2 ≥ 1 for grids. RequiresSelection is false and the
    /// executor makes its own selections from the names given. requestedInstances in OutputShape is
    /// totalInstances1 for a row, or the product of both counts for a grid, e.g. 4 × 3 = 12.
    /// PrimaryEntityField and EntityIdentityFields both point at seedFeatureName.
    /// </summary>
    public static readonly NativeToolContract CreateLinearPattern = new()
    {
        UseWhen = "Use when the user asks to repeat a feature multiple times in a line or grid (linear pattern). "
            + "Requires a seed feature name and a direction reference (axis, standard plane, edge, or 'X'/'Y'/'Z'). "
            + "In Assembly context: also pass componentPath from list_components or get_selection. "
            + "For 1D: direction1, totalInstances1, spacingMm1. "
            + "For 2D grid: bidir=true + direction2.",
        DocType                 = null,  // executor handles all doc types
        RequiresSelection       = false,
        PrimaryEntityField      = "seedFeatureName",
        EntityIdentityFields    = ["seedFeatureName"],
        SelectionRequirement    = "The seed feature name and a direction reference",
        StaticPreconditions     =
        [
            "seedFeatureName must be an existing feature (use list_component_features in assembly, or list_features in part).",
            "direction1: pass 'X', 'Y', or 'Z' for standard axes — ALWAYS works, including in assembly edit-part mode. Do NOT call list_features(typeFilter='axis') first (default axes are never listed). Alternatives: 'Right Plane' (≈X), 'Top Plane' (≈Y), 'Front Plane' (≈Z), or a named edge.",
            "Assembly: componentPath is REQUIRED (e.g. 'Crank Shaft final-1' from get_selection componentName).",
            "totalInstances1 ≥ 2 (includes seed). spacingMm1 > 0 (mm).",
            "For 2D grid: bidir=true, direction2, totalInstances2 ≥ 1, spacingMm2 > 0.",
        ],
        Guarantees              =
        [
            "New linear pattern feature (LPattern1, LPattern2, …) appears in tree immediately.",
            "featureName is returned for chaining.",
            "patternedInstances and skippedInstances are read back from the pattern feature's own definition after the rebuild. SolidWorks exposes no count of instances that FAILED to solve — only the total and its skipped-item list — so solvedInstances is total minus skipped, and a pattern short of the requested count fails and is reverted. When the definition cannot be read the result carries an UNVERIFIED warning instead. This is a readback of the feature, not an independent measurement of the geometry: confirm placement with get_body_topology when where the instances landed matters.",
        ],
        OutputShape             = "{ success: bool, featureName: string, featureCountDelta: int, requestedInstances: int, patternedInstances: int, warnings: string[], durationMs: int }",
        ErrorTypes              =
        [
            new("PRECONDITION_FAILED", "Required input is missing or invalid.",
                "Relay userFacingMessage to user. Stop."),
            new("SILENT_FAILURE", "Either FeatureLinearPattern4 returned null, or it created the feature but only patternedInstances of requestedInstances put the seed's geometry on the body at their instance transform. Common causes of a null: (1) direction reference and seed feature are incompatible (e.g. patterning along an axis perpendicular to the allowed direction), (2) stale feature name (feature was renamed).",
                "Compare patternedInstances with requestedInstances, then retry with a direction, spacing, or count that keeps every instance on solid geometry. Verify direction and seedFeatureName with list_features."),
            new("ERROR", "Unexpected COM exception from FeatureLinearPattern4.",
                "Report to user."),
        ],
        UsageNotes              =
        [
            "DIRECTION (always works — no list_features needed): direction1='X'|'Y'|'Z', OR standard planes 'Right Plane'|'Top Plane'|'Front Plane'. SolidWorks Y-up: X=right, Y=up, Z=front. Executor auto-creates a Reference Axis from default planes if bare axis names fail (common in assembly edit-part).",
            "ASSEMBLY: pass componentPath='<instance name>' from get_selection items[0].componentName or list_components. Use list_component_features(componentName=...) for seedFeatureName — NOT list_features on the assembly.",
            "totalInstances1 includes the seed (5 → seed + 4 copies). spacingMm1 is in millimetres.",
            "2D grid: bidir=true, direction1='X', direction2='Y', totalInstances1/2, spacingMm1/2. A complete direction 2 (direction2 + totalInstances2/spacingMm2) turns the grid on by itself; pass bidir=false to force a 1D row.",
            "UNIFORM PITCH ONLY: spacingMm1/spacingMm2 are ONE pitch per direction — a linear pattern feature cannot hold two different spacings. For '4 instances at 10 mm then 20 mm', build one create_linear_pattern per uniform run, or place the instances explicitly (create_sketch at the stated positions → create_cut_extrude) and say in your answer that the result is not one parametric pattern feature.",
        ],
        Composition             =
            "Assembly hole + row: create_hole_wizard(facePid, componentPath) → create_linear_pattern(seedFeatureName=holeName, componentPath=same, direction1='X', totalInstances1=5, spacingMm1=40). " +
            "Part bolt row: create_hole_wizard → create_linear_pattern with direction1='X'.",
        RoutingHints            =
        [
            "Repeating a feature in a line or grid → create_linear_pattern; create the seed first, e.g. with create_hole_wizard.",
            "Holes arranged in a CIRCLE or RING → create_bolt_circle.",
            "Do NOT call list_features(typeFilter='axis') — pass 'X'/'Y'/'Z' or a standard plane.",
        ],
        InputSchema             = new ToolInputSchema(
            Type: "object",
            Properties: new()
            {
                ["seedFeatureName"]  = new("string",  "Feature to pattern (e.g. 'HoleWzd1', 'Cut-Extrude1'). Use featureName from create_hole_wizard or list_features."),
                ["direction1"]       = new("string",  "Direction 1: 'X', 'Y', 'Z' (always works in part + assembly), OR 'Right Plane'/'Top Plane'/'Front Plane', OR named edge. Do NOT call list_features(typeFilter='axis') first."),
                ["totalInstances1"]  = new("integer", "Total instances in Direction 1 including seed (≥ 2). Example: 5 → seed + 4 copies."),
                ["spacingMm1"]       = new("number",  "ONE uniform pitch between instances in Direction 1, in mm. Example: 20 for 20 mm pitch. A pattern cannot hold two different spacings — use one pattern per uniform run."),
                ["reverseDir1"]      = new("boolean", "Reverse Direction 1. Default false."),
                ["bidir"]            = new("boolean", "True for a 2D grid pattern. Requires direction2, totalInstances2, spacingMm2 — supplying those turns the grid on by itself. Pass false to force a 1D row."),
                ["direction2"]       = new("string",  "Direction 2 reference for 2D grids: 'X', 'Y', 'Z', or named axis/edge. Required when bidir=true."),
                ["totalInstances2"]  = new("integer", "Total instances in Direction 2 for 2D grids (≥ 1). Required when bidir=true."),
                ["spacingMm2"]       = new("number",  "Spacing in Direction 2, in mm. Required when bidir=true."),
                ["reverseDir2"]      = new("boolean", "Reverse Direction 2. Default false."),
                ["geometryPattern"]  = new("boolean", "Use geometry pattern (faster, no per-instance feature recompute). Default false."),
                ["componentPath"]    = new("string",  "REQUIRED in Assembly context. Component instance name (e.g. 'Crank Shaft final-1') from get_selection componentName or list_components."),
            },
            Required: ["seedFeatureName", "direction1", "totalInstances1", "spacingMm1"]),
    };
}
