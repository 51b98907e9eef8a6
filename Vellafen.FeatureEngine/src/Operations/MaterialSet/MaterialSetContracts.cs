/*
 * Describes the set_material tool to its caller as one static contract: when to use it, which
 * arguments it takes, what must hold beforehand, what it promises and how each error type should
 * be handled. MaterialSetFeatureTool returns this object as its Contract, while
 * MaterialSetExecutor enforces the rules at run time. Any change to the wording here must stay in
 * step with that executor. It rejects a blank materialName, rejects a document that is neither a
 * part nor an assembly, and requires componentPath in an assembly.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.MaterialSet;

/// <summary>
/// Holds only the SetMaterial contract and has no behaviour of its own, so every rule it states is
/// carried out elsewhere.
/// </summary>
public static class MaterialSetContracts
{
    /// <summary>
    /// Built once and shared by every use of the tool. DocType is null and RequiresSelection is
    /// false because one contract covers both a part and a component inside an assembly, and in an
    /// assembly the target is named by componentPath, the only identity field. Only materialName is
    /// required, matching the executor's ValidateSpec. A given database only leads the executor's
    /// order of attempts: if the name does not read back after it, the executor goes on to the
    /// library's database for that name, then an empty database name, then every configured
    /// database, trying each once.
    /// </summary>
    public static readonly NativeToolContract SetMaterial = new()
    {
        UseWhen = "Assign or change the material of a Part document — either the active Part, or a component part " +
                  "selected inside an Assembly. Use when the user says 'set this part to Aluminum 6061-T6', " +
                  "'change material to ABS', 'switch from steel to plastic', 'make this part titanium', " +
                  "'assign ABS PC material', or any equivalent instruction to set, change, or assign a material. " +
                  "Part context: call with materialName only. " +
                  "Assembly context: call with materialName + componentPath from get_selection. " +
                  "Material is DOCUMENT-WIDE: on a multi-body part EVERY body takes it, so a part that needs "
                    + "its own material is its own part file, set once per part. Never report per-part materials "
                    + "on a single multi-body part. " +
                  "NEVER fall back to emit_solidworks_macro for material assignment.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "componentPath",
        EntityIdentityFields = new[] { "componentPath" },
        StaticPreconditions = new[]
        {
            "Part context: the active document must be a Part (.sldprt).",
            "Assembly context: pass componentPath='<component instance name>' (from get_selection items[0].componentName). " +
                "The tool resolves the component's part file and assigns the material there — no need to open the part separately.",
            "materialName must match an entry in the SolidWorks material database. The normalizer auto-maps common aliases. " +
                "If unsure, the tool reports what was actually applied.",
            "To assign to a specific configuration, provide configName. Leave blank for the Default config."
        },
        Guarantees = new[]
        {
            "Calls IPartDoc.SetMaterialPropertyName2 and verifies via GetMaterialPropertyName2 that the material was applied.",
            "Assembly context: uses AssemblyComponentResolver to resolve the component's part doc — no EditPart mode required.",
            "Reports the material name before and after assignment.",
            "Mass properties (density) update automatically when material changes."
        },
        AfterSuccess = "Report the before/after material from userFacingMessage.",
        OutputShape = "{ success: bool, featureName: string (= material name applied), userFacingMessage: string, durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "Assembly context without componentPath, or document is not a Part/Assembly.",
                "Assembly: call get_selection first → read items[0].componentName → retry with componentPath='<name>'. "),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "Material name not found in any configured database — SolidWorks silently ignores the assignment.",
                "Check materialName spelling. Common fixes: 'Aluminum 6061-T6' → materialName='6061-T6 (SS)', " +
                "'Steel' → materialName='Alloy Steel', 'ABS plastic' → materialName='ABS'. " +
                "Browse available names in the SolidWorks Material Editor."),
            new ErrorTypeSpec("ERROR", "COM exception or component not found.", "Report to user.")
        },
        UsageNotes = new[]
        {
            "materialName must be an entry from this machine's SolidWorks material library — a closed set no tool can add to. " +
            "When that library is listed in your system prompt it appears under MATERIAL LIBRARY ON THIS MACHINE; when it is not, " +
            "call set_material with your best name and the failure names the nearest real entries. " +
            "An informal word ('steel', 'aluminium', 'ABS') resolves to a library entry where one obviously fits. " +
            "A name that is not in the library cannot be created: pick the nearest entry that is, and say in your answer " +
            "that you substituted it.",
            "Assembly flow: get_selection → componentPath='Piston (1)-1' → set_material(materialName='6061-T6 (SS)', componentPath='Piston (1)-1').",
        },
        RoutingHints = new[] {
            "In an assembly, take componentPath from get_selection items[0].componentName and pass it here — do NOT open the part file first."
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                materialName = new
                {
                    type = "string",
                    description = "Name of the material to apply. Use the canonical SolidWorks database name (e.g. '6061-T6 (SS)' for Aluminum 6061-T6, 'Alloy Steel' for generic steel, 'ABS' for ABS plastic). Common aliases are resolved automatically. Required."
                },
                componentPath = new
                {
                    type = "string",
                    description = "Assembly context only: the component instance name whose part receives the material (e.g. 'Piston (1)-1'). Read from get_selection items[0].componentName. Omit for Part documents."
                },
                database = new
                {
                    type = "string",
                    description = "Material database filename with .sldmat extension (e.g. 'solidworks materials.sldmat'). Omit to search all configured databases."
                },
                configName = new
                {
                    type = "string",
                    description = "Configuration name to apply the material to. Leave blank for the Default configuration."
                },
            },
            required = new[] { "materialName" },
        },
    };
}
