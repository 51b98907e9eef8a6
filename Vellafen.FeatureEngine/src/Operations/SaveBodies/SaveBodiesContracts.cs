using System;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SaveBodies;

/// <summary>
/// Tools contract for <c>save_bodies_to_parts</c> — the SaveBodies split of one multi-body
/// part into per-body <c>.sldprt</c> files ready to insert into an assembly.
/// </summary>
public static class SaveBodiesContracts
{
    /// <summary>The <c>save_bodies_to_parts</c> tool contract.</summary>
    public static readonly NativeToolContract SaveBodiesToParts = new()
    {
        UseWhen =
            "Write the solid bodies of an existing MULTI-BODY PART out as individual .sldprt files, one per body. " +
            "Use ONLY when the user asks to split a part that already exists — 'split this into separate parts', " +
            "'make each body its own part', 'save bodies', 'break it into components'. A new multi-part build never " +
            "takes this route: its parts are built as part files and inserted into the assembly by the build " +
            "contract's MULTI-PART PRODUCTS route. Wraps SolidWorks 'Insert > Features > Save Bodies'.",
        DocType = swDocumentTypes_e.swDocPART,
        RequiresSelection = false,
        PrimaryEntityField = "directory",
        ReworksExistingWorkOnly = true,
        EntityResolutionHint =
            "• 'directory' must be an ABSOLUTE folder path the SIGNED-IN user owns — a new subfolder beside the " +
            "model, their Documents or Desktop, or any project folder on any drive. The write sandbox refuses " +
            "Windows, Program Files, ProgramData, another account's profile (never invent a user name, never write " +
            "to C:\\\\Users\\\\Public), a bare drive root, and '..' segments. Writing next to the model always works " +
            "and needs no user name.\n" +
            "• 'bodyNames' selects which solid bodies to save; omit it to save every solid body. Read the names " +
            "from list_bodies or get_mass_properties bodies[].name.\n" +
            "• Each file is named after its body unless 'partNames' gives it a name, with 'filePrefix' prepended when " +
            "supplied, and any character illegal in a file name replaced with '-'.\n" +
            "• The ACTIVE part is left open and unchanged; this writes new files beside it.",
        StaticPreconditions = new[]
        {
            "A Part document must be open and must contain at least one solid body.",
            "'directory' is required, must be absolute, and must sit outside the protected locations (Windows, Program Files, ProgramData, another account's profile, a bare drive root).",
            "Overwriting an existing .sldprt requires overwrite=true — otherwise that body is refused and reported.",
            "Named bodies must exist; an unknown name is reported rather than silently skipped.",
        },
        Guarantees = new[]
        {
            "Writes one .sldprt per requested body via IPartDoc.SaveToFile3, and verifies each file exists on disk before counting it.",
            "Each saved part carries the body at its position in THIS part's coordinate system, so inserting every file at the assembly origin reproduces the layout before any mate is added.",
            "Reports savedPaths[] so insert_component can consume them directly.",
            "Leaves the active multi-body part open and unmodified — this is an export, not a destructive split.",
            "A body that fails to save is reported by name with its SolidWorks error code; the remaining bodies still save.",
            "NEVER writes into Windows, Program Files, ProgramData, another account's profile or a bare drive root, and NEVER replaces a file without overwrite=true.",
        },
        OutputShape =
            "{ success, savedPaths[] (absolute .sldprt paths, ready for insert_component), savedCount, " +
            "failedBodies[] (name: reason), userFacingMessage, warnings[] }",
        AfterSuccess =
            "insert_component every savedPath at the DEFAULT origin — do not offset them, and do not add mates whose " +
            "only job is to re-state a position the geometry already carries. " +
            "THEN CONSTRAIN IT: fix_component on the base part alone is the ground, and add_mate holds every other " +
            "component to it — concentric on a shaft, coincident on a seating face. Fixing every component " +
            "carries no design intent and nothing updates when a part changes. " +
            "Each file takes its own material with set_material.",
        AfterFailure =
            "Read failedBodies[]: an 'already exists' entry needs overwrite=true, a sandbox refusal needs a " +
            "directory the signed-in user owns — beside the model, or under their Documents.",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "The active document is not a Part, or has no solid bodies",
                "Open the multi-body part first. A single-body part does not need splitting."),
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "'directory' is missing, relative, or a location the write sandbox protects",
                "Pass an absolute folder the signed-in user owns — beside the model, or under their Documents."),
            new ErrorTypeSpec(
                "ERROR",
                "SaveToFile3 returned false or the file is absent afterwards",
                "Report the per-body error to the user."),
        },
        UsageNotes = new[]
        {
            "The bodies keep the geometry they had; a face two bodies share becomes the mating contact.",
        },
        RoutingHints = Array.Empty<string>(),
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                directory = new
                {
                    type = "string",
                    description =
                        "Absolute folder the per-body .sldprt files are written to. Safest choice is a new subfolder " +
                        "beside the ACTIVE model, taking its folder from [CONTEXT].situation.writablePaths, which names " +
                        "the folders this machine will accept — the active document's own folder when it has one, then " +
                        "Documents, then Desktop. Never invent a user name and never use the shared 'C:\\\\Users\\\\Public' " +
                        "tree — the write sandbox refuses both. Required.",
                },
                bodyNames = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description =
                        "Optional. Solid bodies to save, by name (from list_bodies). Omit to save every solid body.",
                },
                partNames = new
                {
                    type = "object",
                    additionalProperties = new { type = "string" },
                    description =
                        "Optional. Body name → file name, e.g. {\"Boss-Extrude1\":\"Hull\"}. Name the parts HERE rather " +
                        "than renaming the bodies first: a rename is a separate tool and costs a whole round before this " +
                        "one can run. A body you do not name keeps its body name.",
                },
                filePrefix = new
                {
                    type = "string",
                    description = "Optional. Prepended to each file name, e.g. 'dog' → 'dog-UpperLeg.sldprt'.",
                },
                overwrite = new
                {
                    type = "boolean",
                    description =
                        "Optional. Default false. True replaces existing .sldprt files — only when the user asked to " +
                        "overwrite them.",
                },
            },
            required = new[] { "directory" },
        },
    };
}
