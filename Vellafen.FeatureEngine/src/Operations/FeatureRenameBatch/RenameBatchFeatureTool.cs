/*
 * Defines the rename_batch tool: a static contract that tells the assistant when and how to call
 * it, and a single stateless tool object that exposes that contract under the name "rename_batch".
 * Input JSON always goes through RenameBatchInputNormalizer.Parse. Normalize only wraps the parse
 * result in a NormalizedToolInput and runs nothing. NormalizeAndExecute parses on its own, returns
 * any parse error as the operation result, and otherwise passes the document and spec to a fresh
 * RenameBatchExecutor. The only shared state is the static contract and the Instance field;
 * nothing is kept between calls.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

/// <summary>
/// Holds the one rename_batch contract as a static readonly field, so every read of
/// RenameBatchFeatureTool.Contract returns the same object. InputSchema is built from anonymous
/// types, whose property names are the C# identifiers themselves. Renaming renames, currentName,
/// newName, entityType or componentPath there changes the names the schema shows. The schema's
/// Required arrays list only renames at the top level and only currentName and newName per item.
/// </summary>
public static class RenameBatchContracts
{
    /// <summary>
    /// This text is read by the assistant to decide when and how to call rename_batch; the aliases,
    /// markers and error types it lists must stay in step with RenameBatchInputNormalizer and
    /// RenameBatchExecutor.
    /// </summary>
    public static readonly NativeToolContract RenameBatch = new()
    {
        UseWhen =
            "Rename MULTIPLE tree items in one call. Use whenever the user asks to rename more than one item, " +
            "or to rename a whole set (e.g. 'rename all features', 'translate every feature name to English', " +
            "'rename Fillet1..Fillet23'). Strongly prefer this over calling rename N times — it is one call and " +
            "one tree walk instead of N. Works in Part and Assembly documents (pass componentPath for a " +
            "component's items).",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = null,
        EntityResolutionHint =
            "• 'rename all features to English' → first call list_features() to get every current name, then IMMEDIATELY call rename_batch in the next response. Silently construct the mapping — do NOT narrate, enumerate, debate, or preview translations in prose. Use one call only.\n" +
            "• Names may be nested sub-features. Pass the exact displayed currentName; leading SolidWorks state markers such as '(-) ' or '(f) ' are normalized automatically.\n" +
            "• Specific set → renames=[{currentName:\"Boss-Extrude1\",newName:\"MainBody\"},{currentName:\"Fillet1\",newName:\"EdgeBreak1\"}].\n" +
            "• Item inside an assembly component → add componentPath (e.g. 'Shaft-1').",
        StaticPreconditions = [
            "No SolidWorks UI selection is required — renames work by name only.",
            "Provide a non-empty 'renames' array; each item needs 'currentName' and 'newName'.",
            "newName must not contain \\ / : * ? \" < > | — SolidWorks rejects these.",
            "currentName is case-insensitive. Optional per-item entityType: feature | component | configuration | body | auto (default).",
            "Assembly: omit componentPath for assembly-level items; provide it to rename items inside a component part.",
        ],
        Guarantees = [
            "Top-level and nested feature targets are resolved in one recursive tree walk, then renamed via native name properties — no new objects, no rebuild.",
            "FeatureManager state markers such as '(-)' and '(f)' are removed from current and new names before lookup.",
            "Partial success is reported: 'succeeded'/'failed' counts plus per-item results.",
            "A partial failure never invokes feature-creation rollback and never deletes existing features.",
            "Downstream equations/drawings that reference OLD names by string are NOT auto-updated.",
        ],
        AfterSuccess = "No verification turn needed — renames commit synchronously. Report the succeeded/failed counts. Do NOT call rename repeatedly and do NOT call emit_solidworks_macro.",
        OutputShape = "{ success: bool, partialSuccess: bool, totalAttempted: int, succeeded: int, failed: int, items: [{targetName, success, errorType?, userFacingMessage?}], errors: string[] }",
        ErrorTypes =
        [
            new ErrorTypeSpec("PRECONDITION_FAILED", "Empty or missing 'renames' array", "Re-issue with renames=[{currentName,newName}, ...]. Stop if still failing."),
            new ErrorTypeSpec("VALIDATION_FAILED", "An item is missing currentName/newName, or newName has invalid characters", "Fix the offending items and re-issue. Relay the message if unclear."),
            new ErrorTypeSpec("partialSuccess", "Some items failed (check items[] for per-item errorType and message)", "Report the counts and failed names, then STOP. Do not inspect or retry automatically."),
        ],
        UsageNotes =
        [
            "renames MUST be a JSON array (not a string). Each item: { currentName, newName, entityType? }.",
            "For 'rename all features', call list_features() FIRST, then immediately send all mappings in ONE rename_batch call; keep pre-tool prose to one short sentence and never stream the mapping/deliberation.",
            "partialSuccess=true means successful renames remain committed; report counts/failed names and do not retry.",
            "Aliases accepted per item: currentName (name/from/oldName/featureName), newName (to/renameTo/targetName).",
        ],
        RoutingHints =
        [
            "Triggers: 'rename all', 'rename every', 'translate the tree', 2+ items to rename → rename_batch.",
            "Strongly prefer rename_batch over calling rename N times.",
            "NEVER call emit_solidworks_macro for renaming.",
        ],
        InputSchema = new
        {
            Type = "object",
            Properties = new
            {
                renames = new
                {
                    Type = "array",
                    Description = "MUST be a JSON array (not a string). Each item renames one tree object. Example: renames=[{\"currentName\":\"Umwickeln2\",\"newName\":\"Wrap2\"},{\"currentName\":\"Fillet1\",\"newName\":\"EdgeBreak1\"}]",
                    Items = new
                    {
                        Type = "object",
                        Properties = new
                        {
                            currentName = new { Type = "string", Description = "Current name as shown in the tree (case-insensitive). Aliases: name, from, oldName, featureName." },
                            newName = new { Type = "string", Description = "New name. Must not contain \\ / : * ? \" < > |. Aliases: to, renameTo, targetName." },
                            entityType = new { Type = "string", Description = "Optional. feature | component | configuration | body | auto (default). Omit to auto-detect." }
                        },
                        Required = new[] { "currentName", "newName" }
                    }
                },
                componentPath = new { Type = "string", Description = "Optional. Component instance name (e.g. 'Shaft-1') when renaming items inside a component. Use list_components() to discover names." }
            },
            Required = new[] { "renames" }
        }
    };
}

/// <summary>
/// The dispatcher-facing tool for batch renames. It only parses and hands off; the rename work
/// itself happens in RenameBatchExecutor.
/// </summary>
public sealed class RenameBatchFeatureTool : INativeFeatureTool
{
    /// <summary>
    /// The private constructor means Instance is the only object of this type. That is enough
    /// because the class holds no fields besides Instance.
    /// </summary>
    private RenameBatchFeatureTool() { }
    public static readonly RenameBatchFeatureTool Instance = new();

    /// <summary>
    /// This dispatch name must match the "rename_batch" that the contract text tells the assistant
    /// to call.
    /// </summary>
    public string Name => "rename_batch";
    /// <summary>
    /// Returns the shared static contract rather than building a new one on each access.
    /// </summary>
    public NativeToolContract Contract => RenameBatchContracts.RenameBatch;

    /// <summary>
    /// Parses the input without needing a document and without renaming anything. Both halves of
    /// the tuple are passed through as they are, so a failed parse gives a NormalizedToolInput that
    /// carries the error and no spec.
    /// </summary>
    public NormalizedToolInput Normalize(string inputJson)
    {
        // Any validation of the renames array and its items happens inside this call; this class
        // adds no checks of its own.
        var (spec, parseError) = RenameBatchInputNormalizer.Parse(inputJson);
        return new NormalizedToolInput(spec, parseError);
    }

    /// <summary>
    /// Parse returns either a spec or an error, never both, so spec is non-null when parseError is
    /// null.
    /// </summary>
    public IOperationResult NormalizeAndExecute(IModelDoc2? doc, string inputJson)
    {
        // Parses again instead of reusing Normalize. A caller that uses both methods therefore
        // reads the same JSON twice.
        var (spec, parseError) = RenameBatchInputNormalizer.Parse(inputJson);
        // A parse error is returned directly as the operation result, so invalid input never
        // reaches the executor. The doc argument is not checked here and may be passed on as null.
        if (parseError is not null)
            return parseError;

        // A new executor is created for each call, so no executor state carries over from one
        // batch to the next. The null-forgiving spec! depends on Parse always returning a spec
        // whenever it returns no error.
        return new RenameBatchExecutor().Execute(doc, spec!);
    }
}
