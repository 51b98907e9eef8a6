/*
 * Describes sketch_split_entities to callers as one contract value: when to use it, what it needs,
 * what it promises, what to do after it, the output shape and the JSON input schema.
 * SketchSplitFeatureTool hands this object out as its Contract. Input parsing is done separately
 * by SketchSplitInputNormalizer, which also accepts alias keys and mode synonyms that are not
 * listed here.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchSplit;

/// <summary>
/// Self-contained <see cref="NativeToolContract"/> for <c>sketch_split_entities</c>.
/// </summary>
public static class SketchSplitContracts
{
    /// <summary>
    /// Built once when the class is first used. The mode enum is derived from the SketchSplitMode
    /// member names, lowercased, so adding an enum member adds an allowed schema value without
    /// editing this list. ErrorTypes reuses the SketchEditContract list, so this tool advertises
    /// the same error kinds as the shared sketch-edit contract. OutputShape states
    /// featureCountDelta 0 because the split changes geometry inside an existing sketch rather than
    /// adding a feature, which matches the value the executor returns.
    /// </summary>
    public static readonly NativeToolContract SketchSplit = new()
    {
        UseWhen = "Split a sketch segment at a point (open line/arc/spline) or into arcs " +
                  "(closed circle/loop). Use when one entity must become two or more " +
                  "segments at a known location.",

        DocType = null,
        RequiresSelection = false,

        PrimaryEntityField = "splitXMm",
        EntityResolutionHint =
            "get_sketch_introspection → segments[].startMm/endMm/centerMm to place " +
            "splitXMm/splitYMm ON the entity curve.",

        StaticPreconditions = new[]
        {
            "splitXMm/splitYMm required — point on the entity in sketch mm (must lie on the curve).",
            "mode 'open' (default): one split point.",
            "mode 'closed': SplitClosedSegment with splitXMm/Y and split2XMm/Y — two points on the closed entity.",
            "Coordinates are converted to meters for the API.",
        },

        Guarantees = new[]
        {
            "Splits at the specified sketch point(s); segment count increases on success.",
        },

        AfterSuccess =
            "Segment PIDs change after a split; refresh sketch introspection only before a dependent step.",

        RoutingHints = new[]
        {
            "Splitting is not trimming: sketch_trim_power removes material, sketch_split_entities keeps both halves.",
        },

        OutputShape =
            "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }",

        ErrorTypes = SketchEditContract.ErrorTypes,

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new { type = "string", description = "Name of the sketch holding the entities, from list_features or get_sketch_introspection. Either sketchName or sketchPid identifies it." },
                sketchPid = new { type = "string", description = "Base64 PID of the sketch, from get_sketch_introspection. Use when the name is ambiguous." },
                mode = new
                {
                    type = "string",
                    @enum = Enum.GetNames<SketchSplitMode>().Select(name => name.ToLowerInvariant()).ToArray(),
                    description = "open (default) splits a line or arc at one point; closed splits a circle or loop at two. A value outside this list is REFUSED, never replaced by open."
                },
                splitXMm = new { type = "number", description = "Split point X (mm), on the entity." },
                splitYMm = new { type = "number", description = "Split point Y (mm), on the entity." },
                splitZMm = new { type = "number", description = "Split point Z (mm); default 0." },
                split2XMm = new { type = "number", description = "Second point X for closed mode." },
                split2YMm = new { type = "number", description = "Second point Y for closed mode." }
            },
            required = new[] { "sketchName", "splitXMm", "splitYMm" }
        }
    };
}
