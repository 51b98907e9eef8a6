using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ComponentDelete;

/// <summary>
/// Published contracts for the assembly component-delete operation. Unlike
/// <c>ComponentSuppressExecutor</c> (a precompiled editing macro), this drives the SolidWorks API
/// directly — and deliberately verifies its own result rather than trusting either the API's
/// return value or the macro's.
/// </summary>
public static class ComponentDeleteContracts
{
    /// <summary><c>delete_component</c>.</summary>
    public static readonly NativeToolContract DeleteComponent = new()
    {
        UseWhen =
            "Remove an assembly component instance entirely — deletes it from the assembly, along " +
            "with any mates that reference it. This is IRREVERSIBLE via this tool (no undo tool " +
            "exists for component deletion, unlike revert_last_step for features) — if the user " +
            "might want it back, suggest suppress_component instead, which is reversible.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "componentPath",
        EntityIdentityFields = ["componentPath"],
        EntityResolutionHint =
            "• User names the component → pass as componentPath.\n" +
            "• Unknown name → call list_components() first.\n" +
            "• If the user's intent sounds temporary ('take it out for now', 'hide it') → suggest " +
            "suppress_component instead and confirm before deleting.",
        StaticPreconditions =
        [
            "componentPath is required — call list_components() to discover instance names.",
        ],
        Guarantees =
        [
            "Component is removed from the assembly; the assembly's component count measurably decreases (verified via list_components-equivalent count before returning success).",
            "Any mates that referenced the deleted component are removed/orphaned — reported as a warning.",
        ],
        AfterSuccess = "If warnings mention mates, suggest validate_mates only when later assembly edits need fresh mate state.",
        OutputShape = "{ success: bool, featureName: string (component name), featureCountDelta: 0, userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new("VALIDATION_FAILED", "componentPath missing.", "Call list_components() to find the correct instance name, then retry."),
            new("PRECONDITION_FAILED", "Active doc is not an Assembly; component not found.", "Open an Assembly and/or call list_components() to verify the name, then retry."),
            new("SILENT_FAILURE", "DeleteSelection2 returned false, or the component count did not decrease after a reported success (component referenced by an in-context feature, or a PropertyManager page is open).", "Close any open PropertyManager page and retry. If the component is used by an in-context feature elsewhere, that feature must be removed first."),
        ],
        UsageNotes =
        [
            "componentPath is case-insensitive.",
            "Deleting a sub-assembly removes ALL of its nested components at once — the component-count check allows for a decrease of more than 1.",
            "No native undo exists for this tool — unlike suppress_component, there is no clean reversal.",
        ],
        RoutingHints = ["A removal meant to be temporary or reversible → suppress_component."],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                componentPath = new
                {
                    type = "string",
                    description = "Instance name of the component to delete (e.g. 'Bracket-1'). Required.",
                },
            },
            required = new[] { "componentPath" },
        },
    };
}
