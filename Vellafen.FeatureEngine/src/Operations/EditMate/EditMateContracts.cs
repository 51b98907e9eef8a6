/*
 * Declares the edit_mate tool contract as one static, read-only value, which EditMateFeatureTool
 * exposes as its Contract. The text fields tell a caller when to use the tool, what must hold
 * before the call, what comes back and how it fails. InputSchema is an anonymous object shaped as
 * a JSON schema for the input. The rules stated here are carried out elsewhere:
 * EditMateInputNormalizer rejects a missing mateName, an empty edit, a negative distanceMm and an
 * angleDeg outside [0, 360], and the executor checks for an active assembly before it touches any
 * mate.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.EditMate;

/// <summary>
/// Holds no logic, only the contract value, so editing a string here changes what callers are told,
/// not what the executor does. Keep ErrorTypes, UsageNotes and the schema in step with the
/// normalizer and executor. The VALIDATION_FAILED entry lists the four checks the normalizer makes,
/// in the order it makes them. The FEATURE_REBUILD_ERROR entry matches the conflict result the
/// executor returns when SolidWorks flags the mate after the commit and a restore point is
/// registered to write the prior values back.
/// </summary>
public static class EditMateContracts
{
    /// <summary>
    /// The schema requires only mateName, because the at-least-one-edit rule cannot be stated there
    /// and is enforced when the input is parsed. flip is absent from that precondition, yet the
    /// normalizer turns flip=true into an alignment. So {mateName:"Coincident2", flip:true} passes
    /// the check, while {mateName:"Coincident2", flip:false} fails it with "Nothing to edit".
    /// angleDeg carries minimum and maximum in the schema, but the distanceMm lower bound appears
    /// only in its description and in the normalizer's check.
    /// </summary>
    public static readonly NativeToolContract EditMate = new()
    {
        UseWhen = "Use when the user wants to modify an existing mate constraint in an assembly — change a distance value, change an angle value, or flip the mate alignment. The mate must already exist (use add_mate to create a new one). Requires an active Assembly document.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "mateName",
        EntityIdentityFields = ["mateName"],
        StaticPreconditions = [
            "mateName must identify an existing mate in the assembly feature tree (use get_mate_details or list_component_features to find names).",
            "distanceMm (if provided) applies only to Distance mates. Must be >= 0.",
            "angleDeg (if provided) applies only to Angle mates. Must be in [0, 360].",
            "At least one of distanceMm, angleDeg, or alignment must be provided."
        ],
        Guarantees = [
            "Mate definition updated in-place — the mate retains its name and entity references.",
            "Assembly solver re-evaluates component positions after ModifyDefinition commits.",
            "featureName in the result equals the mateName provided."
        ],
        AfterSuccess = "Run validate_mates only when later work needs fresh solver state or the receipt is not verified.",
        OutputShape = "{ success: bool, featureName: string (mate name), featureCountDelta: 0, userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes = [
            new ErrorTypeSpec("VALIDATION_FAILED",
                "mateName missing, no edit fields provided, distanceMm < 0, or angleDeg out of [0, 360].",
                "Provide mateName and at least one valid edit field."),
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "Active document is not an assembly.",
                "Activate the assembly file (.sldasm) containing the mate and retry."),
            new ErrorTypeSpec("ERROR",
                "Mate name not found in the feature tree.",
                "Call get_mate_details to list all mate names and retry with the correct name."),
            new ErrorTypeSpec("ERROR",
                "distanceMm provided but mate is not a Distance type (or vice versa for angleDeg).",
                "Confirm the mate type via get_mate_details. Use delete_mate + add_mate to change mate type."),
            new ErrorTypeSpec("ERROR",
                "ModifyDefinition returned false — over-defined assembly or invalid geometry after change.",
                "Call validate_mates to inspect constraint errors, then adjust or delete conflicting mates."),
            new ErrorTypeSpec("FEATURE_REBUILD_ERROR",
                "The new value conflicts with another mate on the same components; the mate is put back as it was.",
                "Change or delete the conflicting mate first, or delete this mate and add it again with the new value.")
        ],
        UsageNotes = [
            "To change a Distance mate value: edit_mate(mateName=\"Distance1\", distanceMm=15).",
            "To change an Angle mate value: edit_mate(mateName=\"Angle1\", angleDeg=45).",
            "To flip a Coincident/Parallel/etc. mate: edit_mate(mateName=\"Coincident2\", alignment=\"antiAligned\").",
            "To change mate TYPE (e.g. Distance → Coincident): delete_mate(mateName) + add_mate. edit_mate cannot change types.",
            "To change referenced entities: delete_mate(mateName) + add_mate with new entity PIDs.",
            "After geometry changes (edit_extrude, etc.) that break a mate: use validate_mates to identify broken mates, delete the broken one with delete_mate, then add_mate with fresh entity PIDs."
        ],
        Composition = """
            TYPICAL MATE EDITING WORKFLOWS:
              Change distance gap:
                1. get_mate_details → confirm mate name is e.g. "Distance1" with type MateDistance
                2. edit_mate(mateName="Distance1", distanceMm=20)
                3. validate_mates → confirm 0 errors

              Flip a coincident mate:
                1. edit_mate(mateName="Coincident3", alignment="antiAligned")

              Repair a broken mate after geometry change:
                1. validate_mates → identifies "Distance2" as broken
                2. delete_mate(mateName="Distance2")
                3. get_selection (user re-selects the two updated faces)
                4. add_mate(mateType="distance", entity1Pid=..., entity2Pid=..., distanceMm=10)
            """,
        RoutingHints = ["Removing a mate → delete_mate. Changing which entities are mated → delete_mate + add_mate."],

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                mateName = new
                {
                    type = "string",
                    description = "Name of the existing mate to edit (e.g. \"Distance1\", \"Coincident3\"). Use get_mate_details to find names."
                },
                distanceMm = new
                {
                    type = "number",
                    description = "New gap distance in mm for Distance mates (e.g. 15). Must be >= 0. Ignored for non-Distance mates."
                },
                angleDeg = new
                {
                    type = "number",
                    minimum = 0,
                    maximum = 360,
                    description = "New angle in degrees for Angle mates (e.g. 45). Range: [0, 360]. Ignored for non-Angle mates."
                },
                alignment = new
                {
                    type = "string",
                    @enum = new[] { "closest", "aligned", "antiAligned" },
                    description = "New alignment for any mate type: 'antiAligned' (faces point opposite), 'aligned' (faces same direction), or 'closest' (let SolidWorks pick). Omit to leave the alignment untouched."
                },
                flip = new
                {
                    type = "boolean",
                    description = "Shorthand for alignment='antiAligned'. False changes nothing — use alignment to set 'aligned' explicitly."
                }
            },
            required = new[] { "mateName" }
        }
    };
}
