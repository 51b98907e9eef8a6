/*
 * Declares the one NativeToolContract for replace_component, which ReplaceComponentFeatureTool
 * returns as its Contract. Its text tells the caller when to use the tool, what must hold first,
 * what it guarantees, which error codes it returns and how to recover, with usage notes and a
 * routing hint. The contract limits the tool to assemblies, needs no prior selection, and
 * identifies the target by componentPath. The JSON schema requires componentPath and newFilePath
 * and lists replaceAll and reAttachMates as optional booleans. Their defaults, false and true, are
 * applied by ReplaceComponentInputNormalizer, not by the schema.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ReplaceComponent;

/// <summary>
/// Contract declaration for <c>replace_component</c>.
///
/// Replaces a user-specified assembly component with a new .sldprt or
/// .sldasm file, preserving the replaced instance's mates (re-attaching
/// them on a best-effort basis) so the assembly stays consistent.
/// </summary>
public static class ReplaceComponentContracts
{
    /// <summary>
    /// The PRECONDITION_FAILED cause gathers checks from three places: the normalizer (missing
    /// fields), CheckPreconditions (not an assembly) and ExecuteCore (unknown component,
    /// swap-policy refusals, load failure). SILENT_FAILURE and ERROR match the executor's
    /// SilentFailure and Error returns, so a new failure path there needs its cause listed here.
    /// OutputShape's featureName follows the executor's success text, for example 'Shaft-1 →
    /// bracket_v2' (the file name without its extension). Each example path is written with four
    /// backslashes in source, which the C# string turns into two, the JSON-escaped form of one.
    /// </summary>
    public static readonly NativeToolContract ReplaceComponent = new()
    {
        UseWhen =
            "Use when the user wants to swap/replace an existing component in the active assembly with a " +
            "different part or sub-assembly file, keeping the assembly's mates where possible. Requires the " +
            "instance name of the component to replace (componentPath) and the replacement file (newFilePath).",

        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "componentPath",
        EntityIdentityFields = ["componentPath"],

        StaticPreconditions =
        [
            "componentPath must name an existing TOP-LEVEL component instance (e.g. 'Shaft-1'). Use list_components to discover names.",
            "newFilePath must point to an existing .sldprt or .sldasm file.",
            "The replacement's file name must differ from the component's current file name.",
            "SolidWorks keeps one open document per file name: a bare newFilePath resolves to that open copy; an absolute path colliding with it is refused."
        ],

        Guarantees =
        [
            "The named component instance is replaced in place by the new file.",
            "With reAttachMates=true (default) the original mates are re-bound to the new component on a best-effort basis.",
            "Mates that could not be re-attached are surfaced as assembly conflict warnings."
        ],

        AfterSuccess = "Surface mate-conflict warnings; run validate_mates or list_components only when later work needs fresh assembly state or the receipt is not verified.",

        OutputShape = "{ success: bool, featureName: string ('OldName → NewFile'), warnings: string[], durationMs: int }",

        ErrorTypes =
        [
            new("PRECONDITION_FAILED",
                "componentPath missing/unknown or not top-level; newFilePath missing, not found, sharing its file name with the component, colliding with a different open document of that name, or refusing to load; or the active document is not an assembly",
                "Relay userFacingMessage. Call list_components to get valid names and confirm the replacement file path, then retry."),
            new("SILENT_FAILURE",
                "The component did not land in the selection list, ReplaceComponents2 returned false, or the assembly still does not reference the replacement after the call",
                "Relay userFacingMessage. If the assembly is read-only, ask the user to save it first; if the replacement is incompatible, confirm the intended file with the user."),
            new("ERROR", "Unexpected COM exception during replace", "Report to user.")
        ],

        UsageNotes =
        [
            "componentPath: the top-level instance name to replace (e.g. 'Shaft-1'). To swap a component that lives inside a sub-assembly, open that sub-assembly and run replace_component there — SolidWorks cannot replace it from the parent.",
            "newFilePath: absolute ('C:\\\\parts\\\\bracket_v2.sldprt'), or a bare filename ('bracket_v2.sldprt') that resolves to the copy already open in SolidWorks, else to the assembly's folder.",
            "reAttachMates defaults to true — this is the mate-preserving swap. Set false only when you deliberately want the mates dropped.",
            "replaceAll defaults to false (swap only this instance). Set true to replace every instance of the same model at once.",
            "The replacement's configuration is matched to the old component's config by name automatically."
        ],

        RoutingHints = ["NEVER delete_component + insert_component to replace — that orphans the mates. Use replace_component."],

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                componentPath = new { type = "string", description = "Instance name of the component to replace (e.g. 'Shaft-1'). Use list_components to find it." },
                newFilePath = new { type = "string", description = "Full or relative path to the replacement .sldprt or .sldasm (e.g. 'C:\\\\parts\\\\bracket_v2.sldprt' or 'bracket_v2.sldprt')." },
                replaceAll = new { type = "boolean", description = "Replace every instance of the same model (default false = only this instance)." },
                reAttachMates = new { type = "boolean", description = "Re-attach the original component's mates to the replacement (default true)." }
            },
            required = new[] { "componentPath", "newFilePath" }
        }
    };
}
