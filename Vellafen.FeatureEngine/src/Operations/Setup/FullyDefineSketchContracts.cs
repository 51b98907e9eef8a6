/*
 * Declares, as one static read-only value, the NativeToolContract for the fully_define_sketch
 * tool. The value says when to pick the tool, how to resolve its sketch target, what must hold
 * before a call, what the call promises, how to react to each error code, and the shape of the
 * input and output. It is data only: it runs nothing and reads no document. Editing it changes
 * what callers are told, not what the tool does, so each Guarantees and ErrorTypes line is a
 * promise the executing code has to keep.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.Setup;

/// <summary>
/// Authored contract for the native fully_define_sketch tool.
/// </summary>
public static class FullyDefineSketchContracts
{
    /// <summary>
    /// Built once, through an object initializer, and shared by every reader of the field. DocType
    /// null and RequiresSelection false mean the contract itself demands no document type and no
    /// prior selection; the sketch is named by its sketchName field. Each ErrorTypeSpec pairs a
    /// result code with its cause and the remedy to offer. InputSchema is an anonymous object whose
    /// member names, such as addRelations, are the input keys as written, so renaming a C# member
    /// renames the key callers must send. The defaults described for addRelations and addDimensions
    /// live only in these strings.
    /// </summary>
    public static readonly NativeToolContract FullyDefineSketch = new()
    {
        UseWhen =
            "Make an existing sketch fully defined in one call — SolidWorks auto-adds the " +
            "geometric relations and driving dimensions needed to remove every remaining " +
            "degree of freedom. Use this on an AI-generated (coordinate-driven) sketch so the " +
            "user can hand-edit and parametrically resize it, and so dragging a vertex no longer " +
            "deforms the profile. For a single targeted relation instead, use add_sketch_relation.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "sketchName",
        EntityIdentityFields = new[] { "sketchName" },
        EntityResolutionHint =
            "1. list_features() → sketchName.\n" +
            "2. fully_define_sketch(sketchName=...).",
        StaticPreconditions = new[]
        {
            "sketchName or sketchPid required.",
            "The sketch must exist (from create_sketch or list_features).",
            "addRelations and addDimensions default to true; set one false to add only the other.",
        },
        Guarantees = new[]
        {
            "Opens the sketch, adds relations and dimensions until it is defined, then exits.",
            "featureCountDelta = 0 (constrains the sketch in place; dimensions are added under the sketch).",
            "Reports the resulting solve status — whether the sketch actually became fully defined.",
            "A run that ends short of fully defined takes back everything it added.",
        },
        AfterSuccess = "If the plan has more steps, continue to the next native step.",
        AfterFailure = "Read userFacingMessage: it ends with the one next step that can finish this sketch.",
        OutputShape = "{ success, featureName, featureCountDelta: 0, userFacingMessage, warnings }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "Missing sketch target, or both addRelations and addDimensions set false.",
                "Pass sketchName and leave addRelations/addDimensions at their defaults."),
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "Sketch not found, the feature is not a sketch, or it is a 3D sketch, which has no " +
                "sketch-plane datum to dimension against.",
                "Verify the sketch name with list_features(); for a 3D sketch use add_sketch_relation and sketch_add_dimension instead."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "Auto-define ran and the sketch is still not fully defined; what it added was taken back.",
                "Add the remaining constraints with add_sketch_relation / sketch_add_dimension."),
            new ErrorTypeSpec(
                "ERROR",
                "FullyDefineSketch threw, or an unexpected COM exception occurred.",
                "Report to user."),
        },
        UsageNotes = new[]
        {
            "This is the primary lever for 'make the sketch fully defined / parametric / editable'.",
            "Dimensions use a baseline scheme measured from the sketch origin; adjust individual " +
            "values afterward with sketch_set_dimension / set_dimension.",
            "Pass addDimensions=false to add ONLY geometric relations (keep the sketch dimension-free), " +
            "or addRelations=false to add only dimensions.",
        },
        RoutingHints = new[]
        {
            "One relation between two named entities → add_sketch_relation.",
        },
        Composition =
            "create_sketch → fully_define_sketch → the profile is fully constrained and " +
            "hand-editable → create_boss_extrude / create_cut_extrude. " +
            "create_sketch(fullyDefine=true) folds this step into creation.",

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new { type = "string", description = "Sketch feature name (e.g. 'Sketch1'). From list_features()." },
                sketchPid = new { type = "string", description = "Optional sketch feature PID instead of sketchName." },
                addRelations = new { type = "boolean", description = "Auto-add geometric relations. Default true." },
                addDimensions = new { type = "boolean", description = "Auto-add driving dimensions (baseline from origin). Default true." },
            },
            required = new[] { "sketchName" },
        },
    };
}
