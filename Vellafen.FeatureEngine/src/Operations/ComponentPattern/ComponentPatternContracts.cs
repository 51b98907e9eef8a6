/*
 * Declares the single tool contract for create_component_pattern, which
 * ComponentPatternFeatureTool returns as its Contract. The contract says when to use the tool and
 * restricts it to assembly documents. It lists the preconditions on seeds and the reference, the
 * guarantees about counted instances and measured offsets, the output shape, the three error types
 * with their remedies, and the JSON input schema. The schema requires only kind, componentPaths
 * and reference. ComponentPatternInputNormalizer enforces those same three and accepts further
 * alias keys that the schema does not list.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.ComponentPattern;

/// <summary>Assembly component pattern.
///
/// The four kinds are one tool because they are one operation on a different
/// shape. Whole components, not features: a component pattern repeats an
/// instance of a part or a subassembly, and every instance stays linked to
/// the seed.</summary>
public static class ComponentPatternContracts
{
    /// <summary>
    /// The schema only describes the input. The numeric ranges and dependencies between fields,
    /// such as count &gt;= 2, angleDeg in (0, 360] and reference2 requiring count2 and spacing2Mm,
    /// are enforced in ComponentPatternInputNormalizer. RequiresSelection is false because the
    /// executor clears the selection and makes its own from componentPaths and reference.
    /// </summary>
    public static readonly NativeToolContract CreateComponentPattern = new()
    {
        UseWhen = "Repeat whole assembly components as ONE parametric feature linked to the seed: a row of wheels (linear), stations around a hub (circular), along a sketch or edge (curve), or following a feature pattern in another component (pattern_driven).",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "componentPaths",
        StaticPreconditions =
        [
            "componentPaths: seeds from list_components.",
            "reference: an edge, axis, face, plane, sketch, 'X'/'Y'/'Z', or the driving feature for pattern_driven. Something a component owns is written 'Name@instance-1'; a pid or handle from locate_edge, locate_face or get_selection also works.",
        ],
        Guarantees =
        [
            "Instances are counted from the assembly; fewer than asked fails and removes the pattern.",
            "Offsets and ring radii are measured from the instance transforms and returned as receipt rows.",
        ],
        OutputShape = "{ success, featureName, featureCountDelta, placements: [{ name, transform }] }",
        ErrorTypes =
        [
            new("VALIDATION_FAILED", "kind, componentPaths, reference or count missing or out of range.", "Fill the named field and retry."),
            new("PRECONDITION_FAILED", "A seed or the reference did not resolve in this assembly.", "list_components for seeds; list_features or locate_edge for the reference."),
            new("SILENT_FAILURE", "SolidWorks refused the pattern (message quoted) or made fewer instances than asked.", "Change what it names; do not retry unchanged."),
        ],
        UsageNotes = ["A feature pattern inside one part is create_linear_pattern / create_circular_pattern."],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                kind = new { type = "string", @enum = new[] { "linear", "circular", "curve", "pattern_driven" }, description = "What lays the instances out." },
                componentPaths = new { type = "array", items = new { type = "string" }, description = "Seed instances." },
                reference = new { type = "string", description = "See preconditions." },
                count = new { type = "integer", description = "Instances per seed incl. the seed, >= 2." },
                spacingMm = new { type = "number", description = "Pitch when spacing is not equal." },
                equalSpacing = new { type = "boolean", description = "Spread evenly. Default true." },
                angleDeg = new { type = "number", description = "Circular arc. Default 360." },
                reverse = new { type = "boolean", description = "Reverse the direction." },
                reference2 = new { type = "string", description = "Linear grid: second direction." },
                count2 = new { type = "integer", description = "Instances along reference2, >= 2." },
                spacing2Mm = new { type = "number", description = "Pitch along reference2." },
                reverse2 = new { type = "boolean", description = "Reverse the second direction." },
                alignToSeed = new { type = "boolean", description = "Curve: keep the seed orientation." },
            },
            required = new[] { "kind", "componentPaths", "reference" },
        },
    };
}
