/*
 * Describes the exploded-view tool as one declarative contract: the assembly document type it
 * needs, that it needs no prior selection, what it promises, how it fails and how to recover, when
 * another tool fits better, and the shape of the input it accepts. All of it is data assembled by
 * an object initializer; nothing here runs against SolidWorks. The promise that a second call
 * rebuilds rather than adds a view matches the builder, which reuses the last view it lists and
 * refuses outright when listing throws.
 */
namespace Vellafen.FeatureEngine.Operations.ExplodedView;

using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

/// <summary>
/// Holds a single static readonly field, so the contract is built once, when the type is first
/// used, and the same instance is shared by every reader.
/// </summary>
public static class ExplodedViewContracts {
    /// <summary>
    /// InputSchema is written with anonymous objects whose member names follow JSON Schema keywords
    /// (type, properties, items, required, additionalProperties, description). An empty required
    /// array makes every field optional, and additionalProperties set to false rules out any field
    /// beyond spacingMm, direction and components. Each ErrorTypeSpec is built from three strings
    /// in order: an error code, the condition text and the recovery text. The schema takes spacing
    /// in millimetres, while ExplodeStepPlan carries DistanceMeters, so the value must be converted
    /// before it reaches AddExplodeStep2. The guarantee that steps are cumulative means that, at a
    /// spacing of 20 mm, the second and third components sit 20 mm and 40 mm beyond the first.
    /// </summary>
    public static readonly NativeToolContract CreateExplodedView = new NativeToolContract
    {
        UseWhen = "Create the assembly's exploded view — the configuration state that pulls the components apart " +
                  "for assembly instructions, a service sheet, or a ballooned drawing.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "components",
        EntityResolutionHint = "• Unknown component name → call list_components() first. Only TOP-LEVEL instances " +
            "explode; a rigid sub-assembly travels as one unit, so name the sub-assembly, not its children.",
        Guarantees = new[] {
            "Mates, geometry and component positions are untouched — an exploded view is a configuration display " +
                "state, not a move. Collapsing it returns the assembly exactly as it was.",
            "Every step travels the same distance, and the steps are cumulative, so consecutive components end up " +
                "one spacing apart.",
            "The step count and every step's distance are read back out of the configuration and compared against " +
                "the request before success is reported.",
            "An assembly that already carries an exploded view has THAT view rebuilt in place, so calling this twice " +
                "never leaves two.",
        },
        AfterSuccess = "State the spacing and the axis. The assembly is left EXPLODED; say it collapses from the " +
            "ConfigurationManager.",
        OutputShape = "{ success: bool, featureName: string (exploded view name), featureCountDelta: 0, " +
            "userFacingMessage: string (step count, axis, spacing), warnings: string[], durationMs: int }",
        ErrorTypes = new[] {
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "spacingMm zero, negative or non-finite; a direction that is not an assembly axis.",
                "Pass a positive spacingMm, or omit it; pass direction as x/y/z or a signed axis, or " +
                    "omit it."),
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "Active doc is not an assembly; fewer than two explodable components; a named component that is not " +
                    "a top-level instance; more top-level components than one exploded view should hold.",
                "Open an assembly, unsuppress or insert components, or name the components the view should show, " +
                    "then retry."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "SolidWorks accepted the steps with no exception but the configuration reads back a different step " +
                    "count or distance — the Explode PropertyManager being open, or a component being edited in the " +
                    "context of the assembly, both block a step silently.",
                "Close the Explode PropertyManager, return to the assembly from any in-context edit, then retry. Do " +
                    "NOT report the exploded view as done."),
        },
        UsageNotes = new[] {
            "NEVER substitute move_component for this. move_component permanently relocates parts and cannot be " +
                "collapsed; an exploded view is reversible and leaves the mates intact.",
            "SolidWorks has no API that DELETES an exploded view. That is why a second call rebuilds the existing " +
                "one instead of adding another — and why a view this tool creates can only be removed by the user " +
                "in the ConfigurationManager.",
            "Explode LINES (the dashed trails between parts), radial explode steps, and editing one step of an " +
                "existing view are not available.",
            "Asked for the exploded view ON A DRAWING: ask for the drawing instead of calling this first. Drawings " +
                "mode explodes the assembly itself when the sheet needs it, and points the balloons and the BOM at " +
                "that view.",
        },
        RoutingHints = new[] {
            "The user wants one part moved to a new home permanently → move_component. This tool moves nothing, so " +
                "nothing it does survives a collapse; move_component moves parts and cannot be collapsed.",
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                spacingMm = new
                {
                    type = "number",
                    description = "How far each explode step travels, in millimetres. Steps are cumulative, so this " +
                        "is also the gap that opens between consecutive components. Omit it and it is derived from " +
                        "the largest component along the explode axis.",
                },
                direction = new
                {
                    type = "string",
                    description = "The ASSEMBLY axis to explode along: 'x', 'y', 'z', a signed axis ('+z', '-y'), a " +
                        "named direction ('front', 'top'), or [x,y,z] naming one. Omit it to explode along the axis " +
                        "the components are stacked on.",
                },
                components = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Top-level instance names the exploded view should pull apart, e.g. " +
                        "['cover-1', 'housing-1']. Omit it to explode every top-level component. Order does not " +
                        "matter: components are always ordered along the explode axis so they do not pass through " +
                        "one another.",
                },
            },
            required = Array.Empty<string>(),
            additionalProperties = false,
            description = "Every field is optional — an empty input explodes the whole assembly along the axis its " +
                "components are stacked on, at a spacing derived from the geometry. Suppressed and envelope " +
                "components are left out and named in the warnings.",
        }
    };
}
