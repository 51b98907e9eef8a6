using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ComponentFix;

/// <summary>
/// Published contracts for the assembly component Fix / Float operation family.
/// </summary>
public static class ComponentFixContracts
{
    /// <summary><c>fix_component</c>.</summary>
    public static readonly NativeToolContract FixComponent = new()
    {
        UseWhen =
            "Fix an assembly component in place — makes it immovable (grounded), matching the UI " +
            "'Fix' command. A fixed component is not affected by mate solving and cannot be dragged. " +
            "Use it to anchor exactly ONE component — the base — and then hold every other " +
            "component with add_mate. It is NOT a substitute for mates: fixing a second " +
            "component freezes a relationship the assembly should express, and fixing all of " +
            "them produces a file with no design intent, nothing that moves, and nothing that " +
            "updates when a part changes. If you are reaching for fix_component more than once " +
            "in an assembly, the call you actually want is add_mate.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "componentPath",
        EntityIdentityFields = ["componentPath"],
        EntityResolutionHint =
            "• User names the component → pass as componentPath.\n" +
            "• Unknown name → call list_components() first.",
        StaticPreconditions =
        [
            "componentPath is required — call list_components() to discover instance names.",
        ],
        Guarantees =
        [
            "Component becomes fixed (immovable); IComponent2.IsFixed() reads true afterward (verified before returning success).",
            "No geometry changes; featureCountDelta = 0.",
        ],
        OutputShape = "{ success: bool, featureName: string (component name), featureCountDelta: 0, userFacingMessage: string, durationMs: int }",
        ErrorTypes =
        [
            new("VALIDATION_FAILED", "componentPath missing.", "Call list_components() to find the correct instance name, then retry."),
            new("SILENT_FAILURE", "FixComponent ran but IsFixed() read back false (already fixed, selection lost, or a constraint prevented it).", "Verify the component is not already in the desired state via get_component_details, then retry. "),
        ],
        UsageNotes =
        [
            "componentPath is case-insensitive.",
            "Fixing does NOT delete or suppress the mates on this component — it only prevents further movement.",
            "To reverse, call float_component.",
        ],
        RoutingHints = ["To make a fixed component movable again → float_component, NOT fix_component."],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                componentPath = new
                {
                    type = "string",
                    description = "Instance name of the component to fix (e.g. 'Base Plate-1'). Required.",
                },
            },
            required = new[] { "componentPath" },
        },
    };

    /// <summary><c>float_component</c> — the reverse of <see cref="FixComponent"/>.</summary>
    public static readonly NativeToolContract FloatComponent = new()
    {
        UseWhen =
            "Float a previously-fixed assembly component — makes it movable again, matching the " +
            "UI 'Float' command.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "componentPath",
        EntityIdentityFields = ["componentPath"],
        EntityResolutionHint =
            "• User names the component → pass as componentPath.\n" +
            "• Unknown name → call list_components() first.",
        StaticPreconditions =
        [
            "componentPath is required. The component should currently be fixed.",
        ],
        Guarantees =
        [
            "Component becomes movable; IComponent2.IsFixed() reads false afterward (verified before returning success).",
            "No geometry changes; featureCountDelta = 0.",
        ],
        OutputShape = "{ success: bool, featureName: string (component name), featureCountDelta: 0, userFacingMessage: string, durationMs: int }",
        ErrorTypes =
        [
            new("VALIDATION_FAILED", "componentPath missing.", "Call list_components() to find the correct instance name, then retry."),
            new("SILENT_FAILURE", "UnfixComponent ran but IsFixed() still reads true.", "Verify the component's state via get_component_details, then retry."),
        ],
        UsageNotes =
        [
            "componentPath is case-insensitive.",
            "Floating a fully-mated component may have no visible effect if mates already fully constrain it — that is a legitimate outcome, not a failure.",
        ],
        RoutingHints = ["To ground/immobilize a component → fix_component, NOT float_component."],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                componentPath = new
                {
                    type = "string",
                    description = "Instance name of the component to float. Required.",
                },
            },
            required = new[] { "componentPath" },
        },
    };
}
