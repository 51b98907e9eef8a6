/*
 * Describes the rename tool to the dispatch layer as one data object. It says when the tool
 * applies, what input it takes, what it guarantees, what it returns, and how a caller should
 * recover from each error type. It contains no rename logic. Its text sends several-item renames
 * and drawing views or sheets to other tools.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.FeatureRename;

/// <summary>
/// Holds the single static readonly contract for the rename tool, built once when the class is
/// first used.
/// </summary>
public static class FeatureRenameContracts
{
    /// <summary>
    /// The contract names currentName as both the primary and the only identity field, so that name
    /// alone identifies the item. Only currentName and newName are required in the schema;
    /// entityType defaults to auto and may only be one of the five listed kinds. The ERROR code
    /// appears twice, once for an item that was not found and once for a rejected name, with
    /// different recovery steps. PRECONDITION_FAILED allows one retry, while VALIDATION_FAILED
    /// stops at once.
    /// </summary>
    public static readonly NativeToolContract Rename = new()
    {
        UseWhen = "Rename one item in place in a Part or Assembly document: a feature (extrude, cut, fillet, sketch, plane, axis, mate, folder), an assembly component, a configuration, or a body. For drawing views and sheets use the drawing edit tools; for several renames at once use rename_batch, which verifies each item.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "currentName",
        EntityIdentityFields = new[] { "currentName" },
        EntityResolutionHint = "• User says \"rename this\" without naming the item → call list_features(), list_components(), or list_configurations() for the exact name, then call rename.",
        Guarantees = new[]
        {
            "Item is renamed in-place via the native SolidWorks name property — no new object is created.",
            "The feature tree / configuration tab / component tree shows the new name immediately.",
            "Downstream equations, drawings, or annotations that reference the OLD name by string are NOT automatically updated.",
        },
        OutputShape = "{ success: bool, featureName: string, renamedEntityKind: string, previousName: string, warnings: string[], durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("PRECONDITION_FAILED", "currentName or newName missing; newName contains invalid characters; currentName == newName; unknown entityType", "Re-issue the call ONCE using the canonical fields shown in userFacingMessage. If still failing, relay to user. Stop."),
            new ErrorTypeSpec("VALIDATION_FAILED", "currentName or newName is empty after normalization", "Relay userFacingMessage to user. Stop."),
            new ErrorTypeSpec("ERROR", "Item not found (wrong name, wrong entityType, or wrong componentPath for assembly context)", "List the item to confirm its exact name and entityType, then retry once."),
            new ErrorTypeSpec("ERROR", "SolidWorks rejected the new name (COM exception or silent rejection)", "Report to user."),
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                currentName = new { type = "string", description = "Current name as shown in SolidWorks, case-insensitive (e.g. \"Boss-Extrude1\", \"Default\", \"Bracket-1\")." },
                newName = new { type = "string", description = "New name (e.g. \"MainBody\"). SolidWorks rejects \\ / : * ? \" < > |." },
                entityType = new { type = "string", @enum = new[] { "auto", "feature", "component", "configuration", "body" }, description = "Optional; defaults to auto, which detects the kind from the current name." },
                componentPath = new { type = "string", description = "Optional. Component instance name (e.g. 'Shaft-1') that scopes the rename INTO that component's part; entityType still selects what is renamed there. Omit to rename assembly-level items (components, mates, assembly features)." },
            },
            required = new[] { "currentName", "newName" },
        },
    };
}
