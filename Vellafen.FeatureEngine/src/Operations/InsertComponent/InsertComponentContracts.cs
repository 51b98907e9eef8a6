/*
 * Declares, as static data, the contract for inserting a part or sub-assembly into the active
 * assembly: when the tool applies, the document type it needs, what it promises, its error codes
 * with recovery advice, and the JSON-Schema-shaped input it accepts. Nothing here runs at insert
 * time; every value is set once in a NativeToolContract from the Dispatch namespace. The one
 * shared value is the per-call instance cap, which flows into InstancesPerCall, a precondition
 * sentence and the count description, so those three stay in agreement. The swconst import
 * supplies the assembly document-type enum used for DocType.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.InsertComponent;

/// <summary>
/// Static holder with no instance state; its only members are the private cap and one read-only
/// contract field. Because the field is static readonly with an object initializer, it is built
/// once, when the class is first used, and the interpolated strings that quote the cap are fixed at
/// that point. Changing MaxInstancesPerCall to 50, for example, makes InstancesPerCall 50 and makes
/// both interpolated texts read 50 with no other edit. The plain strings in UseWhen and UsageNotes
/// name no cap, so they need no change.
/// </summary>
public static class InsertComponentContracts
{
    /// <summary>
    /// One call places at most 100 instances — the number of points in
    /// position, or count when a single point is given.
    /// </summary>
    private const int MaxInstancesPerCall = 100;

    /// <summary>
    /// Instances are counted through the position and count split. Twelve flange bolts sent as
    /// position with twelve [x,y,z] triples yield twelve instances, each placed and checked at its
    /// own point. A single point with count=4 yields four coincident instances. The stated
    /// precondition caps either total, so 101 triples exceed it. Only filePath is required, and
    /// omitted coordinates and angles default to 0, meaning the assembly origin with no rotation.
    /// The schema types position only as arrays of numbers, so the one-triple shape is given in the
    /// descriptions. filePath is both the primary entity field and the sole identity field.
    /// </summary>
    public static readonly NativeToolContract InsertComponent = new()
    {
        UseWhen =
            "Use when the user wants to insert a part or sub-assembly into the active assembly. " +
            "Requires the file path of the component to insert, and optionally " +
            "where it goes: X/Y/Z in mm and rotateXDeg/rotateYDeg/rotateZDeg " +
            "about the assembly axes, so an instance lands oriented in ONE call. " +
            "A whole laid-out set — the twelve bolts of a flange ring, four feet " +
            "under a frame — is one call carrying one point per instance, not one " +
            "call per instance.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        InstancesPerCall = MaxInstancesPerCall,
        PrimaryEntityField = "filePath",
        EntityIdentityFields = ["filePath"],
        StaticPreconditions =
        [
            "filePath names an existing .sldprt or .sldasm file or an open " +
            "document by its title. Relative bare filenames (e.g. " +
            "'bracket.sldprt') are resolved against the assembly's own " +
            "directory, then against the directory of every other open document.",
            $"One call places at most {MaxInstancesPerCall} instances, counted as " +
            "the number of points in position (or count when a single point is given).",
        ],
        Guarantees =
        [
            "An assembly, or a component named by the title of a document that has " +
            "never been saved, is written to disk beside the other before the " +
            "insert runs — an unsaved document is NOT a reason to stop and NOT " +
            "something to save by hand first.",
            "One or more new component instances appear in the assembly feature " +
            "tree immediately.",
            "Every instance is written to ITS OWN requested point and read back " +
            "from its component transform. An instance that will not hold that " +
            "position fails and is rolled back; an unreadable transform is " +
            "reported in warnings as unverified, never as placed.",
            "placements[] returns each instance's name, transformMm and " +
            "boundingBoxMm, so the next component can be stacked or offset from " +
            "measured geometry without a follow-up read.",
            "The first instance's name (e.g. 'bracket-1') is returned in " +
            "featureName for chaining into add_mate.",
        ],
        AfterSuccess =
            "The inserted instance remains floating; continue with add_mate when " +
            "the request requires constraints.",
        OutputShape =
            "{ success: bool, featureName: string (first instance name), " +
            "featureCountDelta: int, placements: [{ name, transformMm, " +
            "boundingBoxMm }], warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new(
                "PRECONDITION_FAILED",
                "filePath empty, active document not an assembly, nothing on disk or open answers to filePath, or an unsaved document could not be written (protected, full or read-only folder)",
                "Relay userFacingMessage to user. Confirm the file path with get_doc_meta, then retry."),
            new(
                "SILENT_FAILURE",
                "AddComponent5 returned null — file locked, configuration mismatch, or structural incompatibility; or the instance would not stay at the requested position (it is fixed, or a mate holds it)",
                "Check the full path in userFacingMessage. If the path is wrong, confirm with the user. If the assembly is read-only, ask the user to save it first. If the position was refused, float_component the instance or express the placement with add_mate."),
            new(
                "ERROR",
                "Unexpected COM exception during insert",
                "Report to user."),
        ],
        UsageNotes =
        [
            "Where it goes defaults to the assembly origin. One instance: " +
            "xMm/yMm/zMm. Many: one triple per instance, " +
            "position=[[10,0,50],[10,0,-50],[-10,0,50]] — each lands on its own " +
            "point and is verified against it, so a laid-out set costs one call " +
            "and no follow-up move.",
            "The requested rotation is applied about the instance's own origin, " +
            "composed onto whatever orientation SolidWorks gave it, and the " +
            "achieved angle is measured back off the transform. It applies to " +
            "every instance in the call.",
            "count is for a stack at ONE point: it repeats a single position, and " +
            "those instances land exactly coincident and fully interfering, which " +
            "the reply warns about. Give the points instead whenever the " +
            "instances belong in different places.",
            "After inserting, the instance is floating. Chain with add_mate to " +
            "apply constraints.",
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                filePath = new
                {
                    type = "string",
                    description = "The .sldprt/.sldasm file to insert, or the title of an open part "
                        + "(e.g. 'bracket.sldprt', 'Front_Crossmember').",
                },
                xMm = new
                {
                    type = "number",
                    description = "X insertion position in mm relative to the assembly origin (default 0).",
                },
                yMm = new
                {
                    type = "number",
                    description = "Y insertion position in mm (default 0).",
                },
                zMm = new
                {
                    type = "number",
                    description = "Z insertion position in mm (default 0).",
                },
                position = new
                {
                    type = "array",
                    items = new
                    {
                        type = "array",
                        items = new { type = "number" },
                    },
                    description = "One [x, y, z] in mm per instance, e.g. "
                        + "[[0,0,0],[60,0,0],[120,0,0]] for three on 60 mm centres. "
                        + "For a single instance use xMm/yMm/zMm instead.",
                },
                count = new
                {
                    type = "integer",
                    description = $"How many instances to stack on a single position (default 1, max {MaxInstancesPerCall}). Leave it out when position carries a point per instance.",
                },
                rotateXDeg = new
                {
                    type = "number",
                    description = "Rotation about the assembly X axis in degrees, applied about the "
                        + "instance's own origin (default 0).",
                },
                rotateYDeg = new
                {
                    type = "number",
                    description = "Rotation about the assembly Y axis in degrees (default 0).",
                },
                rotateZDeg = new
                {
                    type = "number",
                    description = "Rotation about the assembly Z axis in degrees "
                        + "(default 0). Use this to drop a component in the orientation "
                        + "it belongs in rather than inserting flat and rotating afterwards.",
                },
            },
            required = new[] { "filePath" },
        },
        RoutingHints = [],
    };
}
