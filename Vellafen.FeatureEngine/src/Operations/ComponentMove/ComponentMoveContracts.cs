/*
 * Declares, as static data, the contract for a tool that moves an assembly component: when to use
 * it, what it promises, the errors it reports, and the JSON input schema a caller must follow. The
 * component is named by its instance name, and the move can be a relative translation, absolute
 * coordinates, a rotation about an axis and pivot, or a rotation plus a translation. The contract
 * is a `NativeToolContract` object, so the validation rules and readback guarantees here are text
 * for the caller; the code that enforces them is not in this class.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ComponentMove;

/// <summary>
/// Holds the tool contract as a static readonly field, built once when the class is first used and
/// shared by every reader.
/// </summary>
public static class ComponentMoveContracts
{
    /// <summary>
    /// `RequiresSelection` is false because `componentPath` alone names the target, and it is also
    /// the primary and identity field. The schema requires only `componentPath`, so the need for a
    /// non-zero delta, or for an angle with its axis, lives in the `VALIDATION_FAILED` text. A
    /// whole number of full turns, such as 360 or -720, is rejected because it leaves the
    /// orientation unchanged. The rotation is applied before the translation. For example, a
    /// component at (10,0,0) turned 90° about z around pivot (0,0,0) lands at (0,10,0), and
    /// `deltaXMm` 5 then takes it to (5,10,0).
    /// </summary>
    public static readonly NativeToolContract MoveComponent = new()
    {
        UseWhen = "Translate and/or rotate an assembly component instance relative to its CURRENT placement, " +
                  "without creating or editing a mate. One call can do both.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "componentPath",
        EntityIdentityFields = ["componentPath"],
        EntityResolutionHint =
            "• Unknown component name → call list_components() first.",
        Guarantees =
        [
            "The component's Transform2 is updated in one write; scale is preserved unchanged, and so is orientation unless a rotation was asked for.",
            "The distance moved and the angle turned are read back and compared against the request before success is reported; a shortfall comes back carrying both values, never as a false success.",
        ],
        AfterSuccess = "Surface any warning that a mate limited the move.",
        OutputShape =
            "{ success: bool, featureName: string (component name), " +
            "featureCountDelta: 0, userFacingMessage: string (actual distance moved and angle turned), warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new("VALIDATION_FAILED", "componentPath missing; no non-zero delta and no non-zero rotationAngleDeg; " +
                "rotationAngleDeg without a usable rotationAxis; a rotationAngleDeg that is a whole number of full turns.",
                "Supply componentPath plus a non-zero delta or a non-zero angle with its axis, then retry."),
            new("PRECONDITION_FAILED", "Active doc is not an Assembly; component not found; component has no readable transform.",
                "Open an Assembly and/or re-resolve the instance name, then retry."),
            new("SILENT_FAILURE", "The write succeeded with no exception but the measured position or orientation change was near zero: " +
                "SolidWorks pulls a component its mates fully constrain back to the nearest mate-valid placement.",
                "Call validate_mates or find_mates_for_component to identify the constraining mate. " +
                "Do NOT retry the same move — it will have the same result until the mate is removed/edited."),
        ],
        UsageNotes =
        [
            "A FIXED component (see fix_component) CAN still be moved by this tool — Transform2 is a raw override " +
            "that bypasses the fix (fixing only blocks MATE-SOLVING drag/rebuild, not direct API writes). If the " +
            "user's intent is 'let me move this component permanently', float it first for consistency with manual " +
            "dragging in the UI; if their intent is a one-off nudge on an intentionally-grounded part, moving it " +
            "fixed is fine.",
        ],
        RoutingHints =
        [
            "The target position is defined RELATIVE to other geometry (flush, concentric, a held gap) → add_mate. " +
            "move_component is an absolute nudge that nothing holds.",
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                componentPath = new { type = "string", description = "Instance name of the component to move (e.g. 'Bracket-1')." },
                deltaXMm = new { type = "number", description = "Relative translation along X, in millimetres." },
                deltaYMm = new { type = "number", description = "Relative translation along Y, in millimetres." },
                deltaZMm = new { type = "number", description = "Relative translation along Z, in millimetres." },
                rotationAngleDeg = new { type = "number", description = "Signed angle to turn the component through, in degrees, right-hand rule " +
                    "about rotationAxis. Requires rotationAxis. Omit for a pure translation." },
                rotationAxis = new { type = "string", description = "The axis to turn about: 'x', 'y' or 'z', a named direction ('top', '-z'), or " +
                    "[x,y,z] for an arbitrary axis." },
                rotationPivotXMm = new { type = "number", description = "X of the point the rotation turns about, in millimetres. Default: the " +
                    "component's own origin." },
                rotationPivotYMm = new { type = "number", description = "Y of the point the rotation turns about, in millimetres. Default: the " +
                    "component's own origin." },
                rotationPivotZMm = new { type = "number", description = "Z of the point the rotation turns about, in millimetres. Default: the " +
                    "component's own origin." },
                atXMm = new { type = "number", description = "ABSOLUTE X of the component's origin in the assembly, in millimetres. Sends it TO a " +
                    "place rather than moving it BY a distance; cannot be combined with deltaXMm." },
                atYMm = new { type = "number", description = "ABSOLUTE Y of the component's origin in the assembly, in millimetres." },
                atZMm = new { type = "number", description = "ABSOLUTE Z of the component's origin in the assembly, in millimetres. An axis you omit " +
                    "goes to 0, so send all three unless you mean the origin on that axis." },
            },
            required = new[] { "componentPath" },
            description = "Supply a non-zero deltaXMm/deltaYMm/deltaZMm, an absolute atXMm/atYMm/atZMm, a non-zero " +
                "rotationAngleDeg with its rotationAxis, or both. Deltas, axes and pivots are all in the ASSEMBLY's " +
                "global frame — the frame get_selection and list_components report — never the component's local " +
                "axes, and they are relative to where the component sits now. When both are given the " +
                "component turns first, then translates.",
        },
    };
}
